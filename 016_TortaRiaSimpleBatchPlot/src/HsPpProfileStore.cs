/*
 * Keeps up to five numbered settings profiles under a per-user registry key, each in its own
 * Profiles\n subkey, plus an ActiveProfile value that names the one in use. Load reads one
 * profile, and Save writes one profile and marks it active, so a save also switches the active
 * profile. Profile numbers outside 1 to 5 are rejected with ArgumentOutOfRangeException.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace TortaRia.SimpleBatchPlot
{
    public sealed class HsPpProfileStore
    {
        public const int ProfileCount = 5;

        private readonly string registryPath;

        public HsPpProfileStore(string registryPath = HsPpSettings.RegistryPath)
        {
            this.registryPath = registryPath;
        }

        public int ActiveProfile
        {
            get
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(registryPath))
                {
                    object value = root?.GetValue("ActiveProfile");
                    // A missing key, a non-DWORD value or a number outside 1 to 5 all fall back to
                    // profile 1.
                    return value is int candidate && candidate >= 1 && candidate <= ProfileCount ? candidate : 1;
                }
            }
        }

        public HsPpSettings Load(int profile)
        {
            ValidateProfile(profile);
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                if (root == null)
                {
                    return HsPpSettings.Default;
                }

                using (RegistryKey profileKey = root.OpenSubKey(ProfilePath(profile)))
                {
                    // When the profile subkey is absent, profile 1 reads settings stored directly
                    // under the root key and ignores any base file name there. Other profiles get
                    // defaults.
                    return profileKey != null
                        ? HsPpSettings.Read(profileKey)
                        : profile == 1 ? HsPpSettings.Read(root, includeFileName: false) : HsPpSettings.Default;
                }
            }
        }

        public void Save(int profile, HsPpSettings settings)
        {
            ValidateProfile(profile);
            // CreateSubKey opens the key if it already exists. A null result is turned into an
            // exception instead of silently writing nowhere.
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey(registryPath)
                ?? throw new InvalidOperationException("创建打印配置失败。"))
            using (RegistryKey profileKey = root.CreateSubKey(ProfilePath(profile))
                ?? throw new InvalidOperationException("创建打印配置失败。"))
            {
                HsPpSettings.Write(profileKey, settings);
                root.SetValue("ActiveProfile", profile, RegistryValueKind.DWord);
            }
        }

        private static string ProfilePath(int profile)
        {
            return @"Profiles\" + profile.ToString(CultureInfo.InvariantCulture);
        }

        private static void ValidateProfile(int profile)
        {
            if (profile < 1 || profile > ProfileCount)
            {
                throw new ArgumentOutOfRangeException(nameof(profile));
            }
        }
    }
}
