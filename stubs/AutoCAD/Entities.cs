// Stand-in for AutoCAD: the drawing entities of Autodesk.AutoCAD.DatabaseServices, with curves
// (lines, arcs, circles, polylines with bulges) that evaluate for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity : DBObject
    {
        private ObjectId layerId;

        internal abstract string DxfName { get; }

        public ObjectId LayerId
        {
            get => layerId;
            set => layerId = value;
        }

        public string Layer
        {
            get => (Database?.Lookup(layerId) as LayerTableRecord)?.Name ?? "0";
            set
            {
                Database database = Database ?? AcadHost.CommandLine.Current.Database;
                var layers = (LayerTable)database.Lookup(database.LayerTableId);
                layerId = layers[value];
            }
        }

        public int ColorIndex { get; set; } = 256;
        public string Linetype { get; set; } = "ByLayer";

        public void SetDatabaseDefaults() => SetDatabaseDefaults(Database);

        public void SetDatabaseDefaults(Database database)
        {
            if (database != null) layerId = database.Clayer;
        }

        internal void OnAppended()
        {
            if (layerId.IsNull) layerId = Database.Clayer;
        }

        /// <summary>The lines LIST prints after the entity's type, layer and handle.</summary>
        internal abstract IEnumerable<string> Describe();
    }

    public abstract partial class Curve : Entity
    {
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double value);
        public virtual Point3d StartPoint => GetPointAtParameter(StartParam);
        public virtual Point3d EndPoint => GetPointAtParameter(EndParam);
        public virtual bool Closed => StartPoint.DistanceTo(EndPoint) < 1e-10;
        public virtual Vector3d Normal => Vector3d.ZAxis;
    }

    public sealed class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPointValue = start; EndPointValue = end; }

        private Point3d StartPointValue;
        private Point3d EndPointValue;

        internal override string DxfName => "LINE";
        public new Point3d StartPoint { get => StartPointValue; set => StartPointValue = value; }
        public new Point3d EndPoint { get => EndPointValue; set => EndPointValue = value; }
        public double Length => StartPointValue.DistanceTo(EndPointValue);
        public override double StartParam => 0;
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double value) =>
            Length == 0 ? StartPointValue : StartPointValue + (EndPointValue - StartPointValue) * (value / Length);

        internal override IEnumerable<string> Describe()
        {
            yield return "from point " + Format.Point(StartPointValue);
            yield return "to point   " + Format.Point(EndPointValue);
            yield return "Length = " + Format.Number(Length);
        }
    }

    public sealed class Circle : Curve
    {
        private Vector3d normal = Vector3d.ZAxis;

        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; this.normal = normal.GetNormal(); Radius = radius; }

        internal override string DxfName => "CIRCLE";
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override Vector3d Normal => normal;
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        public override bool Closed => true;
        public double Area => Math.PI * Radius * Radius;

        public override Point3d GetPointAtParameter(double value) => PointAt(Center, normal, Radius, value);

        /// <summary>The point at an angle on a circle, measured in its plane from the plane's X axis.</summary>
        internal static Point3d PointAt(Point3d center, Vector3d normal, double radius, double angle)
        {
            Matrix3d.ArbitraryAxes(normal, out Vector3d x, out Vector3d y);
            return center + x * (radius * Math.Cos(angle)) + y * (radius * Math.Sin(angle));
        }

        internal override IEnumerable<string> Describe()
        {
            yield return "center point " + Format.Point(Center);
            yield return "radius " + Format.Number(Radius);
            yield return "area " + Format.Number(Area);
        }
    }

    public sealed class Arc : Curve
    {
        private Vector3d normal = Vector3d.ZAxis;

        public Arc() { }

        public Arc(Point3d center, double radius, double startAngle, double endAngle)
            : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }

        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center;
            this.normal = normal.GetNormal();
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        internal override string DxfName => "ARC";
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public override Vector3d Normal => normal;
        public override double StartParam => StartAngle;

        /// <summary>The end angle, taken past the start angle (arcs run counter-clockwise).</summary>
        public override double EndParam
        {
            get
            {
                double end = EndAngle;
                while (end <= StartAngle) end += 2 * Math.PI;
                return end;
            }
        }

        public override bool Closed => false;

        public override Point3d GetPointAtParameter(double value) => Circle.PointAt(Center, normal, Radius, value);

        internal override IEnumerable<string> Describe()
        {
            yield return "center point " + Format.Point(Center);
            yield return "radius " + Format.Number(Radius);
            yield return "start angle " + Format.Number(StartAngle * 180 / Math.PI);
            yield return "end angle " + Format.Number(EndAngle * 180 / Math.PI);
        }
    }

    /// <summary>A lightweight polyline: 2D vertices in its own plane (normal and elevation), with bulges.</summary>
    public sealed class Polyline : Curve
    {
        private List<Vertex> vertices = new List<Vertex>();
        private Vector3d normal = Vector3d.ZAxis;
        private bool closed;

        private struct Vertex
        {
            public Point2d Point;
            public double Bulge;
            public double StartWidth;
            public double EndWidth;
        }

        public Polyline() { }
        /// <summary>
        /// The vertex count is ignored here; in AutoCAD it only reserves room, so both constructors
        /// give an empty polyline in either case.
        /// </summary>
        public Polyline(int vertices) { }

        internal override string DxfName => "LWPOLYLINE";
        public int NumberOfVertices => vertices.Count;
        public new bool Closed { get => closed; set => closed = value; }
        public new Vector3d Normal { get => normal; set => normal = value.GetNormal(); }
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        public double Thickness { get; set; }
        public override double StartParam => 0;
        public override double EndParam => vertices.Count == 0 ? 0 : (closed ? vertices.Count : vertices.Count - 1);

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            vertices.Insert(index, new Vertex { Point = point, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });

        public void RemoveVertexAt(int index) => vertices.RemoveAt(index);

        public void SetPointAt(int index, Point2d point)
        {
            Vertex v = vertices[index];
            v.Point = point;
            vertices[index] = v;
        }

        public void SetBulgeAt(int index, double bulge)
        {
            Vertex v = vertices[index];
            v.Bulge = bulge;
            vertices[index] = v;
        }

        public Point2d GetPoint2dAt(int index) => vertices[index].Point;
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        public double GetStartWidthAt(int index) => vertices[index].StartWidth;
        public double GetEndWidthAt(int index) => vertices[index].EndWidth;
        public Point3d GetPoint3dAt(int index) => ToWorld(vertices[index].Point);

        private Point3d ToWorld(Point2d p) => new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(normal));

        public override Point3d GetPointAtParameter(double value)
        {
            if (vertices.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            if (value < StartParam - 1e-12 || value > EndParam + 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            int index = Math.Min((int)Math.Floor(value), Math.Max(0, (int)EndParam - 1));
            double t = value - index;
            if (vertices.Count == 1) return ToWorld(vertices[0].Point);
            return ToWorld(PointOnSegment(vertices[index].Point, vertices[(index + 1) % vertices.Count].Point, vertices[index].Bulge, t));
        }

        /// <summary>The point at fraction t of a segment, straight or an arc of the given bulge.</summary>
        internal static Point2d PointOnSegment(Point2d a, Point2d b, double bulge, double t)
        {
            if (Math.Abs(bulge) < 1e-15) return a + (b - a) * t;
            double sweep = 4 * Math.Atan(bulge);
            Vector2d chord = b - a;
            double half = chord.Length / 2;
            double radius = half / Math.Sin(Math.Abs(sweep) / 2);
            // The centre lies on the chord's perpendicular, to the left for a counter-clockwise arc.
            double offset = radius * Math.Cos(Math.Abs(sweep) / 2) * Math.Sign(bulge);
            Point2d mid = a + chord * 0.5;
            Point2d center = mid + chord.GetNormal().GetPerpendicularVector() * offset;
            double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
            double angle = start + sweep * t;
            return new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
        }

        internal override IEnumerable<string> Describe()
        {
            yield return closed ? "Closed" : "Open";
            yield return "Constant width " + Format.Number(ConstantWidth);
            if (Elevation != 0) yield return "elevation " + Format.Number(Elevation);
            for (int i = 0; i < vertices.Count; i++)
            {
                Point3d p = GetPoint3dAt(i);
                string line = "at point " + Format.Point(p);
                if (vertices[i].Bulge != 0) line += "  bulge " + Format.Number(vertices[i].Bulge);
                yield return line;
            }
        }
    }

    /// <summary>A 2D (heavy) polyline; its vertices are Vertex2d objects of its own.</summary>
    public sealed partial class Polyline2d : Curve, IEnumerable
    {
        private List<ObjectId> vertexIds = new List<ObjectId>();
        private Vector3d normal = Vector3d.ZAxis;

        internal override string DxfName => "POLYLINE";
        public new bool Closed { get; set; }
        public new Vector3d Normal { get => normal; set => normal = value.GetNormal(); }
        public double Elevation { get; set; }

        private List<Vertex2d> Vertices => vertexIds.Select(id => Database.Lookup(id)).OfType<Vertex2d>().ToList();
        public override double StartParam => 0;
        public override double EndParam => Math.Max(0, Closed ? Vertices.Count : Vertices.Count - 1);

        public override Point3d GetPointAtParameter(double value)
        {
            List<Vertex2d> v = Vertices;
            int index = Math.Min((int)Math.Floor(value), Math.Max(0, (int)EndParam - 1));
            Point3d a = v[index].Position, b = v[(index + 1) % v.Count].Position;
            Point2d p = Polyline.PointOnSegment(new Point2d(a.X, a.Y), new Point2d(b.X, b.Y), v[index].Bulge, value - index);
            return new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(normal));
        }

        public IEnumerator GetEnumerator() => vertexIds.GetEnumerator();

        internal override IEnumerable<string> Describe() =>
            Vertices.Select(v => "vertex " + Format.Point(v.Position) + (v.Bulge != 0 ? "  bulge " + Format.Number(v.Bulge) : ""));
    }

    public sealed class Vertex2d : Entity
    {
        public Vertex2d() { }
        /// <summary>
        /// Start width, end width and tangent are dropped here, unlike AutoCAD, where this
        /// constructor sets StartWidth, EndWidth and Tangent.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; }

        internal override string DxfName => "VERTEX";
        /// <summary>The vertex in its polyline's own coordinates.</summary>
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public Vertex2dType VertexType { get; set; }
        internal override IEnumerable<string> Describe() { yield return "at point " + Format.Point(Position); }
    }

    /// <summary>A region, held as the curves of its boundary.</summary>
    public sealed class Region : Entity
    {
        private List<Curve> boundary = new List<Curve>();

        internal override string DxfName => "REGION";
        /// <summary>
        /// A fixed Z axis in this stub; an AutoCAD region has the normal of the plane it was made
        /// in.
        /// </summary>
        public Vector3d Normal => Vector3d.ZAxis;

        /// <summary>
        /// Nothing in this stub fills the boundary, so this adds no curves, unlike AutoCAD, where
        /// exploding a region gives its boundary curves.
        /// </summary>
        public void Explode(DBObjectCollection entitySet)
        {
            foreach (Curve curve in boundary) entitySet.Add(curve);
        }

        internal override IEnumerable<string> Describe() { yield return boundary.Count + " boundary curves"; }
    }

    public sealed class Ellipse : Curve
    {
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center;
            MajorAxis = majorAxis;
            RadiusRatio = radiusRatio;
            normal = unitNormal.GetNormal();
            startParam = startAngle;
            endParam = endAngle <= startAngle ? endAngle + 2 * Math.PI : endAngle;
        }

        private readonly Vector3d normal;
        private readonly double startParam;
        private readonly double endParam;

        internal override string DxfName => "ELLIPSE";
        public Point3d Center { get; }
        public Vector3d MajorAxis { get; }
        public double RadiusRatio { get; }
        public override Vector3d Normal => normal;
        public override double StartParam => startParam;
        public override double EndParam => endParam;

        public override Point3d GetPointAtParameter(double value) =>
            Center + MajorAxis * Math.Cos(value) + normal.CrossProduct(MajorAxis) * (RadiusRatio * Math.Sin(value));

        internal override IEnumerable<string> Describe() { yield return "center " + Format.Point(Center); }
    }

    /// <summary>A spline, evaluated as the polygon through its fit points.</summary>
    public sealed class Spline : Curve
    {
        private readonly List<Point3d> points;

        public Spline(IEnumerable<Point3d> fitPoints) { points = fitPoints.ToList(); }

        internal override string DxfName => "SPLINE";
        public override double StartParam => 0;
        public override double EndParam => points.Count - 1;

        public override Point3d GetPointAtParameter(double value)
        {
            int index = Math.Min((int)Math.Floor(value), points.Count - 2);
            return points[index] + (points[index + 1] - points[index]) * (value - index);
        }

        internal override IEnumerable<string> Describe() => points.Select(p => "fit point " + Format.Point(p));
    }

    /// <summary>An unbounded line through a point.</summary>
    public sealed class Xline : Curve
    {
        internal override string DxfName => "XLINE";
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public override double StartParam => double.NegativeInfinity;
        public override double EndParam => double.PositiveInfinity;
        public override Point3d GetPointAtParameter(double value) => BasePoint + UnitDir * value;
        internal override IEnumerable<string> Describe() { yield return "base point " + Format.Point(BasePoint); }
    }

    /// <summary>A half-unbounded line from a point.</summary>
    public sealed class Ray : Curve
    {
        internal override string DxfName => "RAY";
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public override double StartParam => 0;
        public override double EndParam => double.PositiveInfinity;
        public override Point3d GetPointAtParameter(double value) => BasePoint + UnitDir * value;
        internal override IEnumerable<string> Describe() { yield return "base point " + Format.Point(BasePoint); }
    }

    internal static class Format
    {
        internal static string Number(double value) => AcadHost.Lisp.FormatReal(value);
        internal static string Point(Point3d p) => "X=" + Number(p.X) + "  Y=" + Number(p.Y) + "  Z=" + Number(p.Z);
    }
}
