using Localization;

namespace Licensing
{
    /// <summary>Outcome of a license validation, with the ticket when one was received.</summary>
    public sealed class ValidationResult
    {
        private readonly string _status;
        private readonly string _message;
        private readonly LicenseToken _ticket;
        private readonly bool _offline;

        /// <summary>
        /// Instances come only from the two factories. So a ticket is present exactly when the
        /// status is success, and error results are never offline.
        /// </summary>
        private ValidationResult(string status, string message, LicenseToken ticket, bool offline)
        {
            _status = status;
            _message = message;
            _ticket = ticket;
            _offline = offline;
        }

        /// <summary>Status code of the validation.</summary>
        public string GetStatus()
        {
            return _status;
        }

        /// <summary>Message describing the outcome.</summary>
        public string GetMessage()
        {
            return _message;
        }

        /// <summary>Ticket for results created from one. <c>null</c> for error results.</summary>
        public LicenseToken Ticket => _ticket;

        /// <summary>Offline flag given when the result was created.</summary>
        public bool IsOffline()
        {
            return _offline;
        }

        /// <summary>Whether the status marks a successful validation.</summary>
        public bool IsValid()
        {
            // Uses the same table entry that Post reads as the response success flag.
            return GetStatus() == StringTable.CachedString75();
        }

        /// <summary>Creates a successful result from a ticket.</summary>
        public static ValidationResult FromTicket(LicenseToken ticket, bool offline)
        {
            // The message differs only by the offline flag; the status is always success.
            return new ValidationResult(StringTable.CachedString75(), offline ? StringTable.CachedString90() : StringTable.CachedString89(), ticket, offline);
        }

        /// <summary>Creates a failed result from a status and message.</summary>
        public static ValidationResult FromError(string status, string message)
        {
            // The status is stored as given. Passing the success status here would make IsValid
            // true with a null ticket.
            return new ValidationResult(status, message, null, false);
        }
    }
}
