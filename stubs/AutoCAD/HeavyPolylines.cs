// Stand-in for AutoCAD: the kind of a 2D (heavy) polyline and of its vertices, and their world positions.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly2dType
    {
        SimplePoly = 0,
        FitCurvePoly = 1,
        QuadSplinePoly = 2,
        CubicSplinePoly = 3,
    }

    /// <summary>A vertex's kind; the default 0 is a plain vertex, on the curve.</summary>
    public enum Vertex2dType
    {
        SplineControlVertex = 1,
    }

    public sealed partial class Polyline2d
    {
        /// <summary>Straight segments with bulges (SimplePoly) unless fitted or splined.</summary>
        public Poly2dType PolyType { get; set; }

        /// <summary>A vertex's position in the world: its plane point at the polyline's elevation.</summary>
        public Point3d VertexPosition(Vertex2d vertex) =>
            new Point3d(vertex.Position.X, vertex.Position.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
    }
}
