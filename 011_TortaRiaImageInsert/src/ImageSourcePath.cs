/*
 * Chooses the source path stored in an image definition. If the image lies under the drawing's
 * folder, it becomes a path relative to that folder, prefixed with ".\". With drawing
 * D:\job\plan.dwg, D:\job\img\a.png becomes .\img\a.png. D:\other\a.png, a blank drawing path or
 * any path error keeps the input unchanged.
 */
using System;
using System.IO;

namespace TortaRia.ImageInsert
{
    public static class ImageSourcePath
    {
        public static string ForImageDef(string imagePath, string drawingPath)
        {
            if (string.IsNullOrWhiteSpace(imagePath) || string.IsNullOrWhiteSpace(drawingPath))
            {
                return imagePath;
            }

            try
            {
                string imageFullPath = Path.GetFullPath(imagePath);
                string drawingDirectory = Path.GetDirectoryName(Path.GetFullPath(drawingPath));
                if (string.IsNullOrWhiteSpace(drawingDirectory))
                {
                    return imagePath;
                }
                // The trailing separator stops D:\job from matching D:\jobs\a.png, and the prefix
                // test ignores case.
                string directoryWithSeparator = EnsureTrailingSeparator(drawingDirectory);
                if (!imageFullPath.StartsWith(directoryWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    return imagePath;
                }

                string relativePath = imageFullPath.Substring(directoryWithSeparator.Length);
                return ".\\" + relativePath;
            }
            catch
            {
                return imagePath;
            }
        }

        private static string EnsureTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                   path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + Path.DirectorySeparatorChar;
        }
    }
}
