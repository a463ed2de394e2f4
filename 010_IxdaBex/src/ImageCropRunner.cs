using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IxdaBex;

/// <summary>
/// Cuts a pixel rectangle out of a photo, after its orientation tag is applied as ExifOrientation
/// says.
/// </summary>
public static class ImageCropRunner
{
    /// <summary>
    /// x and y are the rectangle's top-left pixel. The rectangle is clipped to the picture; false
    /// when nothing of it is left, for a missing input file or a blank output path.
    /// </summary>
    public static bool Crop(string inputPath, string outputPath, int x, int y, int width, int height)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return false;
        }

        using var raw = ExifOrientation.LoadBitmap(inputPath);
        var area = Rectangle.Intersect(new Rectangle(0, 0, raw.Width, raw.Height), new Rectangle(x, y, width, height));
        if (area.Width <= 0 || area.Height <= 0)
        {
            return false;
        }

        using var cropped = raw.Clone(area, PixelFormat.Format32bppArgb);

        var folder = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        cropped.Save(outputPath, ImageFormat.Png);
        return File.Exists(outputPath);
    }
}
