/*
 * Exposes the licensing session to AutoLISP through five functions. Check and Login go through
 * Run, which turns exceptions into error results and stores each result through
 * LicenseManager.Apply. ToLisp then packs that result into a list. Activate only starts the
 * background refresh timer. Logout signs out and applies an error result. Info returns a
 * multi-line text summary of the session and the current result.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LispDataType = Autodesk.AutoCAD.Runtime.LispDataType;

namespace TortaRia.LicenseClient.Cad {

using Licensing;
using Localization;
    public sealed class LispFunctions
    {
        [Autodesk.AutoCAD.Runtime.LispFunction("hs-lic-check")]
        public ResultBuffer Check(ResultBuffer args)
            => ToLisp(Run(() => LicenseManager.GetSession().MigrateLegacyCredentials(SessionRegistry.LoadCredentials, LicenseClient2.defaultTimeout)), args);

        [Autodesk.AutoCAD.Runtime.LispFunction("hs-lic-login")]
        public ResultBuffer Login(ResultBuffer args)
            => ToLisp(Run(() =>
            {
                using var form = new RegistrationForm(LicenseManager.GetSession());
                Application.ShowModalDialog(form);
                // When the form leaves no license, the call falls back to restoring the saved
                // session with the default timeout.
                return form.CurrentLicense ?? LicenseManager.GetSession().RestoreSession(LicenseClient2.defaultTimeout);
            }), args);

        [Autodesk.AutoCAD.Runtime.LispFunction("hs-lic-activate")]
        public bool Activate(ResultBuffer args)
        {
            // Returns true whether or not a timer was already running; StartTimer never creates a
            // second one.
            LicenseManager.StartTimer();
            return true;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("hs-lic-logout")]
        public bool Logout(ResultBuffer args)
        {
            Run(() =>
            {
                LicenseManager.GetSession().SignOut();
                // Sign-out is recorded as an error result so Current shows the signed-out state.
                // The function returns true even if sign-out threw, because Run catches it.
                return ValidationResult.FromError(StringTable.CachedString91(), StringTable.CachedString264());
            });
            return true;
        }

        [Autodesk.AutoCAD.Runtime.LispFunction("hs-lic-info")]
        public string Info(ResultBuffer args)
        {
            // Failures come back as prefixed text instead of being thrown into LISP.
            try { return InfoText(); } catch (Exception e) { return StringTable.CachedString202() + e.Message; }
        }

        private static string InfoText()
        {
            var client = LicenseManager.GetSession();
            var current = LicenseManager.Current;
            var lines = new System.Collections.Generic.List<string>
            {
                StringTable.CachedString203() + client.Endpoint,
                StringTable.CachedString204() + client.UserKey,
                StringTable.CachedString205() + (client.GetState.UserName.Length == 0 ? StringTable.CachedString181() : client.GetState.UserName)
            };
            // Ticket lines appear only when the current result has a ticket. Before any result is
            // applied, Current is null and the status line uses fallback text.
            if (current?.Ticket != null)
            {
                var ticket = current.Ticket;
                lines.Add(StringTable.CachedString206() + EditionName(ticket.Plan));
                lines.Add(StringTable.CachedString207() + ExpiryText(ticket));
                lines.Add(StringTable.CachedString208() + (ticket.Features.Count == 0 ? StringTable.CachedString210() : string.Join(StringTable.CachedString209(), ticket.Features)));
            }
            lines.Add(StringTable.CachedString211() + (current?.GetMessage() ?? StringTable.CachedString212()));
            return string.Join(StringTable.CachedString213(), lines);
        }

        /// <summary>
        /// Maps three known plan codes to display names; any other code is returned unchanged.
        /// </summary>
        internal static string EditionName(string code) => code == StringTable.CachedString214() ? StringTable.CachedString216() :
                                                          code == StringTable.CachedString191() ? StringTable.CachedString217() :
                                                          code == StringTable.CachedString215() ? StringTable.CachedString218() :
                                                          code;
        /// <summary>
        /// An active ticket shows fixed text. Otherwise the result is the maintenance date in local
        /// time, or empty when there is none.
        /// </summary>
        internal static string ExpiryText(LicenseToken ticket) => ticket.IsActive ? StringTable.CachedString219() :
            ticket.MaintenanceUntil?.ToLocalTime().ToString(StringTable.CachedString220()) ?? string.Empty;

        private static ValidationResult Run(Func<ValidationResult> action)
        {
            ValidationResult result;
            try { result = action(); }
            catch (LicenseException e) { result = ValidationResult.FromError(e.IsRejected() ? StringTable.CachedString97() : StringTable.CachedString78(), e.GetDetailedMessage()); }
            catch (Exception e) { result = ValidationResult.FromError(StringTable.CachedString78(), StringTable.CachedString202() + e.Message); }
            // Every outcome, errors included, is applied, so Current reflects the most recent
            // call.
            LicenseManager.Apply(result);
            return result;
        }

        private static ResultBuffer ToLisp(ValidationResult result, ResultBuffer args)
        {
            var ticket = result.Ticket;
            var plan = ticket?.Plan ?? string.Empty;
            var seats = ticket?.Seats ?? 0;
            var features = ticket == null ? string.Empty : string.Join(StringTable.CachedString221(), ticket.Features);
            var expiry = ticket == null ? string.Empty : ExpiryText(ticket);
            var active = ticket != null && ticket.IsActive;
            // The first text argument from LISP, if any, serves as the nonce.
            var nonce = args?.AsArray().FirstOrDefault(b => b.TypeCode == (int)LispDataType.Text).Value as string;

            // The list holds status, plan, seats, features, expiry, an active flag (T or nil), an
            // offline flag and the message. A result without a ticket gives an empty plan, 0
            // seats, empty features and expiry, and nil for active.
            var values = new System.Collections.Generic.List<TypedValue>
            {
                new TypedValue((int)LispDataType.ListBegin), new TypedValue((int)LispDataType.Text, result.GetStatus()),
                new TypedValue((int)LispDataType.Text, plan), new TypedValue((int)LispDataType.Int32, seats),
                new TypedValue((int)LispDataType.Text, features), new TypedValue((int)LispDataType.Text, expiry),
                active
                    ? new TypedValue((int)LispDataType.T_atom) : new TypedValue((int)LispDataType.Nil),
                result.IsOffline()
                    ? new TypedValue((int)LispDataType.T_atom) : new TypedValue((int)LispDataType.Nil),
                new TypedValue((int)LispDataType.Text, result.GetMessage())
            };
            if (!string.IsNullOrEmpty(nonce))
                values.Add(new TypedValue((int)LispDataType.Text, Md5Signer.ComputeSignature(nonce, result.GetStatus(), plan, seats, features, expiry, active)));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
            return new ResultBuffer(values.ToArray());
        }
    }
}
