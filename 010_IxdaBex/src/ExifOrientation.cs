using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace IxdaBex;

/// <summary>
/// EXIF orientation handling for photos. Enabled follows the host: Commands.EnsureExifProbe turns it
/// on when AutoCAD itself shows a tagged JPEG turned, so the pixels read here match what the
/// drawing shows.
/// </summary>
public static class ExifOrientation
{
    private const int OrientationTag = 0x0112;

    public static bool Enabled { get; set; }

    /// <summary>
    /// Writes a 32 by 16 JPEG whose orientation tag is 6 (turn 90 degrees clockwise), so a reader
    /// that honours the tag reports it taller than wide.
    /// </summary>
    public static void WriteProbeImage(string path)
    {
        byte[] jpeg;
        using (var bitmap = new Bitmap(32, 16, PixelFormat.Format24bppRgb))
        using (var stream = new MemoryStream())
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
            }

            bitmap.Save(stream, ImageFormat.Jpeg);
            jpeg = stream.ToArray();
        }

        // APP1 "Exif" segment with a little-endian TIFF header and one IFD entry:
        // tag 0x0112, type SHORT, count 1, value 6; no next IFD.
        byte[] exif =
        {
            0xFF, 0xE1, 0x00, 0x22,
            (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0x00, 0x00,
            (byte)'I', (byte)'I', 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00,
            0x01, 0x00,
            0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00
        };

        // The segment goes straight after the SOI marker, the first two bytes.
        using var file = File.Create(path);
        file.Write(jpeg, 0, 2);
        file.Write(exif, 0, exif.Length);
        file.Write(jpeg, 2, jpeg.Length - 2);
    }

    /// <summary>
    /// Reads the picture from a copy of the file's bytes, so the file stays unlocked and may be
    /// overwritten by the output; turns it by its orientation tag when Enabled.
    /// </summary>
    public static Bitmap LoadBitmap(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        using var stream = new MemoryStream(bytes);
        using var image = Image.FromStream(stream);
        var bitmap = new Bitmap(image);
        if (Enabled)
        {
            bitmap.RotateFlip(ToRotateFlip(ReadOrientation(bytes)));
        }

        return bitmap;
    }

    /// <summary>
    /// The orientation tag of a JPEG's EXIF block, 1 when there is none. Read from the bytes,
    /// since not every reader lists a picture's properties when it is read from a stream.
    /// </summary>
    private static int ReadOrientation(byte[] bytes)
    {
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            return 1;
        }

        // Walk the marker segments up to the start of the scan (0xDA).
        int offset = 2;
        while (offset + 4 <= bytes.Length && bytes[offset] == 0xFF && bytes[offset + 1] != 0xDA)
        {
            int length = (bytes[offset + 2] << 8) | bytes[offset + 3];
            int tiff = offset + 10;
            if (bytes[offset + 1] == 0xE1 && length >= 16 && offset + 2 + length <= bytes.Length &&
                Encoding.ASCII.GetString(bytes, offset + 4, 6) == "Exif\0\0")
            {
                bool intel = bytes[tiff] == (byte)'I';
                int ifd = tiff + (int)ReadNumber(bytes, tiff + 4, 4, intel);
                int count = ifd >= tiff && ifd + 2 <= bytes.Length ? (int)ReadNumber(bytes, ifd, 2, intel) : 0;
                for (int i = 0; i < count && ifd + 2 + i * 12 + 12 <= bytes.Length; i++)
                {
                    int entry = ifd + 2 + i * 12;
                    if (ReadNumber(bytes, entry, 2, intel) == OrientationTag)
                    {
                        return (int)ReadNumber(bytes, entry + 8, 2, intel);
                    }
                }

                return 1;
            }

            offset += 2 + length;
        }

        return 1;
    }

    private static long ReadNumber(byte[] bytes, int offset, int size, bool intel)
    {
        long value = 0;
        for (int i = 0; i < size; i++)
        {
            value = (value << 8) | bytes[intel ? offset + size - 1 - i : offset + i];
        }

        return value;
    }

    private static RotateFlipType ToRotateFlip(int orientation)
    {
        switch (orientation)
        {
            case 2:
                return RotateFlipType.RotateNoneFlipX;
            case 3:
                return RotateFlipType.Rotate180FlipNone;
            case 4:
                return RotateFlipType.Rotate180FlipX;
            case 5:
                return RotateFlipType.Rotate90FlipX;
            case 6:
                return RotateFlipType.Rotate90FlipNone;
            case 7:
                return RotateFlipType.Rotate270FlipX;
            case 8:
                return RotateFlipType.Rotate270FlipNone;
            default:
                return RotateFlipType.RotateNoneFlipNone;
        }
    }
}
