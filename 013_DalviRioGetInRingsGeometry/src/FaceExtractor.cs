/*
 * Turns a planar graph of line and arc edges into closed faces using half-edges. Each edge becomes
 * two opposite half-edges. LinkNextEdges orders the half-edges leaving each node by direction and
 * links every arriving half-edge to its successor, and Walk follows those links until a loop
 * closes. Extract keeps each closed loop above an area floor. ExtractOuterBoundaries first prunes
 * edges that one loop runs along on both sides, then returns its loops reversed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviRio.GetInRings.Geometry
{
    internal static class FaceExtractor
    {
        private const double ProbeLengthLimit = 0.5;
        /// <summary>
        /// Angles this close, in radians, count as one tangent direction and are then ordered by
        /// curvature instead.
        /// </summary>
        private const double TangentTieAngle = 1e-7;

        internal static IReadOnlyList<Face> Extract(NormalizedTopology topology)
        {
            var halfEdges = BuildHalfEdges(topology);
            LinkNextEdges(halfEdges, topology.Nodes.Count);
            // Shared by all walks, so a half-edge already covered by an earlier walk never starts
            // another one.
            var visited = new HashSet<int>();
            var faces = new List<Face>();
            foreach (var start in halfEdges)
            {
                if (visited.Contains(start.Id)) continue;
                var walk = Walk(start, visited, halfEdges.Count);
                if (walk == null) continue;
                var face = new Face(walk.Select(edge => new FaceEdge(edge.From.Position, edge.To.Position, edge.Primitive)).ToList());
                var perimeter = walk.Sum(edge => edge.From.Position.DistanceTo(edge.To.Position));
                // The floor scales with the perimeter squared, so slivers are dropped at any
                // drawing size: a perimeter of 1000 gives 1e-8, while loops with a perimeter under
                // 100 use the fixed 1e-10.
                var minimumArea = Math.Max(1e-10, perimeter * perimeter * 1e-14);
                if (face.Area > minimumArea) faces.Add(face);
            }
            return faces;
        }

        internal static IReadOnlyList<Face> ExtractOuterBoundaries(NormalizedTopology topology)
        {
            var edges = topology.Edges;
            List<List<HalfEdge>> components;
            // Each pass rebuilds half-edges from the surviving edges only, and the loop stops when
            // a pass removes nothing or after the ninth pass.
            for (var pruning = 0; ; pruning++)
            {
                var halfEdges = BuildHalfEdges(edges);
                LinkNextEdges(halfEdges, topology.Nodes.Count);
                components = new List<List<HalfEdge>>();
                var owner = new int[halfEdges.Count];
                for (var index = 0; index < owner.Length; index++) owner[index] = -1;
                var visited = new HashSet<int>();
                foreach (var start in halfEdges)
                {
                    if (visited.Contains(start.Id)) continue;
                    var walk = Walk(start, visited, halfEdges.Count);
                    if (walk == null) continue;
                    foreach (var edge in walk) owner[edge.Id] = components.Count;
                    components.Add(walk.ToList());
                }
                var retained = new List<TopologyEdge>(edges.Count);
                for (var index = 0; index < edges.Count; index++)
                {
                    // Ids 2i and 2i+1 are the two sides of edge i. An edge with both sides in the
                    // same walk, such as a dangling spur, is removed, while edges in two different
                    // walks or in none (owner -1) stay.
                    var first = owner[index * 2];
                    if (first < 0 || first != owner[index * 2 + 1]) retained.Add(edges[index]);
                }
                if (retained.Count == edges.Count || pruning >= 8) break;
                edges = retained;
            }

            var faces = new List<Face>();
            foreach (var component in components)
            {
                var boundary = new List<FaceEdge>(component.Count);
                // Reading the walk backwards, with each half-edge's ends and primitive swapped,
                // traces the same loop the opposite way.
                for (var index = component.Count - 1; index >= 0; index--)
                {
                    var edge = component[index];
                    boundary.Add(new FaceEdge(edge.To.Position, edge.From.Position, edge.Primitive.Reversed()));
                }
                var face = new Face(boundary);
                var perimeter = boundary.Sum(edge => edge.Start.DistanceTo(edge.End));
                if (face.Area > Math.Max(1e-10, perimeter * perimeter * 1e-14)) faces.Add(face);
            }
            return faces;
        }

        private static List<HalfEdge> BuildHalfEdges(NormalizedTopology topology)
        {
            return BuildHalfEdges(topology.Edges);
        }

        private static List<HalfEdge> BuildHalfEdges(IReadOnlyList<TopologyEdge> edges)
        {
            var half = new List<HalfEdge>(edges.Count * 2);
            foreach (var edge in edges)
            {
                // Ids follow insertion order, giving edge i the ids 2i and 2i+1.
                var forward = new HalfEdge(half.Count, edge.Start, edge.End, edge.Primitive);
                var reverse = new HalfEdge(half.Count + 1, edge.End, edge.Start, edge.Primitive.Reversed());
                forward.Twin = reverse;
                reverse.Twin = forward;
                half.Add(forward);
                half.Add(reverse);
            }
            return half;
        }

        private static void LinkNextEdges(IReadOnlyList<HalfEdge> halfEdges, int nodeCount)
        {
            var outgoing = Enumerable.Range(0, nodeCount).Select(_ => new List<HalfEdge>()).ToArray();
            foreach (var edge in halfEdges) outgoing[edge.From.Id].Add(edge);
            foreach (var edges in outgoing)
            {
                AssignProbeAngles(edges);
                SortAroundNode(edges);
            }

            foreach (var edge in halfEdges)
            {
                var outgoingAtTarget = outgoing[edge.To.Id];
                var twinIndex = outgoingAtTarget.IndexOf(edge.Twin);
                if (twinIndex < 0) throw new InvalidOperationException("半边对应的反向边未出现在节点中。");
                // The walk turns to the outgoing half-edge just before the twin in
                // counter-clockwise order, wrapping round to the last entry. With outgoing angles
                // 0, π/2 and π, arriving on the half-edge whose twin is at π/2 continues at angle
                // 0. At a node of degree one the walk turns back along the twin.
                edge.Next = outgoingAtTarget[(twinIndex - 1 + outgoingAtTarget.Count) % outgoingAtTarget.Count];
            }
        }

        private static void AssignProbeAngles(List<HalfEdge> edges)
        {
            if (edges.Count < 2) return;
            // The probe distance is shared by all edges at the node and is at most half the
            // shortest one. The chord angle to that point separates edges that leave on equal
            // tangents but then bend apart.
            var desired = Math.Min(ProbeLengthLimit, edges.Min(edge => edge.Primitive.Length) * 0.5);
            if (!(desired > 0.0)) return;
            foreach (var edge in edges)
            {
                var probe = edge.Primitive.PointAt(desired / edge.Primitive.Length) - edge.Primitive.Start;
                if (probe.Length > 0.0) edge.Angle = Math.Atan2(probe.Y, probe.X);
            }
        }

        private static void SortAroundNode(List<HalfEdge> edges)
        {
            edges.Sort((first, second) =>
            {
                var angle = first.Angle.CompareTo(second.Angle);
                return angle == 0 ? first.Id.CompareTo(second.Id) : angle;
            });
            if (edges.Count < 2) return;

            // Edges just above -π and just below π point the same way but sit at opposite ends of
            // the list. Leading edges within TangentTieAngle of the last one across the seam move
            // to the end: angles -π+3e-8 and π-2e-8 differ by 5e-8, so they join one tie group.
            var start = 0;
            while (start < edges.Count - 1
                && (edges[start].Angle + 2.0 * Math.PI) - edges[edges.Count - 1].Angle <= TangentTieAngle
                && (start == 0 || edges[start].Angle - edges[start - 1].Angle <= TangentTieAngle)) start++;
            if (start > 0)
            {
                var prefix = edges.GetRange(0, start);
                edges.RemoveRange(0, start);
                edges.AddRange(prefix);
            }

            // Each run of edges whose successive gaps are within TangentTieAngle is reordered by
            // ascending signed curvature, then by Id.
            for (var index = 0; index < edges.Count;)
            {
                var end = index + 1;
                while (end < edges.Count && TangentGap(edges[end - 1].Angle, edges[end].Angle) <= TangentTieAngle) end++;
                if (end - index > 1)
                {
                    var group = edges.GetRange(index, end - index);
                    group.Sort((first, second) =>
                    {
                        var curvature = first.Curvature.CompareTo(second.Curvature);
                        return curvature == 0 ? first.Id.CompareTo(second.Id) : curvature;
                    });
                    for (var grouped = 0; grouped < group.Count; grouped++) edges[index + grouped] = group[grouped];
                }
                index = end;
            }
        }

        private static double TangentGap(double previous, double next)
        {
            var gap = next - previous;
            return gap < 0.0 ? gap + 2.0 * Math.PI : gap;
        }

        /// <summary>
        /// Returns the half-edges from start back to start, or null if another half-edge repeats
        /// first, a Next link is missing, or the step limit runs out. In every case the half-edges
        /// it passed are marked in globallyVisited.
        /// </summary>
        private static IReadOnlyList<HalfEdge> Walk(HalfEdge start, ISet<int> globallyVisited, int maximumSteps)
        {
            var walk = new List<HalfEdge>();
            var current = new HashSet<int>();
            var edge = start;
            for (var step = 0; step <= maximumSteps; step++)
            {
                if (ReferenceEquals(edge, start) && walk.Count > 0)
                {
                    foreach (var visited in walk) globallyVisited.Add(visited.Id);
                    return walk;
                }
                if (!current.Add(edge.Id) || edge.Next == null)
                {
                    foreach (var visited in walk) globallyVisited.Add(visited.Id);
                    return null;
                }
                walk.Add(edge);
                edge = edge.Next;
            }
            foreach (var visited in walk) globallyVisited.Add(visited.Id);
            return null;
        }

        /// <summary>
        /// Angle starts as the start-tangent direction and may be replaced by a probe angle.
        /// Curvature is sign(sweep)/radius for arcs and 0 for lines.
        /// </summary>
        private sealed class HalfEdge
        {
            internal HalfEdge(int id, TopologyNode from, TopologyNode to, EdgePrimitive primitive)
            {
                Id = id;
                From = from;
                To = to;
                Primitive = primitive;
                var probe = primitive.StartTangent;
                Angle = Math.Atan2(probe.Y, probe.X);
                Curvature = primitive.Kind == PrimitiveKind.Arc ? Math.Sign(primitive.Sweep) / primitive.Radius : 0.0;
            }

            internal int Id { get; }
            internal TopologyNode From { get; }
            internal TopologyNode To { get; }
            internal EdgePrimitive Primitive { get; }
            internal double Angle { get; set; }
            internal double Curvature { get; }
            internal HalfEdge Twin { get; set; }
            internal HalfEdge Next { get; set; }
        }
    }

    /// <summary>
    /// One proposed link from a dangling end to a point at Parameter on edge TargetEdge.
    /// FixedTarget is set by GapRepair.Find.
    /// </summary>
    internal sealed class GapConnection
    {
        internal GapConnection(Point2 source, Point2 target, int targetEdge, double parameter, bool fixedTarget)
        {
            Source = source;
            Target = target;
            TargetEdge = targetEdge;
            Parameter = parameter;
            FixedTarget = fixedTarget;
        }

        internal Point2 Source { get; }
        internal Point2 Target { get; }
        internal int TargetEdge { get; }
        internal double Parameter { get; }
        internal bool FixedTarget { get; }
    }
}
