/*
 * Holds five placement options with built-in defaults and stores them as strings under one
 * per-user registry key. Load starts from the defaults and replaces each one only with a value
 * that passes its check. Registry errors are swallowed on both load and save.
 */
using System;
using Microsoft.Win32;

namespace TortaRia.JgManager
{
    public sealed class JgItkOptions
    {
        private const string RegistryPath = @"Software\HS_Toolbox\HS_JgManager\Itk";
        public string Position { get; set; } = "z";
        public string Order { get; set; } = "sx";
        public int Count { get; set; } = 1;
        public int TextGap { get; set; } = 50;
        public int BlockGap { get; set; } = 100;

        public static JgItkOptions Load()
        {
            JgItkOptions options = new JgItkOptions();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        string position = Convert.ToString(key.GetValue("Position"));
                        // Only these four single-letter codes are accepted. Anything else,
                        // including a missing value, keeps the default.
                        if (position == "s" || position == "x" || position == "z" || position == "y")
                        {
                            options.Position = position;
                        }
                        // Anything other than exactly "zy" becomes "sx".
                        options.Order = Convert.ToString(key.GetValue("Order")) == "zy" ? "zy" : "sx";
                        // Count goes through Compatibility.Clamp with bounds 1 and 100, and both
                        // gaps with bounds of minus and plus 100000.
                        options.Count = ReadInt(key, "Count", 1, 1, 100);
                        options.TextGap = ReadInt(key, "TextGap", 50, -100000, 100000);
                        options.BlockGap = ReadInt(key, "BlockGap", 100, -100000, 100000);
                    }
                }
            }
            catch (Exception)
            {
                // 读不到就用缺省值
            }
            // If reading throws partway through, fields set before the failure keep their loaded
            // values and the rest stay at their defaults.
            return options;
        }

        private static int ReadInt(RegistryKey key, string name, int fallback, int min, int max)
        {
            int value;
            // Values are saved as strings, so they are parsed back. A missing value becomes an
            // empty string through Convert.ToString, fails to parse and yields the fallback.
            if (!int.TryParse(Convert.ToString(key.GetValue(name)), out value))
            {
                return fallback;
            }
            return Compatibility.Clamp(value, min, max);
        }

        public void Save()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("Position", Position);
                    key.SetValue("Order", Order);
                    key.SetValue("Count", Count.ToString());
                    key.SetValue("TextGap", TextGap.ToString());
                    key.SetValue("BlockGap", BlockGap.ToString());
                }
            }
            catch (Exception)
            {
                // 保存失败不影响使用
            }
        }
    }
}
