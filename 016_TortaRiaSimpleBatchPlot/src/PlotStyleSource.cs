/*
 * Gathers CTB and STB style-sheet file names. SplitSearchPaths turns an environment-expanded,
 * semicolon-separated path string into distinct folders. ScanFolders lists the matching files in
 * each folder and normalizes the names through PlotStyleSelector.Clean. KeepStyleSheets filters an
 * existing list of names the same way. Folder problems go into an optional caller-supplied
 * collection instead of being thrown.
 */
namespace TortaRia.SimpleBatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>Collects CTB/STB plot style names from an AutoCAD plot-style search path.</summary>
    public static class PlotStyleSource
    {
        private static readonly string[] Extensions = { "*.ctb", "*.stb" };

        public static IReadOnlyList<string> SplitSearchPaths(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return Array.Empty<string>();
            }

            // Example: the input ` "C:\A" ;;c:\a` gives only C:\A, because empty entries are
            // removed, spaces and quotes are trimmed, and duplicates are matched ignoring case.
            return Environment.ExpandEnvironmentVariables(rawPath)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.Trim().Trim('"').Trim())
                .Where(path => path.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static IReadOnlyList<string> ScanFolders(
            IEnumerable<string> folders,
            ICollection<string> problems = null)
        {
            var names = new List<string>();

            foreach (var folder in folders)
            {
                // A missing folder is recorded, if a collection was passed in, and skipped.
                if (!Directory.Exists(folder))
                {
                    problems?.Add($"目录不存在: {folder}");
                    continue;
                }

                // A read error in one folder is recorded, and scanning goes on with the next
                // folder.
                try
                {
                    // Only file names are kept, so sheets with the same name in different folders
                    // collapse into one entry in Clean.
                    names.AddRange(Extensions
                        .SelectMany(pattern => Directory.GetFiles(folder, pattern))
                        .Select(Path.GetFileName)
                        .Where(name => !string.IsNullOrWhiteSpace(name)));
                }
                catch (Exception ex)
                {
                    problems?.Add($"读取目录失败: {folder} ({ex.Message})");
                }
            }

            return PlotStyleSelector.Clean(names);
        }

        public static IReadOnlyList<string> KeepStyleSheets(IEnumerable<string> names)
        {
            // Strips directory parts and surrounding spaces, then keeps only names ending in .ctb
            // or .stb, ignoring case.
            return PlotStyleSelector.Clean(names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => Path.GetFileName(name.Trim()))
                .Where(name => name.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) ||
                               name.EndsWith(".stb", StringComparison.OrdinalIgnoreCase)));
        }
    }
}
