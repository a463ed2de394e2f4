/*
 * Holds a contour's area and axis-aligned bounding box. Containment is tested by comparing boxes,
 * not the actual outlines.
 */
namespace TortaRia.RecNest.Cad
{
    public sealed class ClosedContour
    {
        public ClosedContour(double area, double minX, double minY, double maxX, double maxY)
        {
            Area = area;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double Area { get; private set; }
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        /// <summary>
        /// True when other's box lies within this box widened by tolerance on every side, and Area
        /// is never consulted. For example, with this box 0..10 and tolerance 0.5, an other MaxX of
        /// 10.4 passes while 10.6 fails.
        /// </summary>
        internal bool IsInside(ClosedContour other, double tolerance)
        {
            return other.MinX >= MinX - tolerance
                && other.MinY >= MinY - tolerance
                && other.MaxX <= MaxX + tolerance
                && other.MaxY <= MaxY + tolerance;
        }
    }
}
