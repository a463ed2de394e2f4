/*
 * Approximates a planar parametric curve, given as a point function over a parameter interval, by
 * a chain of lines and circular arcs that stay within a distance tolerance. Fit checks its inputs,
 * evaluates both endpoints and hands them to FitInterval. FitInterval tries the chord first, then
 * an arc through the start, midpoint and end, and otherwise halves the interval and recurses, left
 * half before right. Primitives are therefore appended in parameter order to one shared list. A
 * fit is judged only at seven interior sample points, and recursion is bounded by a depth limit
 * and a total segment cap.
 */
using System;
using System.Collections.Generic;

namespace DalviRio.GetInRings.Geometry;

internal static class ArcCurveFitter
{
    /// <summary>
    /// Seven evenly spaced interior probes at eighths of the interval; the endpoints are left out
    /// because both candidates pass through them exactly.
    /// </summary>
    private static readonly double[] ValidationFractions =
        { 0.125, 0.25, 0.375, 0.5, 0.625, 0.75, 0.875 };
    /// <summary>
    /// Intervals at this depth stop subdividing and emit their chord even when it is out of
    /// tolerance.
    /// </summary>
    private const int MaximumDepth = 24;
    /// <summary>
    /// Checked on entry to every interval, so fitting throws once the list holds this many
    /// primitives.
    /// </summary>
    private const int MaximumSegments = 100000;

    internal static IReadOnlyList<EdgePrimitive> Fit(
        Func<double, Point2> pointAt,
        double startParameter,
        double endParameter,
        double tolerance)
    {
        // The negated comparison also rejects NaN parameters and equal endpoints.
        if (pointAt is null) throw new ArgumentNullException(nameof(pointAt), "取点函数不能为空。");
        if (!(endParameter > startParameter)) throw new ArgumentOutOfRangeException(nameof(endParameter), "结束参数必须大于开始参数。");
        if (tolerance <= 0.0 || double.IsNaN(tolerance) || double.IsInfinity(tolerance))
            throw new ArgumentOutOfRangeException(nameof(tolerance), "容差必须是有限正数。");

        Point2 start = pointAt(startParameter);
        Point2 end = pointAt(endParameter);
        var result = new List<EdgePrimitive>();
        FitInterval(pointAt, startParameter, start, endParameter, end, tolerance, 0, result);
        return result;
    }

    private static void FitInterval(
        Func<double, Point2> pointAt,
        double startParameter,
        Point2 start,
        double endParameter,
        Point2 end,
        double tolerance,
        int depth,
        ICollection<EdgePrimitive> result)
    {
        // This check runs before any work is done, so a curve that keeps failing tolerance throws
        // rather than growing the list without bound.
        if (result.Count >= MaximumSegments)
            throw new InvalidOperationException("曲线拟合超过允许的分段数量。");
        EdgePrimitive line = EdgePrimitive.Line(start, end);
        // A chord is preferred over an arc whenever it fits, so straight stretches never become
        // arcs.
        if (Fits(pointAt, startParameter, endParameter, line, tolerance))
        {
            AddIfNonDegenerate(result, line);
            return;
        }

        // The same midpoint defines the candidate arc and, on failure, the split point, so each
        // point is evaluated once per interval.
        var middleParameter = (startParameter + endParameter) * 0.5;
        Point2 middle = pointAt(middleParameter);
        if (TryCreateArc(start, middle, end, out EdgePrimitive arc) &&
            Fits(pointAt, startParameter, endParameter, arc, tolerance))
        {
            // Arcs are added without the length check that lines get; TryCreateArc already refuses
            // arcs with a near-zero sweep or radius.
            result.Add(arc);
            return;
        }

        // At the depth limit the chord is kept as the best available answer.
        if (depth >= MaximumDepth)
        {
            AddIfNonDegenerate(result, line);
            return;
        }

        FitInterval(pointAt, startParameter, start, middleParameter, middle, tolerance, depth + 1, result);
        FitInterval(pointAt, middleParameter, middle, endParameter, end, tolerance, depth + 1, result);
    }

