using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad
{
    /// <summary>
    /// Turns selected drawing entities into part metadata: the part is the box around their
    /// geometry in XY, turned to the minimum-area box when normalizing. Arcs and bulges count with
    /// their real extremes, so the entities always fit the box they are placed by.
    /// </summary>
    public static class PartReader
    {
        /// <summary>Sampling step along arcs, in radians (1 degree).</summary>
        private const double ArcStep = Math.PI / 180.0;

        /// <summary>One entity's geometry in world XY: its points in drawing order and whether they close a ring.</summary>
        private sealed class Shape
        {
            internal Shape(PartEntityKind kind, List<Point2> points, bool closed)
            {
                Kind = kind;
                Points = points;
                Closed = closed;
            }

            internal PartEntityKind Kind { get; private set; }
            internal List<Point2> Points { get; private set; }
            internal bool Closed { get; private set; }
        }

        public static PartReadResult Read(ObjectId id, Transaction transaction, bool canRotate, bool normalize, double tolerance)
        {
            return ReadEntities(new[] { id }, null, transaction, canRotate, normalize, tolerance);
        }

        /// <summary>
        /// An automatic group: the group bounds become the source bounds, the size still comes from
        /// the geometry itself.
        /// </summary>
        public static PartReadResult ReadObjects(ObjectId[] ids, Rect2 groupBounds, Transaction transaction, bool canRotate, bool normalize, double tolerance)
        {
            return ReadEntities(ids, groupBounds, transaction, canRotate, normalize, tolerance);
        }

        /// <summary>A linked group: the boundary that holds the others comes first.</summary>
        public static PartReadResult ReadGroup(IList<ObjectId> boundaryIds, Transaction transaction, bool canRotate, bool normalize, double tolerance)
        {
            return ReadEntities(boundaryIds.ToArray(), null, transaction, canRotate, normalize, tolerance);
        }

        /// <summary>
        /// The part's outline in its own frame, inside [0, Width] x [0, Height], as the convex hull
        /// of its geometry; area is the area its outer closed contours enclose. Null when the part
        /// has no geometry to read.
        /// </summary>
        public static IReadOnlyList<Point2> LocalOutline(PartReadResult part, Transaction transaction, double tolerance, out double area)
        {
            area = 0.0;
            List<Shape> shapes = ReadShapes(part, transaction);
            if (shapes == null)
            {
                return null;
            }

            area = OuterArea(shapes, tolerance);
            PartGeometryNode local = Normalized(shapes, part.Part);
            List<Point2> hull = SharedEdgeGeometry.ConvexHull(Flatten(local), tolerance);
            // Rounding can leave a hull point a hair outside the box; it is pulled back onto it.
            return hull.Select(point => new Point2(
                Math.Min(Math.Max(point.X, 0.0), part.Part.Width),
                Math.Min(Math.Max(point.Y, 0.0), part.Part.Height))).ToList().AsReadOnly();
        }

        /// <summary>The area enclosed by the part's outer closed contours; 0 when none is closed.</summary>
        public static double MeasureOuterArea(PartReadResult part, Transaction transaction, double tolerance)
        {
            List<Shape> shapes = ReadShapes(part, transaction);
            return shapes == null ? 0.0 : OuterArea(shapes, tolerance);
        }

        /// <summary>
        /// The points an entity must have inside a part's boundary to belong to it. Texts,
        /// dimensions and other kinds without geometry give false.
        /// </summary>
        public static bool TryGetOutline(ObjectId id, Transaction transaction, double tolerance, out IReadOnlyList<Point2> containmentPoints, out string kind)
        {
            containmentPoints = null;
            Shape shape = ReadShape(id, transaction, 0.0, out string message);
            if (shape == null)
            {
                kind = message;
                return false;
            }

            kind = shape.Kind.ToString();
            containmentPoints = shape.Points.AsReadOnly();
            return true;
        }

        /// <summary>
        /// Describes an entity for linked grouping: a closed outline can hold other parts and
        /// texts, an open one or a block reference only belongs to one.
        /// </summary>
        public static bool TryDescribeForGrouping(ObjectId id, Transaction transaction, bool canRotate, double tolerance, out LinkedPartCandidate candidate, out string failureText)
        {
            candidate = null;
            Shape shape = ReadShape(id, transaction, 0.0, out failureText);
            if (shape == null)
            {
                return false;
            }

            bool block = shape.Kind == PartEntityKind.BlockReference;
            candidate = LinkedPartGeometry.Describe(id.Handle.ToString(), block, canRotate,
                shape.Points, BoxCorners(shape.Points), shape.Closed && !block ? shape.Points : null);
            failureText = null;
            return true;
        }

        private static PartReadResult ReadEntities(ObjectId[] ids, Rect2 sourceBounds, Transaction transaction, bool canRotate, bool normalize, double tolerance)
        {
            if (ids == null || ids.Length == 0)
            {
                return new PartReadResult(null, "没有可读取的零件图形");
            }

            // A first pass in the world frame finds the turn; the second samples the arcs again
            // at the extremes of the turned frame.
            List<Shape> shapes = new List<Shape>();
            for (int i = 0; i < ids.Length; i++)
            {
                Shape shape = ReadShape(ids[i], transaction, 0.0, out string message);
                if (shape == null)
                {
                    return new PartReadResult(null, message);
                }
                shapes.Add(shape);
            }

            List<Point2> world = shapes.SelectMany(shape => shape.Points).ToList();
            double angle = normalize ? MinimumBoxAngle(world, tolerance) : 0.0;
            if (angle != 0.0)
            {
                shapes = ids.Select(id => ReadShape(id, transaction, angle, out string message)).ToList();
                world = shapes.SelectMany(shape => shape.Points).ToList();
            }

            double worldMinX = world.Min(point => point.X), worldMaxX = world.Max(point => point.X);
            double worldMinY = world.Min(point => point.Y), worldMaxY = world.Max(point => point.Y);
            Point2 pivot = new Point2((worldMinX + worldMaxX) / 2.0, (worldMinY + worldMaxY) / 2.0);
            // The box is taken in the frame turned by angle about the pivot; Origin is the drawing
            // point that this turn takes onto the box's minimum corner.
            List<Point2> turned = world.Select(point => Turn(point, pivot, angle)).ToList();
            double minX = turned.Min(point => point.X), maxX = turned.Max(point => point.X);
            double minY = turned.Min(point => point.Y), maxY = turned.Max(point => point.Y);
            double width = maxX - minX;
            double height = maxY - minY;
            if (!(width > tolerance) || !(height > tolerance) || double.IsInfinity(width) || double.IsInfinity(height))
            {
                return new PartReadResult(null, "零件图形的宽度或高度为零");
            }

            Point2 origin = Turn(new Point2(minX, minY), pivot, -angle);
            PartMetadata metadata = new PartMetadata(ids.Select(id => id.Handle.ToString()).ToList(),
                angle * 180.0 / Math.PI, width, height, pivot, origin, canRotate,
                sourceBounds ?? new Rect2(worldMinX, worldMinY, worldMaxX - worldMinX, worldMaxY - worldMinY));

            // The transform the writer will use must take every point into the part's box.
            PartTransform toLocal = PartTransform.Create(metadata, false, 0.0, 0.0);
            if (!EmittedTransformValidator.Contains(toLocal, world, new Rect2(0.0, 0.0, width, height), Math.Max(tolerance, 1e-9 * Math.Max(width, height))))
            {
                return new PartReadResult(null, "零件图形无法放入其最小包围框");
            }

            return new PartReadResult(metadata, string.Empty).WithSourceIdentity(new PartSource(ids));
        }

        /// <summary>The shapes of the part's geometry, sampled for the part's own turn; null if one cannot be read.</summary>
        private static List<Shape> ReadShapes(PartReadResult part, Transaction transaction)
        {
            PartSource source = part == null || part.Part == null ? null : part.SourceIdentity as PartSource;
            if (source == null || source.GeometryObjectIds.Count == 0)
            {
                return null;
            }

            double angle = part.Part.NormalizationAngleDegrees * Math.PI / 180.0;
            List<Shape> shapes = new List<Shape>();
            foreach (ObjectId id in source.GeometryObjectIds)
            {
                Shape shape = ReadShape(id, transaction, angle, out string message);
                if (shape == null)
                {
                    return null;
                }
                shapes.Add(shape);
            }
            return shapes;
        }

        /// <summary>
        /// The world points of the part, turned and shifted into its own frame, as one group node
        /// over one leaf per entity.
        /// </summary>
        private static PartGeometryNode Normalized(List<Shape> shapes, PartMetadata part)
        {
            double angle = part.NormalizationAngleDegrees * Math.PI / 180.0;
            Point2 turnedOrigin = Turn(part.Origin, part.Pivot, angle);
            Point2 turnedZero = Turn(new Point2(0.0, 0.0), part.Pivot, angle);
            PartGeometryNode world = PartGeometryNode.Group(
                shapes.Select(shape => PartGeometryNode.Leaf(shape.Points, PartGeometryTransform.Identity)).ToList(),
                PartGeometryTransform.Identity);
            return PartGeometryNode.Group(new[] { world },
                PartGeometryTransform.RotationTranslation(angle, turnedZero.X - turnedOrigin.X, turnedZero.Y - turnedOrigin.Y));
        }

        /// <summary>A node's points in its parent's frame: its own or its children's, through its transform.</summary>
        private static List<Point2> Flatten(PartGeometryNode node)
        {
            IEnumerable<Point2> points = node.Points ?? node.Children.SelectMany(Flatten);
            return points.Select(node.Transform.Apply).ToList();
        }

        private static double OuterArea(List<Shape> shapes, double tolerance)
        {
            List<ClosedContour> contours = new List<ClosedContour>();
            foreach (Shape shape in shapes.Where(shape => shape.Closed && shape.Points.Count >= 3))
            {
                contours.Add(new ClosedContour(Math.Abs(SignedArea(shape.Points)),
                    shape.Points.Min(point => point.X), shape.Points.Min(point => point.Y),
                    shape.Points.Max(point => point.X), shape.Points.Max(point => point.Y)));
            }

            // A contour inside the box of a larger one is a hole or an inner line of that part.
            double area = 0.0;
            for (int i = 0; i < contours.Count; i++)
            {
                bool inner = false;
                for (int j = 0; j < contours.Count && !inner; j++)
                {
                    inner = i != j && contours[j].Area > contours[i].Area && contours[j].IsInside(contours[i], tolerance);
                }
                if (!inner)
                {
                    area += contours[i].Area;
                }
            }
            return area;
        }

        private static PartEntityKind Classify(Entity entity)
        {
            if (entity is Line) return PartEntityKind.Line;
            if (entity is Polyline) return PartEntityKind.Polyline;
            if (entity is Polyline2d polyline2d && polyline2d.PolyType == Poly2dType.SimplePoly) return PartEntityKind.SimplePolyline2d;
            if (entity is BlockReference) return PartEntityKind.BlockReference;
            if (entity is Curve) return PartEntityKind.Curve;
            if (entity is DBText || entity is MText) return PartEntityKind.Text;
            return PartEntityKind.Unsupported;
        }

        /// <summary>
        /// Reads one entity's geometry; arcs get points at the extremes of the frame turned by
        /// angle. Null with a message for texts, unsupported kinds and unreadable objects.
        /// </summary>
        private static Shape ReadShape(ObjectId id, Transaction transaction, double angle, out string message)
        {
            message = null;
            Entity entity;
            try
            {
                entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
            }
            catch (System.Exception exception)
            {
                message = "无法读取对象：" + exception.Message;
                return null;
            }

            PartEntityKind kind = entity == null ? PartEntityKind.Unsupported : Classify(entity);
            List<Point2> points = new List<Point2>();
            bool closed;
            switch (kind)
            {
                case PartEntityKind.Line:
                    Line line = (Line)entity;
                    points.Add(ToPoint(line.StartPoint));
                    points.Add(ToPoint(line.EndPoint));
                    closed = false;
                    break;
                case PartEntityKind.Polyline:
                    Polyline polyline = (Polyline)entity;
                    List<Point2> vertices = new List<Point2>();
                    List<double> bulges = new List<double>();
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        vertices.Add(ToPoint(polyline.GetPoint3dAt(i)));
                        // A polyline seen from below runs its arcs the other way in world XY.
                        bulges.Add(polyline.GetBulgeAt(i) * Math.Sign(polyline.Normal.Z));
                    }
                    closed = polyline.Closed || (vertices.Count > 2 && polyline.StartPoint.IsEqualTo(polyline.EndPoint));
                    AddBulgedRing(points, vertices, bulges, polyline.Closed, angle);
                    break;
                case PartEntityKind.SimplePolyline2d:
                    Polyline2d polyline2d = (Polyline2d)entity;
                    List<Point2> vertices2d = new List<Point2>();
                    List<double> bulges2d = new List<double>();
                    foreach (ObjectId vertexId in polyline2d)
                    {
                        Vertex2d vertex = transaction.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
                        if (vertex == null) continue;
                        vertices2d.Add(ToPoint(polyline2d.VertexPosition(vertex)));
                        bulges2d.Add(vertex.Bulge * Math.Sign(polyline2d.Normal.Z));
                    }
                    closed = polyline2d.Closed || (vertices2d.Count > 2 && polyline2d.StartPoint.IsEqualTo(polyline2d.EndPoint));
                    AddBulgedRing(points, vertices2d, bulges2d, polyline2d.Closed, angle);
                    break;
                case PartEntityKind.BlockReference:
                    Extents3d box;
                    try
                    {
                        box = entity.GeometricExtents;
                    }
                    catch (System.Exception exception)
                    {
                        message = "块参照没有几何范围：" + exception.Message;
                        return null;
                    }
                    points.AddRange(BoxCorners(new[] { ToPoint(box.MinPoint), ToPoint(box.MaxPoint) }));
                    closed = true;
                    break;
                case PartEntityKind.Curve:
                    Curve curve = (Curve)entity;
                    closed = curve.Closed;
                    if (entity is Circle circle)
                    {
                        AddArc(points, ToPoint(circle.Center), circle.Radius, 0.0, 2.0 * Math.PI, angle, true);
                    }
                    else if (entity is Arc arc)
                    {
                        Point2 center = ToPoint(arc.Center);
                        Point2 start = ToPoint(arc.StartPoint);
                        double sweep = (arc.EndParam - arc.StartParam) * Math.Sign(arc.Normal.Z);
                        AddArc(points, center, arc.Radius, Math.Atan2(start.Y - center.Y, start.X - center.X), sweep, angle, true);
                    }
                    else
                    {
                        if (double.IsInfinity(curve.StartParam) || double.IsInfinity(curve.EndParam))
                        {
                            message = "无限长的曲线不能作为零件";
                            return null;
                        }
                        int spans = Math.Max(1, (int)Math.Ceiling(curve.EndParam - curve.StartParam)) * 256;
                        for (int i = 0; i <= spans; i++)
                        {
                            points.Add(ToPoint(curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / spans)));
                        }
                    }
                    break;
                case PartEntityKind.Text:
                    message = "文字不能作为零件图形";
                    return null;
                default:
                    message = "不支持的对象类型：" + (entity == null ? "?" : entity.GetType().Name);
                    return null;
            }

            if (points.Count == 0 || points.Any(point => double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.X) || double.IsInfinity(point.Y)))
            {
                message = "零件图形没有有效坐标";
                return null;
            }
            return new Shape(kind, points, closed);
        }

        /// <summary>Vertices with the bulge of the segment that starts at each; a closed ring also has the closing segment.</summary>
        private static void AddBulgedRing(List<Point2> points, List<Point2> vertices, List<double> bulges, bool closed, double angle)
        {
            int segments = closed ? vertices.Count : vertices.Count - 1;
            for (int i = 0; i < vertices.Count; i++)
            {
                points.Add(vertices[i]);
                if (i >= segments || bulges[i] == 0.0)
                {
                    continue;
                }

                Point2 a = vertices[i];
                Point2 b = vertices[(i + 1) % vertices.Count];
                double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (chord == 0.0)
                {
                    continue;
                }

                // The bulge is the tangent of a quarter of the sweep; the centre lies on the
                // chord's perpendicular, to the left of a counter-clockwise arc.
                double sweep = 4.0 * Math.Atan(bulges[i]);
                double radius = chord / (2.0 * Math.Sin(Math.Abs(sweep) / 2.0));
                double offset = radius * Math.Cos(Math.Abs(sweep) / 2.0) * Math.Sign(bulges[i]);
                Point2 center = new Point2((a.X + b.X) / 2.0 - (b.Y - a.Y) / chord * offset, (a.Y + b.Y) / 2.0 + (b.X - a.X) / chord * offset);
                AddArc(points, center, radius, Math.Atan2(a.Y - center.Y, a.X - center.X), sweep, angle, false);
            }
        }

        /// <summary>
        /// Points along an arc, in order, at least every degree and at each extreme of the frame
        /// turned by angle; the ends are added only when includeEnds is set.
        /// </summary>
        private static void AddArc(List<Point2> points, Point2 center, double radius, double start, double sweep, double angle, bool includeEnds)
        {
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / ArcStep));
            List<double> fractions = new List<double>();
            for (int i = 1; i < steps; i++)
            {
                fractions.Add((double)i / steps);
            }
            // In the turned frame the extremes lie where the world direction is -angle + k·90°.
            for (int k = -8; k <= 8; k++)
            {
                double fraction = (-angle + k * Math.PI / 2.0 - start) / sweep;
                if (fraction > 0.0 && fraction < 1.0)
                {
                    fractions.Add(fraction);
                }
            }
            if (includeEnds)
            {
                fractions.Add(0.0);
                fractions.Add(1.0);
            }
            foreach (double fraction in fractions.Distinct().OrderBy(value => value))
            {
                double at = start + sweep * fraction;
                points.Add(new Point2(center.X + radius * Math.Cos(at), center.Y + radius * Math.Sin(at)));
            }
        }

        /// <summary>
        /// The turn (radians) that brings the points' minimum-area box onto the axes, kept within
        /// ±45°; 0 when the unturned box is already as small.
        /// </summary>
        private static double MinimumBoxAngle(List<Point2> points, double tolerance)
        {
            List<Point2> hull = SharedEdgeGeometry.ConvexHull(points, tolerance);
            if (hull.Count < 3)
            {
                return 0.0;
            }

            double bestAngle = 0.0;
            double bestArea = BoxArea(hull, 0.0);
            double unturned = bestArea;
            for (int i = 0; i < hull.Count; i++)
            {
                Point2 a = hull[i];
                Point2 b = hull[(i + 1) % hull.Count];
                double angle = -Math.Atan2(b.Y - a.Y, b.X - a.X);
                // Every edge direction is the same box every quarter turn; the smallest turn is kept.
                angle = angle - Math.PI / 2.0 * Math.Round(angle / (Math.PI / 2.0));
                double area = BoxArea(hull, angle);
                if (area < bestArea - tolerance * tolerance || (Math.Abs(area - bestArea) <= tolerance * tolerance && Math.Abs(angle) < Math.Abs(bestAngle)))
                {
                    bestArea = area;
                    bestAngle = angle;
                }
            }
            // Arcs are sampled every degree, which can make a turned box look smaller by up to
            // about 1e-4 of its area; a box no smaller than that keeps the drawing as it is.
            return unturned <= bestArea * (1.0 + 1e-4) + tolerance ? 0.0 : bestAngle;
        }

        private static double BoxArea(List<Point2> points, double angle)
        {
            Point2 zero = new Point2(0.0, 0.0);
            List<Point2> turned = points.Select(point => Turn(point, zero, angle)).ToList();
            return (turned.Max(point => point.X) - turned.Min(point => point.X)) * (turned.Max(point => point.Y) - turned.Min(point => point.Y));
        }

        /// <summary>The point turned counter-clockwise by angle (radians) about pivot.</summary>
        private static Point2 Turn(Point2 point, Point2 pivot, double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double x = point.X - pivot.X;
            double y = point.Y - pivot.Y;
            return new Point2(pivot.X + cos * x - sin * y, pivot.Y + sin * x + cos * y);
        }

        private static Point2[] BoxCorners(IEnumerable<Point2> points)
        {
            double minX = points.Min(point => point.X), maxX = points.Max(point => point.X);
            double minY = points.Min(point => point.Y), maxY = points.Max(point => point.Y);
            return new[] { new Point2(minX, minY), new Point2(maxX, minY), new Point2(maxX, maxY), new Point2(minX, maxY) };
        }

        private static double SignedArea(List<Point2> ring)
        {
            double twice = 0.0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point2 a = ring[i];
                Point2 b = ring[(i + 1) % ring.Count];
                twice += a.X * b.Y - b.X * a.Y;
            }
            return twice / 2.0;
        }

        private static Point2 ToPoint(Point3d point)
        {
            return new Point2(point.X, point.Y);
        }
    }
}
