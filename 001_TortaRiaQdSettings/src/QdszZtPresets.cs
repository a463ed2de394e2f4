/*
 * Converts named strip-row sets to and from a single registry string and maintains two lists of
 * them: named presets and recently applied sets. Every operation returns a new list instead of
 * reordering its input, while Save and AddRecent clone the rows they store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdSettings
{
    // 综投（ZT）历史规则：
    //   预设：用户命名、持久化（另存同名=覆盖）
    //   最近：自动累积已应用过的规则，去重 + 只保留最近 10 个
    //
    //   存注册表 ZtPresets / ZtRecent，格式
    //     <名称>0x1F<规则串>  多个之间用 0x1E 分隔（0x1E/0x1F 均非图层名合法字符）
    //   解码宽容：缺少名称分隔符 / 空规则集 → 跳过该条，不拖垮其余项。
    public static class QdszZtPresets
    {
        public const int RecentLimit = 10;

        private const char ItemSeparator = (char)0x1E;
        private const char NameSeparator = (char)0x1F;

        /// <summary>
        /// The name is cleaned first so it cannot add a separator; an empty input gives an empty
        /// string.
        /// </summary>
        public static string Encode(IEnumerable<QdszZtPreset> presets)
        {
            return string.Join(ItemSeparator.ToString(),
                presets.Select(p => CleanName(p.Name) + NameSeparator + StripSettings.Serialize(p.Rows)));
        }

        public static List<QdszZtPreset> Decode(string raw)
        {
            var result = new List<QdszZtPreset>();
            foreach (string item in (raw ?? string.Empty).Split(ItemSeparator))
            {
                // Only the first 0x1F splits the item, so all text after it goes to the rows
                // deserializer; an empty raw string yields one empty item, which is skipped here.
                int sep = item.IndexOf(NameSeparator);
                if (sep < 0)
                {
                    continue;
                }

                List<StripRow> rows = StripSettings.Deserialize(item.Substring(sep + 1));
                if (StripSettings.IsEmpty(rows))
                {
                    continue;
                }

                result.Add(new QdszZtPreset(item.Substring(0, sep), rows));
            }

            return result;
        }

        /// <summary>
        /// Example: "  a\r\nb " becomes "a b": the newline turns into a space, the carriage return
        /// is dropped, and the ends are trimmed; null gives an empty string.
        /// </summary>
        public static string CleanName(string name)
        {
            return (name ?? string.Empty)
                .Replace(ItemSeparator, ' ')
                .Replace(NameSeparator, ' ')
                .Replace('\n', ' ')
                .Replace("\r", string.Empty)
                .Trim();
        }

        // 另存：同名原位覆盖；否则新建插到最前面
        public static List<QdszZtPreset> Save(
            IReadOnlyList<QdszZtPreset> presets,
            string name,
            IReadOnlyList<StripRow> rows)
        {
            name = CleanName(name);
            var result = presets.ToList();
            // Cloning keeps later edits to the caller's rows out of the saved preset.
            var cleanRows = rows.Select(r => r.Clone()).ToList();
            int index = result.FindIndex(p => string.Equals(p.Name, name, StringComparison.Ordinal));
            if (index >= 0)
            {
                result[index] = new QdszZtPreset(name, cleanRows);
            }
            else
            {
                result.Insert(0, new QdszZtPreset(name, cleanRows));
            }

            return result;
        }

        public static List<QdszZtPreset> Rename(IReadOnlyList<QdszZtPreset> presets, string oldName, string newName)
        {
            newName = CleanName(newName);
            // Drops any other preset already named newName, so the rename replaces it: A, B, C
            // renamed from A to B gives A, C, then B, C. oldName is compared without cleaning.
            var result = presets
                .Where(p => !string.Equals(p.Name, newName, StringComparison.Ordinal)
                            || string.Equals(p.Name, oldName, StringComparison.Ordinal))
                .ToList();
            // The presets are renamed in place, and they are the same objects as in the input
            // list, so that list shows the new name as well.
            foreach (QdszZtPreset preset in result.Where(p => string.Equals(p.Name, oldName, StringComparison.Ordinal)))
            {
                preset.Name = newName;
            }

            return result;
        }

        public static List<QdszZtPreset> Delete(IReadOnlyList<QdszZtPreset> presets, string name)
        {
            return presets.Where(p => !string.Equals(p.Name, name, StringComparison.Ordinal)).ToList();
        }

        // 最近：把这次应用过的规则集放到最前面，去重 + 截断到 RecentLimit 条
        public static List<QdszZtPreset> AddRecent(
            IReadOnlyList<QdszZtPreset> recent,
            IReadOnlyList<StripRow> rows)
        {
            if (StripSettings.IsEmpty(rows))
            {
                return recent.ToList();
            }

            // An earlier entry with the same rows is removed, so reapplying a set moves it to the
            // front; with 10 entries and a new set, the last one is cut off.
            var result = recent.Where(p => !StripSettings.SameRows(p.Rows, rows)).ToList();
            result.Insert(0, new QdszZtPreset(StripSettings.Summary(rows), rows.Select(r => r.Clone()).ToList()));
            return result.Take(RecentLimit).ToList();
        }
    }
}
