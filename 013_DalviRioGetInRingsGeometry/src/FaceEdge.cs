/*
 * Pairs an edge primitive with its own endpoints; lines take their area term from those points,
 * arcs from the primitive.
 */
namespace DalviRio.GetInRings.Geometry;

internal sealed class FaceEdge
{
    internal FaceEdge(Point2 start, Point2 end, EdgePrimitive primitive)
    {
        Start = start;
        End = end;
        Primitive = primitive;
    }

    internal Point2 Start { get; }
    internal Point2 End { get; }
    internal EdgePrimitive Primitive { get; }

    internal double SignedAreaContribution => Primitive.Kind == PrimitiveKind.Line
        ? 0.5 * Start.Cross(End)
        : Primitive.SignedAreaContribution;
}
