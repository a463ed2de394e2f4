/*
 * Defines graph nodes with an id, position and settable degree, and edges joining two node objects
 * through a geometric primitive; every other value is fixed at construction.
 */
namespace DalviRio.GetInRings.Geometry;

internal sealed class TopologyNode
{
    internal TopologyNode(int id, Point2 position)
    {
        Id = id; Position = position;
    }

    internal int Id { get; }
    internal Point2 Position { get; }
    internal int Degree { get; set; }
}

internal sealed class TopologyEdge
{
    internal TopologyEdge(int id, TopologyNode start, TopologyNode end, EdgePrimitive primitive)
    {
        Id = id; Start = start; End = end; Primitive = primitive;
    }

    internal int Id { get; }
    internal TopologyNode Start { get; }
    internal TopologyNode End { get; }
    internal EdgePrimitive Primitive { get; }
}
