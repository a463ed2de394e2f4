/*
 * Proposes at most one closing link for each dangling line end. For every degree-one node whose
 * only edge is a line, it checks every other edge and takes the closest point on it. If that point
 * lies off to the side, it uses the point where the line's outward extension meets the edge
 * instead. It then keeps the nearest candidate within tolerance that lies ahead of the end.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalviRio.GetInRings.Geometry
{
    internal static class GapRepair
    {
        internal static IReadOnlyList<GapConnection> Find(NormalizedTopology topology, double tolerance, double precision)
        {
            var result = new List<GapConnection>();
            foreach (var node in topology.Nodes.Where(node => node.Degree == 1))
            {
                // Single throws unless exactly one edge touches the node.
                var source = topology.Edges.Single(edge => ReferenceEquals(edge.Start, node) || ReferenceEquals(edge.End, node));
                if (source.Primitive.Kind == PrimitiveKind.Arc) continue;
                // Outward points away from the edge at the dangling end: the reversed start
                // tangent, or the end tangent.
                var outward = (ReferenceEquals(source.Start, node) ? source.Primitive.StartTangent * -1.0 : source.Primitive.EndTangent);
                var candidates = new List<GapConnection>();
                foreach (var target in topology.Edges)
                {
                    if (ReferenceEquals(target, source)) continue;
                    var primitive = target.Primitive.Kind == PrimitiveKind.Line ? EdgePrimitive.Line(target.Start.Position, target.End.Position) : target.Primitive;
                    var closestParameter = primitive.ClosestParameter(node.Position);
                    var point = primitive.PointAt(closestParameter);
                    // A point within precision of a target end snaps to that node, with parameter
                    // 0 or 1.
                    TopologyNode endpoint = point.DistanceTo(target.Start.Position) <= precision ? target.Start : point.DistanceTo(target.End.Position) <= precision ? target.End : null;
                    if (endpoint != null) { point = endpoint.Position; closestParameter = ReferenceEquals(endpoint, target.Start) ? 0.0 : 1.0; }
                    var offset = point - node.Position;
                    var distance = offset.Length;
                    // Targets that are near but not ahead of the end (dot product below half the
                    // distance, more than 60° off for a unit tangent) are retried. The retry uses
                    // the point where a ray of length tolerance along outward first hits them, and
                    // a miss skips the target.
                    if (distance > precision && distance <= tolerance && outward.Dot(offset) < distance * 0.5)
                    {
                        if (!TryExtend(node.Position, outward, primitive, tolerance, precision, out closestParameter)) continue;
                        point = primitive.PointAt(closestParameter);
                        endpoint = point.DistanceTo(target.Start.Position) <= precision ? target.Start : point.DistanceTo(target.End.Position) <= precision ? target.End : null;
                        if (endpoint != null) { point = endpoint.Position; closestParameter = ReferenceEquals(endpoint, target.Start) ? 0.0 : 1.0; }
                        offset = point - node.Position; distance = offset.Length;
                    }
                    if (distance <= precision || distance > tolerance || outward.Dot(offset) < distance * 0.5) continue;
                    // For nearly parallel lines, the gap only counts if the target point lies on
                    // the source line's extension, within precision sideways.
                    var parallelLines = source.Primitive.Kind == PrimitiveKind.Line && primitive.Kind == PrimitiveKind.Line && System.Math.Abs(outward.Cross(primitive.StartTangent)) < 1e-6;
                    if (parallelLines && System.Math.Abs(outward.Cross(offset)) > precision) continue;
                    candidates.Add(new GapConnection(node.Position, point, target.Id, closestParameter, endpoint == null || endpoint.Degree > 1 || primitive.Kind == PrimitiveKind.Arc));
                }
                // Nearest first. Ties prefer a fixed target (an interior point, an endpoint shared
                // with other edges, or any arc point), then lower X, then lower Y.
                var best = candidates.OrderBy(candidate => candidate.Source.DistanceTo(candidate.Target))
                    .ThenByDescending(candidate => candidate.FixedTarget)
                    .ThenBy(candidate => candidate.Target.X)
                    .ThenBy(candidate => candidate.Target.Y)
                    .FirstOrDefault();
                if (best != null) result.Add(best);
            }
            return result;
        }

        private static bool TryExtend(Point2 source, Point2 outward, EdgePrimitive primitive, double tolerance, double precision, out double parameter)
        {
            parameter = 0.0;
            var hits = PrimitiveIntersector.Find(EdgePrimitive.Line(source, source + outward * tolerance), primitive, precision)
                .Where(hit => hit.FirstParameter * tolerance > precision)
                .OrderBy(hit => hit.FirstParameter).ToList();
            if (hits.Count == 0) return false;
            parameter = hits[0].SecondParameter;
            return true;
        }

    }
}
