// Stand-in for AutoCAD: dimensions of Autodesk.AutoCAD.DatabaseServices (an aligned dimension
// measures the distance between its extension line origins), and the DIMALIGNED command.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Dimension : Entity
    {
        internal override string DxfName => "DIMENSION";

        /// <summary>The text override; empty shows the measurement, "&lt;&gt;" stands for it.</summary>
        public string DimensionText { get; set; } = string.Empty;

        public abstract double Measurement { get; }

        internal override IEnumerable<string> Describe()
        {
            yield return "measurement " + Format.Number(Measurement);
            yield return "text override \"" + DimensionText + "\"";
        }
    }

    public sealed partial class AlignedDimension : Dimension
    {
        /// <summary>
        /// dimensionStyle is ignored here; AutoCAD's constructor sets DimensionStyle from it.
        /// </summary>
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            XLine1Point = xLine1Point;
            XLine2Point = xLine2Point;
            DimLinePoint = dimensionLinePoint;
            DimensionText = dimensionText ?? string.Empty;
        }

        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => XLine1Point.DistanceTo(XLine2Point);

        /// <summary>
        /// Only the three points count here, not the lines, arrows and text AutoCAD includes.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = Extents3d.Empty;
                foreach (Point3d p in new[] { XLine1Point, XLine2Point, DimLinePoint }) extents.AddPoint(p);
                return extents;
            }
        }
    }
}

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>DIMALIGNED: two extension line origins, then the dimension line location, or T and a text override first.</summary>
        private void DrawAlignedDimension()
        {
            Point3d first = AskPoint("\nSpecify first extension line origin: ");
            Point3d second = AskPoint("\nSpecify second extension line origin: ");
            string text = string.Empty;
            string input = Ask("\nSpecify dimension line location or [Text]: ");
            if (input.Equals("T", System.StringComparison.OrdinalIgnoreCase))
            {
                text = ReadPromptInput("\nEnter dimension text: ") ?? throw new CancelException();
                input = Ask("\nSpecify dimension line location: ");
            }
            if (!TryParsePoint(input, out Point3d location)) location = AskPoint("\nSpecify dimension line location: ");
            Append(new AlignedDimension(first, second, location, text, ObjectId.Null));
        }
    }
}
