// Stand-in for AutoCAD: the corner prompt of Autodesk.AutoCAD.EditorInput (the opposite corner of
// a window from a base point) and the temporary vectors an editor draws over the drawing.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
        public Point3d BasePoint { get; set; }
    }

    public sealed partial class Editor
    {
        /// <summary>The vectors drawn since the drawing was opened: from, to and colour; they are not entities.</summary>
        internal readonly List<(Point3d from, Point3d to, int color)> TemporaryVectors = new List<(Point3d, Point3d, int)>();

        /// <summary>The opposite corner, read as a point.</summary>
        public PromptPointResult GetCorner(PromptCornerOptions options) =>
            GetPoint(new PromptPointOptions(options.Message) { AllowNone = options.AllowNone });

        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) => TemporaryVectors.Add((from, to, color));
    }
}
