/*
 * Loads an image file, warps it onto either a curved boundary or a four-point quadrilateral, and
 * saves the result as PNG. Both entry points follow the same path: check the paths, parse the
 * geometry strings, load the bitmap through ExifOrientation.LoadBitmap, pass it to a transformer,
 * then create the output folder and save. A missing input file or a blank output path returns
 * false, while parse and transform errors are thrown to the caller.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IxdaBex;

public static class ImageWarpRunner
{
    public static bool WarpCurved(
        string inputPath,
        string outputPath,
        string boundaryData,
        string sourceQuad,
        int arcSegments = CurvedBoundary.DefaultArcSegments)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return false;
        }

        // Geometry is parsed before the image is opened, so a malformed string throws without
        // loading the file.
        var boundary = CurvedBoundary.Parse(boundaryData, arcSegments);
        var sourcePoints = WarpGeometry.ParsePoints(sourceQuad);

        using var raw = ExifOrientation.LoadBitmap(inputPath);
        using var warped = CurvedWarpTransformer.Transform(raw, sourcePoints, boundary);

        // A bare file name such as "out.png" has an empty directory part, so no folder is created
        // and the path resolves against the working directory.
        var folder = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        warped.Save(outputPath, ImageFormat.Png);
        return File.Exists(outputPath);
    }

    public static bool Warp(
        string inputPath,
        string outputPath,
        string destinationQuad,
        string sourceQuad)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return false;
        }

        var destinationPoints = WarpGeometry.ParsePoints(destinationQuad);
        var sourcePoints = string.IsNullOrWhiteSpace(sourceQuad) ? null : WarpGeometry.ParsePoints(sourceQuad);
        var geometry = new WarpGeometry(destinationPoints, sourcePoints);

        using var raw = ExifOrientation.LoadBitmap(inputPath);
        // With no source quad, the whole image is the source, listed top-left, top-right,
        // bottom-right, bottom-left. This needs the loaded size, so it comes after LoadBitmap.
        var sourceQuadPoints = geometry.SourcePoints ?? new[]
        {
            new PointF(0, 0),
            new PointF(raw.Width - 1, 0),
            new PointF(raw.Width - 1, raw.Height - 1),
            new PointF(0, raw.Height - 1)
        };
        using var warped = QuadWarpTransformer.Transform(
            raw,
            sourceQuadPoints,
            geometry.NormalizedDestinationPoints,
            geometry.OutputWidth,
            geometry.OutputHeight);

        var folder = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        warped.Save(outputPath, ImageFormat.Png);
        return File.Exists(outputPath);
    }
}
