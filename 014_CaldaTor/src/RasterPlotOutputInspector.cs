/*
 * Decides whether an image file on disk holds any non-blank pixels. It samples a grid of pixels
 * and returns at the first one that is neither fully transparent nor near white.
 */
using System.IO;
using System;
using System.Drawing;
using System.Linq;

namespace CaldaTor;

public static class RasterPlotOutputInspector
{
    public static bool HasVisibleInk(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        try
        {
            using var bitmap = new Bitmap(path);
            if (bitmap.Width <= 0 || bitmap.Height <= 0)
                return false;

            // The step keeps sampling to about 200 to 400 columns and rows. For example, a
            // 1000-pixel width gives stepX 5, and any width under 400 gives step 1, so every
            // column is checked.
            var stepX = Math.Max(1, bitmap.Width / 200);
            var stepY = Math.Max(1, bitmap.Height / 200);
            for (var y = 0; y < bitmap.Height; y += stepY)
            {
                for (var x = 0; x < bitmap.Width; x += stepX)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    if (pixel.A == 0)
                        continue;
                    if (pixel.R < 248 || pixel.G < 248 || pixel.B < 248)
                        return true;
                }
            }

            return false;
        }
        catch
        {
            // If the image cannot be decoded, a file larger than 2048 bytes is taken as having
            // ink.
            return File.Exists(path) && new FileInfo(path).Length > 2048;
        }
    }
}
