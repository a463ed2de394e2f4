/*
 * Exposes an AutoLISP function that takes an entity name and returns the world coordinates of a
 * point deep inside the shape. A lightweight polyline, a 2D polyline or a circle is read into a
 * closed loop of straight and bulged segments in its plane. The point is computed in that plane
 * and mapped back to world space. A shape that forms an annular sector (two concentric arcs and
 * two straight sides) gets the point halfway between its arc midpoints, if that point lies inside.
 * Every other shape, and any sector whose point falls outside, goes to NetTopologySuite's maximum
 * inscribed circle search on a polygon whose arcs are flattened into chords. A failure returns
 * nil, and a bad argument or a thrown exception also writes a message to the editor.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using NetTopologySuite.Algorithm.Construct;
using NetTopologySuite.Geometries;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DalviRio.InscribedCenter
{
    public static class LispApi
    {
        /// <summary>
        /// Bulges whose magnitude is at or below this count as straight segments, both when
        /// detecting arcs and when flattening.
        /// </summary>
        private const double BulgeEpsilon = 1e-9;
        /// <summary>
        /// Floor for the inscribed circle search tolerance, so very small shapes still get a
        /// positive value.
        /// </summary>
        private const double MinimumSearchTolerance = 1e-6;
        /// <summary>
        /// Fraction of the larger arc radius (at least 1) used as the distance tolerance in sector
        /// detection.
        /// </summary>
        private const double SectorCenterRelativeTolerance = 1e-3;
        /// <summary>
        /// Half a degree in radians; bounds how far the sweeps and midpoint directions of the two
        /// sector arcs may differ.
        /// </summary>
        private const double SectorAngleTolerance = 0.5 * Math.PI / 180.0;

        /// <summary>
        /// Returns a list of three reals (X Y Z in world coordinates), or nil when there is no
        /// active document, no entity argument, an unsupported or degenerate shape, or an
        /// exception.
        /// </summary>
        [LispFunction("hs-GetInscribedCircleCenterNew")]
        public static object GetInscribedCircleCenterNew(ResultBuffer arguments)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return null;
            }

            try
            {
                var objectId = ResolveObjectId(arguments);
                if (objectId.IsNull)
                {
                    document.Editor.WriteMessage("\nArgument must be an entity name.");
                    return null;
                }

                // The transaction is committed only on success; early returns leave it to be
                // disposed uncommitted, and everything is opened read-only.
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                if (entity is null)
                {
                    return null;
                }

                // Unsupported entity types come back as an empty boundary, which CreatePolygon
                // turns into null, so the call ends in nil rather than an error.
                var boundary = ReadBoundary(entity, transaction);
                var center = ComputeCenter(boundary);
                if (center is null)
                {
                    return null;
                }

                // The center is in the boundary's plane coordinates, so it is lifted back with the
                // same normal and elevation it was read with.
                var world = ToWorld(center.Value, boundary.Normal, boundary.Elevation);
                transaction.Commit();
                return new ResultBuffer(
                    new TypedValue((int)LispDataType.Double, world.X),
                    new TypedValue((int)LispDataType.Double, world.Y),
                    new TypedValue((int)LispDataType.Double, world.Z));
            }
            catch (System.Exception ex)
            {
                document.Editor.WriteMessage($"\nHS-INSCRIBEDCENTER error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Takes the first value tagged as an entity name and skips any values before it; a null
        /// buffer, or one without such a value, yields ObjectId.Null.
        /// </summary>
        private static ObjectId ResolveObjectId(ResultBuffer arguments)
        {
            if (arguments is null)
            {
                return ObjectId.Null;
            }

            foreach (var value in arguments)
            {
                if (value.TypeCode != (int)LispDataType.ObjectId)
                {
                    continue;
                }

                if (value.Value is ObjectId objectId)
                {
                    return objectId;
                }
            }

            return ObjectId.Null;
        }

        private static Boundary ReadBoundary(Entity entity, Transaction transaction)
        {
            return entity switch
            {
                Polyline polyline => ReadPolyline(polyline),
                Polyline2d polyline2d => ReadPolyline2d(polyline2d, transaction),
                Circle circle => ReadCircle(circle),
                _ => Boundary.Empty
            };
        }

        /// <summary>
        /// Each vertex produces a segment to the next one with wrap-around, so the loop always
        /// closes back to vertex 0 whether or not the polyline is marked closed; each segment keeps
        /// the bulge stored at its start vertex.
        /// </summary>
        private static Boundary ReadPolyline(Polyline polyline)
        {
            var count = polyline.NumberOfVertices;
            if (count < 2)
            {
                return Boundary.Empty;
            }

            var segments = new List<Segment>();
            var bulgedIndices = new List<int>();
            for (var index = 0; index < count; index++)
            {
                var next = (index + 1) % count;
                if (Math.Abs(polyline.GetBulgeAt(index)) > BulgeEpsilon)
                {
                    bulgedIndices.Add(index);
                }
                segments.Add(new Segment(
                    polyline.GetPoint2dAt(index),
                    polyline.GetPoint2dAt(next),
                    polyline.GetBulgeAt(index)));
            }

            var nativeArcMidpoints = new List<Point2d>();
            // When exactly two segments are curved, the case a sector needs, the arc midpoints are
            // also taken from AutoCAD: parameter i + 0.5 is halfway along segment i, and the world
            // point is moved into plane coordinates for the normal, the frame ToWorld later maps
            // back from.
            if (bulgedIndices.Count == 2)
            {
                var wcsToOcs = Matrix3d.WorldToPlane(polyline.Normal);
                var first = polyline.GetPointAtParameter(bulgedIndices[0] + 0.5).TransformBy(wcsToOcs);
                var second = polyline.GetPointAtParameter(bulgedIndices[1] + 0.5).TransformBy(wcsToOcs);
                nativeArcMidpoints.Add(new Point2d(first.X, first.Y));
                nativeArcMidpoints.Add(new Point2d(second.X, second.Y));
            }

            return new Boundary(segments, polyline.Normal, polyline.Elevation, nativeArcMidpoints);
        }

        /// <summary>
        /// Spline control vertices are left out; like ReadPolyline it closes the loop, but it
        /// records no native midpoints, so sector detection uses computed arc midpoints.
        /// </summary>
        private static Boundary ReadPolyline2d(Polyline2d polyline, Transaction transaction)
        {
            var vertices = new List<Vertex2d>();
            foreach (ObjectId id in polyline)
            {
                if (transaction.GetObject(id, OpenMode.ForRead, false) is Vertex2d vertex &&
                    vertex.VertexType != Vertex2dType.SplineControlVertex)
                {
                    vertices.Add(vertex);
                }
            }

            if (vertices.Count < 2)
            {
                return Boundary.Empty;
            }

            var segments = new List<Segment>();
            for (var index = 0; index < vertices.Count; index++)
            {
                var next = (index + 1) % vertices.Count;
                segments.Add(new Segment(
                    new Point2d(vertices[index].Position.X, vertices[index].Position.Y),
                    new Point2d(vertices[next].Position.X, vertices[next].Position.Y),
                    vertices[index].Bulge));
            }

            return new Boundary(segments, polyline.Normal, polyline.Elevation, null);
        }

        /// <summary>
        /// A circle becomes two half arcs, 0 to π and π to 2π, each with bulge tan(π/4) = 1, so the
        /// same segment handling applies; the center's plane Z serves as elevation.
        /// </summary>
        private static Boundary ReadCircle(Circle circle)
        {
            var planeCenter = circle.Center.TransformBy(Matrix3d.WorldToPlane(circle.Normal));
            var center = new Point2d(planeCenter.X, planeCenter.Y);
            var radius = circle.Radius;
            var segments = new List<Segment>
            {
                Segment.FromArcEndpoints(center, radius, 0.0, Math.PI),
                Segment.FromArcEndpoints(center, radius, Math.PI, Math.PI)
            };
            return new Boundary(segments, circle.Normal, planeCenter.Z);
        }

        /// <summary>
        /// Matches four segments, two straight and two curved. The arcs must share a center within
        /// tolerance and have radii that differ by more than it. Their sweeps must match in size
        /// within half a degree but have opposite sign, so the loop runs out along one arc and back
        /// along the other. Their midpoints must lie on the same ray. Example: radii 20 and 50 give
        /// tolerance 50 × 0.001 = 0.05 and a result at radius 35 on that ray.
        /// </summary>
        private static bool TryComputeSectorCenter(Boundary boundary, out Point2d center)
        {
            center = default;
            if (boundary.Segments.Count != 4)
            {
                return false;
            }

            var arcs = new List<ArcInfo>();
            var straightSegments = 0;
            foreach (var segment in boundary.Segments)
            {
                if (Math.Abs(segment.Bulge) > BulgeEpsilon)
                {
                    arcs.Add(ArcInfo.FromBulge(segment.Start, segment.End, segment.Bulge));
                }
                else
                {
                    straightSegments++;
                }
            }

            if (arcs.Count != 2 || straightSegments != 2)
            {
                return false;
            }

            // Scaled by the larger radius but never below 1 × 0.001, so small shapes still get
            // 0.001.
            var centerTolerance = Math.Max(Math.Max(arcs[0].Radius, arcs[1].Radius), 1.0) * SectorCenterRelativeTolerance;

            if (arcs[0].Center.GetDistanceTo(arcs[1].Center) > centerTolerance ||
                Math.Abs(arcs[0].Radius - arcs[1].Radius) <= centerTolerance ||
                Math.Abs(Math.Abs(arcs[0].Sweep) - Math.Abs(arcs[1].Sweep)) > SectorAngleTolerance ||
                arcs[0].Sweep * arcs[1].Sweep >= 0.0)
            {
                return false;
            }

            // Vectors from each arc's center to its midpoint; a near-zero length is rejected
            // before GetNormal, and the unit vectors' dot product must be at least cos(0.5°).
            var radiusA = arcs[0].Midpoint - arcs[0].Center;
            var radiusB = arcs[1].Midpoint - arcs[1].Center;
            if (radiusA.Length <= centerTolerance ||
                radiusB.Length <= centerTolerance ||
                radiusA.GetNormal().DotProduct(radiusB.GetNormal()) < Math.Cos(SectorAngleTolerance))
            {
                return false;
            }

            // Native midpoints are stored in segment order, the same order in which arcs were
            // collected, so index 0 pairs with arcs[0].
            var midpointA = boundary.NativeArcMidpoints.Count == 2
                ? boundary.NativeArcMidpoints[0]
                : arcs[0].Midpoint;
            var midpointB = boundary.NativeArcMidpoints.Count == 2
                ? boundary.NativeArcMidpoints[1]
                : arcs[1].Midpoint;
            center = new Point2d((midpointA.X + midpointB.X) / 2.0, (midpointA.Y + midpointB.Y) / 2.0);
            return true;
        }

        /// <summary>
        /// The sector point is kept only if the flattened polygon covers it (boundary included);
        /// otherwise, and whenever no sector is recognised, the maximum inscribed circle search
        /// decides.
        /// </summary>
        private static Point2d? ComputeCenter(Boundary boundary)
        {
            if (TryComputeSectorCenter(boundary, out var sectorCenter))
            {
                var polygon = CreatePolygon(boundary);
                if (polygon is not null &&
                    !polygon.IsEmpty &&
                    polygon.Covers(new NetTopologySuite.Geometries.Point(sectorCenter.X, sectorCenter.Y)))
                {
                    return sectorCenter;
                }
            }

            return ComputeMaxInscribedCircleCenter(boundary);
        }

        private static Point2d? ComputeMaxInscribedCircleCenter(Boundary boundary)
        {
            var polygon = CreatePolygon(boundary);
            if (polygon is null || polygon.IsEmpty)
            {
                return null;
            }

            var envelope = polygon.EnvelopeInternal;
            // Search tolerance is 1% of the larger envelope side, floored at
            // MinimumSearchTolerance; e.g. a 200 by 80 envelope gives 2.0. A coarser tolerance
            // ends the search sooner but places the center less precisely.
            var tolerance = Math.Max(MinimumSearchTolerance, Math.Max(envelope.Width, envelope.Height) / 100.0);
            var maximumInscribedCircle = new MaximumInscribedCircle(polygon, tolerance);
            var center = maximumInscribedCircle.GetCenter();
            if (center is null || center.IsEmpty)
            {
                return null;
            }

            return new Point2d(center.X, center.Y);
        }

        /// <summary>
        /// Builds a single-ring polygon from the flattened points, or returns null when fewer than
        /// three distinct points remain.
        /// </summary>
        private static Polygon CreatePolygon(Boundary boundary)
        {
            var flattened = FlattenBoundary(boundary);
            if (flattened.Count < 3)
            {
                return null;
            }

            var coordinates = new List<Coordinate>();
            foreach (var point in flattened)
            {
                var coordinate = new Coordinate(point.X, point.Y);
                // Consecutive repeats are dropped, and a last point equal to the first is removed,
                // because the ring is closed explicitly below.
                if (coordinates.Count == 0 || !coordinates[coordinates.Count - 1].Equals2D(coordinate))
                {
                    coordinates.Add(coordinate);
                }
            }

            if (coordinates.Count > 1 && coordinates[0].Equals2D(coordinates[coordinates.Count - 1]))
            {
                coordinates.RemoveAt(coordinates.Count - 1);
            }

            if (coordinates.Count < 3)
            {
                return null;
            }

            // Repeats the first coordinate at the end to close the ring, using a copy rather than
            // sharing the same Coordinate instance.
            coordinates.Add(coordinates[0].Copy());
            return new Polygon(new LinearRing(coordinates.ToArray()));
        }

        /// <summary>
        /// Each segment contributes its start point, and arcs add seven interior points at
        /// fractions 1/8 through 7/8. The next segment's start supplies each end point, and
        /// wrap-around does this for the last segment, so a circle becomes 16 points.
        /// </summary>
        private static List<Point2d> FlattenBoundary(Boundary boundary)
        {
            const int arcSegments = 8;
            var points = new List<Point2d>();
            foreach (var segment in boundary.Segments)
            {
                points.Add(segment.Start);
                if (Math.Abs(segment.Bulge) <= BulgeEpsilon)
                {
                    continue;
                }

                var arc = ArcInfo.FromBulge(segment.Start, segment.End, segment.Bulge);
                for (var index = 1; index < arcSegments; index++)
                {
                    points.Add(arc.PointAt(index / (double)arcSegments));
                }
            }

            return points;
        }

        /// <summary>
        /// Inverse of the plane mapping used when reading: the elevation becomes the plane Z before
        /// the transform by the normal.
        /// </summary>
        private static Point3d ToWorld(Point2d center, Vector3d normal, double elevation)
        {
            return new Point3d(center.X, center.Y, elevation)
                .TransformBy(Matrix3d.PlaneToWorld(normal));
        }

        /// <summary>
        /// One boundary edge in plane coordinates; Bulge is the tangent of a quarter of the signed
        /// included angle, and zero means straight.
        /// </summary>
        private readonly struct Segment
        {
            internal Segment(Point2d start, Point2d end, double bulge)
            {
                Start = start;
                End = end;
                Bulge = bulge;
            }

            internal Point2d Start { get; }
            internal Point2d End { get; }
            internal double Bulge { get; }

            /// <summary>
            /// Bulge is tan(sweep/4); a sweep of π gives 1, a half circle.
            /// </summary>
            internal static Segment FromArcEndpoints(Point2d center, double radius, double startAngle, double sweep)
            {
                var start = center + new Vector2d(Math.Cos(startAngle), Math.Sin(startAngle)) * radius;
                var end = center + new Vector2d(Math.Cos(startAngle + sweep), Math.Sin(startAngle + sweep)) * radius;
                var bulge = Math.Tan(sweep / 4.0);
                return new Segment(start, end, bulge);
            }
        }

        /// <summary>
        /// Closed loop of segments plus the normal and elevation needed to return to world space;
        /// NativeArcMidpoints is never null, so callers can test Count directly.
        /// </summary>
        private readonly struct Boundary
        {
            internal Boundary(
                IReadOnlyList<Segment> segments,
                Vector3d normal,
                double elevation,
                IReadOnlyList<Point2d> nativeArcMidpoints = null)
            {
                Segments = segments;
                Normal = normal;
                Elevation = elevation;
                NativeArcMidpoints = nativeArcMidpoints ?? Array.Empty<Point2d>();
            }

            /// <summary>
            /// Has no segments, so flattening yields no points and CreatePolygon returns null.
            /// </summary>
            internal static Boundary Empty => new Boundary(Array.Empty<Segment>(), Vector3d.ZAxis, 0.0);
            internal IReadOnlyList<Segment> Segments { get; }
            internal Vector3d Normal { get; }
            internal double Elevation { get; }
            internal IReadOnlyList<Point2d> NativeArcMidpoints { get; }
        }

        /// <summary>
        /// Circular arc recovered from a bulge; Sweep is signed, so its sign sets the direction
        /// PointAt travels.
        /// </summary>
        private readonly struct ArcInfo
        {
            private ArcInfo(Point2d midpoint, Point2d center, double radius, double startAngle, double sweep)
            {
                Midpoint = midpoint;
                Center = center;
                Radius = radius;
                StartAngle = startAngle;
                Sweep = sweep;
            }

            internal Point2d Midpoint { get; }
            internal Point2d Center { get; }
            internal double Radius { get; }
            internal double StartAngle { get; }
            internal double Sweep { get; }

            /// <summary>
            /// The included angle is 4·atan(bulge) and the radius is chord / (2|sin(θ/2)|). The
            /// center sits off the chord midpoint, along the perpendicular, by chord / (2
            /// tan(θ/2)), a signed distance that changes side with the bulge. Example: chord 10 and
            /// bulge 1 give θ = π, radius 5 and an offset of about zero, so the center is the chord
            /// midpoint. The arc midpoint lies at startAngle + θ/2.
            /// </summary>
            internal static ArcInfo FromBulge(Point2d start, Point2d end, double bulge)
            {
                var chord = end - start;
                var length = chord.Length;
                var includedAngle = 4.0 * Math.Atan(bulge);
                var radius = length / (2.0 * Math.Abs(Math.Sin(includedAngle / 2.0)));
                var midpoint = start + chord * 0.5;
                var normal = chord.GetPerpendicularVector().GetNormal();
                var centerOffset = length / (2.0 * Math.Tan(includedAngle / 2.0));
                var center = midpoint + normal * centerOffset;
                var startAngle = (start - center).Angle;
                var arcMidpoint = center + new Vector2d(Math.Cos(startAngle + includedAngle / 2.0), Math.Sin(startAngle + includedAngle / 2.0)) * radius;
                return new ArcInfo(arcMidpoint, center, radius, startAngle, includedAngle);
            }

            /// <summary>
            /// Fraction 0 gives the start point and 1 the end point, stepping by the signed sweep.
            /// </summary>
            internal Point2d PointAt(double fraction)
            {
                var angle = StartAngle + Sweep * fraction;
                return Center + new Vector2d(Math.Cos(angle), Math.Sin(angle)) * Radius;
            }
        }
    }
}
