/*
 * Resamples a bitmap so that a chosen source quadrilateral fills a destination quadrilateral in a
 * new 32-bit ARGB image. It works backwards: for each output pixel it asks the homography built
 * from the two quads for the matching source position and copies the nearest source pixel. Both
 * bitmaps are locked and copied into managed byte arrays so rows can be filled in parallel. The
 * result is then copied back and returned for the caller to dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IxdaBex;

public static class QuadWarpTransformer
{
    /// <summary>
    /// Uses the full source image as the source quad, with corners listed top-left, top-right,
    /// bottom-right, bottom-left.
    /// </summary>
    public static Bitmap Transform(Bitmap source, PointF[] destination, int outputWidth, int outputHeight)
    {
        return Transform(
            source,
            new[]
            {
                new PointF(0, 0),
                new PointF(source.Width - 1, 0),
                new PointF(source.Width - 1, source.Height - 1),
                new PointF(0, source.Height - 1)
            },
            destination,
            outputWidth,
            outputHeight);
    }

    public static Bitmap Transform(
        Bitmap source,
        PointF[] sourceQuad,
        PointF[] destination,
        int outputWidth,
        int outputHeight)
    {
        if (sourceQuad.Length != 4)
        {
            throw new ArgumentException("源图四边形必须包含四个点。", nameof(sourceQuad));
        }

        if (destination.Length != 4)
        {
            throw new ArgumentException("目标四边形必须包含四个点。", nameof(destination));
        }

        if (outputWidth <= 0 || outputHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputWidth), "输出图像尺寸必须大于零。 ");
        }

        // Working on an ARGB copy keeps every pixel at four bytes, which the index arithmetic
        // below relies on, and the caller's bitmap is not locked here. The copy is disposed on
        // exit.
        using var normalizedSource = EnsureArgb(source);
        var output = new Bitmap(outputWidth, outputHeight, PixelFormat.Format32bppArgb);
        var homography = IxdaBex.Homography.FromQuadToQuad(sourceQuad, destination);

        var sourceRect = new Rectangle(0, 0, normalizedSource.Width, normalizedSource.Height);
        var outputRect = new Rectangle(0, 0, output.Width, output.Height);
        var sourceData = normalizedSource.LockBits(sourceRect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var outputData = output.LockBits(outputRect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

        try
        {
            int sourceWidth = normalizedSource.Width;
            int sourceHeight = normalizedSource.Height;
            int sourceStride = sourceData.Stride;
            int outputStride = outputData.Stride;

            var sourceBytes = new byte[Math.Abs(sourceData.Stride) * sourceData.Height];
            // The output array starts zeroed, so any pixel left unwritten ends up fully
            // transparent black.
            var outputBytes = new byte[Math.Abs(outputData.Stride) * outputData.Height];
            Marshal.Copy(sourceData.Scan0, sourceBytes, 0, sourceBytes.Length);

            // Each row writes only its own slice of outputBytes, so rows can run in parallel
            // without locking.
            Parallel.For(0, outputHeight, y =>
            {
                int outputRow = y * outputStride;
                for (int x = 0; x < outputWidth; x++)
                {
                    // Sampling happens at pixel centres, so output pixel (3, 7) is mapped from
                    // (3.5, 7.5). Points the homography cannot map are skipped.
                    if (!homography.TryMapDestinationToSource(x + 0.5f, y + 0.5f, out var srcX, out var srcY))
                    {
                        continue;
                    }

                    // Positions off the source grid stay transparent. With a 100-pixel-wide
                    // source, srcX 99.4 is kept and rounds to column 99, while 99.6 is skipped.
                    if (srcX < 0 || srcX > sourceWidth - 1 || srcY < 0 || srcY > sourceHeight - 1)
                    {
                        continue;
                    }

                    int nearestX = Clamp((int)Math.Round(srcX), 0, sourceWidth - 1);
                    int nearestY = Clamp((int)Math.Round(srcY), 0, sourceHeight - 1);
                    // Stride is the byte length of one locked row and may include padding, so rows
                    // are addressed by stride rather than by width times four.
                    int sourceIndex = nearestY * sourceStride + nearestX * 4;
                    int outputIndex = outputRow + x * 4;

                    outputBytes[outputIndex] = sourceBytes[sourceIndex];
                    outputBytes[outputIndex + 1] = sourceBytes[sourceIndex + 1];
                    outputBytes[outputIndex + 2] = sourceBytes[sourceIndex + 2];
                    outputBytes[outputIndex + 3] = sourceBytes[sourceIndex + 3];
                }
            });

            Marshal.Copy(outputBytes, 0, outputData.Scan0, outputBytes.Length);
        }
        finally
        {
            normalizedSource.UnlockBits(sourceData);
            output.UnlockBits(outputData);
        }

        return output;
    }

    private static Bitmap EnsureArgb(Bitmap source)
    {
        if (source.PixelFormat == PixelFormat.Format32bppArgb)
        {
            return (Bitmap)source.Clone();
        }

        var normalized = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(normalized);
        graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
        return normalized;
    }

    private static int Clamp(int value, int min, int max)
    {
        return value < min ? min : value > max ? max : value;
    }
}
