/*
 * Turns a finished face into a database entity. A face made of two half-turn arcs on one centre
 * and radius, joined end to end, becomes a Circle; any other face becomes a closed lightweight
 * polyline through PolylineWriter.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalviRio.GetInRings.Geometry;

namespace DalviRio.GetInRings.Cad;

internal static class FaceEntityWriter
{
    internal static Entity Create(Face face, double tolerance)
    {
        if (TryCreateCircle(face, tolerance, out var circle))
        {
            return circle;
        }

        return PolylineWriter.Create(face);
    }

    private static bool TryCreateCircle(Face face, double tolerance, out Circle circle)
    {
        circle = null!;
        if (face.Edges.Count != 2 || face.Edges.Any(edge => edge.Primitive.Kind != PrimitiveKind.Arc))
        {
            return false;
        }

        var first = face.Edges[0].Primitive;
        var second = face.Edges[1].Primitive;
        // Centre, radius and endpoint joins are compared within the caller's tolerance, but never
        // tighter than 1e-7; each sweep must be π within 1e-8, in either direction.
        var matchTolerance = Math.Max(tolerance, 1e-7d);
        if (first.Center.DistanceTo(second.Center) > matchTolerance
            || Math.Abs(first.Radius - second.Radius) > matchTolerance
            || Math.Abs(Math.Abs(first.Sweep) - Math.PI) > 1e-8d
            || Math.Abs(Math.Abs(second.Sweep) - Math.PI) > 1e-8d
            || face.Edges[0].End.DistanceTo(face.Edges[1].Start) > matchTolerance
            || face.Edges[1].End.DistanceTo(face.Edges[0].Start) > matchTolerance)
        {
            return false;
        }

        // The circle is placed at Z = 0 with a +Z normal.
        circle = new Circle(
            new Point3d(first.Center.X, first.Center.Y, 0d),
            Vector3d.ZAxis,
            first.Radius);
        return true;
    }
}
