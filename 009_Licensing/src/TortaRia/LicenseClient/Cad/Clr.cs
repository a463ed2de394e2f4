/*
 * Links the license session to the host. Unloading the extension stops the refresh timer. Feature
 * checks read the session's current status and grant a feature only when that status is valid and
 * carries a ticket.
 */
using System;
using System.Linq;

namespace TortaRia.LicenseClient.Cad {

using Licensing;
using Localization;
    public sealed class LicenseExtension : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public void Initialize()
        {
        }

        public void Terminate() => LicenseManager.StopTimer();
    }

    public static class FeatureAccess
    {
        public static bool Allows(string feature)
        {
            try
            {
                var result = LicenseManager.GetSession().CurrentStatus();
                return result.IsValid() && result.Ticket != null && Grants(result.Ticket, feature);
            }
            catch (Exception)
            {
                // Any failure while reading the status denies the feature rather than propagating.
                return false;
            }
        }

        internal static bool Grants(LicenseToken ticket, string feature)
        {
            // Grants the feature when the ticket lists it exactly (ordinal, case-sensitive), or
            // when the feature and plan match one specific pair. A null or empty feature is always
            // denied.
            return !string.IsNullOrEmpty(feature) && (ticket.Features.Contains(feature, StringComparer.Ordinal)
                               || (feature == StringTable.CachedString190() && ticket.Plan == StringTable.CachedString191()));
        }
    }
}
