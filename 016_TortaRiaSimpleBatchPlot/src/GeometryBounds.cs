/*
 * Immutable 2D axis-aligned rectangle, used for frames and object groups, with helpers to test
 * closeness and to merge two rectangles.
 */
using System;

namespace TortaRia.SimpleBatchPlot
{
    public readonly struct GeometryBounds
    {
        public GeometryBounds(double minX, double minY, double maxX, double maxY)
        {
            // Coordinates are ordered here, so swapped corners such as (10, 0, 0, 5) still give
            // MinX 0 and MaxX 10.
            MinX = Math.Min(minX, maxX);
            MinY = Math.Min(minY, maxY);
            MaxX = Math.Max(minX, maxX);
            MaxY = Math.Max(minY, maxY);
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        public double CenterX => (MinX + MaxX) / 2.0;
        public double CenterY => (MinY + MaxY) / 2.0;
        /// <summary>
        /// A point, or a purely horizontal or vertical line, has zero width or height and counts as
        /// invalid.
        /// </summary>
        public bool IsValid => IsFinite(MinX) && IsFinite(MinY) && IsFinite(MaxX) && IsFinite(MaxY) && Width > 0 && Height > 0;
        /// <summary>
        /// A square counts as landscape.
        /// </summary>
        public bool IsLandscape => Width >= Height;

        public bool IntersectsOrNear(GeometryBounds other, double gap)
        {
            // Each side is widened by gap. With this MaxX 10, other MinX 12 and gap 2, the test 10
            // + 2 >= 12 holds, so boxes 2 units apart count as near.
            return MinX <= other.MaxX + gap
                && MaxX + gap >= other.MinX
                && MinY <= other.MaxY + gap
                && MaxY + gap >= other.MinY;
        }

        public GeometryBounds Union(GeometryBounds other)
        {
            return new GeometryBounds(
                Math.Min(MinX, other.MinX),
                Math.Min(MinY, other.MinY),
                Math.Max(MaxX, other.MaxX),
                Math.Max(MaxY, other.MaxY));
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
