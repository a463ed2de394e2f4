/*
 * Decides whether the current user counts as logged in, from values under the current user's
 * registry hive. The license state value, when present, decides the result by itself and supplies
 * the label. Otherwise, a login flag of "1" or a saved user and password pair under the legacy key
 * counts as logged in. Registry exceptions are swallowed, leaving whatever was determined so far.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TortaRia.AsdToolbox
{
    public sealed class ToolboxLoginState
    {
        public const string RegistryPath = @"SOFTWARE\HS_Toolbox\HSMenu";
        public const string LoginStateValueName = "LoginState";
        public const string LicenseStateValueName = "LicenseState";
        public const string LicenseLabelValueName = "LicenseLabel";
        public const string LegacyRegistryPath = @"SOFTWARE\user_key";
        private const string UserValuePrefix = "user_adim";
        private const string PasswordValuePrefix = "pass_adim";

        public ToolboxLoginState(bool isLoggedIn, string label = "")
        {
            IsLoggedIn = isLoggedIn;
            Label = label ?? string.Empty;
        }

        public bool IsLoggedIn { get; }
        public string Label { get; }

        public static ToolboxLoginState Read()
        {
            var registryLoggedIn = false;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // A non-empty license state ends the lookup. Only "ok", in any case, means
                    // logged in, and the label is trimmed.
                    var licenseState = Convert.ToString(key?.GetValue(LicenseStateValueName));
                    if (!string.IsNullOrEmpty(licenseState))
                    {
                        var label = Convert.ToString(key?.GetValue(LicenseLabelValueName)) ?? string.Empty;
                        return new ToolboxLoginState(
                            string.Equals(licenseState, "ok", StringComparison.OrdinalIgnoreCase),
                            label.Trim());
                    }
                    // Only the exact string "1" sets the flag; a missing key or value gives false.
                    registryLoggedIn = string.Equals(Convert.ToString(key?.GetValue(LoginStateValueName)), "1", StringComparison.Ordinal);
                }
            }
            catch
            {
            }
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(LegacyRegistryPath))
                {
                    // Without the legacy key, the result rests on the first key's flag alone.
                    if (key == null) return new ToolboxLoginState(registryLoggedIn, "");
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var name in key.GetValueNames())
                    {
                        values[name] = Convert.ToString(key.GetValue(name));
                    }
                    // Either source is enough: a set flag or saved credentials gives logged in.
                    return new ToolboxLoginState(registryLoggedIn || HasSavedCredentials(values), "");
                }
            }
            catch
            {
                return new ToolboxLoginState(registryLoggedIn, "");
            }
        }

        /// <summary>
        /// True when some value whose name starts with the user prefix is non-blank and has a
        /// non-blank partner named with the password prefix and the same suffix. For example, the
        /// user prefix plus "2" pairs only with the password prefix plus "2". The inner scan
        /// compares names ignoring case, whatever comparer the dictionary uses.
        /// </summary>
        public static bool HasSavedCredentials(IReadOnlyDictionary<string, string> values)
        {
            foreach (var pair in values)
            {
                if (!pair.Key.StartsWith(UserValuePrefix, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(pair.Value)) continue;

                var suffix = pair.Key.Substring(UserValuePrefix.Length);
                var passwordKey = PasswordValuePrefix + suffix;
                foreach (var candidate in values)
                {
                    if (string.Equals(candidate.Key, passwordKey, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(candidate.Value))
                        return true;
                }
            }
            return false;
        }
    }
}
