/*
 * Converts an image's pixel size to millimetres as pixels × 25.4 / DPI, treating any DPI outside
 * 10–600 as 75. For example, 3000 px at 300 DPI gives 254 mm.
 */
using System.Drawing;
using System.IO;

namespace TortaRia.ImageInsert
{
    public static class ImageDimensionReader
    {
        public static ImageInfo Read(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using Image image = Image.FromStream(stream, false, false);
            double dpiX = ReliableDpi(image.HorizontalResolution) ? image.HorizontalResolution : 75.0;
            double dpiY = ReliableDpi(image.VerticalResolution) ? image.VerticalResolution : 75.0;
            return new ImageInfo(path, image.Width * 25.4 / dpiX, image.Height * 25.4 / dpiY);
        }

        private static bool ReliableDpi(float dpi)
        {
            return dpi >= 10 && dpi <= 600;
        }
    }
}
