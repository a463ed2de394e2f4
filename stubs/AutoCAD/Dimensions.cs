// Stand-in for AutoCAD: the dimensions of Autodesk.AutoCAD.DatabaseServices, held as their
// defining points; their extents and transforms follow those points.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Dimension : Entity
    {
        internal override string DxfName => "DIMENSION";

        /// <summary>The points that define the dimension, in the order of its properties.</summary>
        internal abstract Point3d[] DefiningPoints { get; set; }

        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = Extents3d.Empty;
                foreach (Point3d p in DefiningPoints) extents.AddPoint(p);
                return extents;
            }
        }

        internal override IEnumerable<string> Describe() => DefiningPoints.Select(p => "defining point " + Format.Point(p));
    }

    public sealed class RotatedDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }

        internal override Point3d[] DefiningPoints
        {
            get => new[] { XLine1Point, XLine2Point };
            set { XLine1Point = value[0]; XLine2Point = value[1]; }
        }
    }

    public sealed class AlignedDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }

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

        internal override Point3d[] DefiningPoints
        {
            get => new[] { ChordPoint, FarChordPoint };
            set { ChordPoint = value[0]; FarChordPoint = value[1]; }
        }
    }

    public sealed class OrdinateDimension : Dimension
    {
        public Point3d DefiningPoint { get; set; }

        internal override Point3d[] DefiningPoints
        {
            get => new[] { DefiningPoint };
            set { DefiningPoint = value[0]; }
        }
    }

    public sealed class Point3AngularDimension : Dimension
    {
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }

        internal override Point3d[] DefiningPoints
        {
            get => new[] { CenterPoint, XLine1Point, XLine2Point };
            set { CenterPoint = value[0]; XLine1Point = value[1]; XLine2Point = value[2]; }
        }
    }

    public sealed class ArcDimension : Dimension
    {
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }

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

        internal override Point3d[] DefiningPoints
        {
            get => new[] { XLine1Start, XLine1End, XLine2Start, XLine2End };
            set { XLine1Start = value[0]; XLine1End = value[1]; XLine2Start = value[2]; XLine2End = value[3]; }
        }
    }
}
