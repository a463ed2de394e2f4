/*
 * Reads a command list from CSV into entries made of category, alias, full command and
 * description. The first non-blank line is the header. For each field, several alternative header
 * names are tried in order. Data rows that give no alias through the headers are read by column
 * position instead. Rows without both an alias and a description are dropped. A missing file, or
 * one with only blank lines, gives the shared Empty catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaRia.AsdToolbox
{
    public sealed class CommandCatalog
    {
        private CommandCatalog(IReadOnlyList<CommandCatalogEntry> entries)
        {
            Entries = entries;
        }

        /// <summary>
        /// One shared empty instance, returned both for a missing file and for input with no
        /// non-blank lines.
        /// </summary>
        public static CommandCatalog Empty { get; } = new(Array.Empty<CommandCatalogEntry>());

        public IReadOnlyList<CommandCatalogEntry> Entries { get; }

        public int Count => Entries.Count;

        public static CommandCatalog Load(string path)
        {
            if (!File.Exists(path))
            {
                return Empty;
            }

            return FromLines(WindowsTextDecoder.ReadAllLines(path));
        }

        public static CommandCatalog FromLines(IEnumerable<string> sourceLines)
        {
            // Blank lines are removed before the header is chosen, so leading blank lines do not
            // push the header down.
            var lines = sourceLines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            if (lines.Count == 0)
            {
                return Empty;
            }

            var headers = ToolboxCsvMenuMetadata.CreateHeaderMap(lines[0]);
            var entries = new List<CommandCatalogEntry>();
            foreach (var line in lines.Skip(1))
            {
                var fields = CsvLineParser.Split(line);
                // Header rows repeated inside the data are skipped.
                if (fields.Count == 0 || IsHeaderRow(fields))
                {
                    continue;
                }

                // Each value is the first non-blank cell among the candidate header names, in the
                // order listed.
                var category = FirstValue(headers, fields, "类目", "类别", "分类", "Category");
                var alias = FirstValue(headers, fields, "简化命令", "快捷键", "命令", "Alias", "ShortCommand");
                var command = FirstValue(headers, fields, "完整命令", "原命令", "Cmd", "Command", "FullCommand");
                var description = FirstValue(headers, fields, "功能", "说明", "备注", "Description");

                if (string.IsNullOrWhiteSpace(alias))
                {
                    // With four or more cells, columns 0 to 3 are used, and column 0 becomes the
                    // category only if the headers gave none. With three cells, category keeps its
                    // header value. With fewer cells, alias stays empty and the row is dropped.
                    if (fields.Count >= 4)
                    {
                        category = string.IsNullOrWhiteSpace(category) ? fields[0].Trim() : category;
                        alias = fields[1].Trim();
                        command = fields[2].Trim();
                        description = fields[3].Trim();
                    }
                    else if (fields.Count >= 3)
                    {
                        alias = fields[0].Trim();
                        command = fields[1].Trim();
                        description = fields[2].Trim();
                    }
                }

                // Without a command, the alias doubles as the command.
                if (string.IsNullOrWhiteSpace(command))
                {
                    command = alias;
                }

                // A row with an alias but an empty description is dropped.
                if (!string.IsNullOrWhiteSpace(alias) && !string.IsNullOrWhiteSpace(description))
                {
                    entries.Add(new CommandCatalogEntry(
                        category.Trim(),
                        alias.Trim(),
                        command.Trim(),
                        description.Trim()));
                }
            }

            return new CommandCatalog(entries);
        }

        /// <summary>
        /// Header indexes beyond a short row are ignored rather than throwing. Returns an empty
        /// string instead of null, so the Trim calls in FromLines never see null.
        /// </summary>
        private static string FirstValue(
            IReadOnlyDictionary<string, int> headers,
            IReadOnlyList<string> fields,
            params string[] names)
        {
            foreach (var name in names)
            {
                if (headers.TryGetValue(name, out var index) &&
                    index >= 0 &&
                    index < fields.Count)
                {
                    var value = fields[index];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A row counts as a header only if it has both an alias-header cell and a command-header
        /// cell, compared after trimming and ignoring case.
        /// </summary>
        private static bool IsHeaderRow(IReadOnlyList<string> fields)
        {
            return fields.Any(field => IsAny(field, "简化命令", "Alias")) &&
                fields.Any(field => IsAny(field, "完整命令", "Command", "FullCommand"));
        }

        private static bool IsAny(string value, params string[] expected)
        {
            var trimmed = value.Trim();
            return expected.Any(item => string.Equals(trimmed, item, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class CommandCatalogEntry
    {
        public CommandCatalogEntry(string category, string alias, string command, string description)
        {
            Category = category;
            Alias = alias;
            Command = command;
            Description = description;
        }

        public string Category { get; }

        public string Alias { get; }

        public string Command { get; }

        public string Description { get; }
    }
}
