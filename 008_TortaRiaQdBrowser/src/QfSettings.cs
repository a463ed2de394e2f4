/*
 * Holds option strings keyed by short codes. Each instance starts from built-in defaults and lays
 * the supplied pairs over them, and the values persist under a current-user registry key. Load
 * turns every value under that key into a pair and returns Default when the key is absent. Save
 * writes back every held pair, including untouched defaults and "Initialized". No public member
 * changes an instance after construction; With returns a new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public sealed class QfSettings
    {
        public const string RegistryPath = @"Software\HS_Toolbox\HS_QF";

        /// <summary>
        /// Fixes the order Keys reports. "Initialized" is absent, so Keys never includes it.
        /// </summary>
        private static readonly string[] OrderedKeys =
        {
            "E1", "E2", "A1", "A21", "A31", "A2", "A86", "A87", "A3", "A4", "A04", "A05", "A5", "A6", "A7", "A8", "A10", "A11", "A112",
            "A12", "A13", "A14", "A41", "A42", "A85", "A84", "A43", "A44", "A45", "A46", "A82", "A47", "A78", "A48", "A49", "A60",
            "A61", "A62", "A622", "A83", "A63", "A81", "A64", "A65", "A66", "A67", "A79", "A80", "A68", "A12R", "A69", "A70", "A71",
            "A72", "A73", "A74", "A75", "A76", "A77",
        };

        /// <summary>
        /// Covers every entry in OrderedKeys plus "Initialized", so Get on a listed key always
        /// finds a value.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultValues = new(StringComparer.Ordinal)
        {
            ["Initialized"] = "1", ["E1"] = "1", ["E2"] = "0", ["A1"] = "1", ["A21"] = "0", ["A31"] = "0", ["A2"] = "0",
            ["A86"] = "1", ["A87"] = "0", ["A3"] = "0", ["A4"] = "", ["A04"] = "", ["A05"] = "0", ["A5"] = "0", ["A6"] = "0",
            ["A7"] = "1", ["A8"] = "0", ["A10"] = "0", ["A11"] = "1", ["A112"] = "0", ["A12"] = "0", ["A13"] = "1", ["A14"] = "0",
            ["A41"] = "1", ["A42"] = "1", ["A85"] = "0", ["A84"] = "0", ["A43"] = "0", ["A44"] = "0", ["A45"] = "50", ["A46"] = "1",
            ["A82"] = "0", ["A47"] = "0", ["A78"] = "0", ["A48"] = "0", ["A49"] = "0", ["A60"] = "0", ["A61"] = "", ["A62"] = "",
            ["A622"] = "0", ["A83"] = "0", ["A63"] = "0", ["A81"] = "0", ["A64"] = "0", ["A65"] = "0", ["A66"] = "0", ["A67"] = "1",
            ["A79"] = "0", ["A80"] = "20", ["A68"] = "0", ["A12R"] = "2000", ["A69"] = "60", ["A70"] = "1", ["A71"] = "0", ["A72"] = "0",
            ["A73"] = "0", ["A74"] = "0", ["A75"] = "0", ["A76"] = "0", ["A77"] = "3",
        };

        public static QfSettings Default { get; } = new(Array.Empty<KeyValuePair<string, string>>());

        private readonly Dictionary<string, string> values;

        public QfSettings(IEnumerable<KeyValuePair<string, string>> values)
        {
            // Copying the defaults per instance keeps the shared static dictionary unchanged.
            this.values = DefaultValues.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // Later pairs overwrite defaults and any earlier duplicate, null becomes empty, and
            // keys outside the defaults are kept.
            foreach (var pair in values) this.values[pair.Key] = pair.Value ?? string.Empty;
        }

        public IReadOnlyList<string> Keys => OrderedKeys;

        public string Get(string key, string fallback = "") => values.TryGetValue(key, out var value) ? value : fallback;

        /// <summary>
        /// Current values come first and the new pairs after, so the constructor lets the new pairs
        /// win.
        /// </summary>
        public QfSettings With(params (string Key, string Value)[] pairs) => new(values.Select(pair => pair).Concat(pairs.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value))));

        public static QfSettings Load()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key == null) return Default;
            var pairs = new List<KeyValuePair<string, string>>();
            // Non-string registry values are stored as their ToString text.
            foreach (var name in key.GetValueNames()) pairs.Add(new KeyValuePair<string, string>(name, key.GetValue(name)?.ToString() ?? string.Empty));
            return new QfSettings(pairs);
        }

        public void Save()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key == null) return;
            // Each value is passed as a string, so it is written as a string value, even for
            // numeric options.
            foreach (var pair in values) key.SetValue(pair.Key, pair.Value ?? string.Empty);
        }
    }
}
