/*
 * Holds nesting results. A Placement fixes one part on one board at an origin, with a size, two
 * rotation flags and a precomputed Bounds rectangle. Relocated keeps every field except the board
 * and origin. PlacedOutline maps the part's outline into board coordinates. A NestingPlan holds
 * read-only lists of placed and unplaced parts. It also keeps two internal toolpath reports, and
 * ToolpathReport returns the text of whichever one is set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    public sealed class Placement
    {
        internal Placement(NestingPart part, int boardIndex, double x, double y, double width, double height, bool rotated)
        {
            Part = part;
            BoardIndex = boardIndex;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Rotated = rotated;
            Bounds = new Rect2(x, y, width, height);
        }

        internal Placement(NestingPart part, int boardIndex, double x, double y, double width, double height,
            bool rotated, bool rotated180)
            : this(part, boardIndex, x, y, width, height, rotated)
        {
            Rotated180 = rotated180;
        }

        public NestingPart Part { get; }
        public int BoardIndex { get; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public bool Rotated { get; }
        public bool Rotated180 { get; }
        public Rect2 Bounds { get; }
        internal Placement Relocated(int boardIndex, double x, double y)
        {
            return new Placement(Part, boardIndex, x, y, Width, Height, Rotated, Rotated180);
        }

        public IReadOnlyList<Point2> PlacedOutline()
        {
            if (Part.Outline == null) return null;
            // Packs both flags into a quarter code: 0 unrotated, 1 rotated, 2 Rotated180, 3 both.
            // Example: both flags true gives 1 + 2 = 3.
            int q = (Rotated ? 1 : 0) + (Rotated180 ? 2 : 0);
            Point2[] local = SharedEdgeGeometry.Orient(Part.Outline, Part.Width, Part.Height, q);
            // Shifts the oriented outline by the placement origin.
            for (int i = 0; i < local.Length; i++) local[i] = new Point2(local[i].X + X, local[i].Y + Y);
            return local;
        }
    }

    public sealed class NestingPlan
    {
        internal NestingPlan(IEnumerable<Placement> placements, IEnumerable<NestingPart> unplaced)
        {
            // Both sequences are copied into new lists, so later changes to the caller's
            // collections do not reach the plan.
            Placements = new ReadOnlyCollection<Placement>(new List<Placement>(placements));
            UnplacedParts = new ReadOnlyCollection<NestingPart>(new List<NestingPart>(unplaced));
        }

        public IReadOnlyList<Placement> Placements { get; }
        public IReadOnlyList<NestingPart> UnplacedParts { get; }
        public string ToolpathReport
        {
            get
            {
                // The polygon report wins when both are set; an empty string means neither is set.
                if (PolygonToolpathReport != null) return PolygonToolpathReport.Message;
                if (QuickToolpathReport != null) return QuickToolpathReport.Message;
                return string.Empty;
            }
        }

        internal QuickToolpathReport QuickToolpathReport { get; set; }
        internal PolygonToolpathReport PolygonToolpathReport { get; set; }
    }
}
