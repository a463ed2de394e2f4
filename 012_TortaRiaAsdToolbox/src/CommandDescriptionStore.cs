/*
 * Builds a case-insensitive lookup from a command catalog, indexing each entry under both its
 * alias and its full command. Find never returns null: for a name that is not indexed, it returns
 * a placeholder description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.AsdToolbox
{
    public sealed class CommandDescription
    {
        /// <summary>
        /// Leaves Category empty.
        /// </summary>
        public CommandDescription(string alias, string command, string description)
            : this(string.Empty, alias, command, description)
        {
        }

        public CommandDescription(string category, string alias, string command, string description)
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

    public sealed class CommandDescriptionStore
    {
        private readonly Dictionary<string, CommandDescription> descriptions;

        private CommandDescriptionStore(Dictionary<string, CommandDescription> descriptions)
        {
            this.descriptions = descriptions;
        }

        public static CommandDescriptionStore Load(string path)
        {
            return FromCatalog(CommandCatalog.Load(path));
        }

        public static CommandDescriptionStore FromCatalog(CommandCatalog catalog)
        {
            // Lookups ignore case, so "line" and "LINE" find the same entry.
            var result = new Dictionary<string, CommandDescription>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in catalog.Entries)
            {
                var description = new CommandDescription(
                    entry.Category,
                    entry.Alias,
                    entry.Command,
                    entry.Description);
                // For duplicate keys the first entry wins. When the command was defaulted to the
                // alias in CommandCatalog, the second Add is skipped.
                Add(result, description.Alias, description);
                Add(result, description.Command, description);
            }

            return new CommandDescriptionStore(result);
        }

        public CommandDescription Find(string command)
        {
            // The query is trimmed before lookup. Null or blank queries go straight to the
            // fallback.
            if (!string.IsNullOrWhiteSpace(command) && descriptions.TryGetValue(command.Trim(), out var description))
            {
                return description;
            }

            // The untrimmed query is used as both alias and command, with a fixed description and
            // an empty category.
            return new CommandDescription(command, command, "说明待填写");
        }

        /// <summary>
        /// Counts keys, not entries; an entry whose alias and command differ counts twice.
        /// </summary>
        public int Count => descriptions.Count;

        /// <summary>
        /// Returns a copy of the keys taken at the time of the call.
        /// </summary>
        public IReadOnlyCollection<string> Keys => descriptions.Keys.ToArray();

        private static void Add(IDictionary<string, CommandDescription> target, string key, CommandDescription description)
        {
            if (!string.IsNullOrWhiteSpace(key) && !target.ContainsKey(key))
            {
                target.Add(key, description);
            }
        }
    }
}
