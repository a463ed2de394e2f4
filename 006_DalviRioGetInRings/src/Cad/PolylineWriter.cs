/*
 * Writes a face as a closed lightweight polyline. Each edge contributes its start point and its
 * primitive's bulge, and the closed flag supplies the final edge back to vertex 0, so each edge's
 * end is taken to be the next edge's start.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalviRio.GetInRings.Geometry;

namespace DalviRio.GetInRings.Cad;

internal static class PolylineWriter
{
    internal static Polyline Create(Face face)
    {
        var polyline = new Polyline(face.Edges.Count);
        for (var index = 0; index < face.Edges.Count; index++)
        {
            var edge = face.Edges[index];
            polyline.AddVertexAt(
                index,
                new Point2d(edge.Start.X, edge.Start.Y),
                edge.Primitive.Bulge,
                0d,
                0d);
        }
        polyline.Closed = true;
        return polyline;
    }
}
