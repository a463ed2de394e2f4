using System;
using System.IO;
using Microsoft.Win32;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// The colour style chosen with 更换颜色样式, kept per user as an index into
    /// ToolboxMenuStyleStore's styles.
    /// </summary>
    public static class ToolboxColorStyleSettings
    {
        private const string RegistryPath = @"Software\TortaRia\AsdToolbox";
        private const string StyleIndexValueName = "ColorStyleIndexV1";

        /// <summary>
        /// A missing, out-of-range or unreadable value gives style 0, the plain colours.
        /// </summary>
        public static int LoadStyleIndex()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    return key?.GetValue(StyleIndexValueName) is int index && index >= 0 && index < ToolboxMenuStyleStore.StyleCount ? index : 0;
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return 0;
        }

        /// <summary>
        /// Moves to the next style, after the last back to the first. The loader's cache does not
        /// know the style, so it is dropped here and the next load applies the new one.
        /// </summary>
        public static int AdvanceStyleIndex()
        {
            var next = (LoadStyleIndex() + 1) % ToolboxMenuStyleStore.StyleCount;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key?.SetValue(StyleIndexValueName, next, RegistryValueKind.DWord);
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            ToolboxDataLoader.Invalidate();
            return next;
        }
    }
}
