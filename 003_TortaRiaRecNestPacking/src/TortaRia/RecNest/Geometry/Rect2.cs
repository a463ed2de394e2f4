using System;
using System.Collections.Generic;

namespace TortaRia.RecNest.Geometry
{
    /// <summary>
    /// Immutable axis-aligned rectangle from its lower-left corner and size. Zero, negative and
    /// non-finite sizes are kept as given; callers use them as degenerate bounds.
    /// </summary>
    public sealed class Rect2
    {
        private IReadOnlyList<Point2> corners;

        public Rect2(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }

        /// <summary>
        /// The four corners in ring order: (X,Y), (X+Width,Y), (X+Width,Y+Height), (X,Y+Height).
        /// </summary>
        public IReadOnlyList<Point2> Corners
        {
            get
            {
                return corners ?? (corners = Array.AsReadOnly(new[]
                {
                    new Point2(X, Y), new Point2(X + Width, Y),
                    new Point2(X + Width, Y + Height), new Point2(X, Y + Height)
                }));
            }
        }
    }
}
