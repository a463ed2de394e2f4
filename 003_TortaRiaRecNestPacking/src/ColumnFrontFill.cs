/*
 * Repacks parts board by board into vertical strips, where each strip holds parts of one common
 * cross width stacked end to end. For each board, Improve takes the candidate layouts that Layouts
 * produces for the parts still unplaced, plus the baseline's own placements on that board when
 * those parts are still free. Choose picks one layout, and its parts are removed before the next
 * board is filled. Pack builds each layout by walking a Frame left to right, asking Column for the
 * free run and Compose for which lengths fill it. The finished plan replaces the baseline only
 * when Better ranks it strictly ahead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// Fills each board with columns of parts that share one cross width and keeps the result
    /// only when it beats the baseline plan.
    /// </summary>
    internal static class ColumnFrontFill
    {
        /// <summary>
        /// Tolerance used in every comparison of lengths and areas, so that rounding noise never
        /// decides a placement or a ranking.
        /// </summary>
        private const double Epsilon = 1e-7;
        /// <summary>
        /// Caps both the number of column rounds in Pack and the number of search steps in Compose,
        /// so one call cannot run without bound.
        /// </summary>
        private const int CompositionLimit = 4096;

        /// <summary>
        /// Greedy per-board pass: each board takes its best candidate and the parts it used, and
        /// later boards see only what is left, so board order affects the result. Returns the
        /// baseline object unchanged when the pass is skipped or when the new plan does not rank
        /// ahead.
        /// </summary>
        internal static NestingPlan Improve(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            NestingPlan baseline)
        {
            // Column layouts ignore toolpath grouping, so any toolpath constraint, or a set too
            // small to reorder, keeps the baseline as is.
            if (parts.Count < 2 || boards.Count == 0 || options.HasToolpathRestriction
                || parts.Any(part => part.ToolpathMembers != null))
            {
                return baseline;
            }

            // Baseline placements per board, offered as a fallback candidate so that a board never
            // does worse than the baseline unless its parts were already taken by an earlier
            // board.
            var retained = baseline.Placements.GroupBy(placed => placed.BoardIndex)
                .ToDictionary(group => group.Key, group => group.ToArray());
            var remaining = parts.ToList();
            var planned = new List<Placement>();
            for (int boardIndex = 0; boardIndex < boards.Count && remaining.Count > 0; boardIndex++)
            {
                NestingSearchScope.Checkpoint("ColumnFrontFill");
                var board = boards[boardIndex];
                var candidates = Layouts(remaining, board, boardIndex, options).ToList();
                // The baseline layout is only valid if every part it uses is still in the
                // remaining pool, counted with multiplicity.
                if (retained.TryGetValue(boardIndex, out var boardRetained)
                    && Available(remaining, boardRetained.Select(placed => placed.Part)))
                {
                    candidates.Add(boardRetained);
                }

                var chosen = Choose(candidates, remaining.Count, board, options);
                if (chosen == null || chosen.Length == 0)
                {
                    // A board with no usable layout is left empty, and its parts stay available
                    // for the boards after it.
                    continue;
                }

                planned.AddRange(chosen);
                remaining = Without(remaining, chosen.Select(placed => placed.Part));
            }

            // Baseline unplaced parts that were never in the input set are carried over, so the
            // two plans account for the same parts.
            var improved = new NestingPlan(
                planned,
                remaining.Concat(baseline.UnplacedParts.Where(part => !parts.Contains(part))).ToArray());
            return Better(improved, baseline, boards, options) ? improved : baseline;
        }

        /// <summary>
        /// Ordered test where the first differing criterion decides: fewer unplaced parts, then
        /// less unplaced area, then fewer boards used. Next comes more placed area on the earliest
        /// board that differs, and last a larger edge remnant on the candidate's final board. A
        /// full tie returns false, which keeps the baseline.
        /// </summary>
        internal static bool Better(
            NestingPlan candidate,
            NestingPlan baseline,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            if (candidate.UnplacedParts.Count != baseline.UnplacedParts.Count)
            {
                return candidate.UnplacedParts.Count < baseline.UnplacedParts.Count;
            }

            double unplacedArea = candidate.UnplacedParts.Sum(part => part.Area)
                - baseline.UnplacedParts.Sum(part => part.Area);
            if (Math.Abs(unplacedArea) > Epsilon) return unplacedArea < 0;

            int usedBoards = candidate.Placements.Select(placed => placed.BoardIndex).Distinct().Count();
            int baselineBoards = baseline.Placements.Select(placed => placed.BoardIndex).Distinct().Count();
            if (usedBoards != baselineBoards) return usedBoards < baselineBoards;

            for (int index = 0; index < boards.Count; index++)
            {
                double delta = Area(candidate, index) - Area(baseline, index);
                // The tolerance scales with board area; for a 2000 by 1000 board it is 2 square
                // units, and a board under 1 square unit uses 0.000001.
                if (Math.Abs(delta) > 0.000001 * Math.Max(1, boards[index].Width * boards[index].Height))
                {
                    return delta > 0;
                }
            }

            if (candidate.Placements.Count == 0) return false;
            int last = candidate.Placements.Max(placed => placed.BoardIndex);
            // The remnant comparison only makes sense when both plans use the same last board;
            // otherwise the candidate is not preferred.
            if (baseline.Placements.All(placed => placed.BoardIndex != last)) return false;
            double edgeDelta = ThroughCutOptimizer.EdgeRemnantArea(
                    candidate.Placements.Where(placed => placed.BoardIndex == last), boards[last], options)
                - ThroughCutOptimizer.EdgeRemnantArea(
                    baseline.Placements.Where(placed => placed.BoardIndex == last), boards[last], options);
            return edgeDelta > 0.000001 * Math.Max(1, boards[last].Width * boards[last].Height);
        }

        /// <summary>
        /// Placed part area on one board, which is the part's own area rather than its placed
        /// rectangle.
        /// </summary>
        private static double Area(NestingPlan plan, int boardIndex)
            => plan.Placements.Where(placed => placed.BoardIndex == boardIndex).Sum(placed => placed.Part.Area);

        /// <summary>
        /// Picks the layout that places every remaining part if there is one. Among incomplete
        /// layouts it prefers more placed area. Ties, and any two complete layouts, fall to a
        /// larger edge remnant and then a smaller bounding box. Null or empty candidates are
        /// skipped, and null comes back if none is left.
        /// </summary>
        private static Placement[] Choose(
            IEnumerable<Placement[]> candidates,
            int remaining,
            NestingBoard board,
            PackingOptions options)
        {
            Placement[] best = null;
            double bestUsed = 0, bestEdge = 0, bestRight = 0;
            bool bestComplete = false;
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate.Length == 0) continue;
                bool complete = candidate.Length == remaining;
                double used = candidate.Sum(placed => placed.Part.Area);
                double edge = ThroughCutOptimizer.EdgeRemnantArea(candidate, board, options);
                // Area of the layout's bounding box on the board; for example, parts spanning x 10
                // to 60 and y 10 to 40 give 50 by 30, which is 1500.
                double right = (candidate.Max(placed => placed.X + placed.Width)
                        - candidate.Min(placed => placed.X))
                    * (candidate.Max(placed => placed.Y + placed.Height)
                        - candidate.Min(placed => placed.Y));
                bool better = best == null
                    || (complete != bestComplete ? complete
                        : !complete && Math.Abs(used - bestUsed) > Epsilon ? used > bestUsed
                        : Math.Abs(edge - bestEdge) > Epsilon ? edge > bestEdge
                        : right < bestRight - Epsilon);
                if (better)
                {
                    best = candidate;
                    bestUsed = used;
                    bestEdge = edge;
                    bestRight = right;
                    bestComplete = complete;
                }
            }
            return best;
        }

        /// <summary>
        /// Lazily yields distinct layouts for one board over both axis orientations, every rotation
        /// mode, both column orders and both fill strategies. With 4 classes that is at most 2
        /// times 16 times 2 times 2, or 128 calls to Pack.
        /// </summary>
        internal static IEnumerable<Placement[]> Layouts(
            IReadOnlyList<NestingPart> parts,
            NestingBoard board,
            int boardIndex,
            PackingOptions options)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Parts fall into classes by rounded short and long side, by whether they may turn,
            // and, for fixed parts, by their width. Because of this, one rotation bit in Pack
            // applies uniformly to each class, and classes are listed by total area, largest
            // first.
            var classes = parts.GroupBy(part => Tuple.Create(
                    Math.Round(Math.Min(part.Width, part.Height), 6),
                    Math.Round(Math.Max(part.Width, part.Height), 6),
                    part.CanRotate && Math.Abs(part.Width - part.Height) > Epsilon,
                    part.CanRotate ? 0.0 : Math.Round(part.Width, 6)))
                .Select(group => group.ToList())
                .OrderByDescending(group => group.Sum(part => part.Area))
                .ToList();
            var modes = new List<int>();
            if (classes.Count <= 4)
            {
                // Bit i of a mode rotates class i, so 3 classes give modes 0 to 7.
                for (int mode = 0; mode < 1 << classes.Count; mode++) modes.Add(mode);
            }
            else
            {
                // With more classes only the unrotated and the all-rotated layouts are tried.
                modes.Add(0);
                // A mode of -1 is read by Pack as rotating every class that can rotate.
                modes.Add(-1);
            }

            foreach (bool transposed in new[] { false, true })
            {
                // Transposed frames build columns along the board's X axis instead of Y, so both
                // strip directions are tried.
                var frame = Frame.Create(board, options, transposed);
                if (frame == null) continue;
                foreach (int mode in modes)
                foreach (bool descending in new[] { true, false })
                foreach (bool maximumFill in new[] { true, false })
                {
                    NestingSearchScope.Checkpoint("ColumnFrontFill");
                    var result = Pack(classes, mode, frame, board, boardIndex, options,
                        descending, maximumFill);
                    if (result == null || result.Length == 0) continue;
                    // Key from source index, rounded position and rotation flag, so variants that
                    // land on the same arrangement are yielded only once.
                    string key = string.Join(";", result.Select(placed => placed.Part.SourceIndex
                        + "@" + Math.Round(placed.X, 3) + "," + Math.Round(placed.Y, 3)
                        + (placed.Rotated ? "R" : "")));
                    if (seen.Add(key)) yield return result;
                }
            }
        }

        /// <summary>
        /// A part with its chosen board width and height, plus the same size split into across, the
        /// width a column must reserve, and along, the length it uses inside the column.
        /// </summary>
        private sealed class Item
        {
            internal Item(NestingPart part, double across, double along, double width, double height)
            {
                Part = part;
                Across = across;
                Along = along;
                Width = width;
                Height = height;
            }
            internal NestingPart Part { get; }
            internal double Across { get; }
            internal double Along { get; }
            internal double Width { get; }
            internal double Height { get; }
        }

        /// <summary>
        /// Usable rectangle of a board in column coordinates: X runs across columns and Y runs
        /// along them. When transposed, both axes are swapped against the board, and ToBoard maps
        /// local rectangles back.
        /// </summary>
        private sealed class Frame
        {
            private NestingBoard board;
            private PackingOptions options;
            private double minY;
            private double maxY;

            internal bool Transposed { get; private set; }
            internal double MinX { get; private set; }
            internal double MaxX { get; private set; }

            /// <summary>
            /// Bounds are the board less the process edge, narrowed to the usable polygon's
            /// bounding box if there is one. Null comes back when either side is no wider than
            /// Epsilon.
            /// </summary>
            internal static Frame Create(NestingBoard board, PackingOptions options, bool transposed)
            {
                double edge = options.ProcessEdge;
                double left = edge, bottom = edge;
                double right = board.Width - edge, top = board.Height - edge;
                if (board.UsablePolygon != null)
                {
                    left = Math.Max(left, board.UsablePolygon.Points.Min(point => point.X));
                    bottom = Math.Max(bottom, board.UsablePolygon.Points.Min(point => point.Y));
                    right = Math.Min(right, board.UsablePolygon.Points.Max(point => point.X));
                    top = Math.Min(top, board.UsablePolygon.Points.Max(point => point.Y));
                }
                if (right - left <= Epsilon || top - bottom <= Epsilon) return null;
                return transposed
                    ? new Frame { board = board, options = options, Transposed = true,
                        MinX = bottom, MaxX = top, minY = left, maxY = right }
                    : new Frame { board = board, options = options,
                        MinX = left, MaxX = right, minY = bottom, maxY = top };
            }

            internal Rect2 ToBoard(Rect2 local) => Transposed
                ? new Rect2(local.Y, local.X, local.Height, local.Width)
                : local;

            /// <summary>
            /// Tests a local strip piece against the real board, including the polygon, after
            /// mapping it back to board coordinates.
            /// </summary>
            private bool Fits(double x, double y, double width, double length)
            {
                if (length <= 0) return true;
                return Inside(board, options, ToBoard(new Rect2(x, y, width, length)));
            }

            /// <summary>
            /// Finds the lowest start along the column where the shortest item fits, and the
            /// longest length that fits from that start. It returns false when no start fits before
            /// the far edge.
            /// </summary>
            internal bool Column(double x, double width, double shortest, out double start,
                out double capacity)
            {
                start = minY;
                capacity = 0;
                double available = maxY - minY;
                if (available < shortest - Epsilon) return false;
                // Starts are probed in steps of one 256th of the free length, never below 1; for
                // example, 1000 units of free length give steps of 3.90625.
                double resolution = Math.Max(1.0, available / 256.0);
                double low = minY;
                while (low + shortest <= maxY + Epsilon && !Fits(x, low, width, shortest))
                {
                    low += resolution;
                }
                if (low + shortest > maxY + Epsilon) return false;
                double capacityLow = shortest, capacityHigh = maxY - low;
                // If the whole rest of the column fits, no search is needed. Otherwise a bisection
                // of at most 40 halvings narrows the capacity to within 0.0001, keeping the last
                // length that fit.
                if (Fits(x, low, width, capacityHigh))
                {
                    capacityLow = capacityHigh;
                }
                else
                {
                    for (int step = 0; step < 40 && capacityHigh - capacityLow > 0.0001; step++)
                    {
                        double middle = (capacityLow + capacityHigh) / 2;
                        if (Fits(x, low, width, middle)) capacityLow = middle;
                        else capacityHigh = middle;
                    }
                }
                start = low;
                capacity = capacityLow;
                return true;
            }
        }

        /// <summary>
        /// Builds one layout. Items are grouped by rounded across width, and each round places one
        /// column at the current x, using the first group in order that fits there. The cursor then
        /// moves past the column plus spacing. Null comes back if any placed rectangle falls
        /// outside the board, which discards the whole layout.
        /// </summary>
        private static Placement[] Pack(
            List<List<NestingPart>> classes,
            int mask,
            Frame frame,
            NestingBoard board,
            int boardIndex,
            PackingOptions options,
            bool descending,
            bool maximumFill)
        {
            double gap = Math.Max(0, options.Spacing);
            var groups = new Dictionary<double, List<Item>>();
            for (int index = 0; index < classes.Count; index++)
            {
                // The rotation choice is taken from the class's first part, which the class key
                // makes representative of the others.
                bool rotated = classes[index][0].CanRotate
                    && Math.Abs(classes[index][0].Width - classes[index][0].Height) > Epsilon
                    && (mask == -1 || ((mask >> index) & 1) == 1);
                foreach (var part in classes[index])
                {
                    double width = part.Width, height = part.Height;
                    if (part.CanRotate && Math.Abs(width - height) > Epsilon)
                    {
                        // Rotated puts the long side on the board's width and unrotated puts the
                        // short side there; parts that are fixed or square keep their given size.
                        width = rotated ? Math.Max(part.Width, part.Height) : Math.Min(part.Width, part.Height);
                        height = rotated ? Math.Min(part.Width, part.Height) : Math.Max(part.Width, part.Height);
                    }
                    double across = frame.Transposed ? height : width;
                    double along = frame.Transposed ? width : height;
                    double roundedAcross = Math.Round(across, 6);
                    if (!groups.TryGetValue(roundedAcross, out var list)) groups[roundedAcross] = list = new List<Item>();
                    list.Add(new Item(part, across, along, width, height));
                }
            }
            // Ascending or descending total area decides which width group gets first claim on
            // each new column. Ties go to the narrower width.
            var orderedAcross = groups.Keys
                .OrderBy(key => descending ? -groups[key].Sum(item => item.Part.Area)
                    : groups[key].Sum(item => item.Part.Area))
                .ThenBy(key => key)
                .ToList();
            var planned = new List<Placement>();
            double x = frame.MinX;
            int guard = 0;
            while (groups.Values.Any(list => list.Count > 0) && guard++ < CompositionLimit)
            {
                NestingSearchScope.Checkpoint("ColumnFrontFill");
                bool placedColumn = false;
                foreach (double key in orderedAcross)
                {
                    var pool = groups[key];
                    if (pool.Count == 0) continue;
                    // Items in one group share the rounded width, and the widest sets the column
                    // width so that none overlaps the next column.
                    double across = pool.Max(item => item.Across);
                    if (x + across > frame.MaxX + Epsilon) continue;
                    double shortest = pool.Min(item => item.Along);
                    if (!frame.Column(x, across, shortest, out var start, out var capacity)) continue;
                    var chosen = Compose(pool, capacity, gap, maximumFill);
                    if (chosen.Count == 0) continue;
                    double y = start;
                    // Longest items go first from the column start, each followed by the spacing
                    // gap.
                    foreach (var item in chosen.OrderByDescending(candidate => candidate.Along))
                    {
                        var local = new Rect2(x, y, item.Across, item.Along);
                        var rectangle = frame.ToBoard(local);
                        if (!Inside(board, options, rectangle))
                        {
                            return null;
                        }
                        planned.Add(new Placement(item.Part, boardIndex,
                            rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height,
                            item.Part.Width != item.Part.Height && Math.Abs(rectangle.Width - item.Part.Width) > Epsilon));
                        pool.Remove(item);
                        y += item.Along + gap;
                    }
                    x += across + gap;
                    placedColumn = true;
                    // After one column the loop restarts from the first width group in order, so
                    // preferred groups get the next column again.
                    break;
                }
                if (!placedColumn)
                {
                    // When no group fits at this x, for example because of polygon notches, the
                    // cursor advances by an eighth of the smallest pending width, at least 1, and
                    // the pass stops past the right edge.
                    double near = Math.Max(1, groups.Values.Where(list => list.Count > 0)
                        .Min(list => list[0].Across) / 8);
                    x += near;
                    if (x > frame.MaxX) break;
                }
            }
            return planned.ToArray();
        }

        /// <summary>
        /// Picks items from one width group whose lengths plus the gaps between them fit the
        /// capacity. Maximum fill searches the count of each length for the largest total, with
        /// ties going to fewer items. Otherwise it greedily takes the longest lengths first.
        /// </summary>
        private static List<Item> Compose(List<Item> pool, double capacity, double gap, bool maximumFill)
        {
            var lengths = pool.GroupBy(item => Math.Round(item.Along, 6))
                .OrderByDescending(group => group.Key)
                .Select(group => group.ToList())
                .ToList();
            var counts = new int[lengths.Count];
            if (maximumFill)
            {
                // Exhaustive search over the count of each length, bounded by CompositionLimit evaluations.
                var best = new int[lengths.Count];
                double bestUsed = -1;
                int bestItems = int.MaxValue;
                int evaluations = 0;
                Action<int, double, int> search = null;
                search = (level, used, items) =>
                {
                    // Once the evaluation budget is spent, further branches return at once and the
                    // best combination found so far is kept.
                    if (evaluations++ > CompositionLimit) return;
                    if (level == lengths.Count)
                    {
                        // The empty selection is never recorded, so when nothing fits, best stays
                        // all zero and an empty list results.
                        if (items <= 0) return;
                        if (used > bestUsed + Epsilon
                            || (Math.Abs(used - bestUsed) <= Epsilon && items < bestItems))
                        {
                            bestUsed = used;
                            bestItems = items;
                            Array.Copy(counts, best, counts.Length);
                        }
                        return;
                    }
                    double length = lengths[level][0].Along;
                    // Each placed item is charged one gap, and so is the new item, which allows
                    // for the extra gap; with capacity 100, gap 2, length 30 and nothing placed,
                    // floor of 102 over 32 gives 3, using 94.
                    int fit = Math.Min(lengths[level].Count,
                        (int)Math.Floor((capacity + gap + Epsilon - (items > 0 ? used + gap * items : 0))
                            / (length + gap)));
                    // Counts are tried from most to fewest, so fuller choices are reached before
                    // the budget can run out.
                    for (int number = Math.Max(0, fit); number >= 0; number--)
                    {
                        counts[level] = number;
                        search(level + 1, used + number * length, items + number);
                    }
                    counts[level] = 0;
                };
                search(0, 0, 0);
                counts = best;
            }
            else
            {
                double used = 0;
                int count = 0;
                for (int level = 0; level < lengths.Count; level++)
                {
                    double length = lengths[level][0].Along;
                    // With count items already placed, adding one more needs count gaps in total.
                    while (counts[level] < lengths[level].Count
                        && used + length + (count > 0 ? gap * count : 0) <= capacity + Epsilon)
                    {
                        counts[level]++;
                        used += length;
                        count++;
                    }
                }
            }

            var result = new List<Item>();
            for (int level = 0; level < lengths.Count; level++)
                result.AddRange(lengths[level].Take(counts[level]));
            // Final check that the chosen lengths plus gaps fit; a selection that overflows
            // becomes empty, and the caller then skips the group.
            return result.Sum(item => item.Along) + gap * Math.Max(0, result.Count - 1) > capacity + Epsilon
                ? new List<Item>()
                : result;
        }

        /// <summary>
        /// True when the rectangle keeps the process edge margin on all four sides, allowing
        /// Epsilon, and also lies inside the usable polygon if the board has one.
        /// </summary>
        private static bool Inside(NestingBoard board, PackingOptions options, Rect2 rectangle)
        {
            double edge = options.ProcessEdge;
            return rectangle.X >= edge - Epsilon && rectangle.Y >= edge - Epsilon
                && rectangle.X + rectangle.Width <= board.Width - edge + Epsilon
                && rectangle.Y + rectangle.Height <= board.Height - edge + Epsilon
                && (board.UsablePolygon == null || ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon, rectangle));
        }

        /// <summary>
        /// Multiset containment: each wanted part uses up one matching entry from the pool, by the
        /// parts' own equality, so duplicates must occur as often as they are wanted.
        /// </summary>
        private static bool Available(IEnumerable<NestingPart> pool, IEnumerable<NestingPart> wanted)
        {
            var counts = pool.GroupBy(part => part).ToDictionary(group => group.Key, group => group.Count());
            foreach (var part in wanted)
            {
                if (!counts.TryGetValue(part, out int count) || count == 0) return false;
                counts[part] = count - 1;
            }
            return true;
        }

        /// <summary>
        /// Multiset difference that keeps the source order and removes one occurrence per removed
        /// entry; removed entries with no match in the source are ignored.
        /// </summary>
        private static List<NestingPart> Without(IEnumerable<NestingPart> source, IEnumerable<NestingPart> removed)
        {
            var counts = removed.GroupBy(part => part).ToDictionary(group => group.Key, group => group.Count());
            var result = new List<NestingPart>();
            foreach (var part in source)
            {
                if (counts.TryGetValue(part, out int count) && count > 0) counts[part] = count - 1;
                else result.Add(part);
            }
            return result;
        }
    }
}
