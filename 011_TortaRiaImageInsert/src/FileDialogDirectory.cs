/*
 * Picks the folder a file dialog opens in: the drawing's folder if the path is set and the folder
 * exists, otherwise the fallback folder if it exists, otherwise an empty string.
 */
using System.IO;

namespace TortaRia.ImageInsert
{
    public static class FileDialogDirectory
    {
        public static string FromDrawingPath(string drawingPath, string fallbackDirectory)
        {
            string drawingDirectory = string.IsNullOrWhiteSpace(drawingPath)
                ? string.Empty
                : Path.GetDirectoryName(drawingPath);

            if (!string.IsNullOrWhiteSpace(drawingDirectory) && Directory.Exists(drawingDirectory))
            {
                return drawingDirectory;
            }

            return Directory.Exists(fallbackDirectory) ? fallbackDirectory : string.Empty;
        }
    }
}
