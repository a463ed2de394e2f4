using System;
using System.IO;
using Microsoft.Win32;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// The menu settings of the 设置 dialog, kept per user under the toolbox's registry key. Values
    /// are clamped to the dialog's ranges: popup rows 3-60, row spacing -8 to 32, font 6-30.
    /// </summary>
    public sealed class ToolboxRuntimeSettings
    {
        private const string RegistryPath = @"Software\TortaRia\AsdToolbox";
        private const string KeepChildMenusOpenValueName = "KeepChildMenusOpenV1";
        private const string ChildMenuItemCountValueName = "ChildMenuItemCountV1";
        private const string KeepDescriptionOpenValueName = "KeepDescriptionOpenV1";
        private const string RowSpacingValueName = "RowSpacingV1";
        private const string FontSizeValueName = "FontSizeV1";
        private const int DefaultChildMenuItemCount = 20;
        private const int DefaultRowSpacing = 0;
        private const int DefaultFontSize = 11;

        public ToolboxRuntimeSettings(bool keepChildMenusOpen, int childMenuItemCount, bool keepDescriptionOpen, int rowSpacing, int fontSize)
        {
            KeepChildMenusOpen = keepChildMenusOpen;
            ChildMenuItemCount = childMenuItemCount;
            KeepDescriptionOpen = keepDescriptionOpen;
            RowSpacing = rowSpacing;
            FontSize = fontSize;
        }

        public bool KeepChildMenusOpen { get; }
        public int ChildMenuItemCount { get; }
        public bool KeepDescriptionOpen { get; }
        public int RowSpacing { get; }
        public int FontSize { get; }

        public static ToolboxRuntimeSettings Normalize(ToolboxRuntimeSettings settings)
        {
            return new ToolboxRuntimeSettings(
                settings.KeepChildMenusOpen,
                Compatibility.Clamp(settings.ChildMenuItemCount, 3, 60),
                settings.KeepDescriptionOpen,
                Compatibility.Clamp(settings.RowSpacing, -8, 32),
                Compatibility.Clamp(settings.FontSize, 6, 30));
        }

        /// <summary>
        /// Missing or non-integer values take their defaults, and a registry failure gives all
        /// defaults, so the result is never null.
        /// </summary>
        public static ToolboxRuntimeSettings Load()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    return Normalize(new ToolboxRuntimeSettings(
                        ReadInt(key, KeepChildMenusOpenValueName, 0) == 1,
                        ReadInt(key, ChildMenuItemCountValueName, DefaultChildMenuItemCount),
                        ReadInt(key, KeepDescriptionOpenValueName, 0) == 1,
                        ReadInt(key, RowSpacingValueName, DefaultRowSpacing),
                        ReadInt(key, FontSizeValueName, DefaultFontSize)));
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return new ToolboxRuntimeSettings(false, DefaultChildMenuItemCount, false, DefaultRowSpacing, DefaultFontSize);
        }

        public static bool Save(ToolboxRuntimeSettings settings)
        {
            var normalized = Normalize(settings);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key == null) return false;
                    key.SetValue(KeepChildMenusOpenValueName, normalized.KeepChildMenusOpen ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(ChildMenuItemCountValueName, normalized.ChildMenuItemCount, RegistryValueKind.DWord);
                    key.SetValue(KeepDescriptionOpenValueName, normalized.KeepDescriptionOpen ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(RowSpacingValueName, normalized.RowSpacing, RegistryValueKind.DWord);
                    key.SetValue(FontSizeValueName, normalized.FontSize, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return false;
        }

        private static int ReadInt(RegistryKey key, string name, int defaultValue)
        {
            return key?.GetValue(name) is int value ? value : defaultValue;
        }
    }
}
