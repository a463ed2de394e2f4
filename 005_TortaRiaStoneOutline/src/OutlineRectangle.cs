/*
 * Finds a rectangle inside a polygon outline with InscribedRectangle.TryFind and returns its four
 * corners, optionally working in scaled pixel coordinates.
 */
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;
using OpenCvSharp;

namespace TortaRia.StoneOutline;

public static class OutlineRectangle
{
    /// <summary>
    /// This value is passed to TryFind as its precision, in the outline's units.
    /// </summary>
    public const double Precision = 0.1;

    /// <summary>
    /// 在轮廓内求内接矩形；轮廓为空、不足 3 个顶点或求解失败时返回 null。
    /// </summary>
    public static (double x, double y)[] Inscribed(
        IReadOnlyList<(double x, double y)> outline)
    {
        if (outline == null || outline.Count < 3)
            return null;
        var xs = outline.Select(point => point.x).ToArray();
        var ys = outline.Select(point => point.y).ToArray();
        if (!InscribedRectangle.TryFind(xs, ys, Precision, out var x, out var y, out var width, out var height))
            return null;
        return new[]
        {
            (x, y),
            (x + width, y),
            (x + width, y + height),
            (x, y + height)
        };
    }

    public static Point2d[] InscribedPixels(IReadOnlyList<Point2d> pixels, double unitsX, double unitsY)
    {
        // The negated comparisons also reject NaN units.
        if (pixels == null || !(unitsX > 0) || !(unitsY > 0))
            return null;
        // The rectangle is found in scaled units, and its corners are divided back into pixels.
        // Fewer than three points or a failed search gives null.
        var scaled = pixels.Select(point => (point.X * unitsX, point.Y * unitsY)).ToArray();
        var rectangle = Inscribed(scaled);
        return rectangle?.Select(point => new Point2d(point.x / unitsX, point.y / unitsY)).ToArray();
    }
}
