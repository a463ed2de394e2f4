/*
 * Persists the plugin's settings in the current user's registry and catches exceptions around
 * every registry access, so a failed read falls back to defaults and a failed write is dropped.
 * Instance flags and the window rectangle round-trip through Load and Save, which store booleans
 * as "1" or "0", and a filter string is kept under a separate key. Static helpers keep per-app
 * input history, per-app checkbox states, and the last-used field values with their strip rows.
 * They also store named and recent strip-row sets, whose text encoding is done by QdszZtPresets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;

namespace TortaRia.QdSettings
{
    // 插件级设置（HKCU\Software\SelraVex\FENSANIX）：开关 + 窗口位置。
    public sealed class QdszSettings
    {
        private const string RegistryPath = "Software\\SelraVex\\FENSANIX";
        private const string FilterPath = "Software\\SelraVex\\NumberFilter";

        public bool FollowSelection { get; set; }
        public bool LiveUpdate { get; set; }
        /// <summary>
        /// Defaults to true, and Load keeps it true unless the stored value is exactly "0".
        /// </summary>
        public bool HidePick { get; set; } = true;
        public bool Continuous { get; set; }
        public string Filter { get; set; } = string.Empty;
        /// <summary>
        /// Null until a valid four-part rectangle is loaded or set; Save writes nothing for null,
        /// so a rectangle stored earlier stays in the registry.
        /// </summary>
        public Rectangle? Bounds { get; set; }

        // ---------- 区域自动下拉历史 + 单点开关 ----------
        #region 区域自动下拉历史

        private const int HistoryLimit = 12;

        /// <summary>
        /// Reads one app's history from a single newline-joined value, newest first; a missing key
        /// or value becomes an empty string through Convert.ToString of null, and empty entries are
        /// dropped, so the result is an empty list.
        /// </summary>
        public static List<string> LoadHistory(string app)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\SelraVex\\FENSANIX\\History"))
                {
                    string raw = Convert.ToString(key?.GetValue(app)) ?? string.Empty;
                    return raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Moves a value to the front of an app's history, removing any ordinal duplicate, and
        /// stores at most the first 12 entries. Example: with "a\nb\nc" stored, adding " b " trims
        /// it to "b" and stores "b\na\nc".
        /// </summary>
        public static void AddHistory(string app, string value)
        {
            value = value.Trim();
            // Newline is the stored separator, so a value containing one would come back as
            // several entries; such values and blank ones are ignored.
            if (value.Length == 0 || value.Contains("\n"))
            {
                return;
            }

            try
            {
                var list = LoadHistory(app);
                list.RemoveAll(v => string.Equals(v, value, StringComparison.Ordinal));
                list.Insert(0, value);
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\SelraVex\\FENSANIX\\History"))
                {
                    key.SetValue(app, string.Join("\n", list.Take(HistoryLimit)));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Exactly "1" means checked and any other non-empty text means unchecked; a missing or
        /// empty value or a read error returns defaultValue.
        /// </summary>
        public static bool LoadChecked(string app, bool defaultValue)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\SelraVex\\FENSANIX\\Checked"))
                {
                    string raw = Convert.ToString(key?.GetValue(app));
                    return string.IsNullOrEmpty(raw) ? defaultValue : raw == "1";
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static void SaveChecked(string app, bool value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\SelraVex\\FENSANIX\\Checked"))
                {
                    key.SetValue(app, value ? "1" : "0");
                }
            }
            catch (Exception) { }
        }

        // 上次使用的字段值（HKCU\...\HS_QDSZ\Last）。
        private const string LastPath = "Software\\SelraVex\\FENSANIX\\Last";

        /// <summary>
        /// Returns every value under the Last key except the serialized strip rows, with ordinal
        /// keys; a missing key gives an empty dictionary, and an error partway keeps the entries
        /// read so far.
        /// </summary>
        public static Dictionary<string, string> LoadLastValues()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(LastPath))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetValueNames().Where(n => n != ZtRowsName))
                        {
                            values[name] = Convert.ToString(key.GetValue(name)) ?? string.Empty;
                        }
                    }
                }
            }
            catch (Exception) { }
            return values;
        }

        // 上次应用的综投切割规则。
        private const string ZtRowsName = "*ZtRows";
        private const string ZtPresetsName = "ZtPresets";
        private const string ZtRecentName = "ZtRecent";

        /// <summary>
        /// Returns null, not an empty list, when no rows entry exists, its text is empty, or
        /// reading or deserializing throws.
        /// </summary>
        public static List<StripRow> LoadLastZt()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(LastPath))
                {
                    string raw = Convert.ToString(key?.GetValue(ZtRowsName));
                    if (string.IsNullOrEmpty(raw))
                    {
                        return null;
                    }
                    return StripSettings.Deserialize(raw);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both lists are stored as plain values in the main key; a missing value reads as an empty
        /// string, which decodes to an empty list.
        /// </summary>
        public static List<QdszZtPreset> LoadZtPresets() => QdszZtPresets.Decode(ReadValue(ZtPresetsName));
        public static void SaveZtPresets(IEnumerable<QdszZtPreset> presets) => WriteValue(ZtPresetsName, QdszZtPresets.Encode(presets));
        public static List<QdszZtPreset> LoadZtRecent() => QdszZtPresets.Decode(ReadValue(ZtRecentName));
        public static void SaveZtRecent(IEnumerable<QdszZtPreset> recent) => WriteValue(ZtRecentName, QdszZtPresets.Encode(recent));

        private static string ReadValue(string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    return Convert.ToString(key?.GetValue(name)) ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void WriteValue(string name, string value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception) { }
        }

        // 把当前各卡片的值整体替换到 Last 下（先删旧 key 再写，避免改名字段后残留旧值）。
        public static void SaveLast(IReadOnlyDictionary<string, string> values, IReadOnlyList<StripRow> ztRows)
        {
            try
            {
                // Deleting the whole subkey first removes names that are absent from values; the
                // false argument keeps a missing subkey from throwing. If a later write fails, the
                // subkey stays empty or partly written.
                Registry.CurrentUser.DeleteSubKeyTree(LastPath, false);
                using (var key = Registry.CurrentUser.CreateSubKey(LastPath))
                {
                    foreach (var kv in values)
                    {
                        key.SetValue(kv.Key, kv.Value);
                    }
                    // Written after the field values, so it overwrites a field that has the same
                    // name; with null rows no entry is written, and LoadLastZt then returns null.
                    if (ztRows != null)
                    {
                        key.SetValue(ZtRowsName, StripSettings.Serialize(ztRows));
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Starts from the property defaults and overwrites them from the registry; an exception
        /// stops reading but keeps the fields already read.
        /// </summary>
        public static QdszSettings Load()
        {
            var settings = new QdszSettings();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        settings.FollowSelection = string.Equals(Convert.ToString(key.GetValue("FollowSelection")), "1", StringComparison.Ordinal);
                        settings.LiveUpdate = string.Equals(Convert.ToString(key.GetValue("LiveUpdate")), "1", StringComparison.Ordinal);
                        settings.HidePick = !string.Equals(Convert.ToString(key.GetValue("HidePick")), "0", StringComparison.Ordinal);
                        settings.Continuous = string.Equals(Convert.ToString(key.GetValue("Continuous")), "1", StringComparison.Ordinal);
                        var parts = (Convert.ToString(key.GetValue("Bounds")) ?? string.Empty).Split(',');
                        // The rectangle must be exactly four integers, as Save writes it:
                        // "10,20,300,400" becomes Rectangle(10, 20, 300, 400), while "10,20,300"
                        // or "10,x,300,400" leaves Bounds null.
                        if (parts.Length == 4 && parts.All(p => int.TryParse(p, out _)))
                        {
                            int[] v = parts.Select(int.Parse).ToArray();
                            settings.Bounds = new Rectangle(v[0], v[1], v[2], v[3]);
                        }
                    }
                }

                // 图层过滤条件与其它功能共用 NumberFilter\LastFilter
                using (var key = Registry.CurrentUser.OpenSubKey(FilterPath))
                {
                    // The filter is read even when the main key is missing, because it lives under
                    // its own key.
                    settings.Filter = Convert.ToString(key?.GetValue("LastFilter")) ?? string.Empty;
                }
            }
            catch (Exception)
            {
                // 读取失败使用默认
            }

            return settings;
        }

        /// <summary>
        /// Writes each flag as "1" or "0", the form Load expects; both keys are created if missing,
        /// and a failure partway leaves the earlier values written.
        /// </summary>
        public void Save()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("FollowSelection", FollowSelection ? "1" : "0");
                    key.SetValue("LiveUpdate", LiveUpdate ? "1" : "0");
                    key.SetValue("HidePick", HidePick ? "1" : "0");
                    key.SetValue("Continuous", Continuous ? "1" : "0");
                    if (Bounds.HasValue)
                    {
                        var rect = Bounds.Value;
                        key.SetValue("Bounds", string.Format("{0},{1},{2},{3}", rect.X, rect.Y, rect.Width, rect.Height));
                    }
                }

                using (var key = Registry.CurrentUser.CreateSubKey(FilterPath))
                {
                    key.SetValue("LastFilter", Filter);
                }
            }
            catch (Exception)
            {
                // 保存失败不影响主流程
            }
        }
    }
}
