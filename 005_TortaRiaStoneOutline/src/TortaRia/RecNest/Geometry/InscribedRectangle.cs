/*
 * TryFind works in three stages. A row-by-row grid pass marks cells crossed by any polygon edge,
 * classifies the rest by even-odd crossings of the row centre line, and finds the largest
 * all-inside block with a histogram stack. That block is then checked exactly with Contains, and
 * each side is grown by binary search under every order of the four sides. Contains treats a box
 * as inside when no edge enters the slightly shrunk box and its centre passes a ray-casting test.
 * Output uses the input units, with y growing with the row index.
 */
namespace TortaRia.RecNest.Geometry
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Finds a large axis-aligned rectangle contained in a simple polygon.
    /// The algorithm is a monotone-stack maximum-rectangle computation over a grid inside
    /// the polygon's bounding box. The grid is local and capped; finer precision therefore
    /// requires a smaller polygon, not an unbounded whole-sheet rasterisation.
    /// </summary>
    internal static class InscribedRectangle
    {
        /// <summary>
        /// Limits the number of cells along the longest side of the bounding box to about 1600.
        /// </summary>
        private const int MaximumCells = 1600;
        private const double MinimumStep = 1.0;
        /// <summary>
        /// All 24 orders of the sides 0 left, 1 right, 2 top (smaller y) and 3 bottom (larger y).
        /// </summary>
        private static readonly int[][] Orders = Permutations(new[] { 0, 1, 2, 3 });

        /// <summary>
        /// Returns false with zero outputs for null or mismatched lists, fewer than three vertices,
        /// or non-finite coordinates. It does the same when precision is not a positive finite
        /// number (NaN included) or the bounding box is not larger than precision in both
        /// directions. precision also sets where the side-growing binary search stops.
        /// </summary>
        public static bool TryFind(IReadOnlyList<double> xs, IReadOnlyList<double> ys, double precision, out double x, out double y, out double width, out double height)
        {
            x = y = width = height = 0;
            if (xs == null || ys == null || xs.Count != ys.Count || xs.Count < 3) { return false; }
            if (!(precision > 0) || double.IsInfinity(precision)) { return false; }
            int count = xs.Count;
            double minimumX = double.PositiveInfinity;
            double minimumY = double.PositiveInfinity;
            double maximumX = double.NegativeInfinity;
            double maximumY = double.NegativeInfinity;
            for (int index = 0; index < count; index++)
            {
                if (!Finite(xs[index]) || !Finite(ys[index])) { return false; }
                minimumX = Math.Min(minimumX, xs[index]);
                maximumX = Math.Max(maximumX, xs[index]);
                minimumY = Math.Min(minimumY, ys[index]);
                maximumY = Math.Max(maximumY, ys[index]);
            }

            double boundsWidth = maximumX - minimumX;
            double boundsHeight = maximumY - minimumY;
            if (!(boundsWidth > precision) || !(boundsHeight > precision)) { return false; }
            double[] px = new double[count];
            double[] py = new double[count];
            for (int index = 0; index < count; index++)
            {
                px[index] = xs[index];
                py[index] = ys[index];
            }

            // Bounds of 4000×300 give step max(2.5, 1) = 2.5, so 1600×120 cells. Bounds of 10×6
            // give max(0.00625, 0.75) = 0.75, so 14×8 cells.
            double step = Math.Max(Math.Max(boundsWidth, boundsHeight) / MaximumCells, Math.Min(MinimumStep, Math.Min(boundsWidth, boundsHeight) / 8.0));
            int columns = Math.Max(1, (int)Math.Ceiling(boundsWidth / step));
            int rows = Math.Max(1, (int)Math.Ceiling(boundsHeight / step));
            // Cell sizes divide the bounding box exactly, so each cell is at most step wide and
            // tall.
            double cellWidth = boundsWidth / columns;
            double cellHeight = boundsHeight / rows;

            int best = 0;
            int bestLeft = 0;
            int bestRight = -1;
            int bestTop = 0;
            int bestBottom = -1;
            // For each column, the number of consecutive inside cells ending at the current row;
            // any non-inside cell resets it to 0.
            int[] columnHeights = new int[columns];
            bool[] blocked = new bool[columns];
            List<double> intersections = new List<double>();
            // Holds column indices with non-decreasing heights, plus room for the sentinel pass.
            int[] stack = new int[columns + 1];

            for (int row = 0; row < rows; row++)
            {
                double y0 = minimumY + row * cellHeight;
                double y1 = y0 + cellHeight;
                double rowY = 0.5 * (y0 + y1);
                Array.Clear(blocked, 0, columns);
                intersections.Clear();

                int previous = count - 1;
                for (int current = 0; current < count; previous = current++)
                {
                    double ax = px[previous], ay = py[previous];
                    double bx = px[current], by = py[current];
                    double low = Math.Min(ay, by);
                    // Edges wholly above or below this row's band cannot touch any of its cells.
                    if (Math.Max(ay, by) < y0 || low > y1) { continue; }

                    double t0 = 0, t1 = 1;
                    // For a sloped edge, t0..t1 is the part that lies within the band. A
                    // horizontal edge inside the band keeps its whole length.
                    if (ay != by)
                    {
                        double first = (y0 - ay) / (by - ay);
                        double second = (y1 - ay) / (by - ay);
                        t0 = Math.Max(0, Math.Min(first, second));
                        t1 = Math.Min(1, Math.Max(first, second));
                    }
                    if (t0 <= t1)
                    {
                        double entryX = ax + (bx - ax) * t0;
                        double exitX = ax + (bx - ax) * t1;
                        // Clamp is needed because a point exactly at maximumX would floor to index
                        // columns.
                        int start = Clamp((int)Math.Floor((Math.Min(entryX, exitX) - minimumX) / cellWidth), columns);
                        int end = Clamp((int)Math.Floor((Math.Max(entryX, exitX) - minimumX) / cellWidth), columns);
                        // Any cell column an edge passes through in this band is blocked, so its
                        // cell is never counted as inside, even if its centre is inside.
                        for (int column = start; column <= end; column++) { blocked[column] = true; }
                    }

                    // This half-open test counts a vertex lying on the centre line only once and
                    // never selects a horizontal edge, so the division below cannot be by zero.
                    bool ownsCrossing = (ay > rowY) != (by > rowY);
                    if (ownsCrossing) { intersections.Add(ax + (rowY - ay) * (bx - ax) / (by - ay)); }
                }

                intersections.Sort();
                int cursor = 0;
                for (int column = 0; column < columns; column++)
                {
                    double cellX = minimumX + (column + 0.5) * cellWidth;
                    // cursor counts crossings at or left of the cell centre; an odd count means
                    // the centre is inside.
                    while (cursor < intersections.Count && intersections[cursor] <= cellX) { cursor++; }
                    bool cellInside = !blocked[column] && cursor % 2 == 1;
                    columnHeights[column] = cellInside ? columnHeights[column] + 1 : 0;
                }

                int size = 0;
                // The extra pass at column == columns acts as a zero-height sentinel that empties
                // the stack.
                for (int column = 0; column <= columns; column++)
                {
                    int current = column == columns ? 0 : columnHeights[column];
                    while (size > 0 && columnHeights[stack[size - 1]] >= current)
                    {
                        int index = stack[--size];
                        int cellHeightCount = columnHeights[index];
                        // Every column from just after the remaining stack top up to column−1 is
                        // at least as tall as the popped height. With heights 2,3,1 at row 4, the
                        // pops give areas 3, 4 and 3, so the best block is columns 0–1 over rows
                        // 3–4.
                        int left = size == 0 ? 0 : stack[size - 1] + 1;
                        int cellArea = cellHeightCount * (column - left);
                        if (cellHeightCount > 0 && cellArea > best)
                        {
                            best = cellArea;
                            bestLeft = left;
                            bestRight = column - 1;
                            // bestTop stores the current, last row and bestBottom the first row of
                            // the block; the coordinate conversion below uses them that way.
                            bestTop = row;
                            bestBottom = row - cellHeightCount + 1;
                        }
                    }
                    stack[size++] = column;
                }
            }

            // Zero means no grid cell was classified as inside.
            if (best == 0) { return false; }
            double gridLeft = minimumX + bestLeft * cellWidth;
            double gridRight = minimumX + (bestRight + 1) * cellWidth;
            // gridTop comes from bestBottom, the smallest-y row of the block.
            double gridTop = minimumY + bestBottom * cellHeight;
            double gridBottom = minimumY + (bestTop + 1) * cellHeight;
            // Grid inclusion is not trusted as continuous containment on its own: a diagonal
            // edge can clip a cell corner without changing that cell's sampled containment.
            if (!Contains(px, py, gridLeft, gridTop, gridRight, gridBottom)) { return false; }

            // Greedily expand all four sides in every order and keep the largest result.
            // Every accepted state is re-validated against the original contour.
            double[] bestRectangle = null;
            foreach (int[] order in Orders)
            {
                double left = gridLeft, top = gridTop, right = gridRight, bottom = gridBottom;
                // Each order is applied twice, and every side is grown again on the second pass.
                for (int pass = 0; pass < 2; pass++)
                {
                    foreach (int side in order)
                    {
                        // Growth is capped at the distance from the current side to the bounding
                        // box in that direction.
                        double limit = side == 0 ? left - minimumX : side == 1 ? maximumX - right : side == 2 ? top - minimumY : maximumY - bottom;
                        double value = Expand(px, py, left, top, right, bottom, side, limit, precision);
                        if (side == 0) { left = value; }
                        else if (side == 1) { right = value; }
                        else if (side == 2) { top = value; }
                        else { bottom = value; }
                    }
                }
                // Only a strictly larger area replaces the stored result, so ties keep the earlier
                // order. The stored rectangle is always set because Orders is non-empty.
                if (bestRectangle == null || (right - left) * (bottom - top) > (bestRectangle[2] - bestRectangle[0]) * (bestRectangle[3] - bestRectangle[1]))
                {
                    bestRectangle = new[] { left, top, right, bottom };
                }
            }

            x = bestRectangle[0];
            y = bestRectangle[1];
            width = bestRectangle[2] - bestRectangle[0];
            height = bestRectangle[3] - bestRectangle[1];
            return width > 0 && height > 0;
        }

        private static int[][] Permutations(int[] items)
        {
            List<int[]> result = new List<int[]>();
            Permute(items, 0, result);
            return result.ToArray();
        }

        /// <summary>
        /// Uses swap, recurse, swap back, and clones each complete arrangement because the same
        /// array is mutated throughout.
        /// </summary>
        private static void Permute(int[] items, int start, List<int[]> result)
        {
            if (start == items.Length) { result.Add((int[])items.Clone()); return; }
            for (int index = start; index < items.Length; index++)
            {
                int value = items[start]; items[start] = items[index]; items[index] = value;
                Permute(items, start + 1, result);
                value = items[start]; items[start] = items[index]; items[index] = value;
            }
        }

        /// <summary>
        /// Returns the new coordinate of one side. It takes the full limit if that box is
        /// contained, and otherwise bisects. lo only ever holds 0 or a tested offset, so the result
        /// never leaves the polygon. With limit 10 and precision 0.5, five halvings narrow the
        /// interval to 0.3125.
        /// </summary>
        private static double Expand(double[] px, double[] py, double x0, double y0, double x1, double y1, int side, double limit, double precision)
        {
            double lo = 0, hi = limit;
            if (limit <= 0) { return Side(x0, y0, x1, y1, side, 0); }
            if (TryAt(px, py, x0, y0, x1, y1, side, limit)) { return Side(x0, y0, x1, y1, side, limit); }
            while (hi - lo > precision)
            {
                double mid = 0.5 * (lo + hi);
                if (TryAt(px, py, x0, y0, x1, y1, side, mid)) { lo = mid; }
                else { hi = mid; }
            }
            return Side(x0, y0, x1, y1, side, lo);
        }

        private static bool TryAt(double[] px, double[] py, double x0, double y0, double x1, double y1, int side, double d)
        {
            switch (side)
            {
                case 0: return Contains(px, py, x0 - d, y0, x1, y1);
                case 1: return Contains(px, py, x0, y0, x1 + d, y1);
                case 2: return Contains(px, py, x0, y0 - d, x1, y1);
                default: return Contains(px, py, x0, y0, x1, y1 + d);
            }
        }

        private static double Side(double x0, double y0, double x1, double y1, int side, double d)
        {
            switch (side) { case 0: return x0 - d; case 1: return x1 + d; case 2: return y0 - d; default: return y1 + d; }
        }

        /// <summary>
        /// Copies the lists into arrays and delegates to the array overload.
        /// </summary>
        public static bool Contains(IReadOnlyList<double> xs, IReadOnlyList<double> ys, double x0, double y0, double x1, double y1)
        {
            int count = xs.Count;
            double[] px = new double[count];
            double[] py = new double[count];
            for (int index = 0; index < count; index++) { px[index] = xs[index]; py[index] = ys[index]; }
            return Contains(px, py, x0, y0, x1, y1);
        }

        private static bool Contains(double[] px, double[] py, double x0, double y0, double x1, double y1)
        {
            if (!(x1 > x0) || !(y1 > y0)) { return false; }
            // Shrinking by a relative epsilon (1e-7 for a 0..100 box) lets edges that only touch
            // the box boundary pass.
            double eps = 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(x0) + Math.Abs(x1), Math.Abs(y0) + Math.Abs(y1)));
            double minimumX = x0 + eps;
            double maximumX = x1 - eps;
            double minimumY = y0 + eps;
            double maximumY = y1 - eps;
            if (!(maximumX > minimumX) || !(maximumY > minimumY)) { return false; }
            int count = px.Length;
            int previous = count - 1;
            for (int current = 0; current < count; current++)
            {
                if (SegmentEntersBox(px[previous], py[previous], px[current], py[current], minimumX, minimumY, maximumX, maximumY)) { return false; }
                previous = current;
            }
            // If no edge enters the box, the box lies wholly inside or wholly outside the polygon,
            // so testing its centre decides.
            return PointInside(px, py, 0.5 * (x0 + x1), 0.5 * (y0 + y1));
        }

        /// <summary>
        /// Liang–Barsky clipping of the segment against the closed box, narrowing t0..t1 one
        /// boundary at a time.
        /// </summary>
        private static bool SegmentEntersBox(double ax, double ay, double bx, double by, double x0, double y0, double x1, double y1)
        {
            double t0 = 0, t1 = 1;
            double dx = bx - ax, dy = by - ay;
            if (!Clip(-dx, ax - x0, ref t0, ref t1) || !Clip(dx, x1 - ax, ref t0, ref t1) ||
                !Clip(-dy, ay - y0, ref t0, ref t1) || !Clip(dy, y1 - ay, ref t0, ref t1)) { return false; }
            // A parameter interval of positive length means part of the segment lies in the box.
            if (t1 > t0) { return true; }
            // A single point of contact counts only when it lies strictly inside the box.
            double px = ax + dx * t0, py = ay + dy * t0;
            return px > x0 && px < x1 && py > y0 && py < y1;
        }

        /// <summary>
        /// For p &lt; 0 the boundary is an entry and raises t0; for p &gt; 0 it is an exit and
        /// lowers t1. A parallel segment (p = 0) survives only when strictly on the inner side (q
        /// &gt; 0).
        /// </summary>
        private static bool Clip(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0) { return q > 0; }
            double r = q / p;
            if (p < 0)
            {
                if (r > t1) { return false; }
                if (r > t0) { t0 = r; }
            }
            else
            {
                if (r < t0) { return false; }
                if (r < t1) { t1 = r; }
            }
            return true;
        }

        /// <summary>
        /// Even-odd ray casting toward +x; each edge straddling y that crosses to the right of x
        /// flips the result.
        /// </summary>
        private static bool PointInside(double[] px, double[] py, double x, double y)
        {
            bool inside = false;
            int current = 0;
            int previous = px.Length - 1;
            while (current < px.Length)
            {
                if ((py[current] > y) != (py[previous] > y) &&
                    x < (px[previous] - px[current]) * (y - py[current]) / (py[previous] - py[current]) + px[current])
                { inside = !inside; }
                previous = current++;
            }
            return inside;
        }

        /// <summary>
        /// Pins an index into 0..count−1.
        /// </summary>
        private static int Clamp(int value, int count)
            => value < 0 ? 0 : (value >= count ? count - 1 : value);
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
