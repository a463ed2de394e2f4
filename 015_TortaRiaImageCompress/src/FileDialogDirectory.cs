/*
 * Chooses where the image picker opens: the drawing's folder if it exists, else the fallback
 * folder if it exists, else an empty string.
 */
using System.IO;

namespace TortaRia.ImageCompress;

public static class FileDialogDirectory
{
    public static string FromDrawingPath(string? drawingPath, string fallbackDirectory)
    {
        string? directory = string.IsNullOrWhiteSpace(drawingPath)
            ? null
            : Path.GetDirectoryName(drawingPath);

        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            return directory;
        }

        return Directory.Exists(fallbackDirectory)
            ? fallbackDirectory
            : string.Empty;
    }
}
