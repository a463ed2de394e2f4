/*
 * Pairs a node list and an edge list behind get-only properties; the constructor stores both
 * references as given, with no checks.
 */
using System.Collections.Generic;

namespace DalviRio.GetInRings.Geometry;

internal sealed class NormalizedTopology
{
    internal NormalizedTopology(
        IReadOnlyList<TopologyNode> nodes,
        IReadOnlyList<TopologyEdge> edges)
    {
        Nodes = nodes; Edges = edges;
    }

    internal IReadOnlyList<TopologyNode> Nodes { get; }
    internal IReadOnlyList<TopologyEdge> Edges { get; }
}
