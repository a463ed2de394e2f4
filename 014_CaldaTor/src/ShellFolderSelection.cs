/*
 * Filters candidate file paths down to existing files that sit directly in the given folder. It
 * returns their full paths in input order, with case-insensitive duplicates removed. Bad input or
 * any failure yields an empty array rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CaldaTor;

public static class ShellFolderSelection
{
    public static string[] Prepare(string folderPath, IEnumerable<string> candidates)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || candidates == null)
            return Array.Empty<string>();

        try
        {
            var folder = Path.GetFullPath(folderPath);
            if (!Directory.Exists(folder))
                return Array.Empty<string>();

            var selected = new List<string>();
            // Compared without regard to case, so two paths that differ only in letter case are
            // kept once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                // A malformed candidate path skips only that entry, not the whole selection.
                try
                {
                    var path = Path.GetFullPath(candidate);
                    var parent = Path.GetDirectoryName(path);
                    // Only direct children pass this test, because files in subfolders have a
                    // different parent directory.
                    if (File.Exists(path)
                        && string.Equals(parent, folder, StringComparison.OrdinalIgnoreCase)
                        && seen.Add(path))
                    {
                        selected.Add(path);
                    }
                }
                catch
                {
                }
            }

            return selected.ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
