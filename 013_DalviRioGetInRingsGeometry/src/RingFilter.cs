/*
 * Decides whether a traced face is kept as a ring by checking its area and its minimum-area
 * rotated bounding rectangle against validated limits, with small tolerance-scaled slack. Measure
 * samples the face boundary, including points along arcs, takes the convex hull, and tries each
 * hull edge direction as the rectangle axis. Faces that contain an arc and fill only a small part
 * of that rectangle also get a width estimate from area and perimeter, so thin curved strips are
 * rejected. SliverMerger reuses Measure. RingParameters builds the limits from exactly five
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviRio.GetInRings.Geometry;

internal static class RingFilter
{
    internal static bool Accept(Face face, RingLimits limits)
    {
        limits.Validate();
        var bounds = Measure(face, limits.Tolerance);
        // Slack scales with tolerance and has a floor: tolerance 0.01 gives 1e-8, while a very
        // small tolerance still gives 1e-10.
        var epsilon = Math.Max(1e-10, limits.Tolerance * 1e-6);
        // Area slack grows with rectangle length, e.g. epsilon 1e-8 and length 500 give 5e-6.
        var areaEpsilon = epsilon * Math.Max(1, bounds.Length);
        return face.Area + areaEpsilon >= limits.MinArea &&
               face.Area - areaEpsilon <= limits.MaxArea &&
               bounds.Width + epsilon >= limits.MinWidth &&
               bounds.Length - epsilon <= limits.MaxLength &&
               !IsCurvedSliver(face, bounds, limits.MinWidth, epsilon);
    }

    private static bool IsCurvedSliver(Face face, RotatedBounds bounds, double minimumWidth, double epsilon)
    {
        // Only faces with an arc that fill less than 15% of their rectangle are tested; for a 10
        // by 2 rectangle that means area below 3.
        if (minimumWidth <= 0 || bounds.Width * bounds.Length <= 0 ||
            face.Area >= bounds.Width * bounds.Length * 0.15 ||
            !face.Edges.Any(edge => edge.Primitive.Kind == PrimitiveKind.Arc))
        {
            return false;
        }
        var semiperimeter = face.Edges.Sum(edge => edge.Primitive.Length) * 0.5;
        // Treats the face as a rectangle with the same half-perimeter s and area A, whose sides
        // are the roots of t² − s·t + A = 0; a non-positive discriminant means no such rectangle
        // exists.
        var discriminant = semiperimeter * semiperimeter - 4 * face.Area;
        if (discriminant <= 0)
        {
            return false;
        }
        // Smaller root in rationalized form: sides 1 and 9 give s = 10, A = 9, discriminant 64,
        // width 18 / 18 = 1.
        var actualWidth = 2 * face.Area / (semiperimeter + Math.Sqrt(discriminant));
        return actualWidth + epsilon < minimumWidth;
    }

    /// <summary>
    /// Returns (0, 0) below two hull points; two points give their distance as length and zero
    /// width.
    /// </summary>
    internal static RotatedBounds Measure(Face face, double tolerance)
    {
        // The negated test also rejects NaN.
        if (!(tolerance > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "容差必须大于零。");
        }
        var samples = ConvexHull(Sample(face, tolerance));
        if (samples.Count < 2)
        {
            return new(0, 0);
        }
        var best = double.PositiveInfinity; var width = 0.0; var length = 0.0;
        for (var index = 0; index < samples.Count; index++)
        {
            var delta = samples[(index + 1) % samples.Count] - samples[index];
            // Hull edges of near-zero length give no usable direction.
            if (delta.Length <= 1e-15) continue;
            var axis = delta * (1 / delta.Length);
            var normal = new Point2(-axis.Y, axis.X);
            var alongMin = double.PositiveInfinity; var alongMax = double.NegativeInfinity;
            var acrossMin = double.PositiveInfinity; var acrossMax = double.NegativeInfinity;
            foreach (var point in samples)
            {
                var along = point.Dot(axis);
                var across = point.Dot(normal);
                alongMin = Math.Min(alongMin, along); alongMax = Math.Max(alongMax, along);
                acrossMin = Math.Min(acrossMin, across); acrossMax = Math.Max(acrossMax, across);
            }
            var candidateLength = alongMax - alongMin;
            var candidateWidth = acrossMax - acrossMin;
            var area = candidateLength * candidateWidth;
            // Strict less-than keeps the first direction on ties and skips NaN areas.
            if (!(area < best)) continue;
            best = area; length = candidateLength; width = candidateWidth;
        }
        return new(length, width);
    }

    /// <summary>
    /// Lines add only their start point; arcs add start, interior samples and end, spaced so each
    /// chord deviates from the arc by at most a quarter of the tolerance.
    /// </summary>
    private static IReadOnlyList<Point2> Sample(Face face, double tolerance)
    {
        var points = new List<Point2>();
        foreach (var edge in face.Edges)
        {
            points.Add(edge.Start);
            if (edge.Primitive.Kind == PrimitiveKind.Line) continue;
            var radius = edge.Primitive.Radius;
            var error = Math.Min(radius, Math.Max(1e-9, tolerance * 0.25));
            // Error is capped at the radius so the acos argument stays in range. Radius 10 and
            // tolerance 0.4 give error 0.1, acos(0.99) ≈ 0.1415, step ≈ 0.283 rad; a quarter-turn
            // sweep gives count 6.
            var step = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - error / radius)));
            var count = Math.Max(1, (int)Math.Ceiling(Math.Abs(edge.Primitive.Sweep) / step));
            if (count > 100000)
            {
                // 退化输入仍有确定上界，避免无进度死循环伪装成内存错误。
                count = 100000;
            }
            for (var index = 1; index < count; index++)
            {
                points.Add(edge.Primitive.PointAt(index / (double)count));
            }
            points.Add(edge.End);
        }
        return points;
    }

    /// <summary>
    /// Monotone chain hull: duplicates removed, points sorted by X then Y, then lower and upper
    /// chains built.
    /// </summary>
    private static IReadOnlyList<Point2> ConvexHull(IReadOnlyList<Point2> source)
    {
        var points = source.Distinct().OrderBy(point => point.X).ThenBy(point => point.Y).ToList();
        if (points.Count <= 2) return points;
        var lower = new List<Point2>();
        foreach (var point in points)
        {
            // A cross product at or below 1e-12 drops both right turns and collinear points,
            // leaving only strict left turns.
            while (lower.Count >= 2 && (lower[lower.Count - 1] - lower[lower.Count - 2]).Cross(point - lower[lower.Count - 1]) <= 1e-12)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(point);
        }
        var upper = new List<Point2>();
        for (var index = points.Count - 1; index >= 0; index--)
        {
            var point = points[index];
            while (upper.Count >= 2 && (upper[upper.Count - 1] - upper[upper.Count - 2]).Cross(point - upper[upper.Count - 1]) <= 1e-12)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(point);
        }
        // Each chain's last point starts the other chain, so both are removed before joining.
        lower.RemoveAt(lower.Count - 1); upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }
}

internal readonly struct RingParameters
{
    private RingParameters(RingLimits limits) => Limits = limits;
    internal RingLimits Limits { get; }

    internal static RingParameters Parse(IReadOnlyList<double> values)
    {
        // Order: tolerance, minimum area, maximum area, minimum width, maximum length.
        if (values.Count != 5)
        {
            throw new ArgumentException("需要五个参数：容差、最小面积、最大面积、最小宽度和最大长度。");
        }
        var limits = new RingLimits(values[0], values[1], values[2], values[3], values[4]);
        limits.Validate();
        return new(limits);
    }
}
