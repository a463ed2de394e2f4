/*
 * Turns a collection of line and arc primitives into a graph of nodes and edges. It drops
 * near-zero edges, welds close endpoints and removes duplicate edges, then bridges loose arc ends
 * with short lines. Cut parameters come from pairwise intersections and from endpoint projections,
 * and the edges are split there twice. The pieces are clustered into nodes by BuildTopology. When
 * GapRepair finds repairs, the result is split again at the repair points and rebuilt with nodes
 * pinned to the repair targets. The working precision is min(tolerance, 0.01) for welding,
 * splitting and node clustering, while the full tolerance limits closure bridges and gap repairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviRio.GetInRings.Geometry
{
    /// <summary>
    /// Holds only constants, so each Normalize call works on its own lists and disjoint sets.
    /// </summary>
    internal static class TopologyBuilder
    {
        private const double WeldDistance = 0.01;
        /// <summary>
        /// Caps the working precision: tolerance 0.5 still welds, splits and clusters at 0.01,
        /// while tolerance 0.004 uses 0.004 throughout.
        /// </summary>
        private const double PrecisionLimit = 0.01;

        internal static NormalizedTopology Normalize(IEnumerable<EdgePrimitive> source, double tolerance)
        {
            // Zero, negative, NaN and infinite tolerances are rejected before any geometry is
            // read.
            if (!(tolerance > 0.0) || double.IsNaN(tolerance) || double.IsInfinity(tolerance))
                throw new ArgumentOutOfRangeException(nameof(tolerance), "容差必须是有限正数。");
            double precision = Math.Min(tolerance, PrecisionLimit);
            // Edges no longer than precision*1e-8 (1e-10 at the 0.01 cap) are dropped first; weld
            // radius and precision are passed equal, so WeldDuplicates never takes its weld <
            // precision shortcut from here.
            var welded = WeldDuplicates(source.Where(edge => edge.Length > precision * 1e-8).ToList(), precision, precision);
            // Closures are searched against the welded list before being appended, so a closure
            // line never bridges to another closure; once appended they are cut and split like any
            // other edge.
            var closures = CreateArcClosureEdges(welded, tolerance);
            welded.AddRange(closures);
            // Each cut list is parallel by index to welded and seeded with both ends, so Split
            // yields the pieces between 0, every interior cut and 1.
            var cuts = welded.Select(_ => new List<double> { 0.0, 1.0 }).ToList();
            AddIntersections(welded, cuts, precision);
            AddEndpointProjections(welded, cuts, precision);
            // The first split creates endpoints at every intersection and projection point;
            // projecting these new endpoints onto the other pieces also cuts pieces that pass
            // within precision of them.
            var pieces = Split(welded, cuts, precision);
            var pieceCuts = pieces.Select(_ => new List<double> { 0.0, 1.0 }).ToList();
            AddEndpointProjections(pieces, pieceCuts, precision);
            var cutsOnlyTopology = BuildTopology(Split(pieces, pieceCuts, precision), precision);
            // Gap search uses the full tolerance, while the topology it inspects was clustered at
            // the smaller precision.
            var repairs = GapRepair.Find(cutsOnlyTopology, tolerance, precision);
            if (repairs.Count == 0) return cutsOnlyTopology;

            // Edges is mapped in its own index order, so repair.TargetEdge, an index into
            // cutsOnlyTopology.Edges, selects the matching entries of repaired and repairedCuts.
            var repaired = cutsOnlyTopology.Edges
                .Select(edge => edge.Primitive.Kind == PrimitiveKind.Line
                    ? EdgePrimitive.Line(edge.Start.Position, edge.End.Position)
                    : edge.Primitive)
                .ToList();
            var repairedCuts = repaired.Select(_ => new List<double> { 0.0, 1.0 }).ToList();
            foreach (var repair in repairs) repairedCuts[repair.TargetEdge].Add(repair.Parameter);
            // Passing the repairs lets BuildTopology join each repair source to its target and
            // place the merged node on the target.
            return BuildTopology(Split(repaired, repairedCuts, precision), precision, repairs);
        }

        /// <summary>
        /// Clusters endpoints within weld, moves each edge end to its cluster's average and keeps
        /// only one of several equivalent edges between the same pair of clusters; the early return
        /// hands back the same list object.
        /// </summary>
        private static List<EdgePrimitive> WeldDuplicates(List<EdgePrimitive> primitives, double weld, double precision)
        {
            if (weld < precision || primitives.Count < 2) return primitives;
            // Endpoint 2i is the start of primitive i and 2i+1 its end; Find(index * 2) later
            // relies on this layout.
            var endpoints = new Point2[primitives.Count * 2];
            for (int index = 0; index < primitives.Count; index++)
            {
                endpoints[index * 2] = primitives[index].Start;
                endpoints[index * 2 + 1] = primitives[index].End;
            }

            var union = new DisjointSet(endpoints.Length);
            var grid = new Dictionary<(long, long), List<int>>();
            (long, long) key(Point2 point) => ((long)Math.Floor(point.X / weld), (long)Math.Floor(point.Y / weld));
            for (int index = 0; index < endpoints.Length; index++)
            {
                var cell = key(endpoints[index]);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        if (!grid.TryGetValue((cell.Item1 + dx, cell.Item2 + dy), out var neighbours)) continue;
                        foreach (int other in neighbours)
                            if (endpoints[index].DistanceTo(endpoints[other]) <= weld) union.Join(index, other);
                    }
                // The point is added after its search, so each pair is compared once and no point
                // is compared with itself.
                if (!grid.TryGetValue(cell, out var bucket)) grid.Add(cell, bucket = new List<int>());
                bucket.Add(index);
            }

            // A cluster lands on the plain average of its members: ends (0,0) and (0.006,0) at
            // weld 0.01 meet at (0.003,0); chained joins can merge points that are farther than
            // weld apart.
            var positions = Enumerable.Range(0, endpoints.Length)
                .GroupBy(union.Find)
                .ToDictionary(group => group.Key, group => new Point2(
                    group.Average(index => endpoints[index].X),
                    group.Average(index => endpoints[index].Y)));
            var result = new List<EdgePrimitive>(primitives.Count);
            var canonicalDuplicates = new Dictionary<string, List<EdgePrimitive>>(StringComparer.Ordinal);
            for (int index = 0; index < primitives.Count; index++)
            {
                var primitive = primitives[index];
                int startRoot = union.Find(index * 2), endRoot = union.Find(index * 2 + 1);
                // Both ends fell into one cluster: the edge is kept unmoved only if longer than
                // 4*weld (0.04 at weld 0.01), so a long loop survives while a stub collapsed to a
                // point is dropped.
                if (startRoot == endRoot)
                {
                    if (primitive.Length > weld * 4.0) result.Add(primitive);
                    continue;
                }

                Point2 start = positions[startRoot], end = positions[endRoot];
                var moved = primitive;
                if (!start.Equals(primitive.Start) || !end.Equals(primitive.End))
                    moved = primitive.Kind == PrimitiveKind.Line ? EdgePrimitive.Line(start, end) : EdgePrimitive.ArcFromBulge(start, end, primitive.Bulge);
                var identity = Math.Min(startRoot, endRoot) + ":" + Math.Max(startRoot, endRoot);
                // The identity is the unordered root pair, and the canonical copy runs from the
                // lower root, so reversed duplicates are sampled in the same direction by
                // Equivalent.
                var canonical = startRoot <= endRoot ? moved : moved.Reversed();
                if (!canonicalDuplicates.TryGetValue(identity, out var bucket))
                    canonicalDuplicates.Add(identity, bucket = new List<EdgePrimitive>());
                if (bucket.Any(existing => Equivalent(existing, canonical, weld))) continue;
                bucket.Add(canonical);
                // The first of any equivalent group wins, and it is stored in its own orientation,
                // not the canonical one.
                result.Add(moved);
            }

            return result;
        }

        /// <summary>
        /// Visits every unordered pair once; each hit appends to both parameter lists, leaving
        /// near-equal values for Split to merge.
        /// </summary>
        private static void AddIntersections(IReadOnlyList<EdgePrimitive> primitives, IReadOnlyList<List<double>> parameters, double tolerance)
        {
            for (int firstIndex = 0; firstIndex < primitives.Count; firstIndex++)
                for (int secondIndex = firstIndex + 1; secondIndex < primitives.Count; secondIndex++)
                    foreach (var intersection in PrimitiveIntersector.Find(primitives[firstIndex], primitives[secondIndex], tolerance))
                    {
                        parameters[firstIndex].Add(intersection.FirstParameter);
                        parameters[secondIndex].Add(intersection.SecondParameter);
                    }
        }

        /// <summary>
        /// For every endpoint, a projection onto another primitive that lands within tolerance adds
        /// a cut, so an edge is split where another edge ends against its interior.
        /// </summary>
        private static void AddEndpointProjections(
            IReadOnlyList<EdgePrimitive> primitives,
            IReadOnlyList<List<double>> parameters,
            double tolerance)
    {
        // Boxes are padded by tolerance and built once; an endpoint outside a box cannot be within
        // tolerance of that primitive and is skipped.
        var boundaries = primitives.Select(primitive => Bounds(primitive, tolerance)).ToArray();
        for (int edgeIndex = 0; edgeIndex < primitives.Count; edgeIndex++)
        {
            foreach (var endpoint in new[] { primitives[edgeIndex].Start, primitives[edgeIndex].End })
            {
                for (int otherIndex = 0; otherIndex < primitives.Count; otherIndex++)
                {
                    if (edgeIndex == otherIndex) continue;
                    var bounds = boundaries[otherIndex];
                    if (endpoint.X < bounds.MinX || endpoint.X > bounds.MaxX ||
                        endpoint.Y < bounds.MinY || endpoint.Y > bounds.MaxY) continue;
                    var primitive = primitives[otherIndex];
                    double best = primitive.ClosestParameter(endpoint);
                    if (primitive.PointAt(best).DistanceTo(endpoint) <= tolerance)
                        parameters[otherIndex].Add(best);
                }
            }
        }
        }

    /// <summary>
    /// Arcs use the box of their whole circle regardless of sweep, which can be larger than the arc
    /// but still contains every point of it.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(EdgePrimitive primitive, double margin) =>
        primitive.Kind == PrimitiveKind.Arc
            ? (primitive.Center.X - primitive.Radius - margin, primitive.Center.Y - primitive.Radius - margin,
                primitive.Center.X + primitive.Radius + margin, primitive.Center.Y + primitive.Radius + margin)
            : (Math.Min(primitive.Start.X, primitive.End.X) - margin, Math.Min(primitive.Start.Y, primitive.End.Y) - margin,
                Math.Max(primitive.Start.X, primitive.End.X) + margin, Math.Max(primitive.Start.Y, primitive.End.Y) + margin);

        /// <summary>
        /// Returns one bridging line for each arc endpoint that touches no other primitive but has
        /// some other primitive within tolerance, ending at the nearest point found.
        /// </summary>
        private static List<EdgePrimitive> CreateArcClosureEdges(
            IReadOnlyList<EdgePrimitive> primitives,
            double tolerance)
        {
            var closures = new List<EdgePrimitive>();
            for (int arcIndex = 0; arcIndex < primitives.Count; arcIndex++)
            {
                var arc = primitives[arcIndex];
                if (arc.Kind != PrimitiveKind.Arc) continue;
                foreach (var endpoint in new[] { arc.Start, arc.End })
                {
                    bool onLine = false;
                    for (int otherIndex = 0; otherIndex < primitives.Count; otherIndex++)
                    {
                        if (otherIndex == arcIndex) continue;
                        // The touch test uses the same min(tolerance, PrecisionLimit) precision
                        // that Normalize uses.
                        if (primitives[otherIndex].TryParameterOf(
                                endpoint,
                                Math.Min(tolerance, PrecisionLimit),
                                out _)) { onLine = true; break; }
                    }
                    if (onLine) continue;
                    double bestDistance = double.PositiveInfinity;
                    Point2 bestTarget = default;
                    for (int otherIndex = 0; otherIndex < primitives.Count; otherIndex++)
                    {
                        if (otherIndex == arcIndex) continue;
                        var other = primitives[otherIndex];
                        double bestParameter = other.ClosestParameter(endpoint);
                        var candidate = other.PointAt(bestParameter);
                        double distance = candidate.DistanceTo(endpoint);
                        // Strict comparison keeps the earliest primitive when two are equally
                        // near.
                        if (distance >= bestDistance) continue;
                        bestDistance = distance;
                        bestTarget = candidate;
                    }
                    // The bridge may reach only as far as tolerance, whatever the arc's radius.
                    // For example, radius 5 and tolerance 0.5 allow a gap of up to 0.5.
                    // bestDistance stays infinite when the arc is the only primitive, and then no
                    // closure is added.
                    if (!double.IsNaN(bestDistance) && !double.IsInfinity(bestDistance) && bestDistance <= tolerance)
                        closures.Add(EdgePrimitive.Line(endpoint, bestTarget));
                }
            }
            return closures;
        }

        /// <summary>
        /// Cuts each primitive at its sorted, clamped and de-duplicated parameters and returns the
        /// non-degenerate sub-edges in input order; a list with fewer than two distinct values
        /// gives no pieces.
        /// </summary>
        private static List<EdgePrimitive> Split(IReadOnlyList<EdgePrimitive> primitives, IReadOnlyList<List<double>> parameters, double tolerance)
        {
            var result = new List<EdgePrimitive>();
            // Tolerance 0.01 gives 1e-11; the 1e-12 floor takes over below tolerance 0.001.
            double paramEpsilon = Math.Max(1e-12, tolerance * 1e-9);
            for (int edgeIndex = 0; edgeIndex < primitives.Count; edgeIndex++)
            {
                // Values outside [0,1] are pulled to the ends: cuts {0, 1, 0.5, 0.5+1e-13, 1.2} at
                // tolerance 0.01 become 0, 0.5, 1 and yield two pieces.
                var cuts = parameters[edgeIndex].Select(value => value < 0d ? 0d : (value > 1d ? 1d : value)).OrderBy(value => value).ToList();
                var unique = new List<double>();
                foreach (double value in cuts)
                    if (unique.Count == 0 || Math.Abs(value - unique[unique.Count - 1]) > paramEpsilon) unique.Add(value);
                for (int cutIndex = 1; cutIndex < unique.Count; cutIndex++)
                {
                    var primitive = primitives[edgeIndex];
                    double parameterLength = unique[cutIndex] - unique[cutIndex - 1];
                    double degenerateEpsilon = tolerance * 1e-8;
                    // Degeneracy is estimated before cutting, from the radius and partial sweep
                    // for arcs and from length times parameter span for lines.
                    bool degenerate = primitive.Kind == PrimitiveKind.Arc
                        ? EdgePrimitive.IsDegenerateArc(primitive.Radius, primitive.Sweep * parameterLength, degenerateEpsilon)
                        : primitive.Length * parameterLength <= degenerateEpsilon;
                    if (degenerate)
                        continue;
                    var section = primitive.SubEdge(unique[cutIndex - 1], unique[cutIndex]);
                    // The real sub-edge length is checked again against the same threshold.
                    if (section.Length > degenerateEpsilon) result.Add(section);
                }
            }
            return result;
        }

        /// <summary>
        /// Clusters piece endpoints within tolerance into nodes, pins repaired clusters to their
        /// targets, orders nodes by position and adds one edge per distinct node pair and shape.
        /// </summary>
        private static NormalizedTopology BuildTopology(IReadOnlyList<EdgePrimitive> pieces, double tolerance, IReadOnlyList<GapConnection>? repairs = null)
        {
            int count = pieces.Count * 2;
            var endpoints = new Point2[count];
            for (int index = 0; index < pieces.Count; index++)
            {
                endpoints[index * 2] = pieces[index].Start;
                endpoints[index * 2 + 1] = pieces[index].End;
            }

            var union = new DisjointSet(count);
            // All pairs are compared, quadratic in the piece count, and joins chain transitively.
            for (int first = 0; first < count; first++)
                for (int second = first + 1; second < count; second++)
                    if (endpoints[first].DistanceTo(endpoints[second]) <= tolerance)
                        union.Join(first, second);

            var anchors = new List<(int Index, GapConnection Repair)>();
            if (repairs is not null)
                foreach (var repair in repairs)
                {
                    // Source and target each take the first endpoint within tolerance; a repair
                    // where either is not found joins nothing.
                    int source = Array.FindIndex(endpoints, point => point.DistanceTo(repair.Source) <= tolerance);
                    int target = Array.FindIndex(endpoints, point => point.DistanceTo(repair.Target) <= tolerance);
                    if (source >= 0 && target >= 0)
                    {
                        union.Join(source, target);
                        anchors.Add((target, repair));
                    }
                }

            var representatives = Enumerable.Range(0, count)
                .GroupBy(union.Find)
                .Select((group, id) =>
                {
                    var indices = group.ToList();
                    // FixedTarget true sorts before false under descending order, then the lowest
                    // target X and Y; an anchored cluster sits exactly on that target instead of
                    // its average.
                    var anchor = anchors
                        .Where(item => union.Find(item.Index) == group.Key)
                        .OrderByDescending(item => item.Repair.FixedTarget)
                        .ThenBy(item => item.Repair.Target.X)
                        .ThenBy(item => item.Repair.Target.Y)
                        .Select(item => item.Repair)
                        .FirstOrDefault();
                    var position = anchor?.Target ?? new Point2(
                        indices.Average(index => endpoints[index].X),
                        indices.Average(index => endpoints[index].Y));
                    return new { Id = group.Key, Indices = indices, Position = position };
                })
                .OrderBy(group => group.Position.X)
                .ThenBy(group => group.Position.Y)
                .ToList();

            var nodes = representatives.Select((group, id) => new TopologyNode(id, group.Position)).ToList();
            var nodeByEndpoint = new TopologyNode[count];
            for (int index = 0; index < representatives.Count; index++)
                foreach (int endpointIndex in representatives[index].Indices)
                    nodeByEndpoint[endpointIndex] = nodes[index];

            var edges = new List<TopologyEdge>();
            var canonicalWorkingSegments = new Dictionary<string, List<EdgePrimitive>>(StringComparer.Ordinal);
            for (int pieceIndex = 0; pieceIndex < pieces.Count; pieceIndex++)
            {
                var start = nodeByEndpoint[pieceIndex * 2];
                var end = nodeByEndpoint[pieceIndex * 2 + 1];
                // A piece whose ends share one node is dropped here, unlike WeldDuplicates, which
                // keeps long loops.
                if (start.Id == end.Id) continue;
                var identity = Math.Min(start.Id, end.Id) + ":" + Math.Max(start.Id, end.Id);
                var canonical = start.Id <= end.Id ? pieces[pieceIndex] : pieces[pieceIndex].Reversed();
                if (!canonicalWorkingSegments.TryGetValue(identity, out var bucket))
                    canonicalWorkingSegments.Add(identity, bucket = new List<EdgePrimitive>());
                if (bucket.Any(existing => Equivalent(existing, canonical, tolerance))) continue;
                bucket.Add(canonical);
                // Lines are snapped exactly onto their nodes; arcs are not moved, so their ends
                // can sit off the node positions.
                var snapped = pieces[pieceIndex].Kind == PrimitiveKind.Line
                    ? EdgePrimitive.Line(start.Position, end.Position)
                    : pieces[pieceIndex];
                var edge = new TopologyEdge(edges.Count, start, end, snapped);
                edges.Add(edge);
                // Degree counts only edges that survived de-duplication.
                start.Degree++;
                end.Degree++;
            }

            return new NormalizedTopology(nodes, edges);
        }

        /// <summary>
        /// Callers compare only pieces joining the same two nodes in the same direction, so two
        /// lines are duplicates outright; otherwise lengths must agree within 2*tolerance and the
        /// points at parameters 0, 1/8, … 1 must each lie within tolerance.
        /// </summary>
        private static bool Equivalent(EdgePrimitive first, EdgePrimitive second, double tolerance)
        {
            if (first.Kind == PrimitiveKind.Line && second.Kind == PrimitiveKind.Line) return true;
            if (Math.Abs(first.Length - second.Length) > tolerance * 2) return false;
            for (int sample = 0; sample <= 8; sample++)
            {
                double parameter = sample / 8.0;
                if (first.PointAt(parameter).DistanceTo(second.PointAt(parameter)) > tolerance) return false;
            }

            return true;
        }

        /// <summary>
        /// Join hangs the larger root under the smaller, so every set's root is its smallest index,
        /// whatever the join order; the identity strings and grouping keys use these roots.
        /// </summary>
        private sealed class DisjointSet
        {
            private readonly int[] parent;

            internal DisjointSet(int count)
            {
                parent = Enumerable.Range(0, count).ToArray();
            }

            internal int Find(int value)
            {
                while (parent[value] != value)
                {
                    // Path halving: each visited entry is pointed at its grandparent, shortening
                    // later searches without recursion.
                    parent[value] = parent[parent[value]];
                    value = parent[value];
                }

                return value;
            }

            internal void Join(int first, int second)
            {
                int firstRoot = Find(first), secondRoot = Find(second);
                if (firstRoot != secondRoot) parent[Math.Max(firstRoot, secondRoot)] = Math.Min(firstRoot, secondRoot);
            }
        }
    }
}
