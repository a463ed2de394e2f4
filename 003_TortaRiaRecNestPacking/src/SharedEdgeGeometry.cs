/*
 * Geometry helpers for polygons given as point lists, mostly meant for convex outlines. ConvexHull
 * is the base that Inflate and ClipToBox call again to tidy their output. MaxX, MinX and TryEdgeX
 * read a polygon's horizontal extent at a given height, and SlideDistance uses them to find how
 * far one polygon must shift along x to clear another. Intersects applies a separating-axis test,
 * and Distance reports zero when that test says the polygons overlap; otherwise it measures
 * vertex-to-edge gaps. Orient turns an outline by quarter turns within its bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing;

internal static class SharedEdgeGeometry
{
    /// <summary>
    /// Must stay a power of two, because Orient masks with TurnCount - 1 to reduce any turn count
    /// to 0 through 3.
    /// </summary>
    internal const int TurnCount = 4;

    /// <summary>
    /// Uses Andrew's monotone chain. It returns the hull counter-clockwise without collinear
    /// points, or the deduplicated points unchanged when there are fewer than three.
    /// </summary>
    internal static List<Point2> ConvexHull(IEnumerable<Point2> input, double tolerance)
    {
        var points = input.Where(p => Finite(p.X) && Finite(p.Y))
            .OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        var distinct = new List<Point2>(points.Count);
        // Only neighbours in the sorted order are compared, so a point is dropped when both
        // coordinates are within tolerance of the last kept point.
        for (int i = 0; i < points.Count; i++)
            if (distinct.Count == 0 || Math.Abs(distinct[distinct.Count - 1].X - points[i].X) > tolerance ||
                Math.Abs(distinct[distinct.Count - 1].Y - points[i].Y) > tolerance) distinct.Add(points[i]);
        if (distinct.Count < 3) return distinct;
        var hull = new List<Point2>(distinct.Count * 2);
        for (int pass = 0; pass < 2; pass++)
        {
            int start = hull.Count;
            for (int i = 0; i < distinct.Count; i++)
            {
                var point = pass == 0 ? distinct[i] : distinct[distinct.Count - 1 - i];
                // The cross product has squared units, so it is compared with tolerance squared;
                // right turns and near-straight turns pop the previous point.
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= tolerance * tolerance)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            // The last point of each chain is where the next chain starts, so it is removed to
            // avoid listing it twice.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    /// <summary>
    /// Shoelace formula; the absolute value makes either winding give a positive area, and an empty
    /// list gives zero.
    /// </summary>
    internal static double Area(IReadOnlyList<Point2> polygon)
    {
        double area = 0.0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(area) / 2.0;
    }

    /// <summary>
    /// Keeps the turned outline inside the turned box when the input lies within width by height. A
    /// quarter turn maps (x, y) to (height - y, x), so (width, 0) goes to (height, width).
    /// </summary>
    internal static Point2[] Orient(IReadOnlyList<Point2> outline, double width, double height, int quarterTurns)
    {
        var result = new Point2[outline.Count];
        for (int i = 0; i < outline.Count; i++)
        {
            double x = outline[i].X, y = outline[i].Y;
            // Masking also handles negative counts, since -1 & 3 is 3.
            switch (quarterTurns & (TurnCount - 1))
            {
                case 0: result[i] = new Point2(x, y); break;
                case 1: result[i] = new Point2(height - y, x); break;
                case 2: result[i] = new Point2(width - x, height - y); break;
                default: result[i] = new Point2(y, width - x); break;
            }
        }
        return result;
    }

    /// <summary>
    /// Approximates offsetting the outline by a circle. Each vertex is replaced by a 48-sided ring,
    /// and the hull of all rings is taken.
    /// </summary>
    internal static Point2[] Inflate(IReadOnlyList<Point2> convex, double distance)
    {
        if (distance <= 0.0) return convex.ToArray();
        // Every inflated vertex is at distance/cos(PI/sides), keeping
        // body-to-inflation separation at or above the requested distance.
        const int sides = 48;
        double halfAngle = Math.PI / sides;
        // For distance 5 each ring vertex sits about 5.0107 from its centre, so the ring's flat
        // sides are exactly 5 away.
        double circumscribedRadius = distance / Math.Cos(halfAngle);
        var result = new List<Point2>(convex.Count * sides);
        for (int i = 0; i < convex.Count; i++)
        {
            for (int side = 0; side < sides; side++)
            {
                double angle = 2.0 * Math.PI * side / sides;
                result.Add(new Point2(convex[i].X + circumscribedRadius * Math.Cos(angle),
                    convex[i].Y + circumscribedRadius * Math.Sin(angle)));
            }
        }
        return ConvexHull(result, 1e-9).ToArray();
    }

    /// <summary>
    /// Clips in turn against x &gt;= 0, x &lt;= width, y &gt;= 0 and y &lt;= height. A polygon
    /// wholly outside the box ends up empty.
    /// </summary>
    internal static Point2[] ClipToBox(IReadOnlyList<Point2> convex, double width, double height)
    {
        var clipped = convex.ToList();
        // The lambda reads the shared loop variable, but ClipHalfPlane calls it before the loop
        // moves on, so each pass sees its own value.
        for (int pass = 0; pass < 4; pass++) clipped = ClipHalfPlane(clipped,
            p => pass < 2 ? p.X : p.Y, pass == 0 || pass == 2 ? 0.0 : (pass == 1 ? width : height),
            pass == 0 || pass == 2);
        return ConvexHull(clipped, 1e-9).ToArray();
    }

    /// <summary>
    /// One Sutherland–Hodgman step: keeps vertices on the kept side, and adds the crossing point
    /// wherever an edge changes side.
    /// </summary>
    private static List<Point2> ClipHalfPlane(List<Point2> polygon, Func<Point2, double> axis,
        double limit, bool keepAbove)
    {
        var result = new List<Point2>(polygon.Count + 2);
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            double fromA = axis(a) - limit, fromB = axis(b) - limit;
            // Negating the signed distances turns the keep-below case into keep-above, so a single
            // test handles both.
            if (!keepAbove) { fromA = -fromA; fromB = -fromB; }
            if (fromA >= 0.0) result.Add(a);
            if ((fromA >= 0.0) != (fromB >= 0.0))
            {
                // The signs differ here, so fromA - fromB is nonzero and t falls between 0 and 1.
                double t = fromA / (fromA - fromB);
                result.Add(new Point2(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
            }
        }
        return result;
    }

    /// <summary>
    /// Rightmost boundary x at height y, or negative infinity when no edge reaches that height
    /// within epsilon; MinX mirrors this with positive infinity.
    /// </summary>
    internal static double MaxX(IReadOnlyList<Point2> polygon, double y, double epsilon)
    {
        double result = double.NegativeInfinity;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            if (TryEdgeX(a, b, y, epsilon, true, out double x) && x > result) result = x;
        }
        return result;
    }

    internal static double MinX(IReadOnlyList<Point2> polygon, double y, double epsilon)
    {
        double result = double.PositiveInfinity;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            if (TryEdgeX(a, b, y, epsilon, false, out double x) && x < result) result = x;
        }
        return result;
    }

    /// <summary>
    /// Returns the largest amount by which the left shape's right edge passes the right shape's
    /// left edge at any shared height. A positive result is how far the right shape must move right
    /// to just touch. It returns negative infinity when the height ranges do not overlap.
    /// </summary>
    internal static double SlideDistance(IReadOnlyList<Point2> inflatedLeft, IReadOnlyList<Point2> right, double epsilon)
    {
        double minY = Math.Max(inflatedLeft.Min(p => p.Y), right.Min(p => p.Y));
        double maxY = Math.Min(inflatedLeft.Max(p => p.Y), right.Max(p => p.Y));
        if (minY > maxY + epsilon) return double.NegativeInfinity;
        // Both boundary functions are piecewise linear with bends only at vertex heights. Checking
        // the range ends and every vertex height between them is enough to find the maximum.
        var samples = new List<double> { minY, maxY };
        for (int i = 0; i < inflatedLeft.Count; i++)
            if (inflatedLeft[i].Y > minY && inflatedLeft[i].Y < maxY) samples.Add(inflatedLeft[i].Y);
        for (int i = 0; i < right.Count; i++)
            if (right[i].Y > minY && right[i].Y < maxY) samples.Add(right[i].Y);
        double required = double.NegativeInfinity;
        for (int i = 0; i < samples.Count; i++)
        {
            double leftX = MaxX(inflatedLeft, samples[i], epsilon);
            double rightX = MinX(right, samples[i], epsilon);
            // For example, a left edge at x 10 over heights 0 to 10 and a right edge at x 8 over
            // heights 5 to 15 give 2.
            if (!double.IsInfinity(leftX) && !double.IsInfinity(rightX)) required = Math.Max(required, leftX - rightX);
        }
        return required;
    }

    /// <summary>
    /// Sums the lengths of edges whose two ends lie within epsilon of the vertical line x, so an
    /// edge from (10, 0) to (10, 8) adds 8.
    /// </summary>
    internal static double ContactLength(IReadOnlyList<Point2> polygon, double x, double epsilon)
    {
        double result = 0.0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            if (Math.Abs(a.X - x) <= epsilon && Math.Abs(b.X - x) <= epsilon) result += Math.Abs(b.Y - a.Y);
        }
        return result;
    }

    /// <summary>
    /// When the shapes are apart, the closest pair always includes a vertex of one shape, so
    /// checking vertex-to-edge in both directions gives the exact gap.
    /// </summary>
    internal static double Distance(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b)
    {
        if (Intersects(a, b, 1e-7)) return 0.0;
        double result = double.PositiveInfinity;
        for (int i = 0; i < a.Count; i++)
        for (int j = 0; j < b.Count; j++)
        {
            result = Math.Min(result, PointSegment(a[i], b[j], b[(j + 1) % b.Count]));
            result = Math.Min(result, PointSegment(b[j], a[i], a[(i + 1) % a.Count]));
        }
        return result;
    }

    /// <summary>
    /// The separating-axis test only holds for convex polygons. Shapes touching or overlapping by
    /// no more than the tolerance count as not intersecting.
    /// </summary>
    internal static bool Intersects(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b, double tolerance = 1e-7)
    {
        return !HasSeparatingAxis(a, b, tolerance) && !HasSeparatingAxis(b, a, tolerance);
    }

    private static bool HasSeparatingAxis(IReadOnlyList<Point2> source, IReadOnlyList<Point2> other, double tolerance)
    {
        for (int edge = 0; edge < source.Count; edge++)
        {
            var a = source[edge]; var b = source[(edge + 1) % source.Count];
            double nx = b.Y - a.Y, ny = a.X - b.X, length = Math.Sqrt(nx * nx + ny * ny);
            // Edges with almost no length have no usable normal, so they are skipped.
            if (length <= 1e-12) continue;
            nx /= length; ny /= length;
            double sourceMin = double.PositiveInfinity, sourceMax = double.NegativeInfinity;
            double otherMin = double.PositiveInfinity, otherMax = double.NegativeInfinity;
            for (int i = 0; i < source.Count; i++) { double v = source[i].X * nx + source[i].Y * ny; sourceMin = Math.Min(sourceMin, v); sourceMax = Math.Max(sourceMax, v); }
            for (int i = 0; i < other.Count; i++) { double v = other[i].X * nx + other[i].Y * ny; otherMin = Math.Min(otherMin, v); otherMax = Math.Max(otherMax, v); }
            if (sourceMax <= otherMin + tolerance || otherMax <= sourceMin + tolerance) return true;
        }
        return false;
    }

    /// <summary>
    /// Projects p onto the segment with t clamped to 0 through 1; a zero-length segment measures to
    /// a.
    /// </summary>
    private static double PointSegment(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double denominator = dx * dx + dy * dy;
        double t = denominator <= 0.0 ? 0.0 : Math.Max(0.0, Math.Min(1.0,
            ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / denominator));
        double rx = a.X + t * dx - p.X, ry = a.Y + t * dy - p.Y;
        return Math.Sqrt(rx * rx + ry * ry);
    }

    /// <summary>
    /// Edges that are nearly flat yield their extreme endpoint in the requested direction.
    /// Otherwise x is interpolated, and t is clamped so that heights just past an end map to that
    /// end.
    /// </summary>
    private static bool TryEdgeX(Point2 a, Point2 b, double y, double epsilon, bool maximum, out double x)
    {
        x = 0.0;
        double low = Math.Min(a.Y, b.Y), high = Math.Max(a.Y, b.Y);
        if (y < low - epsilon || y > high + epsilon) return false;
        if (high - low <= epsilon)
        {
            x = maximum ? Math.Max(a.X, b.X) : Math.Min(a.X, b.X);
            return true;
        }
        double t = Math.Max(0.0, Math.Min(1.0, (y - a.Y) / (b.Y - a.Y)));
        x = a.X + t * (b.X - a.X);
        return true;
    }

    /// <summary>
    /// Positive for a counter-clockwise turn from o through a to b, negative for clockwise and zero
    /// for collinear points.
    /// </summary>
    private static double Cross(Point2 o, Point2 a, Point2 b)
    {
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
    private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
}
