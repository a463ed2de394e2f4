using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TortaRia.RecNest.Geometry
{
    /// <summary>
    /// Immutable convex outline, stored counter-clockwise. Containment and feasible rectangle
    /// origins reduce to one half-plane per edge, so both run in linear time.
    /// </summary>
    internal sealed class ConvexPolygon
    {
        private static readonly IReadOnlyList<Point2> NoOrigins = new ReadOnlyCollection<Point2>(new Point2[0]);
        private readonly Point2[] points;
        private readonly double[] lengths;
        private readonly double minimumX, minimumY, maximumX, maximumY;

        private ConvexPolygon(Point2[] points)
        {
            this.points = points;
            lengths = new double[points.Length];
            minimumX = minimumY = double.PositiveInfinity;
            maximumX = maximumY = double.NegativeInfinity;
            for (int i = 0; i < points.Length; i++)
            {
                lengths[i] = Distance(points[i], points[(i + 1) % points.Length]);
                minimumX = Math.Min(minimumX, points[i].X); maximumX = Math.Max(maximumX, points[i].X);
                minimumY = Math.Min(minimumY, points[i].Y); maximumY = Math.Max(maximumY, points[i].Y);
            }
        }

        /// <summary>
        /// Accepts a simple outline whose every turn is a left turn, or a right turn within
        /// tolerance of straight. Clockwise input is reversed. The turns must add up to one full
        /// revolution, which rules out outlines that wind around more than once.
        /// </summary>
        public static bool TryCreate(IReadOnlyList<Point2> source, double tolerance, out ConvexPolygon polygon, out string reason)
        {
            polygon = null; reason = null;
            if (source == null || source.Count < 3) { reason = "Convex polygon needs at least three points."; return false; }
            if (!Finite(tolerance) || tolerance < 0) { reason = "Tolerance must be finite and non-negative."; return false; }
            var p = new Point2[source.Count];
            for (int i = 0; i < source.Count; i++)
            {
                if (!Finite(source[i].X) || !Finite(source[i].Y)) { reason = "Polygon coordinates must be finite."; return false; }
                p[i] = source[i];
            }
            double area = 0;
            for (int i = 0; i < p.Length; i++) area += p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y;
            if (!Finite(area) || Math.Abs(area / 2) <= tolerance * tolerance) { reason = "Polygon area must be positive."; return false; }
            if (area < 0) Array.Reverse(p);
            double turning = 0;
            for (int i = 0; i < p.Length; i++)
            {
                var previous = p[(i + p.Length - 1) % p.Length]; var current = p[i]; var next = p[(i + 1) % p.Length];
                double cross = Cross(previous, current, next);
                if (cross < -tolerance * Math.Max(1, Distance(previous, next))) { reason = "Polygon is not convex."; return false; }
                double dot = (current.X - previous.X) * (next.X - current.X) + (current.Y - previous.Y) * (next.Y - current.Y);
                turning += Math.Atan2(cross, dot);
            }
            if (Math.Abs(turning - 2 * Math.PI) > 1e-6) { reason = "Polygon is not convex."; return false; }
            polygon = new ConvexPolygon(p);
            return true;
        }

        /// <summary>
        /// A convex outline holds the rectangle exactly when it holds all four corners; a corner may
        /// lie up to tolerance outside an edge.
        /// </summary>
        public bool Contains(Rect2 rectangle, double tolerance)
        {
            if (rectangle == null) throw new ArgumentNullException("rectangle");
            var corners = rectangle.Corners;
            for (int corner = 0; corner < corners.Count; corner++)
                for (int i = 0; i < points.Length; i++)
                    if (!(Cross(points[i], points[(i + 1) % points.Length], corners[corner]) >= -tolerance * lengths[i])) return false;
            return true;
        }

        /// <summary>
        /// Returns the closed counter-clockwise ring (first point not repeated) of the origins at
        /// which a width x height rectangle lies inside the outline, clipped to the search window
        /// widened by tolerance; empty when there is none. That region is the outline shifted by
        /// each rectangle corner and intersected, so each edge contributes one half-plane, taken at
        /// the corner that reaches furthest across it. The half-planes keep half the tolerance as
        /// slack, so the returned origins pass Contains with the full tolerance despite rounding.
        /// </summary>
        public IReadOnlyList<Point2> FeasibleRectangleOrigins(double width, double height, double minimumX, double minimumY, double maximumX, double maximumY, double tolerance)
        {
            // The outline's bounds also bound every origin, which keeps the window finite.
            double left = Math.Max(minimumX, this.minimumX) - tolerance, right = Math.Min(maximumX, this.maximumX) + tolerance;
            double bottom = Math.Max(minimumY, this.minimumY) - tolerance, top = Math.Min(maximumY, this.maximumY) + tolerance;
            if (!(left <= right) || !(bottom <= top) || !Finite(width) || !Finite(height)) return NoOrigins;
            var ring = new List<Point2> { new Point2(left, bottom), new Point2(right, bottom), new Point2(right, top), new Point2(left, top) };
            double slack = tolerance / 2;
            for (int i = 0; i < points.Length && ring.Count > 0; i++)
            {
                var a = points[i]; var b = points[(i + 1) % points.Length];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                // Cross(a, b, origin + corner) = Cross(a, b, origin) + dx * corner.Y - dy * corner.X.
                double shift = Math.Min(Math.Min(0, dx * height), Math.Min(-dy * width, dx * height - dy * width));
                ring = Clip(ring, a, b, shift + slack * lengths[i]);
            }
            var result = new List<Point2>(ring.Count);
            foreach (var point in ring)
                if (result.Count == 0 || !Near(result[result.Count - 1], point, tolerance)) result.Add(point);
            while (result.Count > 1 && Near(result[0], result[result.Count - 1], tolerance)) result.RemoveAt(result.Count - 1);
            return result.Count == 0 ? NoOrigins : new ReadOnlyCollection<Point2>(result);
        }

        /// <summary>
        /// Sutherland-Hodgman step: keeps the part of the ring where Cross(a, b, point) + offset is
        /// not negative.
        /// </summary>
        private static List<Point2> Clip(List<Point2> ring, Point2 a, Point2 b, double offset)
        {
            var result = new List<Point2>(ring.Count + 1);
            for (int i = 0; i < ring.Count; i++)
            {
                var current = ring[i]; var next = ring[(i + 1) % ring.Count];
                double fc = Cross(a, b, current) + offset, fn = Cross(a, b, next) + offset;
                if (fc >= 0) result.Add(current);
                if ((fc >= 0) != (fn >= 0))
                {
                    double t = fc / (fc - fn);
                    result.Add(new Point2(current.X + (next.X - current.X) * t, current.Y + (next.Y - current.Y) * t));
                }
            }
            return result;
        }

        private static bool Near(Point2 a, Point2 b, double tolerance) { return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance; }
        private static double Cross(Point2 a, Point2 b, Point2 c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        private static double Distance(Point2 a, Point2 b) { double dx = b.X - a.X, dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
