using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Header handling shared by the CSV readers, and the palette-title row of the menu CSV: a row
    /// whose 类型 is 标题 names the palette in its 显示名称 (or 一级菜单) column.
    /// </summary>
    public static class ToolboxCsvMenuMetadata
    {
        private const string PaletteTitleType = "标题";

        /// <summary>
        /// Maps each trimmed header to its column, case-insensitively; the first of two equal
        /// headers wins.
        /// </summary>
        public static IReadOnlyDictionary<string, int> CreateHeaderMap(string headerLine)
        {
            var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var fields = CsvLineParser.Split(headerLine);
            for (var index = 0; index < fields.Count; index++)
            {
                var name = fields[index].Trim();
                if (name.Length > 0 && !headers.ContainsKey(name))
                {
                    headers.Add(name, index);
                }
            }
            return headers;
        }

        public static bool IsPaletteTitleRow(IReadOnlyDictionary<string, int> headers, IReadOnlyList<string> fields)
        {
            return string.Equals(FirstValue(headers, fields, "类型"), PaletteTitleType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries each header alias in order and returns the first non-blank trimmed value; unknown
        /// headers or short rows give an empty string, never null.
        /// </summary>
        public static string FirstValue(IReadOnlyDictionary<string, int> headers, IReadOnlyList<string> fields, params string[] names)
        {
            foreach (var name in names)
            {
                if (!headers.TryGetValue(name, out var index) || index < 0 || index >= fields.Count) continue;
                var value = fields[index];
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// The title from the first palette-title row of the menu CSV; a missing file, no such row
        /// or a blank title gives the default.
        /// </summary>
        public static string LoadPaletteTitle(string path, string defaultTitle)
        {
            if (!File.Exists(path)) return defaultTitle;
            var lines = WindowsTextDecoder.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            if (lines.Count == 0) return defaultTitle;
            var headers = CreateHeaderMap(lines[0]);
            foreach (var line in lines.Skip(1))
            {
                var fields = CsvLineParser.Split(line);
                if (!IsPaletteTitleRow(headers, fields)) continue;
                var title = FirstValue(headers, fields, "显示名称", "一级菜单");
                if (title.Length > 0) return title;
            }
            return defaultTitle;
        }
    }
}
