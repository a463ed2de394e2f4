/*
 * Carries a license service error code and an optional trace identifier next to the message text.
 * Post in LicenseClient2 throws it for transport failures, unreadable replies and error replies
 * from the service. For service errors it uses LookupMessage to turn the code into the message.
 * IsRejected picks out the three codes used for client-side failures, and GetDetailedMessage
 * appends the trace identifier for display.
 */
using System;
using Localization;

namespace Licensing
{
    /// <summary>License service error carrying its error code and optional trace identifier.</summary>
    public sealed class LicenseException : Exception
    {
        /// <summary>
        /// Compared by IsRejected and exposed through GetErrorCode; it may be null if the caller
        /// passes null.
        /// </summary>
        private readonly string _error;
        private readonly string _traceId;

        /// <summary>Creates a license exception from the service error code and message.</summary>
        /// <param name="code">Service error code.</param>
        /// <param name="message">Human-oriented service message.</param>
        /// <param name="traceId">Optional service trace identifier.</param>
        /// <param name="inner">Transport exception, when present.</param>
        public LicenseException(string code, string message, string traceId = null, Exception inner = null)
            : base(message, inner)
        {
            _error = code;
            _traceId = traceId;
        }

        /// <summary>Service error code received by this exception.</summary>
        public string GetErrorCode() => _error;
        /// <summary>Service trace identifier, or null when not supplied.</summary>
        public string TraceId => _traceId;

        /// <summary>True when the error came from a connection failure, a timeout or an unreadable response.</summary>
        public bool IsRejected()
        {
            var code = GetErrorCode();
            // These are the codes LicenseClient2.Post assigns to a transport failure, a timeout
            // and a missing or unparseable reply, so a true result means no valid service answer
            // was received.
            return code == StringTable.CachedString18() ||
                code == StringTable.CachedString19() ||
                code == StringTable.CachedString20();
        }

        /// <summary>User message enriched with the service trace identifier when available.</summary>
        public string GetDetailedMessage()
        {
            // A null or empty trace identifier returns the bare message; otherwise a separator
            // string and the identifier are appended.
            return string.IsNullOrEmpty(TraceId) ? Message : Message + StringTable.CachedString21() + TraceId;
        }

        /// <summary>Maps a service error code to a user-facing message.</summary>
        public static string LookupMessage(string code)
        {
            if (code != null)
            {
                // Switches on the code's length first, so each code is compared only against the
                // known codes in its length case; a length with no case skips straight to the
                // generic message.
                switch (code.Length)
                {
                    case 13:
                        if (code == StringTable.CachedString37()) return StringTable.CachedString52();
                        break;
                    case 14:
                        if (code == StringTable.CachedString33()) return StringTable.CachedString64();
                        // This code is also the one that Post checks before appending the retry
                        // hint to the message.
                        if (code == StringTable.CachedString32()) return StringTable.CachedString49();
                        break;
                    case 15:
                        // Each case compares for exact, case-sensitive equality; a code that
                        // matches no entry in its case breaks out to the generic message.
                        if (code == StringTable.CachedString30()) return StringTable.CachedString55();
                        if (code == StringTable.CachedString28()) return StringTable.CachedString47();
                        if (code == StringTable.CachedString31()) return StringTable.CachedString63();
                        if (code == StringTable.CachedString29()) return StringTable.CachedString53();
                        break;
                    case 16:
                        if (code == StringTable.CachedString24()) return StringTable.CachedString46();
                        if (code == StringTable.CachedString25()) return StringTable.CachedString48();
                        if (code == StringTable.CachedString26()) return StringTable.CachedString56();
                        if (code == StringTable.CachedString27()) return StringTable.CachedString57();
                        break;
                    case 17:
                        if (code == StringTable.CachedString36()) return StringTable.CachedString51();
                        break;
                    case 18:
                        if (code == StringTable.CachedString34()) return StringTable.CachedString50();
                        if (code == StringTable.CachedString35()) return StringTable.CachedString61();
                        break;
                    case 19:
                        if (code == StringTable.CachedString22()) return StringTable.CachedString44();
                        break;
                    case 20:
                        if (code == StringTable.CachedString43()) return StringTable.CachedString62();
                        break;
                    case 21:
                        if (code == StringTable.CachedString42()) return StringTable.CachedString60();
                        break;
                    case 22:
                        if (code == StringTable.CachedString23()) return StringTable.CachedString45();
                        break;
                    case 23:
                        // This code and the one checked in the 28-character case map to the same
                        // message.
                        if (code == StringTable.CachedString40()) return StringTable.CachedString59();
                        break;
                    case 24:
                        if (code == StringTable.CachedString38()) return StringTable.CachedString54();
                        break;
                    case 27:
                        if (code == StringTable.CachedString39()) return StringTable.CachedString58();
                        break;
                    case 28:
                        if (code == StringTable.CachedString41()) return StringTable.CachedString59();
                        break;
                    default:
                        break;
                }
            }
            // Unknown codes are wrapped between two table strings so the raw code still reaches
            // the user; a null code concatenates as an empty string.
            return StringTable.CachedString65() + code + StringTable.CachedString66();
        }
    }
}
