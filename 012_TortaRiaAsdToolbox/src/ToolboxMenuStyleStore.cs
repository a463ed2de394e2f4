using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Colours for menu entries: those the menu CSV gives a row (前景色/背景色), found by path,
    /// then command, then title, and else those of the chosen colour style for groups and commands.
    /// A path joins the menu levels' titles with "/".
    /// </summary>
    public sealed class ToolboxMenuStyleStore
    {
        /// <summary>
        /// Group and command colours of each colour style. Style 0 keeps the rows' own colours.
        /// </summary>
        private static readonly ToolboxMenuStyle[][] Styles =
        {
            new ToolboxMenuStyle[] { null, null },
            new[] { new ToolboxMenuStyle("White", "34,41,51", null, string.Empty), new ToolboxMenuStyle("Gainsboro", "52,62,75", null, string.Empty) },
            new[] { new ToolboxMenuStyle("White", "42,68,92", null, string.Empty), new ToolboxMenuStyle("32,45,58", "232,238,243", null, string.Empty) },
        };

        private readonly IReadOnlyList<Row> rows;
        private readonly ToolboxMenuStyle groupStyle;
        private readonly ToolboxMenuStyle commandStyle;

        private ToolboxMenuStyleStore(IReadOnlyList<Row> rows, ToolboxMenuStyle groupStyle, ToolboxMenuStyle commandStyle)
        {
            this.rows = rows;
            this.groupStyle = groupStyle;
            this.commandStyle = commandStyle;
        }

        public static int StyleCount => Styles.Length;

        public static ToolboxMenuStyleStore Empty { get; } = new ToolboxMenuStyleStore(Array.Empty<Row>(), null, null);

        /// <summary>
        /// The row colours of the menu CSV, if it exists, with the colour style chosen now.
        /// </summary>
        public static ToolboxMenuStyleStore Load(string menuCsvPath)
        {
            var style = Styles[ToolboxColorStyleSettings.LoadStyleIndex()];
            return new ToolboxMenuStyleStore(File.Exists(menuCsvPath) ? ReadRows(menuCsvPath) : Array.Empty<Row>(), style[0], style[1]);
        }

        /// <summary>
        /// The same tree with each entry's colours: a CSV row's first, then the entry's own, then
        /// the colour style's.
        /// </summary>
        public IReadOnlyList<ToolboxMenuNode> ApplyTo(IReadOnlyList<ToolboxMenuNode> nodes)
        {
            return ApplyTo(nodes, string.Empty);
        }

        /// <summary>
        /// A CSV row's colours, else the colour style's command colours, else null.
        /// </summary>
        public ToolboxMenuStyle Find(string title, string command, string path)
        {
            return FindRow(title, command, path) ?? commandStyle;
        }

        private IReadOnlyList<ToolboxMenuNode> ApplyTo(IReadOnlyList<ToolboxMenuNode> nodes, string parentPath)
        {
            return nodes.Select(node =>
            {
                var path = parentPath.Length == 0 ? node.Title : parentPath + "/" + node.Title;
                var style = FindRow(node.Title, node.Command, path) ?? node.Style ?? (node.IsGroup ? groupStyle : commandStyle);
                return node.WithChildrenAndStyle(ApplyTo(node.Children, path), style);
            }).ToList();
        }

        private ToolboxMenuStyle FindRow(string title, string command, string path)
        {
            return (rows.FirstOrDefault(row => Same(row.Path, path))
                ?? rows.FirstOrDefault(row => Same(row.Command, command))
                ?? rows.FirstOrDefault(row => Same(row.Title, title)))?.Style;
        }

        private static bool Same(string value, string other)
        {
            return !string.IsNullOrWhiteSpace(value) && string.Equals(value, other?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rows with colours, titled as the menu parser titles them: a third level takes its
        /// display name when it has one.
        /// </summary>
        private static IReadOnlyList<Row> ReadRows(string path)
        {
            var lines = WindowsTextDecoder.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            if (lines.Count == 0) return Array.Empty<Row>();
            var headers = ToolboxCsvMenuMetadata.CreateHeaderMap(lines[0]);
            var result = new List<Row>();
            foreach (var line in lines.Skip(1))
            {
                var fields = CsvLineParser.Split(line);
                if (ToolboxCsvMenuMetadata.IsPaletteTitleRow(headers, fields)) continue;
                var style = new ToolboxMenuStyle(ToolboxCsvMenuMetadata.FirstValue(headers, fields, "前景色"), ToolboxCsvMenuMetadata.FirstValue(headers, fields, "背景色"), null, string.Empty);
                if (style.IsEmpty) continue;
                var third = ToolboxCsvMenuMetadata.FirstValue(headers, fields, "三级菜单");
                var display = ToolboxCsvMenuMetadata.FirstValue(headers, fields, "显示名称", "功能");
                var titles = new[]
                {
                    ToolboxCsvMenuMetadata.FirstValue(headers, fields, "一级菜单"),
                    ToolboxCsvMenuMetadata.FirstValue(headers, fields, "二级菜单"),
                    third.Length > 0 && display.Length > 0 ? display : third,
                }.Where(title => title.Length > 0).ToArray();
                if (titles.Length == 0) continue;
                var command = ToolboxCsvMenuMetadata.FirstValue(headers, fields, "命令", "原命令", "Cmd", "简化命令");
                result.Add(new Row(string.Join("/", titles), command, titles[titles.Length - 1], style));
            }
            return result;
        }

        private sealed class Row
        {
            public Row(string path, string command, string title, ToolboxMenuStyle style)
            {
                Path = path;
                Command = command;
                Title = title;
                Style = style;
            }

            public string Path { get; }
            public string Command { get; }
            public string Title { get; }
            public ToolboxMenuStyle Style { get; }
        }
    }
}
