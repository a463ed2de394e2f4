/*
 * Rearranges the parts of an existing nesting plan, one board at a time, to lower the toolpath
 * seam score from ToolpathSeamQuality. Boards whose usable area is a non-rectangular polygon go
 * through PolygonMainSeamPlanner, shelf re-packing and the local alignment search in AlignLocally.
 * Rectangular boards get only the shelf re-packing. A candidate is kept only when it measures
 * strictly lower and, on polygon boards, PolygonMainSeamPlanner.IsValid accepts it.
 * FindShelfPlacement looks for a shelf position that fits inside a board polygon.
 * QuickToolpathBoard and QuickToolpathReport carry per-board loss and cut figures and turn them
 * into a summary message.
 */
using TortaRia.RecNest.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    internal static class PolygonToolpathOptimizer
    {
        /// <summary>
        /// Tolerance used in every coordinate comparison, so values that differ only by
        /// floating-point noise count as equal.
        /// </summary>
        private const double Epsilon = 1e-9;

        internal static NestingPlan Improve(IReadOnlyList<NestingBoard> boards, PackingOptions options, NestingPlan baseline, bool polygonOnly)
        {
            // Returns the same baseline instance, not a copy.
            if (!options.OptimizeToolpath) return baseline;
            // In polygon-only mode, the whole plan is returned untouched when every board it uses
            // is rectangular. An empty plan also takes this exit.
            if (polygonOnly && !baseline.Placements.Select(placed => placed.BoardIndex).Distinct().Any(index => !QuickToolpathPlanner.IsRectangular(boards[index]))) return baseline;
            var assigned = new List<Placement>();
            int optimizedBoards = 0, movedBoards = 0;
            // Groups come out in order of first appearance, so the result lists placements board
            // by board rather than in the baseline's order.
            foreach (var group in baseline.Placements.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                var board = boards[group.Key];
                bool hasPolygon = board.UsablePolygon != null && !QuickToolpathPlanner.IsRectangular(board);
                // Rectangular boards in polygon-only mode keep their placements exactly.
                if (polygonOnly && !hasPolygon) { assigned.AddRange(group); continue; }
                // Each board is optimized alone as a one-board plan with board index 0. The last
                // AddRange in the loop restores the real index; without that, placements from
                // different boards would collide.
                var local = new NestingPlan(group.Select(placed => new Placement(placed.Part, 0, placed.X, placed.Y, placed.Width, placed.Height, placed.Rotated)).ToArray(), Array.Empty<NestingPart>());
                var localBoards = new[] { board };
                var localPlan = hasPolygon ? PolygonMainSeamPlanner.Improve(board, options, local, 256) : local;
                // Because && binds tighter than ||, the next condition always takes the shelf plan
                // on rectangular boards. On polygon boards it takes the shelf plan only when it
                // scores lower and passes validation.
                var shelves = ThroughCutOptimizer.ImproveShelves(local.Placements.Select(placed => placed.Part).ToArray(), localBoards, options, localPlan);
                if (!hasPolygon || ToolpathSeamQuality.Measure(shelves, options.Spacing).CompareTo(ToolpathSeamQuality.Measure(localPlan, options.Spacing)) < 0 &&
                    PolygonMainSeamPlanner.IsValid(board, options, local, shelves)) localPlan = shelves;
                if (hasPolygon)
                {
                    var aligned = AlignLocally(board, options, localPlan);
                    if (ToolpathSeamQuality.Measure(aligned, options.Spacing).CompareTo(ToolpathSeamQuality.Measure(localPlan, options.Spacing)) < 0 && PolygonMainSeamPlanner.IsValid(board, options, local, aligned)) localPlan = aligned;
                    optimizedBoards++;
                    // The board counts as moved only when its final plan scores strictly lower
                    // than the placements it started with.
                    if (ToolpathSeamQuality.Measure(localPlan, options.Spacing).CompareTo(ToolpathSeamQuality.Measure(local, options.Spacing)) < 0) movedBoards++;
                }
                assigned.AddRange(localPlan.Placements.Select(placed => new Placement(placed.Part, group.Key, placed.X, placed.Y, placed.Width, placed.Height, placed.Rotated)));
            }
            var result = new NestingPlan(assigned, baseline.UnplacedParts.ToArray()) { QuickToolpathReport = baseline.QuickToolpathReport };
            // Whole-plan safety net: a combined result that scores worse than the baseline is
            // replaced by a copy of the baseline. A tie keeps the new result. optimizedBoards is
            // not reset, so the report still records the polygon boards with zero moves.
            if (ToolpathSeamQuality.Measure(result, options.Spacing).CompareTo(ToolpathSeamQuality.Measure(baseline, options.Spacing)) > 0)
            {
                result = new NestingPlan(baseline.Placements.ToArray(), baseline.UnplacedParts.ToArray()) { QuickToolpathReport = baseline.QuickToolpathReport };
                movedBoards = 0;
            }
            // The polygon report is attached only when at least one polygon board was processed.
            if (optimizedBoards > 0) result.PolygonToolpathReport = new PolygonToolpathReport(optimizedBoards, movedBoards, baseline, result, options.Spacing);
            return result;
        }

        /// <summary>
        /// Needs board.UsablePolygon to be non-null. In vertical mode the shelf is a column at X =
        /// origin and the cursor advances along Y; otherwise the roles of X and Y swap. When
        /// creating is false the shelf axis is pinned to origin, so only candidates on the existing
        /// shelf line can pass.
        /// </summary>
        internal static Placement FindShelfPlacement(NestingPart part, int boardIndex, NestingBoard board, PackingOptions options, bool vertical, bool creating, double origin, double cursor,
            double width, double height, bool rotated, double pitch)
        {
            double x = vertical ? origin : cursor, y = vertical ? cursor : origin;
            double maximumX = board.Width - options.ProcessEdge - width, maximumY = board.Height - options.ProcessEdge - height;
            if (!creating)
            {
                if (vertical) maximumX = origin; else maximumY = origin;
            }
            // Returns null when even the starting point is already past the allowed range.
            if (x > maximumX + Epsilon || y > maximumY + Epsilon) return null;
            // Candidates gathered next: the starting point, origins offered by the polygon,
            // vertex-aligned positions, and positions touching polygon edges.
            var candidates = new List<Point2> { new Point2(x, y) };
            candidates.AddRange(board.UsablePolygon.FeasibleRectangleOrigins(width, height, x, y, maximumX, maximumY, Epsilon));
            var points = board.UsablePolygon.Points;
            var coordinates = new HashSet<double> { origin };
            if (creating)
            {
                foreach (var point in points)
                {
                    NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                    double coordinate = vertical ? point.X : point.Y;
                    coordinates.Add(coordinate);
                    coordinates.Add(coordinate - (vertical ? width : height));
                }
            }
            foreach (var value in coordinates)
            {
                NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                // Shelf coordinates outside origin to the maximum are dropped before any edge
                // work.
                if (value < origin - Epsilon || value > (vertical ? maximumX : maximumY) + Epsilon) continue;
                candidates.Add(vertical ? new Point2(value, cursor) : new Point2(cursor, value));
                for (int edge = 0; edge < points.Count; edge++)
                {
                    NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                    var first = points[edge];
                    var second = points[(edge + 1) % points.Count];
                    double start = vertical ? first.X : first.Y;
                    double delta = (vertical ? second.X : second.Y) - start;
                    // Edges with no extent along the shelf axis cannot be crossed by a line of
                    // constant coordinate, and would divide by zero below.
                    if (Math.Abs(delta) <= Epsilon) continue;
                    foreach (double edgeOffset in new double[] { 0, vertical ? width : height })
                    {
                        NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                        // The ratio says where the line at value (the part's near side) or value
                        // plus extent (its far side) crosses the edge. A ratio outside 0 to 1
                        // misses the segment.
                        double ratio = (value + edgeOffset - start) / delta;
                        if (ratio < 0 || ratio > 1) continue;
                        double alternate = (vertical ? first.Y : first.X) + ratio * ((vertical ? second.Y : second.X) - (vertical ? first.Y : first.X));
                        foreach (double cutOffset in new double[] { 0, vertical ? height : width })
                            candidates.Add(vertical ? new Point2(value, alternate - cutOffset) : new Point2(alternate - cutOffset, value));
                    }
                }
            }
            // Candidates are sorted by shelf-axis coordinate and then by cursor coordinate. The
            // first one in that order that passes every check is returned.
            foreach (var candidate in ScopedSearchOrdering.ThenByScoped(ScopedSearchOrdering.OrderByScoped(candidates, point => vertical ? point.X : point.Y, null), point => vertical ? point.Y : point.X, null))
            {
                NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                double current = vertical ? candidate.Y : candidate.X;
                // Snaps the cursor coordinate up to the pitch grid that starts at ProcessEdge. For
                // example, with edge 10 and pitch 25, 47 becomes 10 + ceil(1.48)·25 = 60. The
                // Epsilon keeps 35, which is already on the grid, from rising to 60.
                if (pitch > 0) current = options.ProcessEdge + Math.Ceiling((current - options.ProcessEdge - Epsilon) / pitch) * pitch;
                double px = vertical ? candidate.X : current, py = vertical ? current : candidate.Y;
                // Snapping can push a candidate past the maximum, so the range is checked again
                // here.
                if (px < x - Epsilon || py < y - Epsilon || px > maximumX + Epsilon || py > maximumY + Epsilon) continue;
                var placement = new Placement(part, boardIndex, px, py, width, height, rotated);
                // A fit here means only that the rectangle bounds lie inside the usable polygon.
                if (ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon, placement.Bounds)) return placement;
            }
            return null;
        }

        /// <summary>
        /// Greedy local search: each part is slid along X and then along Y to line up its cut
        /// coordinates with those of other parts. Any strictly better move is kept at once. Plans
        /// with fewer than 2 or more than 128 placements come back unchanged.
        /// </summary>
        internal static NestingPlan AlignLocally(NestingBoard board, PackingOptions options, NestingPlan baseline, bool fullSweep = false)
        {
            if (!options.OptimizeToolpath || baseline.Placements.Count < 2 || baseline.Placements.Count > 128) return baseline;
            NestingPlan current = baseline;
            var currentQuality = ToolpathSeamQuality.Measure(current, options.Spacing);
            int checkedMoves = 0;
            // A full sweep on 40 parts samples 8 targets, for a budget of 40·8·4 = 1280 move
            // checks. With 20 parts it samples 16, giving 20·16·4 = 1280 again. Without a full
            // sweep the budget is fixed at 256.
            int maximumGapSamples = fullSweep && baseline.Placements.Count > 32 ? 8 : 16;
            int budget = fullSweep ? baseline.Placements.Count * maximumGapSamples * 4 : 256;
            // At most two passes. The second pass runs only if the first one improved the plan.
            for (int pass = 0; pass < 2 && checkedMoves < budget; pass++)
            {
                NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                bool improved = false;
                for (int slot = 0; slot < current.Placements.Count && checkedMoves < budget; slot++)
                {
                    foreach (bool vertical in new[] { false, true })
                    {
                        NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                        // In a full sweep, the second pass visits parts in reverse order.
                        int index = fullSweep && pass == 1 ? current.Placements.Count - 1 - slot : slot;
                        var original = current.Placements[index];
                        double current0 = vertical ? original.Y : original.X;
                        // Offsets of this part's own cut lines from its position. For example, a
                        // part at 100 with cuts at 100 and 300 gives offsets 0 and 200. Another
                        // part's cut at 505 then yields the targets 505 and 305.
                        var innerOffsets = ToolpathSeamQuality.CutCoordinates(original, options.Spacing, !vertical).Select(coordinate => coordinate - current0).Distinct().ToArray();
                        // Targets are ranked by distance from the current position, then by value,
                        // and only the nearest maximumGapSamples are tried.
                        var targets = ScopedSearchOrdering.ThenByScoped(ScopedSearchOrdering.OrderByScoped(current.Placements.Where((_, otherIndex) => otherIndex != index)
                            .SelectMany(placed => ToolpathSeamQuality.CutCoordinates(placed, options.Spacing, !vertical)).Distinct().ToArray()
                            .SelectMany(target => innerOffsets.Select(offset => target - offset)).Distinct(), value => Math.Abs(value - current0), null),
                            value => value, null).Take(maximumGapSamples).ToArray();
                        foreach (double target in targets)
                        {
                            NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                            // A zero move is skipped without spending budget.
                            if (Math.Abs(target - current0) <= Epsilon) continue;
                            // Every non-zero target counts toward the budget, including moves
                            // later rejected as invalid.
                            if (checkedMoves++ >= budget) break;
                            var moved = new Placement(original.Part, original.BoardIndex, vertical ? original.X : target, vertical ? target : original.Y, original.Width, original.Height, original.Rotated);
                            if (!ValidMove(moved, index, current.Placements, board, options)) continue;
                            var range = current.Placements.ToArray();
                            range[index] = moved;
                            var candidate = new NestingPlan(range, current.UnplacedParts.ToArray());
                            var quality = ToolpathSeamQuality.Measure(candidate, options.Spacing);
                            // Only a strictly lower score is accepted. After a hit, the search
                            // moves to the next axis, which reads the updated placement.
                            if (quality.CompareTo(currentQuality) >= 0) continue;
                            current = candidate; currentQuality = quality; improved = true;
                            break;
                        }
                    }
                }
                if (!improved) break;
            }
            return current;
        }

        /// <summary>
        /// A move is valid when the part stays within the ProcessEdge margin, lies inside the
        /// polygon if there is one, and stays at least Spacing apart from every other part along
        /// one axis. For example, a part spanning X 0 to 100 with spacing 5 next to a part starting
        /// at X 104 has no X gap, so it needs a Y gap.
        /// </summary>
        private static bool ValidMove(Placement moved, int index, IReadOnlyList<Placement> placements, NestingBoard board, PackingOptions options)
        {
            if (moved.X < options.ProcessEdge - Epsilon || moved.Y < options.ProcessEdge - Epsilon ||
                moved.X + moved.Width > board.Width - options.ProcessEdge + Epsilon || moved.Y + moved.Height > board.Height - options.ProcessEdge + Epsilon ||
                (board.UsablePolygon != null && !ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon, moved.Bounds))) return false;
            for (int otherIndex = 0; otherIndex < placements.Count; otherIndex++)
            {
                NestingSearchScope.Checkpoint("PolygonToolpathOptimizer");
                if (index == otherIndex) continue;
                var other = placements[otherIndex];
                if (!(moved.X + moved.Width + options.Spacing <= other.X + Epsilon || other.X + other.Width + options.Spacing <= moved.X + Epsilon ||
                    moved.Y + moved.Height + options.Spacing <= other.Y + Epsilon || other.Y + other.Height + options.Spacing <= moved.Y + Epsilon)) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Per-board figures for the quick toolpath pass. The lists are wrapped in ReadOnlyCollection
    /// views, so later changes to the passed lists show through.
    /// </summary>
    internal sealed class QuickToolpathBoard
    {
        internal QuickToolpathBoard(int boardIndex, IList<Placement> placements, double paddingArea, double usableArea, bool vertical, IList<double> verticalCuts, IList<double> horizontalCuts, double boardArea)
        {
            BoardIndex = boardIndex;
            Placements = new System.Collections.ObjectModel.ReadOnlyCollection<Placement>(placements);
            // Loss is the board area not covered by parts, floored at zero. For example, parts
            // totalling 600 on a board of 1000 give 40%.
            PaddingArea = paddingArea; LossPercent = Math.Max(0, 1 - placements.Sum(placed => placed.Part.Area) / boardArea) * 100;
            UsableArea = usableArea; Vertical = vertical;
            VerticalCuts = new System.Collections.ObjectModel.ReadOnlyCollection<double>(verticalCuts);
            HorizontalCuts = new System.Collections.ObjectModel.ReadOnlyCollection<double>(horizontalCuts);
        }
        internal int BoardIndex { get; }
        internal IReadOnlyList<Placement> Placements { get; }
        internal double PaddingArea { get; }
        internal double LossPercent { get; }
        internal double UsableArea { get; }
        /// <summary>
        /// Computed on each read. A zero UsableArea gives infinity or NaN rather than an exception.
        /// </summary>
        internal double PaddingPercent { get { return PaddingArea / UsableArea * 100; } }
        internal bool Vertical { get; }
        internal IReadOnlyList<double> VerticalCuts { get; }
        internal IReadOnlyList<double> HorizontalCuts { get; }
    }

    internal sealed class QuickToolpathReport
    {
        internal QuickToolpathReport(IList<QuickToolpathBoard> boards, int fallbackBoards, int allowance, int finalBoardIndex)
        {
            Boards = new System.Collections.ObjectModel.ReadOnlyCollection<QuickToolpathBoard>(boards);
            FallbackBoards = fallbackBoards; Allowance = allowance; FinalBoardIndex = finalBoardIndex;
        }
        internal IReadOnlyList<QuickToolpathBoard> Boards { get; }
        internal int FallbackBoards { get; }
        internal int Allowance { get; }
        internal int FinalBoardIndex { get; }
        /// <summary>
        /// Builds a Chinese summary. It counts the boards with a straight-through first cut and the
        /// single-part boards, and gives the highest loss among boards other than the final one
        /// against the Allowance limit.
        /// </summary>
        internal string Message
        {
            get
            {
                // Empty text when there is neither a board nor a fallback board to report.
                if (Boards.Count + FallbackBoards == 0) return string.Empty;
                // The final board is exempt from the loss limit. DefaultIfEmpty makes the maximum
                // 0 when only the final board is listed.
                double maximum = Boards.Where(board => board.BoardIndex != FinalBoardIndex).Select(board => board.LossPercent).DefaultIfEmpty().Max();
                string result = "快速并排刀路优化：" + Boards.Count(board => board.VerticalCuts.Count + board.HorizontalCuts.Count > 0) +
                    " 张板具有直通首刀；" + Boards.Count(board => board.Placements.Count == 1) +
                    " 张单件板；非末板总损耗最高 " + maximum.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%（上限 " + Allowance + "%，最后使用板豁免）。";
                // Adds a note that the fallback boards kept their ordinary layout and their cut
                // order needs a manual check.
                if (FallbackBoards > 0) result += "另有 " + FallbackBoards + " 张板未满足单板总损耗上限或直通首刀条件，保留普通排布，需人工检查切割顺序。";
                return result;
            }
        }
    }
}
