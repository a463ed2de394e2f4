// Stand-in for AutoCAD: Autodesk.AutoCAD.Geometry, plain math types that compute for real.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d other) => (this - other).Length;
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator -(Point2d a, Vector2d b) => new Point2d(a.X - b.X, a.Y - b.Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>Angle from the X axis, in [0, 2π).</summary>
        public double Angle
        {
            get
            {
                double a = Math.Atan2(Y, X);
                return a < 0 ? a + 2 * Math.PI : a;
            }
        }
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public static Vector2d operator *(Vector2d v, double s) => new Vector2d(v.X * s, v.Y * s);
        public static Vector2d operator *(double s, Vector2d v) => new Vector2d(v.X * s, v.Y * s);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
    }

    public partial struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    /// <summary>A 4x4 affine matrix, row-major, applied to column vectors.</summary>
    public partial struct Matrix3d
    {
        private readonly double[] m;

        public Matrix3d(double[] values) { m = values; }

        /// <summary>
        /// A Matrix3d made without an array acts as the identity here; in AutoCAD a default
        /// Matrix3d holds all zeros.
        /// </summary>
        private double[] Values => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix3d Identity => new Matrix3d(null);

        /// <summary>The axes of an entity's object coordinate system, by AutoCAD's arbitrary-axis rule.</summary>
        internal static void ArbitraryAxes(Vector3d normal, out Vector3d xAxis, out Vector3d yAxis)
        {
            Vector3d n = normal.GetNormal();
            xAxis = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64
                ? Vector3d.YAxis.CrossProduct(n).GetNormal()
                : Vector3d.ZAxis.CrossProduct(n).GetNormal();
            yAxis = n.CrossProduct(xAxis).GetNormal();
        }

        /// <summary>Maps plane (OCS) coordinates of the plane with this normal to world coordinates.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            ArbitraryAxes(normal, out Vector3d x, out Vector3d y);
            Vector3d z = normal.GetNormal();
            return new Matrix3d(new[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1.0 });
        }

        /// <summary>Maps world coordinates to the plane (OCS) coordinates of the plane with this normal.</summary>
        public static Matrix3d WorldToPlane(Vector3d normal)
        {
            ArbitraryAxes(normal, out Vector3d x, out Vector3d y);
            Vector3d z = normal.GetNormal();
            return new Matrix3d(new[] { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1.0 });
        }

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1.0 });

        public double this[int row, int column] => Values[row * 4 + column];

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.Values, y = b.Values, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] v = Values;
            return new Point3d(
                v[0] * p.X + v[1] * p.Y + v[2] * p.Z + v[3],
                v[4] * p.X + v[5] * p.Y + v[6] * p.Z + v[7],
                v[8] * p.X + v[9] * p.Y + v[10] * p.Z + v[11]);
        }

        internal Vector3d Apply(Vector3d p)
        {
            double[] v = Values;
            return new Vector3d(
                v[0] * p.X + v[1] * p.Y + v[2] * p.Z,
                v[4] * p.X + v[5] * p.Y + v[6] * p.Z,
                v[8] * p.X + v[9] * p.Y + v[10] * p.Z);
        }
    }

    public sealed class PointOnCurve3d : IDisposable
    {
        internal PointOnCurve3d(Point3d point) { Point = point; }
        public Point3d Point { get; }
        public void Dispose() { }
    }

    public sealed class LineSegment3d : IDisposable
    {
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }

        public PointOnCurve3d GetClosestPointTo(Point3d point)
        {
            Vector3d d = EndPoint - StartPoint;
            double t = d.LengthSqrd == 0 ? 0 : Math.Max(0, Math.Min(1, (point - StartPoint).DotProduct(d) / d.LengthSqrd));
            return new PointOnCurve3d(StartPoint + d * t);
        }

        public void Dispose() { }
    }
}
