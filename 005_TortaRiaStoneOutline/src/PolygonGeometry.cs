/*
 * Decides whether an integer polygon fits inside the nonzero region of a single-channel 8-bit
 * mask, and whether a straight pixel walk between two points stays inside it. IsContained rejects
 * degenerate or self-crossing outlines through IsSimple, which sweeps edges sorted by x and tests
 * overlapping pairs with Intersects and Cross. It then fills the polygon, grows it by one pixel
 * and looks for any filled pixel outside the mask. ChordInside walks a grid line, checking each
 * visited pixel's 3x3 neighbourhood with NeighborhoodInside.
 */
using OpenCvSharp;
using System;
using System.Linq;

namespace TortaRia.StoneOutline
{
    /// <summary>Polygon validity and containment checks against a safe mask.</summary>
    public static class PolygonGeometry
    {
        public static bool IsContained(Point[] vertices, Mat safeMask)
        {
            if (vertices.Length < 3 || safeMask.Empty() || safeMask.Type() != MatType.CV_8UC1 || !IsSimple(vertices))
                return false;
            // Vertices on the outermost row or column are rejected, leaving room for the one-pixel
            // growth below.
            if (vertices.Any(point => point.X < 1 || point.Y < 1 || point.X >= safeMask.Width - 1 || point.Y >= safeMask.Height - 1))
                return false;
            using var filled = new Mat(safeMask.Size(), MatType.CV_8UC1, Scalar.All(0));
            Cv2.FillPoly(filled, new[] { vertices }, Scalar.All(255));
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            // A 3x3 dilation grows the fill by one pixel, so the mask must also cover a one-pixel
            // margin around the outline.
            Cv2.Dilate(filled, filled, kernel, null, 1, BorderTypes.Constant, Scalar.All(0));
            using var outside = new Mat();
            Cv2.BitwiseNot(safeMask, outside);
            // Pixels left nonzero are polygon or margin pixels where the mask is zero, and any one
            // of them fails containment.
            Cv2.BitwiseAnd(filled, outside, outside);
            return Cv2.CountNonZero(outside) == 0;
        }

        internal static bool ChordInside(Point start, Point end, Mat mask)
        {
            var x = start.X;
            var y = start.Y;
            var dx = Math.Abs(end.X - start.X);
            var dy = Math.Abs(end.Y - start.Y);
            var sx = Math.Sign(end.X - start.X);
            var sy = Math.Sign(end.Y - start.Y);
            var stepX = 0;
            var stepY = 0;
            if (!NeighborhoodInside(x, y, mask))
                return false;
            while (stepX < dx || stepY < dy)
            {
                // Compares, in integers, whether the line next crosses a vertical or a horizontal
                // pixel boundary; long keeps the products from overflowing. For (0,0) to (2,1) the
                // values are -1, 1, -3, visiting (1,0), (1,1), (2,1).
                var decision = (1L + 2L * stepX) * dy - (1L + 2L * stepY) * dx;
                if (decision == 0)
                {
                    // When the line passes exactly through a pixel corner, both side pixels must
                    // pass before the diagonal step, so the walk cannot slip between two blocked
                    // pixels.
                    if (!NeighborhoodInside(x + sx, y, mask) || !NeighborhoodInside(x, y + sy, mask))
                        return false;
                    x += sx;
                    y += sy;
                    stepX++;
                    stepY++;
                }
                else if (decision < 0)
                {
                    x += sx;
                    stepX++;
                }
                else
                {
                    y += sy;
                    stepY++;
                }
                if (!NeighborhoodInside(x, y, mask))
                    return false;
            }
            return true;
        }

        private static unsafe bool NeighborhoodInside(int centerX, int centerY, Mat mask)
        {
            // Centers on the border would put the window outside the image. Each pixel is read as
            // one byte at row stride step, so the mask must be 8-bit single channel.
            if (centerX < 1 || centerY < 1 || centerX >= mask.Width - 1 || centerY >= mask.Height - 1)
                return false;
            var data = mask.DataPointer;
            var step = mask.Step();
            for (var y = centerY - 1; y <= centerY + 1; y++)
                for (var x = centerX - 1; x <= centerX + 1; x++)
                    if (data[y * step + x] == 0)
                        return false;
            return true;
        }

        private static bool IsSimple(Point[] vertices)
        {
            if (vertices.Distinct().Count() != vertices.Length || Math.Abs(Cv2.ContourArea(vertices)) < 1)
                return false;
            var segments = Enumerable.Range(0, vertices.Length)
                .Select(index => new Segment(index, vertices[index], vertices[(index + 1) % vertices.Length]))
                .OrderBy(segment => segment.MinX)
                .ToArray();
            for (var first = 0; first < segments.Length; first++)
            {
                var left = segments[first];
                for (var second = first + 1; second < segments.Length; second++)
                {
                    var right = segments[second];
                    // Segments are sorted by MinX, so once one starts right of left's MaxX, no
                    // later one can overlap it.
                    if (right.MinX > left.MaxX)
                        break;
                    var adjacent = Math.Abs(left.Index - right.Index);
                    // Neighbouring edges share a vertex and always touch; a difference of n-1 is
                    // the wrap from the last edge to the first.
                    if (adjacent == 1 || adjacent == vertices.Length - 1 || right.MinY > left.MaxY || left.MinY > right.MaxY)
                        continue;
                    if (Intersects(left.Start, left.End, right.Start, right.End))
                        return false;
                }
            }
            return true;
        }

        private static long Cross(Point origin, Point first, Point second) =>
            (long)(first.X - origin.X) * (second.Y - origin.Y) - (long)(first.Y - origin.Y) * (second.X - origin.X);

        private static bool Intersects(Point start, Point end, Point otherStart, Point otherEnd)
        {
            var first = Cross(start, end, otherStart);
            var second = Cross(start, end, otherEnd);
            var third = Cross(otherStart, otherEnd, start);
            var fourth = Cross(otherStart, otherEnd, end);
            // Zero cross products are accepted, so edges that merely touch also count as
            // intersecting.
            return Math.Sign(first) * Math.Sign(second) <= 0 && Math.Sign(third) * Math.Sign(fourth) <= 0;
        }

        private sealed class Segment
        {
            public Segment(int index, Point start, Point end) { Index = index; Start = start; End = end; }
            public int Index { get; }
            public Point Start { get; }
            public Point End { get; }
            public int MinX => Math.Min(Start.X, End.X);
            public int MaxX => Math.Max(Start.X, End.X);
            public int MinY => Math.Min(Start.Y, End.Y);
            public int MaxY => Math.Max(Start.Y, End.Y);
        }
    }
}
