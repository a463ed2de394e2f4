/*
 * Width and length of a rotated box, stored so that Width is never greater than Length.
 */
using System;

namespace DalviRio.GetInRings.Geometry
{
    internal readonly struct RotatedBounds
    {
        internal RotatedBounds(double width, double length)
        {
            Width = Math.Min(width, length);
            Length = Math.Max(width, length);
        }

        internal double Width { get; }
        internal double Length { get; }
    }
}
