/*
 * Builds rectangle-only packing plans by greedy MaxRects placement and keeps whichever candidate
 * LinkRectNestEngine.IsBetterPlan prefers. Improve first runs four scoring strategies over all
 * parts and then the pattern planner. When more than one board is used, it also repacks the last
 * up to eight used boards, tries to move the final board's parts onto earlier boards, and ends in
 * RectangularCrossBoardOptimizer. Pack fills boards in order, keeping a list of maximal free
 * rectangles that Split updates after each placement, and each probe draws on a
 * RectangleSearchBudget so the search stops after a fixed amount of work. Usable polygons,
 * toolpath restrictions or toolpath members make both entry points return the baseline untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    // Fast MaxRects constructions of many identical rectangles. The complete
    // pattern planner also solves bounded two-column/stride multi-band layouts.
    sealed class RectangleSearchBudget
    {
        /// <summary>
        /// Zero is allowed and gives a budget that is exhausted from the start; a negative count
        /// throws.
        /// </summary>
        internal RectangleSearchBudget(int probes)
        {
            if (probes < 0)
                throw new ArgumentOutOfRangeException("probes");
            Remaining = probes;
        }

        internal int Remaining { get; private set; }
        internal bool Exhausted => Remaining == 0;

        /// <summary>
        /// Each successful call consumes one probe, and once Remaining reaches zero every call
        /// returns false. The checkpoint runs first, so cancellation is still observed after the
        /// budget is spent.
        /// </summary>
        internal bool TrySpend()
        {
            NestingSearchScope.Checkpoint("RectangleSearchBudget");
            if (Exhausted)
                return false;
            Remaining--;
            return true;
        }
    }

    static class RectangularBatchOptimizer
    {
        /// <summary>
        /// Tolerance for all fit and overlap comparisons, so rounding in summed sizes does not
        /// reject an exact fit.
        /// </summary>
        const double Epsilon = 1e-7;

        /// <summary>
        /// best changes only when IsBetterPlan prefers a candidate, so baseline comes back if
        /// nothing beats it.
        /// </summary>
        internal static NestingPlan Improve(IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards, PackingOptions options,
            NestingPlan baseline)
        {
            if (boards.Any(board => board.UsablePolygon != null)
                || options.HasToolpathRestriction
                || parts.Any(part => part.ToolpathMembers != null))
                return baseline;
            NestingPlan best = baseline;
            for (int strategy = 0; strategy < 4; strategy++)
            {
                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                NestingPlan candidate = Pack(parts, boards, options, strategy);
                if (LinkRectNestEngine.IsBetterPlan(
                    candidate, best, boards, options))
                    best = candidate;
            }
            // Optimal mode also tries pattern 1, while other modes try only pattern 0; each call
            // gets fresh budgets.
            for (int pattern = 0;
                pattern < (options.Mode == PackingMode.Optimal ? 2 : 1);
                pattern++)
            {
                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                NestingPlan candidate = RectangularPatternPlanner.Plan(parts,
                    boards, options, pattern,
                    new RectangleSearchBudget(1000000),
                    new RectangleSearchBudget(500000));
                if (LinkRectNestEngine.IsBetterPlan(candidate, best, boards, options))
                    best = candidate;
            }
            // A plan using fewer than two boards returns here, which skips the tail repack, the
            // final-board move and the cross-board step.
            int[] usedBoards = best.Placements.Select(placed => placed.BoardIndex)
                .Distinct().OrderByScoped(index => index).ToArray();
            if (usedBoards.Length < 2)
                return best;
            // The tail starts at the eighth-from-last used board index, or at the first used index
            // when fewer than eight boards are used. Example: used boards 0 to 11 give start 4, so
            // boards 4 to 11 are repacked.
            int start = usedBoards[Math.Max(0, usedBoards.Length - 8)];
            Placement[] prefix = best.Placements.Where(
                placed => placed.BoardIndex < start).ToArray();
            // All parts placed on the tail are repacked together with all unplaced parts;
            // placements before start are kept as they are.
            NestingPart[] batch = best.Placements.Where(
                    placed => placed.BoardIndex >= start)
                .Select(placed => placed.Part)
                .Concat(best.UnplacedParts).ToArray();
            // The tail is the contiguous board range from start to the last used index, including
            // any unused boards inside it.
            NestingBoard[] tail = boards.Skip(start)
                .Take(usedBoards[usedBoards.Length - 1] - start + 1).ToArray();
            for (int strategy = 0; strategy < 4; strategy++)
            {
                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                NestingPlan tailPlan = Pack(batch, tail, options, strategy);
                // Pack numbers boards from zero within tail, so each index is shifted back by
                // start before it joins the prefix.
                var candidate = new NestingPlan(prefix.Concat(tailPlan.Placements
                    .Select(placed => new Placement(placed.Part,
                        placed.BoardIndex + start, placed.X, placed.Y,
                        placed.Width, placed.Height, placed.Rotated))).ToArray(),
                    tailPlan.UnplacedParts.ToArray());
                if (LinkRectNestEngine.IsBetterPlan(candidate, best, boards, options))
                    best = candidate;
            }

            // MaxRects scores only one board at a time. On a heterogeneous
            // board pool, moving the final sheet's recorded parts earlier
            // lets the repack exploit large earlier boards and recover one
            // extra small terminal board without changing board order.
            for (int round = 0; round < 2; round++)
            {
                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                // An empty plan yields 0 through DefaultIfEmpty, which ends the loop just as a
                // plan that uses only board 0 does.
                int last = best.Placements.Select(placed => placed.BoardIndex)
                    .DefaultIfEmpty(0).Max();
                if (last == 0)
                    break;
                // Largest parts first, so Fill receives them in descending order of area.
                NestingPart[] finalParts = best.Placements
                    .Where(placed => placed.BoardIndex == last)
                    .OrderByDescendingScoped(placed => placed.Part.Area)
                    .Select(placed => placed.Part).ToArray();
                var improved = new NestingPlan(best.Placements
                    .Where(placed => placed.BoardIndex < last).ToArray(),
                    best.UnplacedParts.Concat(finalParts).ToArray());
                // Only the boards before last are passed to Fill.
                NestingPlan filled = new LinkRectNestEngine().Fill(improved,
                    finalParts, boards.Take(last).ToArray(), options,
                    fillInteriorGaps: true);
                // The move is kept only if the placed and unplaced counts match best's and
                // IsBetterPlan prefers it; otherwise the loop stops. Either way, at most two
                // rounds are tried.
                if (filled.UnplacedParts.Count != best.UnplacedParts.Count
                    || filled.Placements.Count != best.Placements.Count
                    || !LinkRectNestEngine.IsBetterPlan(
                        filled, best, boards, options))
                    break;
                best = filled;
            }
            return RectangularCrossBoardOptimizer.Improve(
                best, boards, options);
        }

        // Cheap construction used before a caller has an incumbent.
        internal static NestingPlan ImproveQuick(IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards, PackingOptions options,
            NestingPlan baseline)
        {
            // Same eligibility rules as Improve, but only a single pattern-planner pass with
            // smaller budgets.
            if (boards.Any(board => board.UsablePolygon != null)
                || options.HasToolpathRestriction
                || parts.Any(part => part.ToolpathMembers != null))
                return baseline;
            NestingPlan rectangular = RectangularPatternPlanner.Plan(
                parts, boards, options, 0,
                new RectangleSearchBudget(200000),
                new RectangleSearchBudget(250000));
            return LinkRectNestEngine.IsBetterPlan(
                rectangular, baseline, boards, options)
                ? rectangular : baseline;
        }

        /// <summary>
        /// Overload with no fixed placements and a budget of two million probes.
        /// </summary>
        internal static NestingPlan Pack(IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards, PackingOptions options,
            int strategy)
        {
            return Pack(parts, boards, options, strategy,
                new Placement[0], new RectangleSearchBudget(2000000));
        }

        internal static NestingPlan Pack(IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards, PackingOptions options,
            int strategy, IReadOnlyList<Placement> fixedPlacements,
            RectangleSearchBudget budget)
        {
            // Strategy 3 sorts by longest side and the others by area, both descending. Ties go to
            // the larger short side and then to the lower SourceIndex, which makes the order
            // deterministic.
            var remaining = parts
                .OrderByDescendingScoped(part => strategy == 3
                    ? Math.Max(part.Width, part.Height) : part.Area)
                .ThenByDescendingScoped(part => Math.Min(part.Width, part.Height))
                .ThenByScoped(part => part.SourceIndex).ToList();
            var placed = fixedPlacements.ToList();
            // Boards are filled strictly in order and never revisited; the loop ends when the
            // parts run out, the boards run out or the budget is spent.
            for (int boardIndex = 0; boardIndex < boards.Count
                && remaining.Count > 0 && !budget.Exhausted; boardIndex++)
            {
                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                NestingBoard board = boards[boardIndex];
                // The process edge is removed on both sides; a board with nothing left after that
                // is skipped.
                double width = board.Width - 2 * options.ProcessEdge;
                double height = board.Height - 2 * options.ProcessEdge;
                if (width <= 0 || height <= 0)
                    continue;
                // Each occupied rectangle is the part plus Spacing on its right and top, so the
                // free area gets the same extra Spacing, and the last part in a row can end
                // exactly at the usable edge. Example: with usable width 980 and spacing 5, four
                // 240-wide parts occupy 4 × 245 = 980 of the 985 free width.
                var free = new List<Space>
                {
                    new Space(options.ProcessEdge, options.ProcessEdge,
                        width + options.Spacing, height + options.Spacing)
                };
                // Fixed placements on this board are cut out of the free list before any new part
                // is tried.
                foreach (Placement occupied in fixedPlacements.Where(
                    item => item.BoardIndex == boardIndex))
                    free = Split(free, new Space(occupied.X, occupied.Y,
                        occupied.Width + options.Spacing,
                        occupied.Height + options.Spacing));
                while (remaining.Count > 0 && !budget.Exhausted)
                {
                    NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                    int bestPart = -1;
                    bool bestRotated = false;
                    Space bestSpace = null;
                    double bestPrimary = double.PositiveInfinity;
                    double bestSecondary = double.PositiveInfinity;
                    // Parts with the same width, height and rotatability score identically, so
                    // only the first of them in sorted order is probed in each pass.
                    var dimensions = new HashSet<System.Tuple<double, double, bool>>();
                    for (int index = 0; index < remaining.Count
                        && !budget.Exhausted; index++)
                    {
                        NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                        NestingPart part = remaining[index];
                        if (!dimensions.Add(System.Tuple.Create(
                            part.Width, part.Height, part.CanRotate)))
                            continue;
                        foreach (Space space in free)
                        {
                            NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                            if (budget.Exhausted)
                                break;
                            for (int orientation = 0;
                                orientation < (options.AllowRotation
                                    && part.CanRotate ? 2 : 1);
                                orientation++)
                            {
                                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                                // Each orientation of each part in each free space costs one
                                // probe. When the budget runs out, the candidate loops stop, and
                                // the best candidate found so far, if any, is still placed.
                                if (!budget.TrySpend())
                                    break;
                                double candidateWidth = (orientation == 0
                                    ? part.Width : part.Height) + options.Spacing;
                                double candidateHeight = (orientation == 0
                                    ? part.Height : part.Width) + options.Spacing;
                                if (candidateWidth > space.Width + Epsilon
                                    || candidateHeight > space.Height + Epsilon)
                                    continue;
                                // Example for a 100 × 60 space and a 40 × 50 candidate: leftover
                                // is min(60, 10) = 10, spread is 60, and the area remainder is
                                // 6000 − 2000 = 4000.
                                double leftover = Math.Min(
                                    space.Width - candidateWidth,
                                    space.Height - candidateHeight);
                                double spread = Math.Max(
                                    space.Width - candidateWidth,
                                    space.Height - candidateHeight);
                                // Strategies 0 and 3 rank by the shorter leftover side, strategy 1
                                // by leftover area and strategy 2 by the longer leftover side; the
                                // secondary key breaks ties.
                                double primary = strategy == 1
                                    ? space.Width * space.Height
                                        - candidateWidth * candidateHeight
                                    : strategy == 2 ? spread : leftover;
                                double secondary = strategy == 2
                                    ? leftover : spread;
                                // A candidate must beat the current best strictly on primary, or
                                // tie within Epsilon and be strictly smaller on secondary. On a
                                // full tie, the earlier part, earlier space and orientation 0 win.
                                if (primary > bestPrimary + Epsilon
                                    || (Math.Abs(primary - bestPrimary) <= Epsilon
                                    && secondary >= bestSecondary - Epsilon))
                                    continue;
                                bestPart = index;
                                bestRotated = orientation != 0;
                                bestSpace = new Space(space.X, space.Y,
                                    candidateWidth, candidateHeight);
                                bestPrimary = primary;
                                bestSecondary = secondary;
                            }
                        }
                        // Strategy 3 stops at the first part, in longest-side order, that fits
                        // anywhere, and chooses only the best space and orientation for that part.
                        if (strategy == 3 && bestPart >= 0)
                            break;
                    }
                    // Nothing fits on this board, so the remaining parts move on to the next
                    // board.
                    if (bestPart < 0)
                        break;
                    NestingPart chosen = remaining[bestPart];
                    // The placement records the part's own size, while bestSpace, which includes
                    // Spacing, is what gets removed from the free list.
                    placed.Add(new Placement(chosen, boardIndex,
                        bestSpace.X, bestSpace.Y,
                        bestRotated ? chosen.Height : chosen.Width,
                        bestRotated ? chosen.Width : chosen.Height, bestRotated));
                    remaining.RemoveAt(bestPart);
                    free = Split(free, bestSpace);
                    // Past 1024 free rectangles, filling stops on this board and carries on with
                    // the next one.
                    if (free.Count > 1024)
                        break;
                }
            }
            return new NestingPlan(placed, remaining);
        }

        /// <summary>
        /// MaxRects update: a free rectangle that the occupied one does not overlap is kept, and an
        /// overlapped one is replaced by up to four maximal pieces to its left, right, below and
        /// above. Example: free (0, 0, 100, 60) minus occupied (0, 0, 40, 50) leaves (40, 0, 60,
        /// 60) and (0, 50, 100, 10).
        /// </summary>
        static List<Space> Split(IEnumerable<Space> spaces, Space occupied)
        {
            var result = new List<Space>();
            foreach (Space space in spaces)
            {
                NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                // Edges that touch within Epsilon count as no overlap.
                if (occupied.X >= space.Right - Epsilon
                    || occupied.Right <= space.X + Epsilon
                    || occupied.Y >= space.Top - Epsilon
                    || occupied.Top <= space.Y + Epsilon)
                {
                    result.Add(space);
                    continue;
                }
                if (occupied.X > space.X + Epsilon)
                    result.Add(new Space(space.X, space.Y,
                        occupied.X - space.X, space.Height));
                if (occupied.Right < space.Right - Epsilon)
                    result.Add(new Space(occupied.Right, space.Y,
                        space.Right - occupied.Right, space.Height));
                if (occupied.Y > space.Y + Epsilon)
                    result.Add(new Space(space.X, space.Y,
                        space.Width, occupied.Y - space.Y));
                if (occupied.Top < space.Top - Epsilon)
                    result.Add(new Space(space.X, occupied.Top,
                        space.Width, space.Top - occupied.Top));
            }
            // Any rectangle contained in another is dropped. Because i scans from the end, the
            // later of two identical rectangles is removed, so one copy survives.
            for (int i = result.Count - 1; i >= 0; i--)
                for (int j = 0; j < result.Count; j++)
                {
                    NestingSearchScope.Checkpoint("RectangularBatchOptimizer");
                    if (i == j)
                        continue;
                    Space a = result[i], b = result[j];
                    if (a.X >= b.X - Epsilon && a.Y >= b.Y - Epsilon
                        && a.Right <= b.Right + Epsilon
                        && a.Top <= b.Top + Epsilon)
                    {
                        result.RemoveAt(i);
                        break;
                    }
                }
            return result;
        }

        /// <summary>
        /// Free or occupied rectangle in board coordinates; Right and Top are its far edges.
        /// </summary>
        sealed class Space
        {
            internal Space(double x, double y, double width, double height)
            {
                X = x; Y = y; Width = width; Height = height;
            }
            internal double X { get; }
            internal double Y { get; }
            internal double Width { get; }
            internal double Height { get; }
            internal double Right => X + Width;
            internal double Top => Y + Height;
        }
    }
}
