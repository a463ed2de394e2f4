/*
 * Assigns texts and other entities to the boundary polygon that holds them, preferring the
 * smallest containing boundary. Both classes use the same selection rule. A boundary whose area is
 * smaller by more than the tolerance wins, and areas within tolerance of each other go to the
 * lower Index. Texts need any anchor point inside, falling back to the center point, while
 * entities need every containment point inside. Points on an edge within tolerance count as
 * inside, and items that no boundary contains get no assignment.
 */
using System;
using System.Collections.Generic;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Cad
{
    public static class AssociatedTextOwnership
    {
        public static IReadOnlyList<AssociatedTextAssignment> Assign(
            IReadOnlyList<AssociatedBoundary> boundaries,
            IReadOnlyList<AssociatedText> texts,
            double tolerance)
        {
            if (boundaries == null) throw new ArgumentNullException(nameof(boundaries));
            if (texts == null) throw new ArgumentNullException(nameof(texts));
            var assignments = new List<AssociatedTextAssignment>();
            for (var i = 0; i < texts.Count; i++)
            {
                // Anchor points are tried first. If there are none, or none of them lies inside
                // any boundary, the center point alone decides.
                var owner = texts[i].AnchorPoints.Count > 0
                    ? FindOwner(boundaries, texts[i].AnchorPoints, tolerance)
                    : null;
                if (owner == null)
                    owner = FindOwner(boundaries, new[] { texts[i].CenterPoint }, tolerance);
                if (owner != null)
                    assignments.Add(new AssociatedTextAssignment(owner.Id, texts[i]));
            }
            return new System.Collections.ObjectModel.ReadOnlyCollection<AssociatedTextAssignment>(assignments);
        }

        private static AssociatedBoundary FindOwner(
            IReadOnlyList<AssociatedBoundary> boundaries,
            IReadOnlyList<Point2> points,
            double tolerance)
        {
            AssociatedBoundary owner = null;
            for (var i = 0; i < boundaries.Count; i++)
            {
                var boundary = boundaries[i];
                if (!ContainsAny(boundary.Boundary, points, tolerance)) continue;
                // Example with tolerance 0.001: an owner of area 100 and Index 2 is replaced by a
                // boundary of area 100.0005 and Index 1, because the areas are within tolerance
                // and 1 < 2. A boundary of area 99 replaces it outright.
                if (owner == null ||
                    boundary.Area < owner.Area - tolerance ||
                    (Math.Abs(boundary.Area - owner.Area) <= tolerance && boundary.Index < owner.Index))
                    owner = boundary;
            }
            return owner;
        }

        /// <summary>
        /// Selected ids come first, then automatic ones not already present, compared ordinally.
        /// For example, selected [a, b] and automatic [b, c] give [a, b, c].
        /// </summary>
        public static IReadOnlyList<string> MergeSourceIds(IEnumerable<string> selected, IEnumerable<string> automatic)
        {
            var values = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in selected) if (seen.Add(id)) values.Add(id);
            foreach (var id in automatic) if (seen.Add(id)) values.Add(id);
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(values);
        }

        private static bool ContainsAny(IReadOnlyList<Point2> boundary, IReadOnlyList<Point2> points, double tolerance)
        {
            for (var i = 0; i < points.Count; i++) if (ContainsPoint(boundary, points[i], tolerance)) return true;
            return false;
        }

        /// <summary>
        /// The boundary is treated as a closed ring: j starts at the last vertex, so the first edge
        /// joins the last vertex to the first. An empty boundary returns false.
        /// </summary>
        private static bool ContainsPoint(IReadOnlyList<Point2> boundary, Point2 p, double tolerance)
        {
            var inside = false;
            for (int i = 0, j = boundary.Count - 1; i < boundary.Count; j = i++)
            {
                var a = boundary[j];
                var b = boundary[i];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                // cross equals the edge length times the point's distance from the edge line. For
                // edges of length 1 or more, the on-edge test therefore allows a distance of at
                // most the tolerance, limited to the edge's box grown by the tolerance. For
                // example, with edge (0,0)-(10,0), p (5,0.0005) and tolerance 0.001, cross is
                // 0.005 <= 0.01, so the point counts as inside.
                var cross = dx * (p.Y - a.Y) - dy * (p.X - a.X);
                var length = Math.Sqrt(dx * dx + dy * dy);
                if (Math.Abs(cross) <= tolerance * Math.Max(1.0, length) &&
                    p.X >= Math.Min(a.X, b.X) - tolerance && p.X <= Math.Max(a.X, b.X) + tolerance &&
                    p.Y >= Math.Min(a.Y, b.Y) - tolerance && p.Y <= Math.Max(a.Y, b.Y) + tolerance) return true;
                // Even-odd ray cast toward +X; the straddle test guarantees b.Y != a.Y before the
                // division. For the square (0,0),(10,0),(10,10),(0,10) and p (5,5), only the
                // crossing at x = 10 lies right of p. That gives one toggle and a result of true.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
    }

    public static class AssociatedEntityOwnership
    {
        public static IReadOnlyList<AssociatedEntityAssignment> Assign(
            IReadOnlyList<AssociatedBoundary> boundaries,
            IReadOnlyList<AssociatedEntity> entities,
            double tolerance)
        {
            if (boundaries == null) throw new ArgumentNullException(nameof(boundaries));
            if (entities == null) throw new ArgumentNullException(nameof(entities));
            var assignments = new List<AssociatedEntityAssignment>();
            for (var i = 0; i < entities.Count; i++)
            {
                AssociatedBoundary owner = null;
                for (var j = 0; j < boundaries.Count; j++)
                {
                    var boundary = boundaries[j];
                    // An entity with no containment points passes ContainsAll for every boundary,
                    // so it goes to the smallest boundary whenever any boundary exists.
                    if (!ContainsAll(boundary.Boundary, entities[i].ContainmentPoints, tolerance)) continue;
                    if (owner == null ||
                        boundary.Area < owner.Area - tolerance ||
                        (Math.Abs(boundary.Area - owner.Area) <= tolerance && boundary.Index < owner.Index))
                        owner = boundary;
                }

                if (owner != null)
                    assignments.Add(new AssociatedEntityAssignment(owner.Id, entities[i]));
            }
            return new System.Collections.ObjectModel.ReadOnlyCollection<AssociatedEntityAssignment>(assignments);
        }

        private static bool ContainsAll(IReadOnlyList<Point2> boundary, IReadOnlyList<Point2> points, double tolerance)
        {
            for (var i = 0; i < points.Count; i++)
                if (!ContainsPoint(boundary, points[i], tolerance)) return false;
            return true;
        }

        /// <summary>
        /// Uses the same edge-tolerant even-odd test as AssociatedTextOwnership, so a point on an
        /// edge within tolerance counts as contained.
        /// </summary>
        private static bool ContainsPoint(IReadOnlyList<Point2> boundary, Point2 p, double tolerance)
        {
            var inside = false;
            for (int i = 0, j = boundary.Count - 1; i < boundary.Count; j = i++)
            {
                var a = boundary[j];
                var b = boundary[i];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var cross = dx * (p.Y - a.Y) - dy * (p.X - a.X);
                var length = Math.Sqrt(dx * dx + dy * dy);
                if (Math.Abs(cross) <= tolerance * Math.Max(1.0, length) &&
                    p.X >= Math.Min(a.X, b.X) - tolerance && p.X <= Math.Max(a.X, b.X) + tolerance &&
                    p.Y >= Math.Min(a.Y, b.Y) - tolerance && p.Y <= Math.Max(a.Y, b.Y) + tolerance) return true;
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
    }
}
