/*
 * Finds the points where two line or arc primitives meet. Find sends each pair to a closed-form
 * solver that treats arcs as full circles and clamps line parameters onto the segment. It then
 * keeps only points that both primitives give a parameter for, drops near-duplicates and clamps
 * the parameters to 0..1. Near-tangent contacts collapse to a single point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviRio.GetInRings.Geometry
{
    internal static class PrimitiveIntersector
    {
        internal static IReadOnlyList<PrimitiveIntersection> Find(EdgePrimitive first, EdgePrimitive second, double tolerance)
        {
            var rawPoints = new List<Point2>();
            // Arc-line pairs reach FindLineArc swapped, which does not matter because parameters
            // are computed afterwards on first and second.
            if (first.Kind == PrimitiveKind.Line && second.Kind == PrimitiveKind.Line) FindLineLine(first, second, tolerance, rawPoints);
            else if (first.Kind == PrimitiveKind.Line && second.Kind == PrimitiveKind.Arc) FindLineArc(first, second, tolerance, rawPoints);
            else if (first.Kind == PrimitiveKind.Arc && second.Kind == PrimitiveKind.Line) FindLineArc(second, first, tolerance, rawPoints);
            else FindArcArc(first, second, tolerance, rawPoints);

            var consolidated = new List<PrimitiveIntersection>();
            foreach (var point in rawPoints)
            {
                if (!first.TryParameterOf(point, tolerance, out var firstParameter) || !second.TryParameterOf(point, tolerance, out var secondParameter)) continue;
                // Points within tolerance×0.001 + 1e-9 of an accepted point count as duplicates.
                if (consolidated.Any(existing => existing.Point.DistanceTo(point) <= tolerance * 1e-3 + 1e-9)) continue;
                consolidated.Add(new PrimitiveIntersection(Clamp01(firstParameter), Clamp01(secondParameter), point));
            }
            return consolidated;
        }

        private static void FindLineLine(EdgePrimitive first, EdgePrimitive second, double tolerance, ICollection<Point2> points)
        {
            var firstDirection = first.End - first.Start;
            var secondDirection = second.End - second.Start;
            var determinant = firstDirection.Cross(secondDirection);
            var startOffset = second.Start - first.Start;
            var scale = Math.Max(1e-12, tolerance * 1e-9);
            // Near-parallel lines, including overlapping collinear ones, yield no point, and the
            // threshold scales with both lengths.
            if (Math.Abs(determinant) <= Math.Max(scale, 1e-12 * first.Length * second.Length)) return;
            // Solves start1 + t·d1 = start2 + s·d2 with 2D cross products. For (0,0)-(2,0) against
            // (1,-1)-(1,1): determinant 4 and offset (1,-1), so t = 2/4 and s = 2/4, giving (1,0).
            var firstParameter = startOffset.Cross(secondDirection) / determinant;
            var secondParameter = startOffset.Cross(firstDirection) / determinant;
            if (firstParameter >= -scale && firstParameter <= 1.0 + scale && secondParameter >= -scale && secondParameter <= 1.0 + scale)
                points.Add(first.PointAt(Clamp01(firstParameter)));
        }

        private static void FindLineArc(EdgePrimitive line, EdgePrimitive arc, double tolerance, ICollection<Point2> points)
        {
            var direction = line.End - line.Start;
            var toStart = line.Start - arc.Center;
            var a = direction.Dot(direction);
            var b = 2.0 * toStart.Dot(direction);
            var c = toStart.Dot(toStart) - arc.Radius * arc.Radius;
            var discriminant = b * b - 4.0 * a * c;
            var circleTolerance = Math.Max(1e-12, tolerance * tolerance * 1e-6);
            if (a <= 1e-30) return;
            // -b/2a is the foot of the perpendicular from the circle center. If that foot lies
            // within tolerance (at least 1e-9) of the circle, the line counts as tangent and one
            // point is reported before the discriminant is checked.
            var closestParameter = -b / (2.0 * a);
            if (Math.Abs((line.Start + direction * closestParameter).DistanceTo(arc.Center) - arc.Radius) <= TangentGap(tolerance))
            {
                points.Add(line.PointAt(Clamp01(closestParameter)));
                return;
            }
            if (discriminant < -circleTolerance) return;
            if (Math.Abs(discriminant) <= circleTolerance) { points.Add(line.PointAt(Clamp01(closestParameter))); return; }
            var root = Math.Sqrt(discriminant);
            // Roots are clamped onto the segment, so a root past an end becomes that endpoint and
            // must still pass the check in Find.
            points.Add(line.PointAt(Clamp01((-b - root) / (2.0 * a))));
            points.Add(line.PointAt(Clamp01((-b + root) / (2.0 * a))));
        }

        private static void FindArcArc(EdgePrimitive first, EdgePrimitive second, double tolerance, ICollection<Point2> points)
        {
            var centerOffset = second.Center - first.Center;
            var distance = centerOffset.Length;
            var circleTolerance = Math.Max(1e-12, tolerance * 1e-6);
            // Concentric circles, circles too far apart, and one circle well inside the other
            // yield nothing.
            if (distance <= circleTolerance || distance > first.Radius + second.Radius + tolerance || distance < Math.Abs(first.Radius - second.Radius) - tolerance) return;
            var direction = centerOffset * (1.0 / distance);
            var tangentGap = TangentGap(tolerance);
            // Circles touching from outside within tolerance give the midpoint of their two
            // nearest points.
            if (Math.Abs(distance - first.Radius - second.Radius) <= tangentGap) { points.Add((first.Center + direction * first.Radius + second.Center - direction * second.Radius) * 0.5); return; }
            if (Math.Abs(distance - Math.Abs(first.Radius - second.Radius)) <= tangentGap)
            {
                var external = first.Radius >= second.Radius ? direction : direction * -1.0;
                points.Add((first.Center + external * first.Radius + second.Center + external * second.Radius) * 0.5);
                return;
            }
            // along is the distance from the first center to the chord through both crossings, and
            // squared is the half-chord squared. For radii 5 and 5 with centers (0,0) and (6,0):
            // along is 3 and squared is 16, giving (3,4) and (3,-4).
            var along = (first.Radius * first.Radius - second.Radius * second.Radius + distance * distance) / (2.0 * distance);
            var squared = first.Radius * first.Radius - along * along;
            if (squared < -circleTolerance) return;
            var center = first.Center + direction * along;
            if (Math.Abs(squared) <= circleTolerance) { points.Add(center); return; }
            var height = Math.Sqrt(squared);
            var normalDirection = new Point2(-direction.Y, direction.X);
            points.Add(center + normalDirection * height);
            points.Add(center - normalDirection * height);
        }

        private static double TangentGap(double tolerance) => Math.Max(1e-9, tolerance);

        private static double Clamp01(double value) => value < 0.0 ? 0.0 : value > 1.0 ? 1.0 : value;
    }
}
