/*
 * Parses a closed polyline written as "x,y,bulge" entries separated by ';' and splits it into four
 * sides. It first picks four corner vertices, then orders them top-right, top-left, bottom-left,
 * bottom-right. Each side is walked vertex by vertex in one common direction, and arc segments are
 * subdivided into points. Top and Left are reversed after sampling, so Bottom and Top both run
 * from the left corner to the right one, and Left and Right both run from bottom to top. This is
 * the orientation CoonsPatch expects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace IxdaBex
{
    /// <summary>
    /// AutoCAD LWPOLYLINE 的连续有序顶点。顶点上的 bulge 描述它到下一顶点
    /// 的 AutoCAD 圆弧段；bulge 为 0 时表示直线段。
    /// </summary>
    public sealed class CurvedBoundary
    {
        /// <summary>
        /// Used as the threshold both for treating a bulge as a straight segment and for treating a
        /// chord as zero length.
        /// </summary>
        private const double StraightTolerance = 1e-9;
        /// <summary>
        /// DefaultArcSegments is the number of steps a full circle would be split into.
        /// </summary>
        public const int DefaultArcSegments = 72;
        private readonly Vertex[] vertices;
        private readonly double maxArcStep;

        private CurvedBoundary(Vertex[] vertices, int arcSegments)
        {
            // Example: 72 segments gives a maximum step of 2π/72, which is 5 degrees of arc per
            // sampled point.
            this.maxArcStep = (2d * Math.PI) / NormalizeArcSegments(arcSegments);
            if (vertices.Length < 4)
            {
                throw new ArgumentException("曲线边界至少需要四个顶点。", nameof(vertices));
            }

            this.vertices = vertices;
            int[] corners = FindCornerIndices(vertices);
            int[] ordered = OrderCorners(corners, vertices);
            Corners = ordered.Select(i => vertices[i].Point).ToArray();

            // forward is +1 when walking up through the indices from the first corner reaches the
            // second corner before any other, and -1 otherwise. All four sides are then sampled in
            // that same direction, so they chain end to end.
            int forward = NextCorner(vertices.Length, ordered[0], corners) ==
                ordered[1]
                ? 1
                : -1;
            List<PointF> topScreen =
                SampleSide(ordered[0], ordered[1], forward);
            List<PointF> leftScreen =
                SampleSide(ordered[1], ordered[2], forward);
            List<PointF> bottomScreen =
                SampleSide(ordered[2], ordered[3], forward);
            List<PointF> rightScreen =
                SampleSide(ordered[3], ordered[0], forward);

            Top = new BoundaryCurve(topScreen).Reverse();
            Left = new BoundaryCurve(leftScreen).Reverse();
            Bottom = new BoundaryCurve(bottomScreen);
            Right = new BoundaryCurve(rightScreen);
        }

        public PointF[] Corners { get; }
        public BoundaryCurve Top { get; }
        public BoundaryCurve Left { get; }
        public BoundaryCurve Bottom { get; }
        public BoundaryCurve Right { get; }

        public IEnumerable<PointF> SampledPerimeter
        {
            get
            {
                // The sides are chained top-right → top-left → bottom-left → bottom-right →
                // top-right. Skip(1) drops each shared corner, and the last point repeats the
                // first.
                return Top.Points.Reverse()
                    .Concat(Left.Points.Reverse().Skip(1))
                    .Concat(Bottom.Points.Skip(1))
                    .Concat(Right.Points.Skip(1));
            }
        }

        public static CurvedBoundary Parse(string value)
        {
            return Parse(value, DefaultArcSegments);
        }

        public static CurvedBoundary Parse(string value, int arcSegments)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("曲线边界数据为空。", nameof(value));
            }

            // Empty entries, such as a trailing ';', are dropped before the vertex count is
            // checked.
            return new CurvedBoundary(
                value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(ParseVertex)
                     .ToArray(),
                arcSegments);
        }

        private List<PointF> SampleSide(int start, int end, int step)
        {
            // The start vertex is added here because SampleSegment appends only the points after a
            // segment's start.
            List<PointF> output = new List<PointF> { vertices[start].Point };
            int index = start;
            int guard = 0;
            while (index != end)
            {
                // The guard allows at most one full lap of the vertices. After that, end was not
                // reachable by stepping.
                if (++guard > vertices.Length)
                {
                    throw new ArgumentException("曲线边界角点遍历失败。请检查边界是否闭合且没有自交。 ");
                }

                int next = Mod(index + step, vertices.Length);
                // The bulge stored on a vertex belongs to the segment leading to the next higher
                // index. Walking backwards therefore uses the bulge of next with its sign flipped,
                // which traces the same arc in reverse.
                double bulge = step > 0
                    ? vertices[index].Bulge
                    : -vertices[next].Bulge;
                SampleSegment(vertices[index].Point, vertices[next].Point, bulge,
                    maxArcStep, output);
                index = next;
            }

            return output;
        }

        private static Vertex ParseVertex(string value)
        {
            // An entry needs exactly three comma-separated fields, parsed with the invariant
            // culture. Extra or missing fields throw.
            string[] fields = value.Split(',').Select(x => x.Trim()).ToArray();
            if (fields.Length != 3 ||
                !float.TryParse(fields[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(fields[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float y) ||
                !double.TryParse(fields[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double bulge))
            {
                throw new ArgumentException("曲线边界顶点数据格式错误：" + value);
            }

            return new Vertex(new PointF(x, y), bulge);
        }

        private static int[] FindCornerIndices(Vertex[] items)
        {
            // With exactly four vertices, every vertex is a corner.
            if (items.Length == 4)
            {
                return new[] { 0, 1, 2, 3 };
            }

            int[] straightEdges = Enumerable.Range(0, items.Length)
                .Where(i => Math.Abs(items[i].Bulge) <= StraightTolerance)
                .ToArray();
            if (straightEdges.Length == 2)
            {
                // Example: six vertices with straight edges at 1 and 4 give the corners {1, 2, 4,
                // 5}. If the two straight edges share a vertex, only three distinct indices remain
                // and the turn-based selection is used instead.
                int[] fromEdges = straightEdges
                    .SelectMany(i => new[] { i, (i + 1) % items.Length })
                    .Distinct()
                    .ToArray();
                if (fromEdges.Length == 4)
                {
                    return fromEdges;
                }
            }

            // Otherwise the corners are the four vertices with the greatest
            // turn between incoming and outgoing segments.
            return Enumerable.Range(0, items.Length)
                .Select(i => new { Index = i, Turn = CornerTurn(items, i) })
                .OrderByDescending(x => x.Turn)
                .ThenBy(x => x.Index)
                .Take(4)
                .Select(x => x.Index)
                .ToArray();
        }

        /// <summary>
        /// The turn is the absolute change in direction at a vertex, from the end tangent of the
        /// incoming segment to the start tangent of the outgoing one. It is normalised to (-π, π],
        /// so a sharp corner scores near π and a smooth join near 0.
        /// </summary>
        private static double CornerTurn(Vertex[] items, int index)
        {
            int previous = Mod(index - 1, items.Length);
            double inbound = SegmentTangent(
                items[previous],
                items[index],
                false);
            double outbound = SegmentTangent(
                items[index],
                items[(index + 1) % items.Length],
                true);
            return Math.Abs(NormalizeAngle(outbound - inbound));
        }

        private static double SegmentTangent(
            Vertex start,
            Vertex end,
            bool atStart)
        {
            // A bulge is the tangent of a quarter of the arc's included angle. So 2·atan(bulge) is
            // half that angle, which is the amount the end tangents differ from the chord
            // direction.
            double chord = Math.Atan2(
                end.Point.Y - start.Point.Y,
                end.Point.X - start.Point.X);
            double included = 2d * Math.Atan(start.Bulge);
            return chord + (atStart ? -included : included);
        }

        private static int[] OrderCorners(int[] indices, Vertex[] items)
        {
            // Start at the right-most corner and walk along the boundary
            // towards its higher neighbour: top-right, top-left, bottom-left,
            // bottom-right.
            if (indices.Length == 4)
            {
                // The corner with the largest X is the start; ties go to the larger Y. sideStep
                // then walks toward whichever neighbouring corner has the greater or equal Y.
                int start = indices.OrderByDescending(i => items[i].Point.X)
                    .ThenByDescending(i => items[i].Point.Y)
                    .First();
                int next = NextCorner(items.Length, start, indices);
                int previous = PreviousCorner(items.Length, start, indices);
                if (next >= 0 && previous >= 0)
                {
                    int sideStep = items[next].Point.Y >= items[previous].Point.Y
                        ? 1
                        : -1;
                    return new[]
                    {
                        start,
                        NextCorner(items.Length, start, indices, sideStep),
                        NextCorner(items.Length,
                            NextCorner(items.Length, start, indices, sideStep),
                            indices, sideStep),
                        NextCorner(items.Length,
                            NextCorner(items.Length,
                                NextCorner(items.Length, start, indices,
                                    sideStep),
                                indices, sideStep),
                            indices, sideStep)
                    };
                }
            }

            // The fallback takes the two highest corners as the top, ordered right to left, and
            // the rest as the bottom, ordered left to right.
            int[] byY = indices.OrderByDescending(
                i => items[i].Point.Y).ToArray();
            int[] top = byY.Take(2).OrderByDescending(
                i => items[i].Point.X).ToArray();
            int[] bottom = byY.Skip(2).OrderBy(
                i => items[i].Point.X).ToArray();
            return new[] { top[0], top[1], bottom[0], bottom[1] };
        }

        private static int NextCorner(int count, int start, int[] corners)
        {
            return NextCorner(count, start, corners, 1);
        }

        /// <summary>
        /// Steps from start by step, wrapping around, and returns the first index found in corners.
        /// The loop reaches start itself on the final pass, and -1 is returned only if no corner is
        /// found.
        /// </summary>
        private static int NextCorner(
            int count,
            int start,
            int[] corners,
            int step)
        {
            var set = new HashSet<int>(corners);
            for (int i = 1; i <= count; i++)
            {
                int index = Mod(start + step * i, count);
                if (set.Contains(index))
                {
                    return index;
                }
            }
            return -1;
        }

        private static int PreviousCorner(int count, int start, int[] corners)
        {
            return NextCorner(count, start, corners, -1);
        }

        private static void SampleSegment(
            PointF start,
            PointF end,
            double bulge,
            double maxArcStep,
            List<PointF> output)
        {
            if (Math.Abs(bulge) <= StraightTolerance)
            {
                // A straight segment contributes only its end point.
                output.Add(end);
                return;
            }

            float dx = end.X - start.X;
            float dy = end.Y - start.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord <= StraightTolerance)
            {
                // An arc with coincident end points adds nothing.
                return;
            }

            // The centre lies off the chord midpoint along the left normal (-dy, dx)/chord by
            // chord·(1 - bulge²)/(4·bulge). A bulge of 1 gives an offset of 0, a semicircle
            // centred on the midpoint.
            double centreOffset = chord * (1d - bulge * bulge) / (4d * bulge);
            double mx = (start.X + end.X) * 0.5;
            double my = (start.Y + end.Y) * 0.5;
            double cx = mx - dy / chord * centreOffset;
            double cy = my + dx / chord * centreOffset;
            double start0 = Math.Atan2(start.Y - cy, start.X - cx);
            // The included angle is 4·atan(bulge), and its sign sets the sweep direction. Example:
            // bulge 1 from (0,0) to (2,0) sweeps π about (1,0), which at 5-degree steps takes 36
            // steps.
            double included = 4d * Math.Atan(bulge);
            double r = Math.Sqrt(
                (start.X - cx) * (start.X - cx) +
                (start.Y - cy) * (start.Y - cy));
            double stepCount = Math.Abs(included) / maxArcStep;
            int count = (int)Math.Floor(stepCount);
            // The step count is rounded up, but a fraction within tolerance of a whole number adds
            // no extra step.
            if (stepCount - count > StraightTolerance)
            {
                count++;
            }

            count = Math.Max(1, count);
            for (int i = 1; i <= count; i++)
            {
                // The final point is the exact end vertex rather than a computed one, so adjacent
                // segments join without drift.
                if (i == count)
                {
                    output.Add(end);
                    continue;
                }

                double angle = start0 + included * i / count;
                output.Add(new PointF(
                    (float)(cx + r * Math.Cos(angle)),
                    (float)(cy + r * Math.Sin(angle))));
            }
        }

        /// <summary>
        /// Counts below 36 fall back to the default of 72, and counts above 1000 are capped at
        /// 1000.
        /// </summary>
        private static int NormalizeArcSegments(int arcSegments)
        {
            if (arcSegments < 36)
            {
                return DefaultArcSegments;
            }

            return Math.Min(arcSegments, 1000);
        }

        private static double NormalizeAngle(double angle)
        {
            while (angle <= -Math.PI)
            {
                angle += 2d * Math.PI;
            }
            while (angle > Math.PI)
            {
                angle -= 2d * Math.PI;
            }
            return angle;
        }

        /// <summary>
        /// Returns a non-negative remainder, for example Mod(-1, 5) = 4, so backward steps wrap to
        /// the last vertex.
        /// </summary>
        private static int Mod(int value, int divisor)
        {
            return ((value % divisor) + divisor) % divisor;
        }

        /// <summary>
        /// Holds a vertex and the bulge of the segment from it to the next vertex in file order.
        /// </summary>
        private sealed class Vertex
        {
            public Vertex(PointF point, double bulge)
            {
                Point = point;
                Bulge = bulge;
            }

            public PointF Point { get; }
            public double Bulge { get; }
        }
    }
}
