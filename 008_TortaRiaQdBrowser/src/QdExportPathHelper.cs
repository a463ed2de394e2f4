/*
 * Picks an export path that does not overwrite an existing file by appending _1, _2 and so on to
 * the file name.
 */
using System.IO;

namespace TortaRia.QdBrowser
{
    public static class QdExportPathHelper
    {
        public static string NextAvailablePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return path;
            }
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // Example: if report.xlsx exists, report_1.xlsx is tried next, then report_2.xlsx.
            for (int suffix = 1; suffix < int.MaxValue; suffix++)
            {
                string candidate = Path.Combine(directory, string.Format("{0}_{1}{2}", name, suffix, extension));
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return path;
        }
    }
}
