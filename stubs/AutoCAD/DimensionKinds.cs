// Stand-in for AutoCAD: the kinds of dimension besides the aligned one, each held as the points
// that define it; a dimension's extents and transforms follow those points.
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Dimension
    {
        /// <summary>The points that define the dimension, in the order of its properties.</summary>
        internal abstract Point3d[] DefiningPoints { get; set; }

        /// <summary>
        /// Only the defining points count here; AutoCAD's dimension extents cover its drawn lines,
        /// arrows and text.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = Extents3d.Empty;
                foreach (Point3d p in DefiningPoints) extents.AddPoint(p);
                return extents;
            }
        }

        /// <summary>The angle at the vertex between the directions to a and b, in radians.</summary>
        internal static double AngleBetween(Vector3d a, Vector3d b) => Math.Acos(Math.Max(-1, Math.Min(1, a.GetNormal().DotProduct(b.GetNormal()))));
    }

    public sealed partial class AlignedDimension
    {
        internal override Point3d[] DefiningPoints
        {
            get => new[] { XLine1Point, XLine2Point, DimLinePoint };
            set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; }
        }
    }

    /// <summary>Measures the distance between its origins along its rotation.</summary>
    public sealed class RotatedDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public double Rotation { get; set; }
        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));

        /// <summary>
        /// Leaves out the dimension line point that AutoCAD's RotatedDimension has, so these
        /// extents ignore where that line sits.
        /// </summary>
        internal override Point3d[] DefiningPoints
        {
            get => new[] { XLine1Point, XLine2Point };
            set { XLine1Point = value[0]; XLine2Point = value[1]; }
        }
    }

    public sealed class RadialDimension : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { Center, ChordPoint };
            set { Center = value[0]; ChordPoint = value[1]; }
        }
    }

    public sealed class RadialDimensionLarge : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { Center, ChordPoint };
            set { Center = value[0]; ChordPoint = value[1]; }
        }
    }

    public sealed class DiametricDimension : Dimension
    {
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { ChordPoint, FarChordPoint };
            set { ChordPoint = value[0]; FarChordPoint = value[1]; }
        }
    }

    /// <summary>Measures its defining point's X (or Y) from its origin.</summary>
    public sealed class OrdinateDimension : Dimension
    {
        public Point3d Origin { get; set; }
        public Point3d DefiningPoint { get; set; }
        public bool UsingXAxis { get; set; } = true;
        public override double Measurement => Math.Abs(UsingXAxis ? DefiningPoint.X - Origin.X : DefiningPoint.Y - Origin.Y);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { Origin, DefiningPoint };
            set { Origin = value[0]; DefiningPoint = value[1]; }
        }
    }

    public sealed class Point3AngularDimension : Dimension
    {
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public override double Measurement => AngleBetween(XLine1Point - CenterPoint, XLine2Point - CenterPoint);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { CenterPoint, XLine1Point, XLine2Point };
            set { CenterPoint = value[0]; XLine1Point = value[1]; XLine2Point = value[2]; }
        }
    }

    /// <summary>Measures the length of the arc about its centre from one origin to the other.</summary>
    public sealed class ArcDimension : Dimension
    {
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        /// <summary>
        /// The angle never exceeds a half turn here, so longer arcs measure short; AutoCAD's
        /// ArcDimension measures the whole arc.
        /// </summary>
        public override double Measurement => CenterPoint.DistanceTo(XLine1Point) * AngleBetween(XLine1Point - CenterPoint, XLine2Point - CenterPoint);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { CenterPoint, XLine1Point, XLine2Point };
            set { CenterPoint = value[0]; XLine1Point = value[1]; XLine2Point = value[2]; }
        }
    }

    public sealed class LineAngularDimension2 : Dimension
    {
        public Point3d XLine1Start { get; set; }
        public Point3d XLine1End { get; set; }
        public Point3d XLine2Start { get; set; }
        public Point3d XLine2End { get; set; }
        public override double Measurement => AngleBetween(XLine1End - XLine1Start, XLine2End - XLine2Start);

        internal override Point3d[] DefiningPoints
        {
            get => new[] { XLine1Start, XLine1End, XLine2Start, XLine2End };
            set { XLine1Start = value[0]; XLine1End = value[1]; XLine2Start = value[2]; XLine2End = value[3]; }
        }
    }
}
