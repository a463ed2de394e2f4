/*
 * Sends JSON POST requests to a license service and turns each reply into either the reply's data
 * object or a LicenseException, blocking the caller until the exchange ends. The constructor
 * normalizes the base URL and may derive a fallback URL from it. Post sends to the base URL first
 * and resends once to the fallback when the failure's exception chain shows a certificate or
 * secure-channel error, recording in a flag which URL served the call. ReadUrlFromFile is a static
 * helper that callers can use to get a base URL from a JSON config file before constructing the
 * client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace Licensing
{
    /// <summary>Synchronous client for the license service API.</summary>
    /// <remarks>Operations block the calling thread until the HTTP exchange completes.</remarks>
    public sealed class LicenseClient2 : IDisposable
    {
        /// <summary>Default production endpoint.</summary>
        public const string LicenseUrl = "https://licensing.example/license";
        /// <summary>
        /// Owns the HttpClient; it is disposed in Dispose, together with a supplied handler.
        /// </summary>
        private readonly HttpClient _client;
        private readonly string _baseUrl;
        /// <summary>
        /// Null when the base URL lacks the expected prefix, which turns off the retry in Post.
        /// </summary>
        private readonly string _fallbackUrl;
        public static readonly TimeSpan defaultTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Post resets this at the start of every call, so it only describes the latest call.
        /// </summary>
        private bool _usingFallback;

        static LicenseClient2()
        {
            // ORs TLS 1.2 into the process-wide ServicePointManager protocol flags, keeping any
            // that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>Creates a client for the normalized base URL.</summary>
        /// <param name="baseUrl">Service endpoint.</param>
        /// <param name="handler">Optional handler for tests or custom transport.</param>
        /// <param name="timeout">Request timeout. The default is 15 seconds.</param>
        public LicenseClient2(string baseUrl, HttpMessageHandler handler = null, TimeSpan? timeout = null)
        {
            _baseUrl = baseUrl.Trim().TrimEnd('/');
            // Builds the fallback by swapping the matched leading prefix for another one and
            // keeping the rest of the URL unchanged.
            _fallbackUrl = _baseUrl.StartsWith(StringTable.CachedString67(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.CachedString68() + _baseUrl.Substring(StringTable.CachedString67().Length)
                : null;
            // Passing true makes the HttpClient dispose a supplied handler when the client itself
            // is disposed.
            _client = handler == null ? new HttpClient() : new HttpClient(handler, true);
            _client.Timeout = timeout ?? TimeSpan.FromSeconds(15);
        }

        /// <summary>Canonical base URL used for API requests.</summary>
        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        /// <summary>True when the last request went to the fallback URL after a secure-channel failure.</summary>
        public bool IsUsingFallback()
        {
            return _usingFallback;
        }

        /// <summary>
        /// Post calls this with false before each send and with true only after switching to the
        /// fallback URL.
        /// </summary>
        private void SetUsingFallback(bool value)
        {
            _usingFallback = value;
        }

        /// <summary>
        /// Reads the service base URL from the config file in the given directory, or beside the assembly.
        /// Returns the default endpoint when the file is missing, unreadable or holds no absolute HTTP(S) URL.
        /// </summary>
        public static string ReadUrlFromFile(string directory = null)
        {
            if (directory == null)
            {
                // With no directory given, looks beside the assembly; an empty string is used when
                // no directory name can be derived.
                directory = Path.GetDirectoryName(typeof(LicenseClient2).Assembly.Location) ?? string.Empty;
            }

            var path = Path.Combine(directory, StringTable.CachedString69());
            try
            {
                if (File.Exists(path))
                {
                    // A file that does not parse, or lacks the key, yields an empty string, which
                    // then fails the URI check below.
                    var endpoint = JsonCodec.Parse(File.ReadAllText(path, Encoding.UTF8))?.GetString(StringTable.CachedString70(), StringTable.CachedString71()) ?? string.Empty;
                    Uri uri;
                    // Only absolute http or https URIs are accepted; relative paths and other
                    // schemes fall through to the default.
                    if (Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        // Trims trailing slashes the same way the constructor does, so the result
                        // can be passed to it unchanged.
                        return endpoint.Trim().TrimEnd('/');
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Reached when the file is missing, unreadable, denied or holds no usable URL.
            return StringTable.CachedString72();
        }

        /// <summary>Sends a JSON request to an API operation endpoint.</summary>
        /// <param name="path">Operation path appended to the base URL.</param>
        /// <param name="body">Serializable request body.</param>
        /// <param name="sessionToken">Session token for authenticated operations.</param>
        /// <param name="timeout">Optional per-request timeout.</param>
        /// <returns>Parsed data element for successful responses.</returns>
        /// <exception cref="LicenseException">Transport, response parsing, or service error.</exception>
        public JsonObject Post(string path, Dictionary<string, object> body, string sessionToken = null, TimeSpan? timeout = null)
        {
            int statusCode;
            string responseBody;
            try
            {
                try
                {
                    // Cleared here so that a failed first attempt followed by an exception still
                    // leaves the flag describing this call.
                    SetUsingFallback(false);
                    (statusCode, responseBody) = SendRequest(_baseUrl, path, body, sessionToken, timeout);
                }
                catch (HttpRequestException exception) when (_fallbackUrl != null && IsConnectionFailure(exception))
                {
                    // Only certificate or channel failures trigger the one retry; any other
                    // transport error goes straight to the outer handlers.
                    SetUsingFallback(true);
                    (statusCode, responseBody) = SendRequest(_fallbackUrl, path, body, sessionToken, timeout);
                }
            }
            catch (TaskCanceledException exception)
            {
                // Timeouts, whether from HttpClient.Timeout or the per-request token, surface as
                // TaskCanceledException and get the timeout error code.
                throw new LicenseException(StringTable.CachedString19(), StringTable.CachedString73(), null, exception);
            }
            catch (HttpRequestException exception)
            {
                throw new LicenseException(StringTable.CachedString18(), StringTable.CachedString74(), null, exception);
            }

            // The status code is not checked before parsing; success and failure are both judged
            // from the JSON body, and the code appears only in the unreadable-reply message.
            var parsed = JsonCodec.Parse(responseBody);
            if (parsed == null || !parsed.HasValue(StringTable.CachedString75()))
            {
                throw new LicenseException(StringTable.CachedString20(), string.Format(StringTable.CachedString76(), statusCode));
            }

            // A missing or non-boolean success flag counts as false and leads to the error path.
            if (parsed.GetBool(StringTable.CachedString75(), false))
            {
                return parsed.GetObject(StringTable.CachedString77());
            }

            var error = parsed.GetObject(StringTable.CachedString78());
            var code = error.GetString(StringTable.CachedString79(), StringTable.CachedString80());
            var message = LicenseException.LookupMessage(code);
            // A value of -1 means no retry hint was given.
            long retryAfter = error.GetObject(StringTable.CachedString81()).GetLong(StringTable.CachedString82(), -1L);
            if (code == StringTable.CachedString32() && retryAfter > 0)
            {
                // Divides by 60 rounding up, so 61 gives 2, 60 gives 1 and 1 gives 1.
                message += string.Format(StringTable.CachedString83(), (retryAfter + 59) / 60);
            }

            // The trace identifier is read from the top level of the reply, not from the error
            // object.
            throw new LicenseException(code, message, parsed.GetString(StringTable.CachedString84(), StringTable.CachedString71()));
        }

        /// <summary>Disposes the underlying <see cref="HttpClient"/>.</summary>
        public void Dispose()
        {
            _client.Dispose();
        }

        private (int, string) SendRequest(string baseUrl, string path, Dictionary<string, object> body, string sessionToken, TimeSpan? timeout)
        {
            // Joins base URL, a fixed separator and the operation path.
            var message = new HttpRequestMessage(HttpMethod.Post, baseUrl + StringTable.CachedString85() + path);
            message.Content = new StringContent(JsonCodec.Serialize(body), Encoding.UTF8, StringTable.CachedString86());
            // Disposing the request also disposes its string content.
            using (var request = message)
            {
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    request.Headers.TryAddWithoutValidation(StringTable.CachedString87(), StringTable.CachedString88() + sessionToken);
                }

                // With no timeout the token source never cancels, so only HttpClient.Timeout
                // limits the call.
                using (var cancellation = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : new CancellationTokenSource())
                using (var response = _client.SendAsync(request, cancellation.Token).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var statusCode = response.StatusCode;
                    // The body is read whatever the status code is, so error replies keep their
                    // JSON payload for Post.
                    var content = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    return ((int)statusCode, content);
                }
            }
        }

        internal static bool IsConnectionFailure(Exception exception)
        {
            // Walks the whole InnerException chain, because the TLS error is usually wrapped
            // inside the HttpRequestException.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is System.Security.Authentication.AuthenticationException)
                {
                    return true;
                }

                var webException = current as WebException;
                if (webException != null)
                {
                    switch (webException.Status)
                    {
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
