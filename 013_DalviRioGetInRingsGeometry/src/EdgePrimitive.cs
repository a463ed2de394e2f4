/*
 * Immutable boundary edge that is either a straight line or a circular arc. Arcs are stored as
 * center, radius, a start angle normalized to [0, 2π) and a signed sweep, positive
 * counter-clockwise. Their Start and End points are derived from these angles. PointAt, TangentAt,
 * SubEdge, ClosestParameter and TryParameterOf share one parameter that runs from 0 at Start to 1
 * at End. The type also supplies each edge's share of a shoelace-style signed area and its
 * polyline bulge.
 */
using System;

namespace DalviRio.GetInRings.Geometry;

internal sealed class EdgePrimitive
{
    /// <summary>
    /// Smallest sweep magnitude an arc may have. It is also used as the threshold for treating a
    /// bulge or chord length as zero.
    /// </summary>
    internal const double MinimumSweep = 1.0e-15;

    private EdgePrimitive(Point2 start, Point2 end)
    {
        Kind = PrimitiveKind.Line;
        Start = start;
        End = end;
    }

    private EdgePrimitive(
        Point2 center,
        double radius,
        double startAngle,
        double sweep)
    {
        // The negated and explicit checks reject zero, negative, NaN and infinite radii.
        if (radius <= 0.0 || double.IsNaN(radius) || double.IsInfinity(radius))
            throw new ArgumentOutOfRangeException(nameof(radius), "圆弧半径必须是有限正数。");
        if (double.IsNaN(sweep) ||
            double.IsInfinity(sweep) ||
            Math.Abs(sweep) < MinimumSweep ||
            Math.Abs(sweep) > 2.0 * Math.PI + 1.0e-12)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sweep),
                "圆弧扫掠角必须是有限值，且绝对值不得小于最小精度或超过一整圆。");
        }

        Kind = PrimitiveKind.Arc;
        Center = center;
        Radius = radius;
        StartAngle = NormalizeAngle(startAngle);
        Sweep = sweep;
        // Start and End are recomputed from the angles, so they can differ by rounding from the
        // points an arc was built from.
        Start = PointOnCircle(StartAngle);
        End = PointOnCircle(StartAngle + Sweep);
    }

    internal PrimitiveKind Kind { get; }
    internal Point2 Start { get; }
    internal Point2 End { get; }
    internal Point2 Center { get; }
    internal double Radius { get; }
    internal double StartAngle { get; }
    internal double Sweep { get; }

    internal double Length => Kind == PrimitiveKind.Line
        ? Start.DistanceTo(End)
        : Radius * Math.Abs(Sweep);

    internal Point2 StartTangent => TangentAt(0.0);
    internal Point2 EndTangent => TangentAt(1.0);

    /// <summary>
    /// AutoCAD polyline bulge: 4·atan(bulge) is the included
    /// angle. Positive is counter-clockwise, negative is clockwise.
    /// </summary>
    internal double Bulge => Kind == PrimitiveKind.Arc
        ? Math.Tan(Sweep / 4.0)
        : 0.0;

    /// <summary>
    /// Contribution of this edge to the signed area, using the Shoelace
    /// formula for lines and the circular-sector form for arcs.
    /// </summary>
    internal double SignedAreaContribution
    {
        get
        {
            if (Kind == PrimitiveKind.Line)
                return 0.5 * Start.Cross(End);

            double endAngle = StartAngle + Sweep;
            // Integrates x·dy − y·dx along the arc. Example: a half circle of radius 1 at the
            // origin with sweep π gives 0 + 0.5·π, and its two halves sum to the full area π.
            double chord = Center.X * Radius * (
                               Math.Sin(endAngle) - Math.Sin(StartAngle)) -
                           Center.Y * Radius * (
                               Math.Cos(endAngle) - Math.Cos(StartAngle));
            return 0.5 * (chord + Radius * Radius * Sweep);
        }
    }

    internal static EdgePrimitive Line(Point2 start, Point2 end) => new(start, end);

    internal static EdgePrimitive Arc(
        Point2 center,
        double radius,
        double startAngle,
        double sweep) => new(center, radius, startAngle, sweep);

    internal static bool IsDegenerateArc(double radius, double sweep, double minimumLength)
    {
        if (radius <= 0.0 ||
            double.IsNaN(radius) || double.IsInfinity(radius) ||
            double.IsNaN(sweep) || double.IsInfinity(sweep))
        {
            // Invalid values are reported as not degenerate, so the caller goes on to the arc
            // constructor, which throws for them.
            return false;
        }

        return Math.Abs(sweep) < MinimumSweep ||
               radius * Math.Abs(sweep) <= minimumLength;
    }

    internal static EdgePrimitive ArcFromBulge(Point2 start, Point2 end, double bulge)
    {
        if (Math.Abs(bulge) <= MinimumSweep)
            return Line(start, end);

        Point2 chord = end - start;
        double length = chord.Length;
        if (length <= MinimumSweep)
            throw new ArgumentException("圆弧的起点和终点必须不同。");

        Point2 midpoint = (start + end) * 0.5;
        Point2 leftNormal = new(-chord.Y / length, chord.X / length);
        // Signed distance from the chord midpoint to the center along the left normal. Example:
        // start (0,0), end (2,0), bulge 1 gives distance 0, center (1,0), radius 1, start angle π
        // and sweep π.
        double centerDistance =
            length * (1.0 - bulge * bulge) / (4.0 * bulge);
        Point2 center = midpoint + leftNormal * centerDistance;
        double radius = start.DistanceTo(center);
        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double sweep = 4.0 * Math.Atan(bulge);
        return Arc(center, radius, startAngle, sweep);
    }

    /// <summary>
    /// The parameter is not clamped; values outside 0..1 extrapolate along the line or further
    /// around the circle.
    /// </summary>
    internal Point2 PointAt(double parameter)
    {
        if (Kind == PrimitiveKind.Line)
            return Start + (End - Start) * parameter;
        return PointOnCircle(StartAngle + Sweep * parameter);
    }

    internal Point2 TangentAt(double parameter)
    {
        if (Kind == PrimitiveKind.Line)
        {
            Point2 direction = End - Start;
            return direction * (1.0 / direction.Length);
        }

        double angle = StartAngle + Sweep * parameter;
        int sweepSign = Math.Sign(Sweep);
        // Derivative of the circle point, flipped for clockwise sweeps so the tangent follows the
        // edge's direction; its length is 1.
        return new Point2(-Math.Sin(angle) * sweepSign, Math.Cos(angle) * sweepSign);
    }

    internal EdgePrimitive SubEdge(double startParameter, double endParameter)
    {
        if (Kind == PrimitiveKind.Line)
            return Line(PointAt(startParameter), PointAt(endParameter));
        // A very short parameter range can produce a sweep below MinimumSweep, and the constructor
        // then throws.
        return Arc(
            Center,
            Radius,
            StartAngle + Sweep * startParameter,
            Sweep * (endParameter - startParameter));
    }

    internal EdgePrimitive Reversed()
    {
        if (Kind == PrimitiveKind.Line)
            return Line(End, Start);
        // The reversed arc starts at the old end angle and sweeps back by the same amount.
        return Arc(Center, Radius, StartAngle + Sweep, -Sweep);
    }

    internal double ClosestParameter(Point2 point)
    {
        if (Kind == PrimitiveKind.Line)
        {
            Point2 direction = End - Start;
            double lengthSquared = direction.Dot(direction);
            if (lengthSquared <= 1.0e-30)
                return 0.0;
            // Projects the point onto the line and clamps the result, so points beyond either end
            // map to 0 or 1.
            return Clamp01((point - Start).Dot(direction) / lengthSquared);
        }

        double angle = Math.Atan2(point.Y - Center.Y, point.X - Center.X);
        if (TryArcParameter(angle, 0.0, out double arcParameter))
            return Clamp01(arcParameter);

        // Points whose angle falls outside the arc's span snap to whichever endpoint is nearer.
        double startDistance = point.DistanceTo(Start);
        double endDistance = point.DistanceTo(End);
        return startDistance <= endDistance ? 0.0 : 1.0;
    }

    internal bool TryParameterOf(Point2 point, double tolerance, out double parameter)
    {
        if (Kind == PrimitiveKind.Line)
        {
            parameter = ClosestParameter(point);
            return PointAt(parameter).DistanceTo(point) <= tolerance;
        }

        double radialError = Math.Abs(point.DistanceTo(Center) - Radius);
        if (radialError > tolerance)
        {
            parameter = 0.0;
            return false;
        }
        double angle = Math.Atan2(point.Y - Center.Y, point.X - Center.X);
        // The distance tolerance is turned into an angle by dividing by the radius before matching
        // the angular span.
        return TryArcParameter(angle, tolerance / Radius, out parameter);
    }

    private Point2 PointOnCircle(double angle)
        => Center + new Point2(Math.Cos(angle) * Radius, Math.Sin(angle) * Radius);

    private static double NormalizeAngle(double angle)
    {
        double normalized = angle % (2.0 * Math.PI);
        return normalized < 0.0 ? normalized + 2.0 * Math.PI : normalized;
    }

    private bool TryArcParameter(double angle, double angularTolerance, out double parameter)
    {
        double magnitude = Math.Abs(Sweep);
        // Measures the angle from the start in the sweep's own direction. Example: start 0, sweep
        // -π/2 and angle -π/4 give relative π/4 and parameter 0.5.
        double relative = Sweep > 0.0
            ? NormalizeAngle(angle - StartAngle)
            : NormalizeAngle(StartAngle - angle);
        // On a full circle, an angle just past the start maps to parameter 0 rather than to the
        // far end.
        if (magnitude >= 2.0 * Math.PI - 1.0e-12 && relative <= angularTolerance)
            relative = 0.0;
        // Angles just before the start, within tolerance, count as the start.
        if (relative > magnitude + angularTolerance &&
            relative >= 2.0 * Math.PI - angularTolerance)
            relative = 0.0;
        if (relative <= magnitude + angularTolerance)
        {
            parameter = magnitude <= 1.0e-30 ? 0.0 : relative / magnitude;
            return parameter >= -angularTolerance && parameter <= 1.0 + angularTolerance;
        }

        parameter = 0.0;
        return false;
    }

    private static double Clamp01(double value)
    {
        if (value < 0.0) return 0.0;
        return value > 1.0 ? 1.0 : value;
    }
}
