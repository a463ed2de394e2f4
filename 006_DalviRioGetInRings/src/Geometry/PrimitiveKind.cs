/*
 * Distinguishes straight line edges from circular arc edges.
 */
namespace DalviRio.GetInRings.Geometry;

internal enum PrimitiveKind
{
    Line,
    Arc
}
