/*
 * Maps a pixel to a 3D point as the origin plus fractions of a horizontal and a vertical edge
 * vector, with pixel row 0 at the top.
 */
using System;

namespace TortaRia.StoneOutline;

public readonly struct ImageVector
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public ImageVector(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

public static class PixelMapping
{
    public static ImageVector Map(double pixelX, double pixelY, int width, int height,
                                  ImageVector origin, ImageVector horizontal, ImageVector vertical)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // Uses pixel centers and flips rows. In a 4x4 image, pixel (0,0) gives u = 0.125 and v =
        // 0.875.
        double u = (pixelX + 0.5) / width;
        double v = 1.0 - (pixelY + 0.5) / height;
        return new ImageVector(
            origin.X + horizontal.X * u + vertical.X * v,
            origin.Y + horizontal.Y * u + vertical.Y * v,
            origin.Z + horizontal.Z * u + vertical.Z * v);
    }
}
