/*
 * Returns true only when an authorization gate allows use both before and after a challenge. The
 * gate is given a lambda that reads an environment variable. The challenge sends a fixed tag and a
 * fresh nonce through Application.Invoke, and the reply must pass the nonce's Verify. Any
 * exception yields false.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace AcadInterop
{
    internal static class LicenseCheck
    {
        internal static bool IsAuthorized()
        {
            try
            {
                if (!TortaRia.RecNest.AuthorizationGate.IsAllowed(() => EnvironmentLookup.GetVariable("MVSfNVeCRQEkBTxY44oslQ==")))
                {
                    return false;
                }
                NonceGate n = new NonceGate();
                using (ResultBuffer request = new ResultBuffer(
                    new TypedValue(5005, "TORTARIA-NEST-AUTH-V1"),
                    new TypedValue(5005, n.Nonce)))
                using (ResultBuffer response = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.Invoke(request))
                {
                    if (response == null) return false;
                    TypedValue[] values = response.AsArray();
                    // Short-circuit order means Verify runs only on a reply of exactly one value
                    // with type code 5005. The gate is checked a second time only after that
                    // verification succeeds.
                    return values.Length == 1 &&
                        values[0].TypeCode == 5005 &&
                        n.Verify(values[0].Value as string) &&
                        TortaRia.RecNest.AuthorizationGate.IsAllowed(() => EnvironmentLookup.GetVariable("MVSfNVeCRQEkBTxY44oslQ=="));
                }
            }
            catch { return false; }
        }
    }
}
