/*
 * Converts AutoCAD entities into flat lists of 2D edge primitives (lines and arcs) in world XY for
 * the ring geometry. Read dispatches on the entity type. Regions are exploded and their pieces
 * read again through Read. Lines, arcs, circles and polylines map directly to exact primitives,
 * splines and ellipses go through ArcCurveFitter, and other bounded curves are flattened into
 * chords by adaptive subdivision. Each path first checks that the geometry lies parallel to world
 * XY, then drops Z. Unsupported entities give an empty list rather than an error.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DalviRio.GetInRings.Geometry;

namespace DalviRio.GetInRings.Cad;

internal static class CurveReader
{
    // Geometric tessellation tolerance for non-polygonal curves. It is independent of the
    // user-supplied tolerance, which is used for the planarity checks.
    private const double CurveSamplingTolerance = 0.1d;
    /// <summary>
    /// Limits for Subdivide: once 100,000 points have been collected sampling throws, and at depth
    /// 24 a span is accepted whatever its chord error.
    /// </summary>
    private const int MaximumSampleSegments = 100_000;
    private const int MaximumSampleDepth = 24;

    /// <summary>
    /// Returns the edges of one entity, with tolerance used as the allowed Z difference between
    /// vertices. Branch order matters because Arc, Circle, Polyline, Spline and Ellipse are all
    /// Curve subclasses and would otherwise fall into the generic sampling branch.
    /// </summary>
    internal static IReadOnlyList<EdgePrimitive> Read(
        Entity entity,
        Transaction transaction,
        double tolerance)
    {
        // The negated comparison also rejects NaN, which would pass a plain tolerance <= 0 test.
        if (!(tolerance > 0d))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "容差必须大于零。");
        }

        if (entity is Region region)
        {
            return ReadRegion(region, transaction, tolerance);
        }

        if (entity is Line line)
        {
            return ReadLine(line, tolerance);
        }

        if (entity is Arc arc)
        {
            return ReadArc(arc, tolerance);
        }

        if (entity is Circle circle)
        {
            return ReadCircle(circle);
        }

        if (entity is Polyline polyline)
        {
            return ReadPolyline(polyline, tolerance);
        }

        if (entity is Polyline2d oldPolyline)
        {
            return ReadPolyline2d(oldPolyline, transaction, tolerance);
        }

        if (entity is Spline spline)
        {
            return FitCurve(spline, CurveSamplingTolerance);
        }

        if (entity is Ellipse ellipse)
        {
            return FitCurve(ellipse, CurveSamplingTolerance);
        }

        // Xline and Ray are unbounded, so they are kept out of sampling; they and all non-curve
        // entities end in the empty list below.
        if (entity is Curve curve && entity is not Xline and not Ray)
        {
            return SampleCurve(curve, CurveSamplingTolerance);
        }

        return Array.Empty<EdgePrimitive>();
    }

    private static IReadOnlyList<EdgePrimitive> ReadRegion(
        Region region,
        Transaction transaction,
        double tolerance)
    {
        EnsurePlanarNormal(region.Normal);
        // Explode puts the boundary pieces into a new collection that is not in the database, so
        // this method owns them and disposes each one and the collection in finally, even when
        // reading a child throws.
        var children = new DBObjectCollection();
        try
        {
            region.Explode(children);
            var result = new List<EdgePrimitive>();
            foreach (DBObject child in children)
            {
                if (child is Entity childEntity)
                {
                    result.AddRange(Read(childEntity, transaction, tolerance));
                }
            }
            return result;
        }
        finally
        {
            foreach (DBObject child in children)
            {
                child.Dispose();
            }
            children.Dispose();
        }
    }

    private static IReadOnlyList<EdgePrimitive> ReadLine(Line line, double tolerance)
    {
        EnsureSamePlane(line.StartPoint, line.EndPoint, tolerance);
        return new[]
        {
            EdgePrimitive.Line(ToPoint2(line.StartPoint), ToPoint2(line.EndPoint))
        };
    }

    private static IReadOnlyList<EdgePrimitive> ReadArc(Arc arc, double tolerance)
    {
        EnsurePlanarNormal(arc.Normal);
        // The degeneracy threshold is tolerance times 1e-8, e.g. 1e-10 for a tolerance of 0.01.
        var sweep = PositiveSweep(arc.StartAngle, arc.EndAngle);
        if (EdgePrimitive.IsDegenerateArc(arc.Radius, sweep, tolerance * 0.00000001d))
        {
            return Array.Empty<EdgePrimitive>();
        }
        // The start angle is measured from the actual start point in world XY rather than taken
        // from StartAngle, which is relative to the arc's own plane. With a -Z normal the sweep
        // sign is flipped below, so the arc runs clockwise in world XY.
        var startAngle = Math.Atan2(arc.StartPoint.Y - arc.Center.Y, arc.StartPoint.X - arc.Center.X);
        return new[]
        {
            EdgePrimitive.Arc(
            ToPoint2(arc.Center),
            arc.Radius,
            startAngle,
            sweep * Math.Sign(arc.Normal.Z))
        };
    }

    /// <summary>
    /// A circle becomes two half-turn arcs, from 0 to π and from π to 2π, so every edge of the loop
    /// has distinct ends; FaceEntityWriter recognises such a pair and writes a Circle back.
    /// </summary>
    private static IReadOnlyList<EdgePrimitive> ReadCircle(Circle circle)
    {
        EnsurePlanarNormal(circle.Normal);
        var center = ToPoint2(circle.Center);
        return new[]
        {
            EdgePrimitive.Arc(center, circle.Radius, 0d, Math.PI),
            EdgePrimitive.Arc(center, circle.Radius, Math.PI, Math.PI)
        };
    }

    private static IReadOnlyList<EdgePrimitive> ReadPolyline(
        Polyline polyline,
        double tolerance)
    {
        // Unlike regions, arcs and circles, polylines must have a +Z normal; a -Z normal throws.
        EnsureNormal(polyline.Normal);
        var result = new List<EdgePrimitive>();
        // A closed polyline gets one extra segment from the last vertex back to vertex 0 through
        // the modulo below: 4 vertices give 4 segments when closed (the last is 3 to 0) and 3 when
        // open. Zero vertices give zero segments, so the modulo never divides by zero.
        var segmentCount = polyline.Closed
            ? polyline.NumberOfVertices
            : Math.Max(0, polyline.NumberOfVertices - 1);
        for (var index = 0; index < segmentCount; index++)
        {
            var nextIndex = (index + 1) % polyline.NumberOfVertices;
            var start = polyline.GetPoint3dAt(index);
            var end = polyline.GetPoint3dAt(nextIndex);
            EnsureSamePlane(start, end, tolerance);
            // The bulge stored at a vertex describes the segment leaving it, which is why index,
            // not nextIndex, supplies it.
            AddBulgeEdge(
                result,
                ToPoint2(start),
                ToPoint2(end),
                polyline.GetBulgeAt(index));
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
            // Spline control vertices are skipped, so only the remaining vertices and their bulges
            // form edges. Vertices are opened through the caller's transaction, which must still
            // be open.
            if (transaction.GetObject(id, OpenMode.ForRead) is Vertex2d vertex &&
                vertex.VertexType != Vertex2dType.SplineControlVertex)
            {
                vertices.Add(vertex);
            }
        }

        var result = new List<EdgePrimitive>();
        var segmentCount = polyline.Closed
            ? vertices.Count
            : Math.Max(0, vertices.Count - 1);
        for (var index = 0; index < segmentCount; index++)
        {
            var nextIndex = (index + 1) % vertices.Count;
            EnsureSamePlane(vertices[index].Position, vertices[nextIndex].Position, tolerance);
            AddBulgeEdge(
                result,
                ToPoint2(vertices[index].Position),
                ToPoint2(vertices[nextIndex].Position),
                vertices[index].Bulge);
        }
        return result;
    }

    /// <summary>
    /// The list starts with the start point and Subdivide appends each accepted span end in curve
    /// order, so consecutive points form the chain. Unlike FitCurve, a curve that is not flat gives
    /// no edges instead of throwing. Here the Z check uses the 0.1 sampling tolerance, not the user
    /// tolerance.
    /// </summary>
    private static IReadOnlyList<EdgePrimitive> SampleCurve(Curve curve, double tolerance)
    {
        var points = new List<Point3d>();

        var start = curve.GetPointAtParameter(curve.StartParam);
        var end = curve.GetPointAtParameter(curve.EndParam);

        points.Add(start);
        Subdivide(curve, curve.StartParam, start, curve.EndParam, end, tolerance, 0, points);
        var firstZ = points[0].Z;
        if (points.Any(point => Math.Abs(point.Z - firstZ) > tolerance))
        {
            return Array.Empty<EdgePrimitive>();
        }

        var edges = new List<EdgePrimitive>();
        for (var index = 1; index < points.Count; index++)
        {
            var segmentStart = ToPoint2(points[index - 1]);
            var segmentEnd = ToPoint2(points[index]);
            // Chords no longer than tolerance times 1e-8 (1e-9 for 0.1) are dropped, which removes
            // repeated points.
            if (segmentStart.DistanceTo(segmentEnd) > tolerance * 0.00000001d)
            {
                edges.Add(EdgePrimitive.Line(segmentStart, segmentEnd));
            }
        }
        return edges;
    }

    /// <summary>
    /// The evaluator passed to ArcCurveFitter throws as soon as a sampled point leaves the start
    /// point's Z by more than tolerance, which aborts the whole fit.
    /// </summary>
    private static IReadOnlyList<EdgePrimitive> FitCurve(Curve curve, double tolerance)
    {
        var firstZ = curve.GetPointAtParameter(curve.StartParam).Z;
        return ArcCurveFitter.Fit(
            parameter =>
            {
                var point = curve.GetPointAtParameter(parameter);
                if (Math.Abs(point.Z - firstZ) > tolerance)
                {
                    throw new InvalidOperationException("仅支持共面的曲线。");
                }

                return ToPoint2(point);
            },
            curve.StartParam,
            curve.EndParam,
            tolerance);
    }

    /// <summary>
    /// Recursive split in parameter space. A span is accepted when the largest distance from its
    /// quarter, middle and three-quarter points to the start–end chord is within tolerance, and
    /// then only its end is appended. Otherwise the left half is done before the right half,
    /// keeping points in curve order. Testing three points means a span whose midpoint lies on the
    /// chord but whose quarter points do not is still split.
    /// </summary>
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
        // The count is checked before any sampling; the exception propagates out of Read to the
        // caller.
        if (points.Count >= MaximumSampleSegments)
        {
            throw new InvalidOperationException("曲线采样超过允许的分段数量。");
        }

        var span = endParameter - startParameter;
        var middleParameter = startParameter + span * 0.5d;
        var firstQuarterParameter = startParameter + span * 0.25d;
        var thirdQuarterParameter = startParameter + span * 0.75d;
        var firstQuarter = curve.GetPointAtParameter(firstQuarterParameter);
        var middle = curve.GetPointAtParameter(middleParameter);
        var thirdQuarter = curve.GetPointAtParameter(thirdQuarterParameter);
        var error = Math.Max(
            DistanceToChord(firstQuarter, start, end),
            Math.Max(
                DistanceToChord(middle, start, end),
                DistanceToChord(thirdQuarter, start, end)));

        if (depth >= MaximumSampleDepth || error <= tolerance)
        {
            points.Add(end);
            return;
        }

        Subdivide(curve, startParameter, start, middleParameter, middle, tolerance, depth + 1, points);
        Subdivide(curve, middleParameter, middle, endParameter, end, tolerance, depth + 1, points);
    }

    private static double DistanceToChord(Point3d point, Point3d start, Point3d end)
    {
        // On a closed curve start equals end, so the chord has no direction; distance to the start
        // point is used instead, which forces the first span of such a curve to split.
        if (start.DistanceTo(end) <= 1e-12d)
        {
            return point.DistanceTo(start);
        }

        // LineSegment3d and the returned closest-point object are disposable geometry objects,
        // hence the using declarations.
        using var chord = new LineSegment3d(start, end);
        using var closest = chord.GetClosestPointTo(point);
        return point.DistanceTo(closest.Point);
    }

    private static void AddBulgeEdge(
        ICollection<EdgePrimitive> result,
        Point2 start,
        Point2 end,
        double bulge)
    {
        // Coincident vertices (within 1e-15) give no edge, and a bulge within 1e-15 of zero gives
        // a straight line instead of an arc.
        if (start.DistanceTo(end) <= 1e-15d)
        {
            return;
        }
        result.Add(Math.Abs(bulge) <= 1e-15d
            ? EdgePrimitive.Line(start, end)
            : EdgePrimitive.ArcFromBulge(start, end, bulge));
    }

    /// <summary>
    /// Discards Z; callers check planarity before calling this.
    /// </summary>
    private static Point2 ToPoint2(Point3d point) => new(point.X, point.Y);

    private static void EnsureSamePlane(Point3d first, Point3d second, double tolerance)
    {
        // Compares only the two given points; the polyline readers apply it to the ends of each
        // segment.
        if (Math.Abs(first.Z - second.Z) > tolerance)
        {
            throw new InvalidOperationException("仅支持共面的曲线。");
        }
    }

    private static void EnsurePlanarNormal(Vector3d normal)
    {
        // Accepts a normal along +Z or -Z with negligible X and Y; regions, arcs and circles use
        // this test.
        if (Math.Abs(normal.X) > 1e-9d || Math.Abs(normal.Y) > 1e-9d || Math.Abs(normal.Z) < 0.999999d)
        {
            throw new InvalidOperationException("仅支持世界坐标系 XY 平面内的曲线。");
        }
    }

    private static void EnsureNormal(Vector3d normal)
    {
        // Same test, but Z must be positive.
        if (Math.Abs(normal.X) > 1e-9d || Math.Abs(normal.Y) > 1e-9d || normal.Z < 0.999999d)
        {
            throw new InvalidOperationException("仅支持世界坐标系 XY 平面内的曲线。");
        }
    }

    /// <summary>
    /// Returns the counter-clockwise sweep from start to end in (0, 2π]. C# % keeps the dividend's
    /// sign, so negative differences get 2π added: start 6.109 (350°) and end 0.1745 (10°) give
    /// -5.934, then 0.349 (20°). Equal angles give 2π, a full turn.
    /// </summary>
    private static double PositiveSweep(double start, double end)
    {
        var sweep = (end - start) % (2d * Math.PI);
        return sweep <= 0d ? sweep + 2d * Math.PI : sweep;
    }
}
