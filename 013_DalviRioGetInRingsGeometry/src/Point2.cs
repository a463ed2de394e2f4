/*
 * Immutable 2D value used both as a point and as a vector, with the arithmetic the geometry code
 * needs. PrimitiveIntersection pairs an intersection point with its 0..1 parameter on each of the
 * two primitives.
 */
using System;

namespace DalviRio.GetInRings.Geometry
{
    internal readonly struct Point2 : IEquatable<Point2>
    {
        internal Point2(double x, double y)
        {
            X = x;
            Y = y;
        }

        internal double X { get; }
        internal double Y { get; }
        internal double Length => Math.Sqrt(X * X + Y * Y);
        public static Point2 operator +(Point2 a, Point2 b) => new Point2(a.X + b.X, a.Y + b.Y);
        public static Point2 operator -(Point2 a, Point2 b) => new Point2(a.X - b.X, a.Y - b.Y);
        public static Point2 operator *(Point2 point, double scale) => new Point2(point.X * scale, point.Y * scale);
        internal double Dot(Point2 other) => X * other.X + Y * other.Y;
        /// <summary>
        /// Z component of the 3D cross product: positive when other turns counter-clockwise from
        /// this vector, zero when they are parallel.
        /// </summary>
        internal double Cross(Point2 other) => X * other.Y - Y * other.X;
        internal double DistanceTo(Point2 other) => (this - other).Length;

        public bool Equals(Point2 other)
        {
            // Exact comparison with no tolerance.
            return X.Equals(other.X) && Y.Equals(other.Y);
        }

        public override bool Equals(object obj)
        {
            return obj is Point2 other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (X.GetHashCode() * 397) ^ Y.GetHashCode();
            }
        }

        /// <summary>
        /// The R format round-trips each coordinate exactly.
        /// </summary>
        public override string ToString() => string.Format("({0:R}, {1:R})", X, Y);
    }

    internal readonly struct PrimitiveIntersection
    {
        internal PrimitiveIntersection(double firstParameter, double secondParameter, Point2 point)
        {
            FirstParameter = firstParameter;
            SecondParameter = secondParameter;
            Point = point;
        }

        internal double FirstParameter { get; }
        internal double SecondParameter { get; }
        internal Point2 Point { get; }
    }
}
