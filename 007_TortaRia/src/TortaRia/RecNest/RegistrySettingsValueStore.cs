/*
 * Keeps settings as string values in the current user's registry hive, with each path naming a
 * subkey.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace TortaRia.RecNest;

public sealed class RegistrySettingsValueStore : ISettingsValueStore
{
    public string Read(string path, string name)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(path, false);
        // A missing key or value gives null, and other value kinds, such as numbers, are turned
        // into invariant text.
        return key?.GetValue(name) is null ? null : Convert.ToString(key.GetValue(name), CultureInfo.InvariantCulture);
    }

    public void Write(string path, string name, string value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(path);
        key.SetValue(name, value, RegistryValueKind.String);
    }
}
