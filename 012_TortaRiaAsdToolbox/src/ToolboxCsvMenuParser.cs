/*
 * Builds a three-level menu tree from a CSV file whose first non-blank line is the header row.
 * Each later row is split into fields, which are read by header name. The row is then attached
 * under its first-level title, then its second-level title, then a leaf for its third level. Nodes
 * whose trimmed titles match, ignoring case, are merged through per-level lookup dictionaries.
 * MutableNode holds the tree while later rows may still amend earlier nodes, and ToImmutable turns
 * it into ToolboxMenuNode objects at the end. A missing or blank file yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaRia.AsdToolbox
{
    public static class ToolboxCsvMenuParser
    {
        public static IReadOnlyList<ToolboxMenuNode> Load(string path)
        {
            if (!File.Exists(path)) return Array.Empty<ToolboxMenuNode>();
            // Blank lines are dropped before the header is taken, so the header is the first line
            // with content.
            var lines = WindowsTextDecoder.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            if (lines.Count == 0) return Array.Empty<ToolboxMenuNode>();
            var headers = ToolboxCsvMenuMetadata.CreateHeaderMap(lines[0]);
            var roots = new List<MutableNode>();
            // The lookup ignores case, so rows titled "Tools" and "tools" land in one root, while
            // roots keeps the order in which titles were first seen.
            var lookup = new Dictionary<string, MutableNode>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var fields = CsvLineParser.Split(line);
                if (ToolboxCsvMenuMetadata.IsPaletteTitleRow(headers, fields)) continue;
                var first = FirstValue(headers, fields, "一级菜单");
                var second = FirstValue(headers, fields, "二级菜单");
                var third = FirstValue(headers, fields, "三级菜单");
                var display = FirstValue(headers, fields, "显示名称", "功能");
                var command = FirstValue(headers, fields, "命令", "原命令", "Cmd", "简化命令");
                var middle = FirstValue(headers, fields, "中键链接");
                var itemType = FirstValue(headers, fields, "类型");
                // Rows without a first-level title are skipped.
                if (string.IsNullOrWhiteSpace(first)) continue;
                var root = GetOrAdd(roots, lookup, first, string.Empty, null);
                // A group-type row with only a first level makes the root a pure container and
                // clears its command. A style read from this row replaces any earlier one, but a
                // row with blank colour columns keeps the earlier style.
                if (IsGroupType(itemType) && string.IsNullOrWhiteSpace(second) && string.IsNullOrWhiteSpace(third))
                {
                    root.Command = string.Empty;
                    root.Style = ReadStyle(headers, fields) ?? root.Style;
                    continue;
                }
                // A row with only a first level overwrites the root's command and middle-click
                // link, so the last such row wins. The style comes from the first row that
                // supplied one.
                if (string.IsNullOrWhiteSpace(second))
                {
                    root.Command = command;
                    root.MiddleClickLink = middle;
                    root.Style = root.Style ?? ReadStyle(headers, fields);
                    continue;
                }
                // When a third level is present, the second-level node is only a container, so a
                // new one is created with no command and no style. Otherwise the row's command and
                // style seed it.
                var groupOnly = !string.IsNullOrWhiteSpace(third);
                var secondaryCommand = groupOnly ? string.Empty : command;
                var secondary = GetOrAdd(root.Children, root.ChildLookup, second, secondaryCommand, groupOnly ? null : ReadStyle(headers, fields));
                // For a two-level row, the command and link are reassigned even if the node
                // already existed, but an existing style is kept.
                if (string.IsNullOrWhiteSpace(third))
                {
                    secondary.Command = command;
                    secondary.MiddleClickLink = middle;
                    secondary.Style = secondary.Style ?? ReadStyle(headers, fields);
                    continue;
                }
                // The leaf title prefers the display-name column and falls back to the third-level
                // text. For example, third "Copy" with an empty display column gives "Copy". A
                // later row with the same leaf title reuses the first node, keeping its command
                // and style but taking the new middle-click link.
                var displayChild = string.IsNullOrWhiteSpace(display) ? third : display;
                var child = GetOrAdd(secondary.Children, secondary.ChildLookup, displayChild, command, ReadStyle(headers, fields));
                child.MiddleClickLink = middle;
            }
            return roots.Select(node => node.ToImmutable()).ToList();
        }

        private static MutableNode GetOrAdd(IList<MutableNode> target, IDictionary<string, MutableNode> lookup, string title, string command, ToolboxMenuStyle style)
        {
            // The title is trimmed before lookup and storage. Command and style only apply when
            // the node is new; a match that already exists is returned untouched.
            var key = title.Trim();
            if (lookup.TryGetValue(key, out var existing)) return existing;
            var node = new MutableNode(key, command.Trim(), style);
            lookup.Add(key, node);
            target.Add(node);
            return node;
        }

        private static ToolboxMenuStyle ReadStyle(IReadOnlyDictionary<string, int> headers, IReadOnlyList<string> fields)
        {
            var style = new ToolboxMenuStyle(FirstValue(headers, fields, "前景色"), FirstValue(headers, fields, "背景色"), null, string.Empty);
            // Returns null when both colour columns are blank, so the callers' ?? fallbacks keep
            // an earlier style.
            return style.IsEmpty ? null : style;
        }

        private static string FirstValue(IReadOnlyDictionary<string, int> headers, IReadOnlyList<string> fields, params string[] names)
        {
            // Names are tried in order and the first non-blank field wins, so an empty "命令" column
            // falls through to "原命令" and so on. Missing headers and rows shorter than the header's
            // index are passed over. The result is trimmed, or empty, never null.
            foreach (var name in names)
            {
                if (!headers.TryGetValue(name, out var index) || index < 0 || index >= fields.Count) continue;
                var value = fields[index];
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        private static bool IsGroupType(string value)
        {
            return string.Equals(value.Trim(), "分组", StringComparison.OrdinalIgnoreCase);
        }

        private sealed class MutableNode
        {
            public MutableNode(string title, string command, ToolboxMenuStyle style)
            {
                Title = title;
                Command = command;
                Style = style;
            }

            public string Title { get; }
            public string Command { get; set; }
            public string MiddleClickLink { get; set; } = string.Empty;
            public ToolboxMenuStyle Style { get; set; }
            public List<MutableNode> Children { get; } = new List<MutableNode>();
            public Dictionary<string, MutableNode> ChildLookup { get; } = new Dictionary<string, MutableNode>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Converts recursively, so the whole subtree becomes immutable in its current child
            /// order.
            /// </summary>
            public ToolboxMenuNode ToImmutable()
            {
                return new ToolboxMenuNode(Title, Command, Children.Select(child => child.ToImmutable()).ToList(), Style, MiddleClickLink);
            }
        }
    }
}
