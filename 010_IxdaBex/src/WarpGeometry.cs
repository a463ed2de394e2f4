/*
 * Turns a four-point destination quad into output-image coordinates and size, and parses the
 * semicolon-separated point strings that callers pass in. The constructor shifts the quad to the
 * origin, flips the Y axis and scales by OutputScale. This yields the points and dimensions that
 * ImageWarpRunner.Warp passes to QuadWarpTransformer.Transform.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace IxdaBex;

public sealed class WarpGeometry
{
    internal const float OutputScale = 1.5f;

    public WarpGeometry(PointF[] destinationPoints, PointF[]? sourcePoints = null)
    {
        if (destinationPoints.Length != 4)
        {
            throw new ArgumentException("目标四边形必须正好包含四个点。", nameof(destinationPoints));
        }

        if (sourcePoints is not null && sourcePoints.Length != 4)
        {
            throw new ArgumentException("源图四边形必须正好包含四个点。", nameof(sourcePoints));
        }

        DestinationPoints = destinationPoints;
        SourcePoints = sourcePoints;

        var minX = destinationPoints.Min(p => p.X);
        var minY = destinationPoints.Min(p => p.Y);
        var maxX = destinationPoints.Max(p => p.X);
        var maxY = destinationPoints.Max(p => p.Y);

        // Corners (10,20), (30,20), (30,40), (10,40) give minX 10 and maxY 40. After flipping Y
        // and scaling by 1.5 they become (0,30), (30,30), (30,0), (0,0), so rows grow downward as
        // in an image.
        NormalizedDestinationPoints = destinationPoints
            .Select(p => new PointF((p.X - minX) * OutputScale, (maxY - p.Y) * OutputScale))
            .ToArray();

        // Math.Max keeps a flat quad at least 1 pixel, since Transform rejects zero sizes. The
        // example above gives 30 by 30.
        OutputWidth = Math.Max(1, (int)Math.Round((maxX - minX) * OutputScale));
        OutputHeight = Math.Max(1, (int)Math.Round((maxY - minY) * OutputScale));
    }

    public PointF[] DestinationPoints { get; }

    public PointF[]? SourcePoints { get; }

    public PointF[] NormalizedDestinationPoints { get; }

    public int OutputWidth { get; }

    public int OutputHeight { get; }

    public static PointF[] ParsePoints(string value)
    {
        // The expected form is "x,y;x,y;x,y;x,y". Empty segments from doubled or trailing
        // semicolons are dropped before the count of four is checked.
        var parts = value
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();

        if (parts.Length != 4)
        {
            throw new ArgumentException("四边形必须包含四组坐标点。 ");
        }

        return parts.Select(ParsePoint).ToArray();
    }

    private static PointF ParsePoint(string value)
    {
        var coords = value.Split(',').Select(p => p.Trim()).ToArray();
        // Parsing uses the invariant culture, so the decimal separator is a dot and the comma is
        // free to separate X from Y.
        if (coords.Length != 2
            || !float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            throw new ArgumentException($"坐标点格式错误：{value}");
        }

        return new PointF(x, y);
    }
}
