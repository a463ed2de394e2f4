/*
 * Keeps per-user values under one current-user registry key: a 15-character machine fingerprint
 * plus legacy user name and password values. GetOrCreateMachineId reuses a stored fingerprint of
 * the right length, or computes one from the machine's product id and three environment variables
 * and then tries to store it. Registry access errors are swallowed throughout and come back as
 * null or empty results.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Localization;
using Microsoft.Win32;

namespace Licensing
{
    public static class SessionRegistry
    {
        public static string GetOrCreateMachineId()
        {
            string stored = ReadMachineId();
            if (stored != null)
            {
                return stored;
            }
            // A missing environment variable counts as an empty string, so the fingerprint can
            // still be computed.
            string machineId = ComputeFingerprint(ReadProductId(), Environment.GetEnvironmentVariable(StringTable.CachedString134()) ?? string.Empty,
                Environment.GetEnvironmentVariable(StringTable.CachedString135()) ?? string.Empty,
                Environment.GetEnvironmentVariable(StringTable.CachedString136()) ?? string.Empty);
            try
            {
                // If the write fails, the computed id is still returned. Because nothing was
                // stored, the next call computes it again.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.CachedString137()))
                {
                    key?.SetValue(StringTable.CachedString138(), machineId, RegistryValueKind.String);
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException ||
                                      e is System.IO.IOException)
            {
            }

            return machineId;
        }

        public static string ComputeFingerprint(string productId, string first, string second, string third)
        {
            // The four inputs are joined with the same separator between each pair.
            string source = productId + StringTable.CachedString15() + first + StringTable.CachedString15() + second + StringTable.CachedString15() + third;
            using (MD5 md5 = MD5.Create())
            {
                // Hashes the ANSI bytes of the joined text with MD5, formats each hash byte with a
                // fixed format string, joins the results and keeps the first 15 characters, the
                // length ReadMachineId accepts.
                return string.Concat(md5.ComputeHash(Dpapi.ToAnsiBytes(source)).Select(b => b.ToString(StringTable.CachedString242()))).Substring(0, 15);
            }
        }

        /// <summary>
        /// Returns a pair only when the key exists and both values are non-empty strings. Otherwise
        /// it returns null, including after a SecurityException or IOException.
        /// </summary>
        public static (string Key, string Value)? LoadCredentials()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.CachedString137()))
                {
                    string userName = key?.GetValue(StringTable.CachedString139()) as string;
                    if (userName != null)
                    {
                        string password = key.GetValue(StringTable.CachedString140()) as string;
                        if (password != null && userName.Length > 0 && password.Length > 0)
                        {
                            return (userName, password);
                        }
                    }
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is System.IO.IOException)
            {
            }

            return null;
        }

        public static void ClearCredentials()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.CachedString137(), true))
                {
                    // Passing false means a missing value is not an error; a missing key is
                    // skipped through the null check.
                    key?.DeleteValue(StringTable.CachedString139(), false);
                    key?.DeleteValue(StringTable.CachedString140(), false);
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException ||
                                      e is System.IO.IOException)
            {
            }
        }

        public static string LoadStoredUserName()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.CachedString137()))
                {
                    // Returns empty when the key or the value is missing, or when the value is not
                    // a string.
                    return key?.GetValue(StringTable.CachedString139()) as string ?? string.Empty;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is System.IO.IOException)
            {
                return string.Empty;
            }
        }

        private static string ReadMachineId()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.CachedString137()))
                {
                    string value = key?.GetValue(StringTable.CachedString138()) as string;
                    // Only a string of exactly 15 characters is accepted; anything else makes
                    // GetOrCreateMachineId compute and overwrite the value.
                    return value != null && value.Length == 15 ? value : null;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is System.IO.IOException)
            {
                return null;
            }
        }

        private static string ReadProductId()
        {
            try
            {
                // Opens the 64-bit view of the local machine hive, so 32-bit and 64-bit processes
                // read the same value.
                using (RegistryKey key =
                       RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                           .OpenSubKey(StringTable.CachedString141()))
                {
                    return key?.GetValue(StringTable.CachedString142()) as string ?? string.Empty;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is System.IO.IOException ||
                                      e is UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }
    }
}
