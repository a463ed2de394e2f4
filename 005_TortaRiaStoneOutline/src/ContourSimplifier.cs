/*
 * Reduces a closed pixel contour to fewer vertices while keeping the polygon inside a mask.
 * Simplify splits the contour at its leftmost point and at the point farthest from it, runs an
 * iterative Ramer–Douglas–Peucker pass on each half in SimplifyArc, and joins the halves. A chord
 * replaces its points only if every deviation is within tolerance and PolygonGeometry.ChordInside
 * accepts it. If the joined polygon fails the containment check, the original contour is returned
 * when it passes, and otherwise an exception is thrown.
 */
namespace TortaRia.StoneOutline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using OpenCvSharp;

    internal static class ContourSimplifier
    {
        public static Point[] Simplify(Point[] contour, Mat mask, double tolerance)
        {
            int left = 0, right = 0;
            // left is the first index with the smallest X.
            for (int index = 1; index < contour.Length; index++) { if (contour[index].X < contour[left].X) { left = index; } }
            double bestDistance = 0;
            for (int index = 0; index < contour.Length; index++)
            {
                double distance = DistanceSquared(contour[left], contour[index]);
                if (distance > bestDistance) { bestDistance = distance; right = index; }
            }
            // Each arc walks indices forward with wrap-around and includes both ends. For 10
            // points with left 7 and right 2, the top arc is 7,8,9,0,1,2 and the bottom arc is
            // 2,3,4,5,6,7.
            Point[] top = Arc(contour, left, right);
            Point[] bottom = Arc(contour, right, left);
            List<Point> simplified = SimplifyArc(top, mask, tolerance);
            // Each arc's last point is the other arc's first, so dropping it keeps the joined
            // polygon free of duplicate vertices.
            simplified.RemoveAt(simplified.Count - 1);
            List<Point> lower = SimplifyArc(bottom, mask, tolerance);
            lower.RemoveAt(lower.Count - 1);
            simplified.AddRange(lower);
            Point[] result = simplified.ToArray();
            if (PolygonGeometry.IsContained(result, mask)) { return result; }
            if (PolygonGeometry.IsContained(contour, mask)) { return contour; }
            throw new InvalidOperationException("轮廓几何校验失败，请增大内缩量或检查图片边缘。");
        }

        private static Point[] Arc(Point[] contour, int start, int end)
        {
            List<Point> result = new List<Point> { contour[start] };
            while (start != end) { start = (start + 1) % contour.Length; result.Add(contour[start]); }
            return result.ToArray();
        }

        private static List<Point> SimplifyArc(Point[] points, Mat mask, double tolerance)
        {
            // Arc end points are always kept, so the two halves still meet at left and right.
            bool[] keep = new bool[points.Length]; keep[0] = keep[points.Length - 1] = true;
            Stack<(int Start, int End)> stack = new Stack<(int Start, int End)>();
            stack.Push((0, points.Length - 1));
            while (stack.Count > 0)
            {
                // A range with no interior points has nothing to remove.
                var range = stack.Pop(); if (range.End <= range.Start + 1) { continue; }
                int farthest = (range.Start + range.End) / 2; double farthestDistance = -1;
                for (int index = range.Start + 1; index < range.End; index++)
                {
                    double distance = SegmentDistanceSquared(points[index], points[range.Start], points[range.End]);
                    if (distance > farthestDistance) { farthestDistance = distance; farthest = index; }
                }
                // The squared distance is compared with tolerance squared. A tolerance of 2
                // accepts deviations up to 4 in squared units, provided the chord stays inside the
                // mask.
                if (farthestDistance <= tolerance * tolerance && PolygonGeometry.ChordInside(points[range.Start], points[range.End], mask)) { continue; }
                // When all interior points lie on the chord but the mask rejects it, the loop
                // would pick Start+1. Splitting at the middle instead keeps the halves balanced.
                if (farthestDistance < 1e-12) { farthest = (range.Start + range.End) / 2; }
                keep[farthest] = true;
                stack.Push((range.Start, farthest)); stack.Push((farthest, range.End));
            }
            return points.Where((point, index) => keep[index]).ToList();
        }

        private static double SegmentDistanceSquared(Point point, Point start, Point end)
        {
            double dx = (double)end.X - start.X, dy = (double)end.Y - start.Y, length = dx * dx + dy * dy;
            // A zero-length segment degenerates to the distance from its start point.
            if (length == 0) { return DistanceSquared(point, start); }
            // Clamping t to 0..1 measures points beyond either end to the nearest end point rather
            // than to the infinite line.
            double t = Math.Max(0, Math.Min(1, ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / length));
            double x = point.X - start.X - t * dx, y = point.Y - start.Y - t * dy;
            return x * x + y * y;
        }

        private static double DistanceSquared(Point first, Point second) => ((double)first.X - second.X) * (first.X - second.X) + ((double)first.Y - second.Y) * (first.Y - second.Y);
    }
}