    /// <summary>
    /// Returns the circle through three points, using the sign of the sweep to pass through the
    /// middle point. Example: (1,0), (0,1) and (-1,0) give determinant 4, center (0,0), radius 1
    /// and a counter-clockwise sweep of π. The positive arc's midpoint (0,1) matches the middle
    /// point, so it is chosen over the clockwise one.
    /// </summary>
    private static bool TryCreateArc(Point2 start, Point2 middle, Point2 end, out EdgePrimitive arc)
    {
        double determinant = 2.0 * (
            start.X * (middle.Y - end.Y) +
            middle.X * (end.Y - start.Y) +
            end.X * (start.Y - middle.Y));
        double scale = Math.Max(1.0, Math.Max(
            start.DistanceTo(middle),
            Math.Max(middle.DistanceTo(end), start.DistanceTo(end))));
        // Near-collinear points give a determinant near zero. The threshold scales with the square
        // of the largest pairwise distance, with a floor of 1, so the test does not depend on the
        // drawing's units.
        if (Math.Abs(determinant) <= 1.0e-12 * scale * scale)
        {
            arc = null!;
            return false;
        }

        double startLengthSquared = start.Dot(start);
        double middleLengthSquared = middle.Dot(middle);
        double endLengthSquared = end.Dot(end);
        var center = new Point2(
            (startLengthSquared * (middle.Y - end.Y) +
             middleLengthSquared * (end.Y - start.Y) +
             endLengthSquared * (start.Y - middle.Y)) / determinant,
            (startLengthSquared * (end.X - middle.X) +
             middleLengthSquared * (start.X - end.X) +
             endLengthSquared * (middle.X - start.X)) / determinant);

        double radius = center.DistanceTo(start);
        if (!IsFinite(center.X) || !IsFinite(center.Y) || !IsFinite(radius) || radius <= 1.0e-12)
        {
            arc = null!;
            return false;
        }

        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        // Wrapping to [0, 2π) gives the counter-clockwise sweep. The clockwise alternative is that
        // value minus 2π, and both are built below.
        double ccwSweep = NormalizeAngle(Math.Atan2(end.Y - center.Y, end.X - center.X) - startAngle);
        // Start and end at the same angle leave no usable sweep.
        if (ccwSweep <= 1.0e-12)
        {
            arc = null!;
            return false;
        }

        EdgePrimitive positive = EdgePrimitive.Arc(center, radius, startAngle, ccwSweep);
        EdgePrimitive negative = EdgePrimitive.Arc(center, radius, startAngle, ccwSweep - 2.0 * Math.PI);
        // Whichever arc's midpoint lies nearer the sampled middle point is taken; ties go to the
        // counter-clockwise arc.
        arc = positive.PointAt(0.5).DistanceTo(middle) <= negative.PointAt(0.5).DistanceTo(middle)
            ? positive
            : negative;
        return true;
    }

    private static bool Fits(
        Func<double, Point2> pointAt,
        double startParameter,
        double endParameter,
        EdgePrimitive primitive,
        double tolerance)
    {
        double range = endParameter - startParameter;
        foreach (double fraction in ValidationFractions)
        {
            double parameter = startParameter + range * fraction;
            // The distance is to the nearest point of the candidate, clamped to its extent, not to
            // the point at the same parameter, so uneven parametrization does not cause false
            // rejections.
            if (DistanceToPrimitive(pointAt(parameter), primitive) > tolerance)
                return false;
        }

        return true;
    }

    private static double DistanceToPrimitive(Point2 point, EdgePrimitive primitive)
    {
        double parameter = primitive.ClosestParameter(point);
        return primitive.PointAt(parameter).DistanceTo(point);
    }

    private static void AddIfNonDegenerate(ICollection<EdgePrimitive> result, EdgePrimitive primitive)
    {
        // Drops chords whose endpoints coincide, such as when a closed curve's start and end meet
        // within one interval.
        if (primitive.Start.DistanceTo(primitive.End) > 1.0e-12)
            result.Add(primitive);
    }

    private static double NormalizeAngle(double angle)
    {
        // The remainder keeps the sign of the input, so negative angles are shifted up. Example:
        // -π/2 becomes 3π/2.
        double normalized = angle % (2.0 * Math.PI);
        return normalized < 0.0 ? normalized + 2.0 * Math.PI : normalized;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
