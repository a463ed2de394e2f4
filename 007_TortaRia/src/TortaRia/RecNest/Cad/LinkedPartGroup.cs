/*
 * Turns part candidates into selectable groups and checks part selections. Describe picks the
 * points that stand for a candidate, Group links candidates into the smallest outline containing
 * them, and FindOverlaps reports ids chosen as both fixed and rotatable. Group runs three passes.
 * It first keeps outlines not nested in a larger one as possible parents, then assigns each
 * non-block candidate to its smallest containing parent, and finally emits groups ordered by their
 * lowest candidate index. Inside tests use even-odd ray casting with a tolerance band around each
 * edge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using App.Strings;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Cad {
    /// <summary>
    /// A selectable part. <see cref="SourceIds"/> contains one source for a
    /// normal part or every source that was linked into it.
    /// </summary>
    public sealed class LinkedPartGroup {
        private IReadOnlyList<string> sourceIds;
        private bool canRotate;

        /// <summary>
        /// The ids are copied, so later changes to the caller's list do not reach the group.
        /// </summary>
        internal LinkedPartGroup(IList<string> sourceIds, bool canRotate) {
            SourceIds = new ReadOnlyCollection<string>(new List<string>(sourceIds));
            CanRotate = canRotate;
        }

        public IReadOnlyList<string> SourceIds { get { return this.sourceIds; } private set { this.sourceIds = value; } }
        public bool CanRotate { get { return this.canRotate; } private set { this.canRotate = value; } }
    }

    public static class LinkedPartGeometry {
        /// <summary>
        /// Block references always use bounds points; other candidates use sampled points when
        /// there are any. A null or empty fallback makes the candidate constructor throw.
        /// </summary>
        public static LinkedPartCandidate Describe(string sourceId, bool blockReference, bool canRotate,
                                                  IReadOnlyList<Point2> sampledPoints,
                                                  IReadOnlyList<Point2> boundsPoints,
                                                  IReadOnlyList<Point2> closedBoundary) {
            IReadOnlyList<Point2> containmentPoints = (!blockReference && sampledPoints != null && sampledPoints.Count > 0)
                                                          ? sampledPoints
                                                          : boundsPoints;
            return LinkedPartCandidate.FromGeometry(sourceId, blockReference, canRotate, containmentPoints, closedBoundary);
        }
    }

    /// <summary>
    /// Returns every fixed source id that is also selected as rotatable,
    /// once each and in the order of the fixed selection.
    /// </summary>
    public static class PartSelectionValidation {
        public static IReadOnlyList<string> FindOverlaps(IReadOnlyList<string> fixedSourceIds,
                                                         IReadOnlyList<string> rotatableSourceIds) {
            if (fixedSourceIds == null) throw new ArgumentNullException(StringTable.GetString406());
            if (rotatableSourceIds == null) throw new ArgumentNullException(StringTable.GetString407());

            // Comparison is ordinal, so ids that differ only in case are not overlaps.
            HashSet<string> rotatable = new HashSet<string>(rotatableSourceIds, StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> overlaps = new List<string>();
            for (int i = 0; i < fixedSourceIds.Count; ++i) {
                // seen.Add returns false on repeats, so each id is reported once; fixed [A, B, A]
                // with rotatable [A] gives [A].
                if (rotatable.Contains(fixedSourceIds[i]) && seen.Add(fixedSourceIds[i])) overlaps.Add(fixedSourceIds[i]);
            }
            return new ReadOnlyCollection<string>(overlaps);
        }
    }

    public static class LinkedPartGrouper {
        /// <summary>
        /// Groups candidates whose containment points lie within the boundary of
        /// another candidate into the smallest such parent; ties resolve to the
        /// earliest candidate. Parents that sit inside a larger boundary are not
        /// used as parents. Block references and candidates without a parent stay
        /// on their own. Without linked placement every candidate forms its own
        /// group. Groups are returned in candidate order.
        /// </summary>
        public static IReadOnlyList<LinkedPartGroup> Group(IReadOnlyList<LinkedPartCandidate> candidates,
                                                           bool linkedPlacement, double tolerance) {
            if (candidates == null) throw new ArgumentNullException(StringTable.GetString408());
            // Tolerance must be finite and non-negative; it widens the edge test and the area
            // comparison.
            if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0) {
                throw new ArgumentOutOfRangeException(StringTable.GetString399());
            }
            if (Array.Exists(candidates.ToArray(), delegate(LinkedPartCandidate c) { return c == null; })) {
                throw new ArgumentException(StringTable.GetString409(), StringTable.GetString408());
            }

            // Each candidate becomes its own group with its own rotate flag; this list is returned
            // unchanged when linking is off.
            List<LinkedPartGroup> unlinked = new List<LinkedPartGroup>(candidates.Select(Fixed));
            if (!linkedPlacement) return new ReadOnlyCollection<LinkedPartGroup>(unlinked.ToList());

            List<int> fillParents = new List<int>();
            for (int i = 0; i < candidates.Count; ++i) {
                LinkedPartCandidate parent = candidates[i];
                // Only non-block candidates with an outline can become parents.
                if (parent.IsBlockReference || parent.Boundary == null) continue;
                bool insideLargerBoundary = false;
                for (int j = 0; j < candidates.Count && !insideLargerBoundary; ++j) {
                    if (i == j || candidates[j].IsBlockReference || candidates[j].Boundary == null) continue;
                    // An outline disqualifies this parent when its area exceeds the parent's by
                    // more than tolerance and it contains every one of the parent's containment
                    // points. The !(x <= y) form also treats a NaN area as larger.
                    insideLargerBoundary = !(Area(candidates[j].Boundary) <= Area(parent.Boundary) + tolerance)
                                      && IsInside(candidates[j].Boundary, parent.ContainmentPoints, tolerance);
                }
                if (!insideLargerBoundary) fillParents.Add(i);
            }

            Dictionary<int, List<int>> children = new Dictionary<int, List<int>>();
            List<int> independent = new List<int>();
            for (int i = 0; i < candidates.Count; ++i) {
                LinkedPartCandidate candidate = candidates[i];
                if (candidate.IsBlockReference) {
                    independent.Add(i);
                    continue;
                }

                int parentIndex = -1;
                double smallestArea = double.PositiveInfinity;
                for (int j = 0; j < fillParents.Count; ++j) {
                    int parent = fillParents[j];
                    // A possible parent skips the containment test for itself, so it always joins
                    // its own group.
                    if (parent != i && !IsInside(candidates[parent].Boundary, candidate.ContainmentPoints, tolerance)) {
                        continue;
                    }
                    double area = Area(candidates[parent].Boundary);
                    // Only a strictly smaller area replaces the choice, so ties keep the earlier
                    // parent. Parents 0 (area 100) and 2 (area 40) both containing candidate 3
                    // send it to 2.
                    if (area < smallestArea) {
                        parentIndex = parent;
                        smallestArea = area;
                    }
                }

                // Non-block candidates with no containing parent stay on their own.
                if (parentIndex < 0) independent.Add(i);
                else {
                    List<int> linkedSources;
                    if (!children.TryGetValue(parentIndex, out linkedSources)) {
                        linkedSources = new List<int>();
                        children.Add(parentIndex, linkedSources);
                    }
                    linkedSources.Add(i);
                }
            }

            List<Tuple<int, LinkedPartGroup>> groups = new List<Tuple<int, LinkedPartGroup>>();
            // Dictionary order does not matter here, because the result is sorted by index at the
            // end.
            foreach (KeyValuePair<int, List<int>> parent in children) {
                List<string> sources = parent.Value.OrderBy(delegate(int index) { return index; })
                                              .Select(delegate(int index) { return candidates[index].SourceId; })
                                              .ToList();
                // A linked group may rotate only when every member may.
                bool canRotate = parent.Value.All(delegate(int index) { return candidates[index].CanRotate; });
                // Each index belongs to exactly one group, so the lowest member index is a
                // distinct sort key.
                groups.Add(Tuple.Create(parent.Value.Min(), new LinkedPartGroup(sources, canRotate)));
            }
            for (int i = 0; i < independent.Count; ++i) {
                groups.Add(Tuple.Create(independent[i], Fixed(candidates[independent[i]])));
            }

            return new ReadOnlyCollection<LinkedPartGroup>(groups.OrderBy(t => t.Item1).Select(t => t.Item2).ToList());
        }

        private static LinkedPartGroup Fixed(LinkedPartCandidate candidate) {
            return new LinkedPartGroup(new[] { candidate.SourceId }, candidate.CanRotate);
        }

        /// <summary>
        /// Every point must be inside; an empty list counts as inside.
        /// </summary>
        private static bool IsInside(IReadOnlyList<Point2> boundary, IReadOnlyList<Point2> points, double tolerance) {
            for (int i = 0; i < points.Count; ++i) if (!IsInside(boundary, points[i], tolerance)) return false;
            return true;
        }

        /// <summary>Ray casting with an on-edge margin so authored outlines may touch or overlap.</summary>
        private static bool IsInside(IReadOnlyList<Point2> polygon, Point2 point, double tolerance) {
            bool inside = false;
            // previous starts at the last vertex, so the closing edge is included.
            for (int current = 0, previous = polygon.Count - 1; current < polygon.Count; previous = current++) {
                Point2 start = polygon[previous];
                Point2 end = polygon[current];
                double edgeX = end.X - start.X;
                double edgeY = end.Y - start.Y;
                double cross = edgeX * (point.Y - start.Y) - edgeY * (point.X - start.X);
                double length = Math.Sqrt(edgeX * edgeX + edgeY * edgeY);
                // |cross| is distance times edge length, so the band is tolerance wide for edges
                // up to 1 unit long and scales with length for longer ones. The bounding-box
                // checks limit the band to the segment plus tolerance, and points in the band
                // count as inside.
                if (Math.Abs(cross) <= tolerance * Math.Max(1, length)
                    && point.X >= Math.Min(start.X, end.X) - tolerance && point.X <= Math.Max(start.X, end.X) + tolerance
                    && point.Y >= Math.Min(start.Y, end.Y) - tolerance && point.Y <= Math.Max(start.Y, end.Y) + tolerance) {
                    return true;
                }
                // The division is safe because the endpoint Y values differ whenever this branch
                // divides.
                if ((start.Y > point.Y) != (end.Y > point.Y)
                    && point.X < (end.X - start.X) * (point.Y - start.Y) / (end.Y - start.Y) + start.X) {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Shoelace formula with an absolute value, so winding does not matter. For the unit square
        /// (0,0),(1,0),(1,1),(0,1), twice is 2 and the area is 1.
        /// </summary>
        private static double Area(IReadOnlyList<Point2> polygon) {
            double twice = 0;
            for (int i = 0; i < polygon.Count; ++i) {
                Point2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                twice += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(twice) / 2;
        }
    }
}
