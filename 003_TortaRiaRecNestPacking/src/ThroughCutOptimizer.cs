/*
 * Searches for a rearrangement of an existing nesting plan that is easier to cut with straight
 * through-cuts. It packs parts into shelves (rows) across each board and keeps a candidate only
 * when it beats the running best. Improve sends plans with any usable-polygon board to
 * PolygonToolpathOptimizer; otherwise ImproveShelves repacks the baseline's placed parts with
 * PackShelves under several directions, orderings, rotation preferences and shared pitches. Each
 * candidate must pass WithinBudget against the baseline, and IsBetter then ranks it by seam
 * measure, used area, board count and CountCuts. Polygon line and rectangle checks are memoised
 * per polygon in weak tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// 扫描采用共享步距（spacing）、共享节距（pitch）侧裁切，直接编码可落实的侧裁削，类似带栈板的切削逐边。
    /// 相同装载下，工具路径连续性优先（排除复边/无削），仅在余料与回切节距不损兼容面积时基准材耗做起点。
    /// </summary>
    internal static class ThroughCutOptimizer
    {
        /// <summary>
        /// Shared tolerance for coordinate comparisons, cursor rounding and the area and remnant
        /// budgets below.
        /// </summary>
        private const double Epsilon = 1e-9;

        /// <summary>
        /// Per-polygon cache of ContainsRectangle results, keyed by X, Y, width and height. Because
        /// it is a ConditionalWeakTable, a polygon's entries are dropped once that polygon is no
        /// longer reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<SimplePolygonRegion, Dictionary<Tuple<double, double, double, double>, bool>> rectangleChecks =
            new ConditionalWeakTable<SimplePolygonRegion, Dictionary<Tuple<double, double, double, double>, bool>>();

        /// <summary>
        /// Per-polygon cache of LineInside results, keyed by axis flag, line coordinate, start
        /// offset and span.
        /// </summary>
        private static readonly ConditionalWeakTable<SimplePolygonRegion, Dictionary<Tuple<bool, double, double, double>, bool>> lineChecks =
            new ConditionalWeakTable<SimplePolygonRegion, Dictionary<Tuple<bool, double, double, double>, bool>>();

        /// <summary>
        /// If even one board has a usable polygon, the polygon optimizer handles the whole plan and
        /// the shelf search is skipped.
        /// </summary>
        internal static NestingPlan Improve(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            NestingPlan baseline)
        {
            // 有进给面时只用任意角逐边架构按实际材边切削；矩形台面退回侧裁优化。
            return boards.Any(board => board.UsablePolygon != null)
                ? PolygonToolpathOptimizer.Improve(boards, options, baseline, false)
                : ImproveShelves(parts, boards, options, baseline);
        }

        internal static NestingPlan ImproveShelves(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            NestingPlan baseline)
        {
            NestingPlan current = baseline;
            // A plan with fewer than two placements has nothing to rearrange, so the baseline is
            // returned unchanged.
            if (baseline.Placements.Count < 2) return current;

            // Only parts the baseline actually placed are repacked. The baseline's unplaced parts
            // are appended to each candidate so that every plan still reports them.
            NestingPart[] orderedParts = baseline.Placements.Select(placed => placed.Part).ToArray();
            // First pass, without a shared pitch: 2 directions × 4 orderings × 1 or 2
            // rotation-preference passes, so at most 16 candidates.
            foreach (bool vertical in new[] { false, true })
            {
                for (int ordering = 0; ordering < 4; ordering++)
                {
                    // When rotation is allowed, the second pass sets preferShallow, letting a
                    // rotated orientation replace the first fit when its shelf depth is smaller.
                    for (int rolePass = 0; rolePass < (options.AllowRotation ? 2 : 1); rolePass++)
                    {
                        NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                        NestingPlan candidate = PackShelves(orderedParts, boards, options, vertical, ordering, rolePass == 1);
                        NestingPlan combined = new NestingPlan(candidate.Placements.ToArray(), candidate.UnplacedParts.Concat(baseline.UnplacedParts).ToArray());
                        // The budget is always checked against the original baseline, while the
                        // ranking is against the best plan so far.
                        if (IsBetter(combined, current, boards, options, baseline)) current = combined;
                    }
                }
            }

            /* 同一计划中每排沿切削方向使用相同步距，这是工具路径结构，不是零件尺寸聚类。 */
            foreach (bool vertical in new[] { false, true })
            {
                // Second pass: each shared pitch forces every cursor step onto a multiple of that
                // pitch. Only orderings 0 (area) and 1 (longest side) are tried here.
                foreach (double pitch in SharedPitches(orderedParts, options, vertical))
                {
                    for (int ordering = 0; ordering < 2; ordering++)
                    {
                        for (int rolePass = 0; rolePass < (options.AllowRotation ? 2 : 1); rolePass++)
                        {
                            NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                            NestingPlan candidate = PackShelves(orderedParts, boards, options, vertical, ordering, rolePass == 1, pitch);
                            NestingPlan combined = new NestingPlan(candidate.Placements.ToArray(), candidate.UnplacedParts.Concat(baseline.UnplacedParts).ToArray());
                            if (IsBetter(combined, current, boards, options, baseline)) current = combined;
                        }
                    }
                }
            }
            return current;
        }

        internal static bool IsBetter(
            NestingPlan candidate,
            NestingPlan current,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Uses the current plan as its own budget reference, so the candidate must fit the
            // part set, area and remnant limits of the plan it competes with.
            return IsBetter(candidate, current, boards, options, current);
        }

        internal static bool WithinBudget(
            NestingPlan candidate,
            NestingPlan baseline,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // The candidate must place the same parts as the baseline. Counts are matched per
            // NestingPart using its default equality, so a part swapped for another or placed
            // twice fails the check.
            if (candidate.Placements.Count != baseline.Placements.Count) return false;
            var requiredParts = candidate.Placements
                .GroupBy(placed => placed.Part)
                .ToDictionary(group => group.Key, group => group.Count());

            foreach (Placement placed in baseline.Placements)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                int remaining;
                // A baseline part that is absent from the candidate, or already used up by earlier
                // matches, rejects the candidate.
                if (!requiredParts.TryGetValue(placed.Part, out remaining) || remaining == 0) return false;
                requiredParts[placed.Part] = remaining - 1;
            }
            // With zero loss allowance, a candidate may not spread onto more boards, even when the
            // area check would pass.
            if (options.ToolpathLossPercent == 0 && UsedBoardCount(candidate) > UsedBoardCount(baseline)) return false;
            double baseArea = UsedArea(baseline, boards);
            // The area budget is the baseline's used area plus ToolpathLossPercent. For example, a
            // baseline of 10,000,000 with 5% allows up to 10,500,000.
            if (UsedArea(candidate, boards) > baseArea * (1 + options.ToolpathLossPercent / 100.0) + Epsilon) return false;
            return KeepsRemnants(candidate, baseline, boards, options);
        }

        internal static bool KeepsRemnants(
            NestingPlan candidate,
            NestingPlan baseline,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Converts the square-metre option into the units compared below by multiplying by
            // 1,000,000. Negative values are treated as zero.
            double minimumArea = Math.Max(0.0, options.MinimumReusableRemnantAreaSquareMeters) * 1000000.0;
            foreach (var group in baseline.Placements.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                NestingBoard board = boards[group.Key];
                double baseRemnant = EdgeRemnantArea(group, board, options);
                double boardArea = board.UsablePolygon == null ? board.Width * board.Height : board.UsablePolygon.Area;
                // Only boards whose baseline remnant is substantial are protected: at least the
                // configured minimum and at least 15% of the board's area. Boards with smaller
                // remnants are free to change.
                if (baseRemnant < Math.Max(minimumArea, boardArea * 0.15) || baseRemnant <= Epsilon) continue;
                Placement[] changedPlacements = candidate.Placements.Where(placed => placed.BoardIndex == group.Key).ToArray();
                // On a protected board, the candidate's largest edge remnant may shrink by at most
                // 5%. A baseline remnant of 1,000,000 requires at least 950,000.
                if (EdgeRemnantArea(changedPlacements, board, options) < baseRemnant * 0.95 - Epsilon) return false;
                // The bounding box of the candidate's parts on that board may grow by at most 2%.
                // The length check matters because Envelope calls LINQ Max on the placements,
                // which throws on an empty set.
                if (changedPlacements.Length > 0 && Envelope(changedPlacements) > Envelope(group.ToArray()) * 1.02 + Epsilon) return false;
            }
            return true;
        }

        /// <summary>
        /// Area of the axis-aligned bounding box of all placements. The caller must pass a
        /// non-empty list.
        /// </summary>
        private static double Envelope(IReadOnlyList<Placement> placements)
        {
            return (placements.Max(item => item.X + item.Width) - placements.Min(item => item.X))
                * (placements.Max(item => item.Y + item.Height) - placements.Min(item => item.Y));
        }

        /// <summary>计算轴向边带侧裁留下切削余量后的最大可复用矩形区域。</summary>
        internal static double EdgeRemnantArea(
            IEnumerable<Placement> placements,
            NestingBoard board,
            PackingOptions options)
        {
            // Works in work-area coordinates: every edge is shifted by ProcessEdge. It uses the
            // board's full width and height even when the board has a usable polygon.
            Placement[] items = placements.ToArray();
            double safeEdge = options.ProcessEdge;
            double workWidth = board.Width - 2 * safeEdge, workHeight = board.Height - 2 * safeEdge;
            if (workWidth <= 0 || workHeight <= 0) return 0.0;
            // An empty board keeps the whole work area as its remnant.
            if (items.Length == 0) return workWidth * workHeight;
            double minX = items.Min(item => item.X) - safeEdge, minY = items.Min(item => item.Y) - safeEdge;
            double maxX = items.Max(item => item.X + item.Width) - safeEdge;
            double maxY = items.Max(item => item.Y + item.Height) - safeEdge;
            double gap = Math.Max(0.0, options.Spacing);
            // Each of the four candidates is a full-width or full-height strip beyond the parts,
            // minus one spacing gap for the cut. For a 1980 × 980 work area with the parts ending
            // at shifted X 1500 and spacing 5, the trailing strip is (1980 − 1500 − 5) × 980 =
            // 465,500.
            double trailing = Math.Max(0, workWidth - maxX - gap) * workHeight;
            double above = Math.Max(0, workHeight - maxY - gap) * workWidth;
            double before = Math.Max(0, minX - gap) * workHeight;
            double below = Math.Max(0, minY - gap) * workWidth;
            return Math.Max(Math.Max(trailing, above), Math.Max(before, below));
        }

        internal static double UsedArea(NestingPlan plan, IReadOnlyList<NestingBoard> boards)
        {
            // Every board that holds at least one placement counts in full (rectangle or polygon
            // area), however little of it is used.
            return plan.Placements.Select(placed => placed.BoardIndex).Distinct().Sum(index =>
                boards[index].UsablePolygon == null ? boards[index].Width * boards[index].Height : boards[index].UsablePolygon.Area);
        }

        private static int UsedBoardCount(NestingPlan plan)
        {
            return plan.Placements.Select(placed => placed.BoardIndex).Distinct().Count();
        }

        internal static bool IsBetter(
            NestingPlan candidate,
            NestingPlan current,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            NestingPlan baseline)
        {
            // Plans that break the baseline's part set, area budget or remnants are never
            // preferred, whatever their other merits.
            if (!WithinBudget(candidate, baseline, boards, options)) return false;
            int seams = ToolpathSeamQuality.Measure(candidate, options.Spacing).CompareTo(
                ToolpathSeamQuality.Measure(current, options.Spacing));
            // A smaller seam measure decides first. Area, board count and cut count matter only
            // when the seam measures are equal.
            if (seams != 0) return seams < 0;
            double areaDelta = UsedArea(candidate, boards) - UsedArea(current, boards);
            // Area differences within Epsilon are treated as ties so that rounding noise cannot
            // decide the comparison.
            if (Math.Abs(areaDelta) > Epsilon) return areaDelta < 0;
            if (UsedBoardCount(candidate) != UsedBoardCount(current)) return UsedBoardCount(candidate) < UsedBoardCount(current);
            int candidateCuts = CountCuts(candidate, boards, options);
            int currentCuts = CountCuts(current, boards, options);
            // More through-cuts is preferred, as each one is a straight separating pass.
            // LinkRectNestEngine breaks any remaining tie.
            if (candidateCuts != currentCuts) return candidateCuts > currentCuts;
            return LinkRectNestEngine.IsBetterPlan(candidate, current, boards, options);
        }

        /// <summary>
        /// 计数各板上可落实的全贯通裁切：仅贯通整个工作区的间隙才计入。
        /// </summary>
        internal static int CountCuts(NestingPlan plan, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            int cuts = 0;
            foreach (var group in plan.Placements.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                NestingBoard board = boards[group.Key];
                // A board with no work area inside its processing edges contributes no cuts.
                if (board.Width <= 2 * options.ProcessEdge || board.Height <= 2 * options.ProcessEdge) continue;
                // Cuts are counted separately along X and along Y, and the two totals are added.
                cuts += CountAxis(group, board, options, false);
                cuts += CountAxis(group, board, options, true);
            }
            return cuts;
        }

        private static int CountAxis(IEnumerable<Placement> placements, NestingBoard board, PackingOptions options, bool vertical)
        {
            // Sorts placements by their start on the chosen axis. At equal starts the longer
            // extent comes first, so covered reaches as far as possible right away.
            Placement[] ordered = ScopedSearchOrdering.ThenByDescendingScoped(
                    ScopedSearchOrdering.OrderByScoped(placements, placed => vertical ? placed.Y : placed.X, null),
                    placed => vertical ? placed.Height : placed.Width, null)
                .ToArray();
            if (ordered.Length < 2) return 0;
            // covered holds the furthest end seen so far. Any gap that opens after it is a line
            // across the board that crosses no part.
            double covered = vertical ? ordered[0].Y + ordered[0].Height : ordered[0].X + ordered[0].Width;
            int count = 0;
            for (int index = 1; index < ordered.Length; index++)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                Placement placed = ordered[index];
                double start = vertical ? placed.Y : placed.X;
                double end = start + (vertical ? placed.Height : placed.Width);
                // A gap counts only when it is at least one spacing wide and its corridor lies
                // inside the board. Intervals [10,110] and [120,220] with spacing 5 leave a gap of
                // 10, giving one cut.
                if (start >= covered - Epsilon && start - covered >= options.Spacing - Epsilon
                    && CorridorInside(board, options, vertical, covered, Math.Max(covered, start))) count++;
                // Overlapping or nested parts only extend covered, so they never produce a cut.
                covered = Math.Max(covered, end);
            }
            return count;
        }

        private static bool CorridorInside(NestingBoard board, PackingOptions options, bool vertical, double start, double end)
        {
            if (board.UsablePolygon == null) return true;   // 矩形台面有完整工作区。
            double edge = options.ProcessEdge;
            // The corridor's lines run across the board from ProcessEdge to the far processing
            // edge.
            double span = (vertical ? board.Width : board.Height) - 2 * edge;
            return BandInside(board.UsablePolygon, vertical, start, end, edge, span);
        }

        internal static bool ContainsRectangle(SimplePolygonRegion polygon, Rect2 rectangle)
        {
            // Tries the constant-memory interior test first, so most slots skip both the cache and
            // the exact check.
            if (InteriorRectangle(polygon, rectangle)) return true;
            Dictionary<Tuple<double, double, double, double>, bool> checks = rectangleChecks.GetOrCreateValue(polygon);
            var key = Tuple.Create(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            // Cache reads and writes lock on the per-polygon dictionary, so concurrent callers
            // share it. The exact check runs outside the lock, so two threads may compute the same
            // key.
            lock (checks) { bool cached; if (checks.TryGetValue(key, out cached)) return cached; }
            bool result = polygon.Contains(rectangle, Epsilon)
                // 用相同轴向测线进行保守定界，保证分别检查的矩形拼接后仍被一个凹形台面完整覆盖。
                && BandInside(polygon, false, rectangle.X, rectangle.X + rectangle.Width, rectangle.Y, rectangle.Height);
            // Once 8192 entries are stored, further results are still returned but no longer
            // cached.
            lock (checks) { if (checks.Count < 8192) checks[key] = result; }
            return result;
        }

        /// <summary>不接触边界的闭区域检查可常数时间证明构件落在用料面内部；覆盖多数合法槽位，
        /// 避免把全部逐边栈板位置送入精确边界检查。</summary>
        private static bool InteriorRectangle(SimplePolygonRegion polygon, Rect2 rectangle)
        {
            // The margin widens the rectangle slightly, so an edge that only touches it still
            // counts as near the rectangle.
            const double margin = 1e-7;
            double minimumX = rectangle.X - margin;
            double maximumX = rectangle.X + rectangle.Width + margin;
            double minimumY = rectangle.Y - margin;
            double maximumY = rectangle.Y + rectangle.Height + margin;
            IReadOnlyList<Point2> points = polygon.Points;
            for (int index = 0; index < points.Count; index++)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                Point2 first = points[index];
                Point2 second = points[(index + 1) % points.Count];
                // If any polygon edge's bounding box overlaps the widened rectangle, the test is
                // inconclusive and returns false, leaving the decision to the exact check.
                if (Math.Max(first.X, second.X) >= minimumX && Math.Min(first.X, second.X) <= maximumX
                    && Math.Max(first.Y, second.Y) >= minimumY && Math.Min(first.Y, second.Y) <= maximumY) return false;
            }
            // No edge comes near the rectangle, so the boundary cannot cross it. The rectangle is
            // then entirely inside or entirely outside, and one corner decides which.
            return polygon.Contains(new Point2(rectangle.X, rectangle.Y), 0.0);
        }

        private static bool BandInside(
            SimplePolygonRegion polygon,
            bool vertical,
            double start,
            double end,
            double edge,
            double span)
        {
            // Breakpoints are the band's two ends plus every vertex coordinate strictly between
            // them, sorted and deduplicated. Each piece between vertex coordinates is then sampled
            // at both ends.
            double[] breakpoints = ScopedSearchOrdering.OrderByScoped(
                    polygon.Points.Select(point => vertical ? point.Y : point.X)
                        .Where(axis => axis > start && axis < end)
                        .Concat(new[] { start, end })
                        .Distinct(),
                    axis => axis, null).ToArray();
            for (int index = 0; index < breakpoints.Length; index++)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                if (!LineInside(polygon, vertical, breakpoints[index], edge, span)) return false;
                // Also tests the midpoint of each piece, so the polygon's cross-section is sampled
                // inside every piece as well as at its ends.
                if (index > 0 && !LineInside(polygon, vertical, (breakpoints[index - 1] + breakpoints[index]) / 2.0, edge, span)) return false;
            }
            return true;
        }

        private static bool LineInside(SimplePolygonRegion polygon, bool vertical, double start, double edge, double span)
        {
            var checks = lineChecks.GetOrCreateValue(polygon);
            var key = Tuple.Create(vertical, start, edge, span);
            // Same capped, locked, per-polygon caching as ContainsRectangle.
            lock (checks) { bool cached; if (checks.TryGetValue(key, out cached)) return cached; }
            bool result = CheckLineInside(polygon, vertical, start, edge, span);
            lock (checks) { if (checks.Count < 8192) checks[key] = result; }
            return result;
        }

        private static bool CheckLineInside(SimplePolygonRegion polygon, bool vertical, double start, double edge, double span)
        {
            // The line is tested from edge to edge + span, so both ends become test positions.
            var positions = new List<double> { edge, edge + span };
            IReadOnlyList<Point2> points = polygon.Points;
            for (int index = 0; index < points.Count; index++)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                Point2 first = points[index], second = points[(index + 1) % points.Count];
                double firstStart = vertical ? first.Y : first.X, secondStart = vertical ? second.Y : second.X;
                double firstAlong = vertical ? first.X : first.Y, secondAlong = vertical ? second.X : second.Y;
                // A vertex lying exactly on the line is recorded directly.
                if (Math.Abs(firstStart - start) <= Epsilon) positions.Add(firstAlong);
                // An edge parallel to the line contributes no crossing, and skipping it avoids
                // dividing by zero in the fraction below.
                if (Math.Abs(secondStart - firstStart) <= Epsilon) continue;
                double fraction = (start - firstStart) / (secondStart - firstStart);
                // Interpolates the crossing point. For an edge from (0,0) to (100,50) and a line
                // at X = 40, the fraction is 0.4 and the crossing is at Y = 20.
                if (fraction >= 0.0 && fraction <= 1.0) positions.Add(firstAlong + fraction * (secondAlong - firstAlong));
            }
            // Crossings split the line into pieces that lie wholly on one side of the boundary.
            // Positions outside the tested segment are discarded.
            double[] ordered = ScopedSearchOrdering.OrderByScoped(
                    positions.Where(position => position >= edge && position <= edge + span).Distinct(),
                    position => position, null).ToArray();
            for (int index = 0; index < ordered.Length; index++)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                double position = ordered[index];
                if (!polygon.Contains(vertical ? new Point2(position, start) : new Point2(start, position), Epsilon)) return false;
                if (index == 0) continue;
                position = (ordered[index - 1] + position) / 2.0;
                // Each piece's midpoint is tested too, which catches a piece lying outside the
                // polygon between two boundary points that are both inside.
                if (!polygon.Contains(vertical ? new Point2(position, start) : new Point2(start, position), Epsilon)) return false;
            }
            return true;
        }

        /// <summary>
        /// One row of parts. Origin and Depth locate the row on the stacking axis, and Cursor is
        /// the next free position along the row.
        /// </summary>
        private sealed class Shelf
        {
            internal Shelf(double origin, double depth, double cursor) { Origin = origin; Depth = depth; Cursor = cursor; }
            internal double Origin { get; set; }
            internal double Depth { get; set; }
            internal double Cursor { get; set; }
        }

        private static NestingPlan PackShelves(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            bool vertical,
            int ordering,
            bool preferShallow,
            double sharedPitch = 0.0)
        {
            // The deterministic order is: priority descending, then area descending, then source
            // index, then ordinal source id. Equal inputs therefore always pack the same way.
            var remaining = ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.ThenByScoped(
                        ScopedSearchOrdering.ThenByDescendingScoped(
                            ScopedSearchOrdering.OrderByDescendingScoped(parts, part => Priority(part, vertical, ordering), null),
                            part => part.Area, null),
                        part => part.SourceIndex, null),
                    part => part.SourceId, StringComparer.Ordinal).ToList();
            var placements = new List<Placement>();
            // Boards are filled in order. Parts that fit nowhere on one board stay in remaining
            // and are tried on the next board.
            for (int boardIndex = 0; boardIndex < boards.Count && remaining.Count > 0; boardIndex++)
            {
                NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                NestingBoard board = boards[boardIndex];
                // strip is the length of a row. along is the axis on which rows stack. With
                // vertical set, rows run along Y and stack along X.
                double strip = vertical ? board.Height : board.Width;
                double along = vertical ? board.Width : board.Height;
                var shelves = new List<Shelf>();
                for (int index = 0; index < remaining.Count; index++)
                {
                    NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                    NestingPart part = remaining[index];
                    Placement best = null;
                    Shelf bestShelf = null;
                    bool bestOpenNew = false;
                    // Tries existing shelves in order and then one new shelf. The loop stops at
                    // the first shelf where some orientation fits, so later shelves are never
                    // compared.
                    for (int shelfIndex = 0; shelfIndex <= shelves.Count && best == null; shelfIndex++)
                    {
                        NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                        bool openNew = shelfIndex == shelves.Count;
                        // A new shelf starts one spacing past the last shelf. Its tentative depth
                        // reaches the far processing edge, and its cursor starts at ProcessEdge.
                        double shelfOrigin = shelves.Count == 0 ? options.ProcessEdge : shelves[shelves.Count - 1].Origin + shelves[shelves.Count - 1].Depth + options.Spacing;
                        Shelf candidateShelf = openNew ? new Shelf(shelfOrigin, along - options.ProcessEdge - shelfOrigin, options.ProcessEdge) : shelves[shelfIndex];
                        // A non-positive depth means the rows have already reached the far edge,
                        // so no new shelf can open.
                        if (candidateShelf.Depth <= 0) continue;
                        for (int rotatedPass = 0; rotatedPass < (options.AllowRotation && part.CanRotate ? 2 : 1); rotatedPass++)
                        {
                            NestingSearchScope.Checkpoint("ThroughCutOptimizer");
                            bool rotated = rotatedPass == 1;
                            double partWidth = rotated ? part.Height : part.Width;
                            double partHeight = rotated ? part.Width : part.Height;
                            double depth = vertical ? partWidth : partHeight;
                            double span = vertical ? partHeight : partWidth;
                            // The orientation is rejected when it is deeper than the shelf or
                            // would run past the far processing edge along the row.
                            if (depth > candidateShelf.Depth + Epsilon || candidateShelf.Cursor + span > strip - options.ProcessEdge + Epsilon) continue;
                            Placement candidate = board.UsablePolygon == null
                                ? new Placement(part, boardIndex, vertical ? candidateShelf.Origin : candidateShelf.Cursor, vertical ? candidateShelf.Cursor : candidateShelf.Origin, partWidth, partHeight, rotated)
                                : PolygonToolpathOptimizer.FindShelfPlacement(part, boardIndex, board, options, vertical,
                                    openNew, candidateShelf.Origin, candidateShelf.Cursor, partWidth, partHeight, rotated, sharedPitch);
                            // The first fit always wins; with preferShallow a later orientation
                            // replaces it only when its depth is strictly shallower, so ties keep
                            // the unrotated form.
                            if (candidate != null && (best == null || preferShallow && depth < (vertical ? best.Width : best.Height) - Epsilon)) { best = candidate; bestShelf = candidateShelf; bestOpenNew = openNew; }
                        }
                    }
                    // A part that fits nowhere stays in remaining. The index is not decremented,
                    // so the loop moves on to the next part.
                    if (best == null) continue;
                    // A new shelf takes its origin and depth from the actual placement, which the
                    // polygon placement may have moved. Later parts in the row must fit that
                    // depth.
                    if (bestOpenNew) { bestShelf.Origin = vertical ? best.X : best.Y; bestShelf.Depth = vertical ? best.Width : best.Height; shelves.Add(bestShelf); }
                    double step = (vertical ? best.Height : best.Width) + options.Spacing;
                    // With a shared pitch the step is rounded up to a whole number of pitches.
                    // With spacing 5 and pitch 410, a 300-wide part steps 410 and a 500-wide part
                    // steps 820.
                    if (sharedPitch > 0.0) step = Math.Ceiling((step - Epsilon) / sharedPitch) * sharedPitch;
                    bestShelf.Cursor = (vertical ? best.Y : best.X) + step;
                    placements.Add(best);
                    // Removing the part and decrementing index keeps the scan on the next part.
                    // remaining ends up holding exactly the unplaced parts.
                    remaining.RemoveAt(index);
                    index--;
                }
            }
            return new NestingPlan(placements, remaining);
        }

        private static IEnumerable<double> SharedPitches(IReadOnlyList<NestingPart> parts, PackingOptions options, bool vertical)
        {
            // Rotatable parts add both sides to the size pool. Fixed parts add only their side
            // along the row, which is Height when vertical and Width otherwise.
            double[] sizes = parts.SelectMany(part => options.AllowRotation && part.CanRotate
                ? new[] { part.Width, part.Height }
                : new[] { vertical ? part.Height : part.Width }).ToArray();
            double[] candidates = ScopedSearchOrdering.OrderByScoped(sizes.Distinct(), value => value, null).ToArray();
            if (candidates.Length == 0) return Array.Empty<double>();
            // The dominant size is the most frequent one. A tie goes to the smaller value.
            double dominant = ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.OrderByDescendingScoped(sizes.GroupBy(value => value), group => group.Count(), null),
                    group => group.Key, null).First().Key;
            // Returns the dominant, the upper median and the largest size, each plus spacing, with
            // duplicates removed. Sizes {300, 300, 500, 600} with spacing 5 give 305, 505 and 605.
            return new[] { dominant, candidates[candidates.Length / 2], candidates[candidates.Length - 1] }
                .Distinct().Select(value => value + options.Spacing);
        }

        private static double Priority(NestingPart part, bool vertical, int ordering)
        {
            // Ordering 0 sorts by area, 1 by the longest side, 2 by the unrotated depth across the
            // row, and 3 by the unrotated length along the row.
            return ordering == 0 ? part.Area : ordering == 1 ? Math.Max(part.Width, part.Height)
                : ordering == 2 ? (vertical ? part.Width : part.Height) : (vertical ? part.Height : part.Width);
        }
    }
}
