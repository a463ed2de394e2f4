/*
 * Checks whether a polygon is exactly the image's outer rectangle on pixel edges, given as four
 * corners or as four plus a closing repeat of the first.
 */
using System;
using System.Collections.Generic;

namespace TortaRia.StoneOutline
{
    public static class WholeImageBoundary
    {
        public static bool Matches(IReadOnlyList<ImageVector> points, int width, int height)
        {
            if (width <= 0 || height <= 0 || (points.Count != 4 && points.Count != 5)) return false;
            if (points.Count == 5 && (!Equal(points[0].X, points[4].X) || !Equal(points[0].Y, points[4].Y))) return false;
            HashSet<int> corners = new HashSet<int>();
            for (int index = 0; index < 4; index++)
            {
                ImageVector point = points[index];
                // Edges sit half a pixel outside the pixel centres: for width 100, x must be -0.5
                // or 99.5.
                bool left = Equal(point.X, -0.5), right = Equal(point.X, width - 0.5);
                bool top = Equal(point.Y, -0.5), bottom = Equal(point.Y, height - 0.5);
                if ((!left && !right) || (!top && !bottom)) return false;
                // Corner codes 0 to 3 must all differ, and each neighbouring pair must share an x
                // or a y, so the four points run around the rectangle with no diagonal.
                if (!corners.Add((right ? 1 : 0) + (bottom ? 2 : 0))) return false;
                ImageVector next = points[(index + 1) % 4];
                if (!Equal(point.X, next.X) && !Equal(point.Y, next.Y)) return false;
            }
            return true;
        }

        private static bool Equal(double first, double second) { return Math.Abs(first - second) < 0.0000001; }
    }
}
