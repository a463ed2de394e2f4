/*
 * Stores per-user preferences under one registry key in HKEY_CURRENT_USER, kept apart from the
 * project JSON. Load starts from defaults and overwrites them with whatever stored values parse,
 * and Save writes them back. Both methods swallow every exception, so a missing or unreadable key
 * leaves the defaults in place and a failed write goes unnoticed. Booleans are stored as the
 * strings "1" and "0", and the window rectangle as four comma-separated integers.
 */
using System;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;

namespace TortaRia.JgManager
{
    /// <summary>
    /// 插件管家的轻量本地设置：不进项目 JSON（JSON 走 schemaVersion 流程），
    /// 用注册表保存用户偏好：夜间界面、行高、列宽、窗口位置/大小、收集时是否暂时收起窗口。
    /// </summary>
    public sealed class JgSettings
    {
        private const string RegistryPath = @"Software\SelraVex\ZalroRex";

        public bool UseDarkTheme { get; set; }
        public bool HideDuringPick { get; set; } = true;
        /// <summary>
        /// Zero means nothing is stored. Save skips values that are not positive, which leaves any
        /// previously stored value untouched.
        /// </summary>
        public int RowHeight { get; set; }
        public string ColumnWidths { get; set; } = string.Empty;
        public int DetailRowHeight { get; set; }
        /// <summary>
        /// Stays null until a valid four-part value is loaded or one is assigned. Save writes
        /// nothing while it is null.
        /// </summary>
        public Rectangle? Bounds { get; set; }

        public static JgSettings Load()
        {
            var result = new JgSettings();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null)
                        return result;
                    // Only the exact string "1" turns the dark theme on. Any other value,
                    // including a missing one, leaves it off.
                    result.UseDarkTheme = string.Equals(Convert.ToString(key.GetValue("DarkTheme")), "1", StringComparison.Ordinal);
                    //收集时收起窗口：默认勾上，只有明确存了 "0" 才关闭
                    result.HideDuringPick = !string.Equals(Convert.ToString(key.GetValue("HideWindowOnPick")), "0", StringComparison.Ordinal);
                    // Missing or unparsable values fall back to 0.
                    result.RowHeight = int.TryParse(Convert.ToString(key.GetValue("RowHeight")), out var rh) ? rh : 0;
                    result.ColumnWidths = Convert.ToString(key.GetValue("ColumnWidths")) ?? string.Empty;
                    // Read from the value name DetailRowHeight35, the same name that Save writes
                    // to.
                    result.DetailRowHeight = int.TryParse(Convert.ToString(key.GetValue("DetailRowHeight35")), out var dh) ? dh : 0;
                    var parts = (Convert.ToString(key.GetValue("Bounds")) ?? string.Empty).Split(',');
                    // Example: "10,20,800,600" gives X 10, Y 20, width 800 and height 600. Any
                    // other number of parts, or a part that is not an integer, leaves Bounds null.
                    if (parts.Length == 4 && parts.All(p => int.TryParse(p, out _)))
                    {
                        var n = parts.Select(int.Parse).ToArray();
                        result.Bounds = new Rectangle(n[0], n[1], n[2], n[3]);
                    }
                }
            }
            catch (Exception)
            {
                //注册表不可用：静默用默认值
            }
            return result;
        }

        public void Save()
        {
            try
            {
                // CreateSubKey opens the key, or creates it when it does not exist.
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // The two flags are always written. The other values are written only when
                    // set, so a zero or an empty value never overwrites a stored one.
                    key.SetValue("DarkTheme", UseDarkTheme ? "1" : "0");
                    key.SetValue("HideWindowOnPick", HideDuringPick ? "1" : "0");
                    if (RowHeight > 0)
                        key.SetValue("RowHeight", RowHeight.ToString());
                    if (!string.IsNullOrEmpty(ColumnWidths))
                        key.SetValue("ColumnWidths", ColumnWidths);
                    if (DetailRowHeight > 0)
                        key.SetValue("DetailRowHeight35", DetailRowHeight.ToString());
                    if (Bounds.HasValue)
                    {
                        var r = Bounds.Value;
                        key.SetValue("Bounds", $"{r.X},{r.Y},{r.Width},{r.Height}");
                    }
                }
            }
            catch (Exception)
            {
                //注册表写失败不影响界面
            }
        }
    }

    /// <summary>收集阶段拾取类型。</summary>
    public enum JgPickKind
    {
        NameText = 0,
        Linetype = 1,
        Layers = 2,
        Region = 3,
        ShowRegion = 4,
        ApplyLayers = 5,
        Detail = 6,
        BlockName = 7,
        BlockScan = 8,
        BlockInsert = 9,
        BlockItk = 10,
    }
}
