/*
 * Converts AutoCAD entities into lists of 2D line and arc primitives in world XY. Read dispatches
 * on the entity type and recurses into exploded regions. Lines, arcs, circles and polylines map
 * directly. Splines and ellipses are fitted with lines and arcs through ArcCurveFitter. Other
 * bounded curves are sampled into line chains. Each path first checks that the geometry lies in a
 * plane parallel to world XY, either by normal or by Z values, and then drops Z. Unsupported
 * entities give an empty list. Non-planar input throws in most paths, but in SampleCurve it yields
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalviRio.GetInRings.Geometry;

namespace DalviRio.GetInRings.Cad;

internal static class CurveReader
{
    /// <summary>
    /// Spline, ellipse and generic curve approximation always uses this fixed tolerance, not the
    /// tolerance passed to Read.
    /// </summary>
    private const double CurveSamplingTolerance = 0.1;
    private const int MaximumSampleSegments = 100000;
    private const int MaximumSampleDepth = 24;

    internal static IReadOnlyList<EdgePrimitive> Read(
        Autodesk.AutoCAD.DatabaseServices.Entity entity,
        Transaction transaction,
        double tolerance)
    {
        // The negated comparison also rejects NaN.
        if (!(tolerance > 0.0)) throw new ArgumentOutOfRangeException(nameof(tolerance), "容差必须大于零。");
        // Order matters: every specific curve type is tested before the generic Curve branch.
        // Xline and Ray are excluded there because their parameter range has no finite end.
        if (entity is Region region) return ReadRegion(region, transaction, tolerance);
        if (entity is Line line) return ReadLine(line, tolerance);
        if (entity is Arc arc) return ReadArc(arc, tolerance);
        if (entity is Circle circle) return ReadCircle(circle);
        if (entity is Polyline polyline) return ReadPolyline(polyline, tolerance);
        if (entity is Polyline2d polyline2D) return ReadPolyline2d(polyline2D, transaction, tolerance);
        if (entity is Spline spline) return FitCurve(spline, CurveSamplingTolerance);
        if (entity is Ellipse ellipse) return FitCurve(ellipse, CurveSamplingTolerance);
        if (entity is Curve curve and not Xline and not Ray) return SampleCurve(curve, CurveSamplingTolerance);
        return Array.Empty<EdgePrimitive>();
    }

    private static IReadOnlyList<EdgePrimitive> ReadRegion(
        Region region,
        Transaction transaction,
        double tolerance)
    {
        // The region's plane is checked once here; the exploded children go through Read again and
        // are checked by their own branches.
        EnsurePlanarNormal(region.Normal);
        var exploded = new DBObjectCollection();
        try
        {
            region.Explode(exploded);
            var primitives = new List<EdgePrimitive>();
            foreach (DBObject element in exploded)
            {
                if (element is Autodesk.AutoCAD.DatabaseServices.Entity child)
                {
                    primitives.AddRange(Read(child, transaction, tolerance));
                }
            }

            return primitives;
        }
        finally
        {
            // The exploded objects are disposed even when reading a child throws, because nothing
            // else takes ownership of them.
            foreach (DBObject element in exploded) element.Dispose();
            exploded.Dispose();
        }
    }

    private static IReadOnlyList<EdgePrimitive> ReadLine(Line line, double tolerance)
    {
        // Only Z values are compared, so a line whose ends are both at the same nonzero height is
        // accepted and flattened.
        EnsureSamePlane(line.StartPoint, line.EndPoint, tolerance);
        return new[] { EdgePrimitive.Line(ToPoint2(line.StartPoint), ToPoint2(line.EndPoint)) };
    }

    private static IReadOnlyList<EdgePrimitive> ReadArc(Arc arc, double tolerance)
    {
        // Either orientation of the normal is accepted here, unlike EnsureNormal. A -Z normal is
        // handled below by flipping the sweep direction.
        EnsurePlanarNormal(arc.Normal);
        double sweep = PositiveSweep(arc.StartAngle, arc.EndAngle);
        // Arcs whose length is no more than a tiny fraction of the tolerance are dropped instead
        // of throwing in the arc constructor.
        if (EdgePrimitive.IsDegenerateArc(arc.Radius, sweep, tolerance * 1.0e-8))
            return Array.Empty<EdgePrimitive>();

        // With a -Z normal, the counter-clockwise sweep seen in the entity's plane runs clockwise
        // in world XY, so its sign is negated.
        double signedSweep = sweep * Math.Sign(arc.Normal.Z);
        // The start angle is measured in world XY from the start point, so it matches the
        // projected coordinates.
        double firstAngle = Math.Atan2(
            arc.StartPoint.Y - arc.Center.Y,
            arc.StartPoint.X - arc.Center.X);
        return new[] { EdgePrimitive.Arc(ToPoint2(arc.Center), arc.Radius, firstAngle, signedSweep) };
    }

    private static IReadOnlyList<EdgePrimitive> ReadCircle(Circle circle)
    {
        EnsurePlanarNormal(circle.Normal);
        Point2 center = ToPoint2(circle.Center);
        // The circle is returned as two counter-clockwise half arcs starting at angles 0 and π,
        // whichever way its normal points.
        return new[]
        {
            EdgePrimitive.Arc(center, circle.Radius, 0.0, Math.PI),
            EdgePrimitive.Arc(center, circle.Radius, Math.PI, Math.PI)
        };
    }

    private static IReadOnlyList<EdgePrimitive> ReadPolyline(Polyline polyline, double tolerance)
    {
        // Only +Z normals are accepted for polylines, because the bulge signs are used as they are
        // in world XY.
        EnsureNormal(polyline.Normal);
        var result = new List<EdgePrimitive>();
        // A closed polyline gets a closing edge back to vertex 0. Open polylines have one edge
        // fewer than vertices, and zero or one vertex gives no edges, so the modulo below never
        // divides by zero.
        int edgeCount = polyline.Closed ? polyline.NumberOfVertices : Math.Max(0, polyline.NumberOfVertices - 1);
        for (int index = 0; index < edgeCount; index++)
        {
            int next = (index + 1) % polyline.NumberOfVertices;
            Point3d start = polyline.GetPoint3dAt(index);
            Point3d end = polyline.GetPoint3dAt(next);
            EnsureSamePlane(start, end, tolerance);
            // The bulge stored at a vertex shapes the edge that leaves that vertex.
            AddBulgeEdge(result, ToPoint2(start), ToPoint2(end), polyline.GetBulgeAt(index));
        }

        return result;
    }

    private static IReadOnlyList<EdgePrimitive> ReadPolyline2d(
        Polyline2d polyline,
        Transaction transaction,
        double tolerance)
    {
        EnsureNormal(polyline.Normal);
        var vertices = new List<Vertex2d>();
        foreach (ObjectId id in polyline)
        {
            // Only Vertex2d children that are not spline control vertices are kept, and every
            // vertex id is opened read-only through the caller's transaction.
            if (transaction.GetObject(id, OpenMode.ForRead) is Vertex2d vertex &&
                vertex.VertexType != Vertex2dType.SplineControlVertex)
                vertices.Add(vertex);
        }

        var result = new List<EdgePrimitive>();
        // Edges are counted over the kept vertices only, using the same closed/open rule as
        // ReadPolyline.
        int edgeCount = polyline.Closed ? vertices.Count : Math.Max(0, vertices.Count - 1);
        for (int index = 0; index < edgeCount; index++)
        {
            int next = (index + 1) % vertices.Count;
            EnsureSamePlane(vertices[index].Position, vertices[next].Position, tolerance);
            AddBulgeEdge(
                result,
                ToPoint2(vertices[index].Position),
                ToPoint2(vertices[next].Position),
                vertices[index].Bulge);
        }

        return result;
    }

    /// <summary>
    /// Approximates a curve by a chain of chords. Sampling starts with the start point; each
    /// accepted interval appends its end, so the points come out in parameter order.
    /// </summary>
    private static IReadOnlyList<EdgePrimitive> SampleCurve(Curve curve, double tolerance)
    {
        var points = new List<Point3d>();
        Point3d startPoint = curve.GetPointAtParameter(curve.StartParam);
        Point3d endPoint = curve.GetPointAtParameter(curve.EndParam);
        points.Add(startPoint);
        Subdivide(curve, curve.StartParam, startPoint, curve.EndParam, endPoint, tolerance, 0, points);
        double firstZ = points[0].Z;
        // A curve that leaves its starting height returns no edges here instead of throwing.
        if (points.Any(point => Math.Abs(point.Z - firstZ) > tolerance))
            return Array.Empty<EdgePrimitive>();

        var result = new List<EdgePrimitive>();
        for (int index = 1; index < points.Count; index++)
        {
            Point2 start = ToPoint2(points[index - 1]);
            Point2 end = ToPoint2(points[index]);
            // Consecutive samples that practically coincide are skipped, so no zero-length lines
            // are produced.
            if (start.DistanceTo(end) > tolerance * 1.0e-8)
                result.Add(EdgePrimitive.Line(start, end));
        }

        return result;
    }

    private static IReadOnlyList<EdgePrimitive> FitCurve(Curve curve, double tolerance)
    {
        double firstZ = curve.GetPointAtParameter(curve.StartParam).Z;

        // Evaluates curve points for the fitter and throws as soon as a sample leaves the starting
        // Z plane by more than the tolerance.
        Point2 EvaluatePlanarPoint(double parameter)
        {
            Point3d point = curve.GetPointAtParameter(parameter);
            if (Math.Abs(point.Z - firstZ) > tolerance)
                throw new InvalidOperationException("仅支持共面的曲线。");
            return ToPoint2(point);
        }

        return ArcCurveFitter.Fit(
            EvaluatePlanarPoint,
            curve.StartParam,
            curve.EndParam,
            tolerance);
    }

    private static void Subdivide(
        Curve curve,
        double startParameter,
        Point3d start,
        double endParameter,
        Point3d end,
        double tolerance,
        int depth,
        ICollection<Point3d> points)
    {
        // The sample count is checked on every call, so runaway subdivision throws instead of
        // exhausting memory.
        if (points.Count >= MaximumSampleSegments)
            throw new InvalidOperationException("曲线采样超过允许的分段数量。");
        // The curve is probed at 1/4, 1/2 and 3/4 of the interval. The interval is accepted when
        // all three lie within tolerance of the chord, or when the depth limit is reached.
        double range = endParameter - startParameter;
        Point3d quarter = curve.GetPointAtParameter(startParameter + range * 0.25);
        double middleParameter = startParameter + range * 0.5;
        Point3d middle = curve.GetPointAtParameter(middleParameter);
        Point3d threeQuarter = curve.GetPointAtParameter(startParameter + range * 0.75);

        double maximumDistance = Math.Max(
            DistanceToChord(quarter, start, end),
            Math.Max(DistanceToChord(middle, start, end), DistanceToChord(threeQuarter, start, end)));
        if (depth >= MaximumSampleDepth || maximumDistance <= tolerance)
        {
            points.Add(end);
            return;
        }

        Subdivide(curve, startParameter, start, middleParameter, middle, tolerance, depth + 1, points);
        Subdivide(curve, middleParameter, middle, endParameter, end, tolerance, depth + 1, points);
    }

    private static double DistanceToChord(Point3d point, Point3d start, Point3d end)
    {
        // When the chord has collapsed, as for a closed curve's whole range, the probe's distance
        // from the shared endpoint is used.
        if (start.DistanceTo(end) <= 1.0e-12)
            return point.DistanceTo(start);
        // Both the segment and the closest-point result are disposable geometry objects, released
        // by the using declarations.
        using var chord = new LineSegment3d(start, end);
        using var nearest = chord.GetClosestPointTo(point);
        return point.DistanceTo(nearest.Point);
    }

    private static void AddBulgeEdge(
        ICollection<EdgePrimitive> result,
        Point2 start,
        Point2 end,
        double bulge)
    {
        // Zero-length edges are skipped, which also keeps ArcFromBulge from throwing on coincident
        // endpoints.
        if (start.DistanceTo(end) <= 1.0e-15)
            return;
        result.Add(Math.Abs(bulge) <= 1.0e-15
            ? EdgePrimitive.Line(start, end)
            : EdgePrimitive.ArcFromBulge(start, end, bulge));
    }

    private static Point2 ToPoint2(Autodesk.AutoCAD.Geometry.Point3d point) => new(point.X, point.Y);

    private static void EnsureSamePlane(Point3d first, Point3d second, double tolerance)
    {
        if (Math.Abs(first.Z - second.Z) > tolerance)
            throw new InvalidOperationException("仅支持共面的曲线。");
    }

    /// <summary>
    /// Accepts a normal along either +Z or -Z, within a small angular slack.
    /// </summary>
    private static void EnsurePlanarNormal(Vector3d normal)
    {
        if (Math.Abs(normal.X) > 1.0e-9 ||
            Math.Abs(normal.Y) > 1.0e-9 ||
            Math.Abs(normal.Z) < 0.999999)
        {
            throw new InvalidOperationException("仅支持世界坐标系 XY 平面内的曲线。");
        }
    }

    /// <summary>
    /// Stricter than EnsurePlanarNormal: the normal must point along +Z.
    /// </summary>
    private static void EnsureNormal(Vector3d normal)
    {
        if (Math.Abs(normal.X) > 1.0e-9 ||
            Math.Abs(normal.Y) > 1.0e-9 ||
            normal.Z < 0.999999)
        {
            throw new InvalidOperationException("仅支持世界坐标系 XY 平面内的曲线。");
        }
    }

    /// <summary>
    /// Returns a sweep in (0, 2π]. Example: start 3π/2 and end π/2 give -π, which wraps to π. Equal
    /// angles give a full 2π.
    /// </summary>
    private static double PositiveSweep(double start, double end)
    {
        double sweep = (end - start) % (2.0 * Math.PI);
        return sweep <= 0.0 ? sweep + 2.0 * Math.PI : sweep;
    }
}
