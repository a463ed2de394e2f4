/*
 * Simplifies a closed pixel contour by recursively splitting it between anchor vertices. A chord
 * is kept only when every skipped vertex lies within tolerance of it, with x and y scaled by their
 * units, and the chord also passes the mask check. The source is returned unchanged on ambiguous
 * input, or when the result is not smaller or fails containment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace TortaRia.StoneOutline;

public static class LocalOutlineRepair
{
    public static Point[] Repair(Point[] source, Point[] candidate, Mat mask,
                                 double tolerance, double unitsX, double unitsY)
    {
        if (source == null || source.Length < 3)
            throw new ArgumentException("A closed source contour is required.", nameof(source));
        if (!Positive(tolerance) || !Positive(unitsX) || !Positive(unitsY))
            throw new ArgumentOutOfRangeException(nameof(tolerance));

        var indexOfVertex = new Dictionary<Point, int>();
        for (int i = 0; i < source.Length; i++)
        {
            // Repeated vertices would make index lookups ambiguous, so such contours are returned
            // as they are.
            if (indexOfVertex.ContainsKey(source[i]))
                return source;
            indexOfVertex.Add(source[i], i);
        }

        int[] anchors;
        // With fewer than two candidates, the contour is split at vertex 0 and at the middle
        // vertex.
        if (candidate.Length < 2)
            anchors = new[] { 0, source.Length / 2 };
        else
        {
            if (candidate.Any(point => !indexOfVertex.ContainsKey(point)))
                return source;
            anchors = candidate.Select(point => indexOfVertex[point]).ToArray();
            if (anchors.Distinct().Count() != anchors.Length)
                return source;
            if (!Ordered(anchors, source.Length))
                Array.Reverse(anchors);
            if (!Ordered(anchors, source.Length))
                return source;
        }

        var repaired = new List<Point>();
        for (int segment = 0; segment < anchors.Length; segment++)
        {
            int start = anchors[segment];
            int end = anchors[(segment + 1) % anchors.Length];
            // A segment that wraps past the last vertex is unrolled by adding the vertex count.
            // Indices are reduced modulo that count when read.
            if (end <= start) end += source.Length;
            var stack = new Stack<(int first, int last)>();
            stack.Push((start, end));
            while (stack.Count > 0)
            {
                var span = stack.Pop();
                var a = source[span.first % source.Length];
                var b = source[span.last % source.Length];
                if (span.last == span.first + 1)
                {
                    // Each accepted span adds only its start vertex, so each anchor appears once;
                    // the closing anchor is added by the next segment.
                    repaired.Add(a);
                    continue;
                }
                double worst = -1;
                int split = (span.first + span.last) / 2;
                for (int i = span.first + 1; i < span.last; i++)
                {
                    double error = ErrorSquared(source[i % source.Length], a, b, unitsX, unitsY);
                    if (error > worst)
                    {
                        worst = error;
                        split = i;
                    }
                }
                if (worst <= tolerance * tolerance && PolygonGeometry.ChordInside(a, b, mask))
                    repaired.Add(a);
                else
                {
                    // When all interior vertices lie on a rejected chord, the loop picks the first
                    // interior index. Using the midpoint instead keeps the split balanced.
                    if (worst < 1e-12)
                        split = (span.first + span.last) / 2;
                    // The left half is pushed last so that it pops first, which keeps the output
                    // vertices in contour order.
                    stack.Push((split, span.last));
                    stack.Push((span.first, split));
                }
            }
        }
        var result = repaired.ToArray();
        return result.Length < source.Length && PolygonGeometry.IsContained(result, mask)
            ? result
            : source;
    }

    private static bool Ordered(int[] anchors, int count)
    {
        // Sums the forward gaps between consecutive anchors, which equals the count only for one
        // cyclic pass. With 10 vertices, [2,5,8] gives 3+3+4 = 10, while [2,8,5] gives 6+7+1 = 14.
        long length = 0;
        for (int i = 0; i < anchors.Length; i++)
            length += (anchors[(i + 1) % anchors.Length] - anchors[i] + count) % count;
        return length == count;
    }

    private static bool Positive(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Returns the squared distance from the point to the segment, not to the infinite line, in
    /// scaled units. A zero-length chord measures from first.
    /// </summary>
    private static double ErrorSquared(Point point, Point first, Point last, double unitsX, double unitsY)
    {
        var dx = ((double)last.X - first.X) * unitsX;
        var dy = ((double)last.Y - first.Y) * unitsY;
        double px = ((double)point.X - first.X) * unitsX;
        double py = ((double)point.Y - first.Y) * unitsY;
        double lengthSquared = dx * dx + dy * dy;
        double position = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, (px * dx + py * dy) / lengthSquared));
        double rx = px - position * dx;
        double ry = py - position * dy;
        return rx * rx + ry * ry;
    }
}
