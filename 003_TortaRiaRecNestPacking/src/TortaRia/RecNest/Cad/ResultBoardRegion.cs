/*
 * Holds one result board: its usable rectangle, the polygon and original area kept with it, and an
 * outline rectangle that may enclose the usable area with margins.
 */
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Cad
{
    public sealed class ResultBoardRegion
    {
        /// <summary>
        /// Uses the rectangle itself as the outline, so every margin that GeometryTolerance.ForPlan
        /// measures between them is zero and gives no clearance.
        /// </summary>
        public ResultBoardRegion(double x, double y, double width, double height, SimplePolygonRegion usablePolygon, double originalArea)
            : this(x, y, width, height, usablePolygon, originalArea, x, y, width, height) { }

        public ResultBoardRegion(double x, double y, double width, double height, SimplePolygonRegion usablePolygon, double originalArea, double outlineX, double outlineY, double outlineWidth, double outlineHeight)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            UsablePolygon = usablePolygon;
            OriginalArea = originalArea;
            OutlineX = outlineX;
            OutlineY = outlineY;
            OutlineWidth = outlineWidth;
            OutlineHeight = outlineHeight;
        }

        /// <summary>
        /// Setters are private and only the constructors assign them, so values stay as
        /// constructed.
        /// </summary>
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public SimplePolygonRegion UsablePolygon { get; private set; }
        public double OriginalArea { get; private set; }
        public double OutlineX { get; private set; }
        public double OutlineY { get; private set; }
        public double OutlineWidth { get; private set; }
        public double OutlineHeight { get; private set; }
    }
}
