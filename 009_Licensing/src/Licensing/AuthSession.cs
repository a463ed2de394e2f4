/*
 * Keeps one licensing session for a user key. It sends requests through LicenseClient2, checks the
 * license tokens that come back with LicenseVerifier, and saves every state change to
 * SessionFileStore so the next start can reload it. The constructor loads the current
 * SessionState, and the public operations then replace or change it, mostly under one lock. Online
 * checks go through Evaluate, which caches the server's license response. When the server rejects
 * a call, EvaluateOffline judges that cache against a projected clock, and HandleError maps other
 * client errors. Most operations other than sign-in need a token, which EnsureAuthenticated
 * enforces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace Licensing
{
    public sealed class AuthSession
    {
        /// <summary>
        /// EvaluateOffline uses this as the allowed clock skew: the local time may read up to two
        /// minutes before the last check before the cached ticket is refused.
        /// </summary>
        public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);

        private readonly LicenseClient2 client;
        private readonly SessionFileStore store;
        private readonly LicenseVerifier verifier;
        private readonly Func<DateTimeOffset> utcNow;
        private readonly string userKey;
        /// <summary>
        /// Guards state and every save to the store. C# lock is reentrant, so a locked method such
        /// as MigrateLegacyCredentials or RedeemLicense can call Authenticate or RestoreSession
        /// while it already holds the lock.
        /// </summary>
        private readonly object sync = new object();
        private SessionState state;

        public AuthSession(LicenseClient2 client, SessionFileStore store, LicenseVerifier verifier, string userKey,
            Func<DateTimeOffset> utcNow = null)
        {
            this.client = client;
            this.store = store;
            this.verifier = verifier;
            this.userKey = userKey;
            // Defaults to the system UTC clock. A supplied delegate makes every time comparison in
            // Evaluate and EvaluateOffline run against that clock instead.
            this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
            // Loads the saved state right away. Load returns an empty SessionState for a missing
            // or unreadable file, so a first run starts with no token.
            this.GetState = store.Load();
        }

        public string UserKey
        {
            get { return this.userKey; }
        }

        public SessionState GetState
        {
            get { return this.state; }
            private set { this.state = value; }
        }

        public string Endpoint
        {
            get { return this.client.GetBaseUrl(); }
        }

        /// <summary>
        /// Checks the stored token online. A rejected call falls back to the cached ticket through
        /// EvaluateOffline, HandleError maps other client errors, and with no token the method
        /// returns an error without contacting the server.
        /// </summary>
        public ValidationResult RestoreSession(TimeSpan? timeout = default(TimeSpan?))
        {
            lock (this.sync)
            {
                if (this.GetState.HasToken)
                {
                    try
                    {
                        JsonObject response = this.client.Post(StringTable.CachedString93(),
                            new Dictionary<string, object> { [StringTable.CachedString94()] = this.UserKey },
                            this.GetState.Token, timeout);
                        // The license payload is taken from one field of the response. Evaluate
                        // also refreshes the offline cache when the payload is accepted.
                        ValidationResult result = this.Evaluate(response.GetObject(StringTable.CachedString95()));
                        return result;
                    }
                    catch (LicenseException rejected) when (rejected.IsRejected())
                    {
                        // The rejection message becomes the error text whenever the cached ticket
                        // cannot carry the session offline.
                        ValidationResult offline = this.EvaluateOffline(rejected.Message);
                        return offline;
                    }
                    catch (LicenseException error)
                    {
                        ValidationResult handled = this.HandleError(error);
                        return handled;
                    }
                }
                ValidationResult missing = ValidationResult.FromError(StringTable.CachedString91(), StringTable.CachedString92());
                return missing;
            }
        }

        /// <summary>
        /// Tries a one-time sign-in from legacy credentials, but only while the state has neither a
        /// token nor the authenticated flag. Every path that does not return early ends in
        /// RestoreSession.
        /// </summary>
        public ValidationResult MigrateLegacyCredentials(Func<(string Key, string Value)?> legacyCredentials, TimeSpan? timeout = default(TimeSpan?))
        {
            lock (this.sync)
            {
                if (!this.GetState.HasToken && !this.GetState.IsAuthenticated)
                {
                    (string Key, string Value)? credentials = legacyCredentials();
                    // The flag is set and saved before the attempt. A later call therefore skips
                    // this branch even when the sign-in below fails with a non-rejection error;
                    // only a rejection clears the flag again.
                    this.GetState.IsAuthenticated = true;
                    this.store.Save(this.GetState);
                    // Goes ahead only when the provider returned a pair whose key and value are
                    // both non-empty. For example, null or ("", "x") goes straight to
                    // RestoreSession.
                    if (!(credentials == null || credentials.Value.Key.Length <= 0) && credentials.Value.Value.Length > 0)
                    {
                        try
                        {
                            // Authenticate returns a flag read from the response. When that flag
                            // is true, this method returns an error result with a looked-up
                            // message instead of restoring the session, although Authenticate has
                            // already saved the new token.
                            if (this.Authenticate(credentials.Value.Key, credentials.Value.Value, timeout))
                            {
                                return ValidationResult.FromError(StringTable.CachedString96(), LicenseException.LookupMessage(StringTable.CachedString38()));
                            }
                        }
                        catch (LicenseException rejected) when (rejected.IsRejected())
                        {
                            this.GetState.IsAuthenticated = false;
                            this.store.Save(this.GetState);
                            ValidationResult failed = ValidationResult.FromError(StringTable.CachedString97(), rejected.Message);
                            return failed;
                        }
                        catch (LicenseException)
                        {
                        }
                    }
                }
                // Reached when migration was skipped, when the Authenticate flag was false, or
                // after a non-rejection client error, which is ignored above.
                ValidationResult result = this.RestoreSession(timeout);
                return result;
            }
        }

        /// <summary>
        /// Sends the trimmed user name, the password and the user key without a token. If Post
        /// throws, the state is left unchanged. On success the whole state is replaced, so any
        /// cached ticket from an earlier session is dropped.
        /// </summary>
        public bool Authenticate(string userName, string password, TimeSpan? timeout = default(TimeSpan?))
        {
            lock (this.sync)
            {
                JsonObject response = this.client.Post(StringTable.CachedString98(), new Dictionary<string, object>
                {
                    [StringTable.CachedString99()] = userName.Trim(), [StringTable.CachedString100()] = password, [StringTable.CachedString94()] = this.UserKey
                }, null, timeout);
                SessionState session = new SessionState();
                // Falls back to the trimmed input name when the response has no name field.
                session.UserName = response.GetString(StringTable.CachedString99(), userName.Trim());
                session.Token = response.GetString(StringTable.CachedString101(), StringTable.CachedString71());
                session.IsAuthenticated = true;
                this.GetState = session;
                this.store.Save(this.GetState);
                // The return value is a separate flag from the response, defaulting to false, not
                // a success indicator; success is shown by not throwing.
                return response.GetBool(StringTable.CachedString38(), false);
            }
        }

        /// <summary>
        /// Runs without the lock and never touches the state. Optional fields are sent only when
        /// they are non-blank after trimming, and the license key is also upper-cased with the
        /// invariant culture, so " ab-12 " is sent as "AB-12".
        /// </summary>
        public void Register(string userName, string password, string licenseKey, string company = "", string contact = "")
        {
            Dictionary<string, object> fields = new Dictionary<string, object>
            {
                [StringTable.CachedString99()] = userName.Trim(), [StringTable.CachedString100()] = password, [StringTable.CachedString94()] = this.UserKey
            };
            if (licenseKey.Trim().Length > 0)
            {
                fields[StringTable.CachedString102()] = licenseKey.Trim().ToUpperInvariant();
            }
            if (company.Trim().Length > 0)
            {
                fields[StringTable.CachedString103()] = company.Trim();
            }
            if (contact.Trim().Length > 0)
            {
                fields[StringTable.CachedString104()] = contact.Trim();
            }
            // The response is discarded. Register does not sign in; a token only comes from
            // Authenticate.
            this.client.Post(StringTable.CachedString105(), fields, null, default(TimeSpan?));
        }

        /// <summary>
        /// Needs a token; EnsureAuthenticated throws if there is none, and the exception is not
        /// caught here. After posting, the method runs RestoreSession so the result reflects the
        /// newly issued ticket.
        /// </summary>
        public ValidationResult RedeemLicense(string company, string contact, string licenseKey = "")
        {
            lock (this.sync)
            {
                this.EnsureAuthenticated();
                Dictionary<string, object> fields = new Dictionary<string, object> { [StringTable.CachedString103()] = company.Trim(), [StringTable.CachedString104()] = contact.Trim() };
                if (licenseKey.Trim().Length > 0)
                {
                    fields[StringTable.CachedString102()] = licenseKey.Trim().ToUpperInvariant();
                }
                this.client.Post(StringTable.CachedString106(), fields, this.GetState.Token, default(TimeSpan?));
                return this.RestoreSession(default(TimeSpan?));
            }
        }

        /// <summary>
        /// Sends the code trimmed and upper-cased. If the returned license object has no keys, the
        /// method re-checks the stored session instead of evaluating an empty ticket.
        /// </summary>
        public ValidationResult CheckLicense(string code)
        {
            lock (this.sync)
            {
                this.EnsureAuthenticated();
                JsonObject ticket = this.client.Post(StringTable.CachedString107(), new Dictionary<string, object>
                {
                    [StringTable.CachedString79()] = code.Trim().ToUpperInvariant(), [StringTable.CachedString94()] = this.UserKey
                }, this.GetState.Token, default(TimeSpan?)).GetObject(StringTable.CachedString95());
                return ticket.Keys.Any() ? this.Evaluate(ticket) : this.RestoreSession(default(TimeSpan?));
            }
        }

        /// <summary>
        /// Once the server accepts the change, signs in again with the stored user name and the new
        /// password so the state holds a new token. If that second call throws, the change posted
        /// above has already gone through.
        /// </summary>
        public void UpdateCredentials(string currentPassword, string newPassword)
        {
            lock (this.sync)
            {
                this.EnsureAuthenticated();
                this.client.Post(StringTable.CachedString108(),
                    new Dictionary<string, object> { [StringTable.CachedString109()] = currentPassword, [StringTable.CachedString110()] = newPassword }, this.GetState.Token, default(TimeSpan?));
                this.Authenticate(this.GetState.UserName, newPassword, default(TimeSpan?));
            }
        }

        /// <summary>
        /// The post runs outside the lock and without a token. The local session is reset only if
        /// the post succeeds and the name matches the stored one, ignoring case.
        /// </summary>
        public void RemoveDevice(string userName, string password)
        {
            this.client.Post(StringTable.CachedString111(), new Dictionary<string, object>
            {
                [StringTable.CachedString99()] = userName.Trim(), [StringTable.CachedString100()] = password
            }, null, default(TimeSpan?));
            lock (this.sync)
            {
                if (string.Equals(this.GetState.UserName, userName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    this.ResetSession();
                }
            }
        }

        /// <summary>
        /// Server sign-out is best effort: every LicenseException is ignored, and ResetSession runs
        /// either way, keeping only the user name and the authenticated flag.
        /// </summary>
        public void SignOut()
        {
            lock (this.sync)
            {
                if (this.GetState.HasToken)
                {
                    try
                    {
                        this.client.Post(StringTable.CachedString112(),
                            new Dictionary<string, object> { [StringTable.CachedString94()] = this.UserKey }, this.GetState.Token, default(TimeSpan?));
                    }
                    catch (LicenseException)
                    {
                    }
                }

                this.ResetSession();
            }
        }

        /// <summary>
        /// Unlike SignOut, a rejected sign-out is rethrown and leaves the state untouched.
        /// Otherwise the state is replaced with a fresh one that has only the authenticated flag
        /// set, so the user name is dropped as well.
        /// </summary>
        public void ClearSession()
        {
            lock (this.sync)
            {
                if (this.GetState.HasToken)
                {
                    try
                    {
                        this.client.Post(StringTable.CachedString112(),
                            new Dictionary<string, object> { [StringTable.CachedString94()] = this.UserKey }, this.GetState.Token, default(TimeSpan?));
                    }
                    catch (LicenseException rejected) when (rejected.IsRejected())
                    {
                        throw;
                    }
                    catch (LicenseException)
                    {
                    }
                }

                SessionState session = new SessionState();
                // Keeping the flag true means MigrateLegacyCredentials will not try legacy sign-in
                // again after a clear.
                session.IsAuthenticated = true;
                this.GetState = session;
                this.store.Save(this.GetState);
            }
        }

        /// <summary>
        /// Runs without the lock and without a token. Each list item that is a dictionary becomes
        /// one line built from two fields, with default text for a missing field; other items are
        /// skipped. A value that is not enumerable, or any LicenseException, gives an empty list.
        /// </summary>
        public IReadOnlyList<string> ListDevices()
        {
            try
            {
                System.Collections.IEnumerable devices =
                    this.client.Post(StringTable.CachedString113(), new Dictionary<string, object>(), default(string), default(TimeSpan?))
                        .GetValue(StringTable.CachedString114()) as System.Collections.IEnumerable;
                List<string> entries = devices?.OfType<IDictionary<string, object>>()
                    .Select(item => new JsonObject(item))
                    .Select(device => StringTable.CachedString238() + device.GetString(StringTable.CachedString239(), StringTable.CachedString71())
                        + StringTable.CachedString240() + device.GetString(StringTable.CachedString241(), StringTable.CachedString71()))
                    .ToList();
                return entries ?? new List<string>();
            }
            catch (LicenseException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Accepts a ticket only if it parses, passes the verifier, has a Tier equal to UserKey
        /// ignoring case, and carries both times with the expiry strictly after the issue time. For
        /// example, a ticket issued and expiring at the same instant is refused.
        /// </summary>
        private ValidationResult Evaluate(JsonObject response)
        {
            LicenseToken token = LicenseToken.Parse(response);
            if (token == null || !this.verifier.Verify(token))
            {
                return ValidationResult.FromError(StringTable.CachedString78(), StringTable.CachedString116());
            }

            if (!string.Equals(token.Tier, this.UserKey, StringComparison.OrdinalIgnoreCase))
            {
                return ValidationResult.FromError(StringTable.CachedString115(), LicenseException.LookupMessage(StringTable.CachedString25()));
            }

            DateTimeOffset? issuedAt = token.IssuedAt;
            DateTimeOffset? expiresAt = token.ExpiresAt;
            if (!issuedAt.HasValue || !expiresAt.HasValue || expiresAt.GetValueOrDefault() <= issuedAt.GetValueOrDefault())
            {
                return ValidationResult.FromError(StringTable.CachedString78(), StringTable.CachedString117());
            }

            // On success, the raw response is serialized into MachineId as the offline cache, the
            // token's issue time goes into ExpiresAt as the server reference time, and CheckedAt
            // records the local time. EvaluateOffline reads these three back together.
            this.GetState.MachineId = JsonCodec.Serialize(response.ToDictionary());
            this.GetState.ExpiresAt = issuedAt.GetValueOrDefault();
            this.GetState.CheckedAt = this.utcNow();
            this.store.Save(this.GetState);
            return ValidationResult.FromTicket(token, false);
        }

        /// <summary>
        /// A purely local check under the lock; no request is sent.
        /// </summary>
        public ValidationResult CurrentStatus()
        {
            lock (this.sync)
            {
                ValidationResult result = this.EvaluateOffline(StringTable.CachedString118());
                return result;
            }
        }

        /// <summary>
        /// Rebuilds the token from the cached response. It is accepted only if the cache parses,
        /// both stored times exist, the clock check passes, the verifier accepts it and the tier
        /// matches.
        /// </summary>
        private ValidationResult EvaluateOffline(string message)
        {
            JsonObject cached = JsonCodec.Parse(this.GetState.MachineId);
            LicenseToken token = cached != null ? LicenseToken.Parse(cached) : null;
            if (token == null)
            {
                return ValidationResult.FromError(StringTable.CachedString97(), message);
            }

            DateTimeOffset? serverTime = this.GetState.ExpiresAt;
            DateTimeOffset? checkedAt = this.GetState.CheckedAt;
            if (!serverTime.HasValue || !checkedAt.HasValue)
            {
                return ValidationResult.FromError(StringTable.CachedString97(), message);
            }

            DateTimeOffset now = this.utcNow();
            // Refuses when the local clock reads more than IdleTimeout before the last check. For
            // example, with a check at 10:00, a current time of 09:57 fails while 09:59 passes.
            if (now < checkedAt.GetValueOrDefault() - AuthSession.IdleTimeout)
            {
                return ValidationResult.FromError(StringTable.CachedString120(), StringTable.CachedString121());
            }

            if (!this.verifier.Verify(token) ||
                !string.Equals(token.Tier, this.UserKey, StringComparison.OrdinalIgnoreCase))
            {
                return ValidationResult.FromError(StringTable.CachedString97(), message);
            }

            // Projects server time by adding the local time elapsed since the check to the stored
            // issue time. For example, issued 10:00, checked 10:01 and now 12:01 gives 12:00,
            // which passes only if it is earlier than the token's expiry.
            DateTimeOffset projected = serverTime.GetValueOrDefault() + (now - checkedAt.GetValueOrDefault());
            DateTimeOffset? expiresAt = token.ExpiresAt;
            if (expiresAt.HasValue && projected < expiresAt.GetValueOrDefault())
            {
                return ValidationResult.FromTicket(token, true);
            }

            // A token that has expired, or has no expiry, gets extra text appended to the caller's
            // message.
            return ValidationResult.FromError(StringTable.CachedString97(), message + StringTable.CachedString119());
        }

        /// <summary>
        /// Maps the code of a failed online check. One code resets the session, dropping the token
        /// but keeping the name. Three codes clear only the cached ticket. One returns an error and
        /// leaves the state alone, and any other code returns the detailed message.
        /// </summary>
        private ValidationResult HandleError(LicenseException error)
        {
            string code = error.GetErrorCode();
            ValidationResult result;
            if (code == StringTable.CachedString29())
            {
                this.ResetSession();
                result = ValidationResult.FromError(StringTable.CachedString91(), error.Message);
            }
            else
            {
                if (code == StringTable.CachedString28())
                {
                    this.ClearTicket();
                    result = ValidationResult.FromError(StringTable.CachedString122(), error.Message);
                }
                else
                {
                    if (code == StringTable.CachedString24())
                    {
                        this.ClearTicket();
                        result = ValidationResult.FromError(StringTable.CachedString123(), error.Message);
                    }
                    else
                    {
                        if (code == StringTable.CachedString25())
                        {
                            this.ClearTicket();
                            result = ValidationResult.FromError(StringTable.CachedString115(), error.Message);
                        }
                        else
                        {
                            if (code == StringTable.CachedString38())
                            {
                                result = ValidationResult.FromError(StringTable.CachedString96(), error.Message);
                            }
                            else
                            {
                                result = ValidationResult.FromError(StringTable.CachedString78(), error.GetDetailedMessage());
                            }
                        }
                    }
                }
            }

            return result;
        }

        private void EnsureAuthenticated()
        {
            if (!this.GetState.HasToken)
            {
                // Uses the same code that HandleError answers with ResetSession.
                throw new LicenseException(StringTable.CachedString29(), StringTable.CachedString124(), null, null);
            }
        }

        /// <summary>
        /// Drops the offline cache and both timestamps but keeps the token, so RestoreSession can
        /// still reach the server.
        /// </summary>
        private void ClearTicket()
        {
            this.GetState.MachineId = string.Empty;
            this.GetState.ExpiresAt = default(DateTimeOffset?);
            this.GetState.CheckedAt = default(DateTimeOffset?);
            this.store.Save(this.GetState);
        }

        /// <summary>
        /// Carries over only the user name and the authenticated flag. The token and the ticket
        /// cache come back empty, so HasToken is false afterwards.
        /// </summary>
        private void ResetSession()
        {
            SessionState session = new SessionState();
            session.UserName = this.GetState.UserName;
            session.IsAuthenticated = this.GetState.IsAuthenticated;
            this.GetState = session;
            this.store.Save(this.GetState);
        }
    }
}
