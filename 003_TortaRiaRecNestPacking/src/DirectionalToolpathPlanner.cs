/*
 * Places rectangular parts onto boards by repeated greedy passes. Plan sorts the parts several
 * ways and fills boards one by one through FillBoard and Find; Find scans candidate positions from
 * Coordinates and checks each with Inside and Compatible. The best plan by Better is then compared
 * with a grid planner's plan and repacked from the last board backwards. Compatible enforces
 * spacing and, depending on the options, shared rows or columns, strip trimming or guillotine
 * cuttability. FillBoard removes placed parts from the list it is given, so that list ends up
 * holding the unplaced parts. PlanGrain repeats Plan over several groupings of grain sources and
 * keeps the best expanded plan.
 */
namespace TortaRia.RecNest.Packing;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TortaRia.RecNest.Geometry;

internal static class DirectionalToolpathPlanner
{
    /// <summary>
    /// Tolerance for every coordinate and area comparison, so edges that meet within 1e-7 count as
    /// touching rather than overlapping.
    /// </summary>
    private const double Epsilon = 1e-7;

    internal static NestingPlan Plan(
        IReadOnlyList<NestingPart> parts,
        IReadOnlyList<NestingBoard> boards,
        PackingOptions options)
    {
        NestingPlan? best = null;
        // Optimal mode and guillotine cuts try 8 orderings; otherwise 4. Ordering % 4 picks the
        // sort priority, and orderings 4 and up also search positions in gaps between placed parts.
        int layouts = options.Mode == PackingMode.Optimal || options.AllowGuillotineCuts ? 8 : 4;
        for (int ordering = 0; ordering < layouts; ordering++)
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            // Sort key is the ordering's priority descending, then area descending, then
            // SourceIndex ascending, so each ordering is deterministic; ordering 0 is plain
            // largest-area-first.
            var remaining = ScopedSearchOrdering.ThenByScoped<NestingPart, int>(
                    ScopedSearchOrdering.ThenByDescendingScoped<NestingPart, double>(
                        ScopedSearchOrdering.OrderByDescendingScoped<NestingPart, double>(parts,
                            part => Priority(part, ordering % 4), null),
                        part => part.Area, null),
                    part => part.SourceIndex, null)
                .ToList();
            var placed = new List<Placement>();
            // Only the first ordering runs without a candidate budget; each later ordering gets
            // 2,000,000 candidate checks shared across all its boards.
            int budget = ordering == 0 ? int.MaxValue : 2_000_000;
            // Boards are filled in index order, and a board is only used for parts the earlier
            // boards left in remaining.
            for (int boardIndex = 0; boardIndex < boards.Count && remaining.Count > 0 && budget > 0; boardIndex++)
                placed.AddRange(FillBoard(remaining, boardIndex, boards[boardIndex], options, ordering, ref budget));
            // FillBoard has removed every placed part from remaining, so it now holds exactly the
            // unplaced parts.
            var candidate = new NestingPlan(placed, remaining);
            // Better returns false on a full tie, so the earliest ordering keeps its place.
            if (best is null || Better(candidate, best, options.AllowGuillotineCuts)) best = candidate;
        }

        // The grid planner's plan may be null and is only adopted after IsValid rechecks all of
        // its placements against the same rules.
        var grid = DirectionalGridPlanner.Plan(parts, boards, options);
        if (grid is not null && IsValid(grid, boards, options) &&
            (best is null || Better(grid, best, options.AllowGuillotineCuts)))
            best = grid;

        // Repacking tries the same number of orderings as the first pass.
        best = RepackBoards(best!, boards, options, layouts);
        return options.AllowGuillotineCuts
            ? FlexibleCandidateOptimizer.Improve(parts, boards, options, best)
            : best;
    }

    /// <summary>
    /// Places parts from remaining onto one empty board in list order, removing each placed part
    /// from remaining and returning the new placements. The budget is shared with the caller, and
    /// the loop stops once it is spent.
    /// </summary>
    private static List<Placement> FillBoard(
        List<NestingPart> remaining,
        int boardIndex,
        NestingBoard board,
        PackingOptions options,
        int ordering,
        ref int budget)
    {
        var placed = new List<Placement>();
        // Size-and-rotation keys that failed since the last successful placement, so later parts
        // with identical dimensions skip the costly Find.
        var failed = new HashSet<Tuple<double, double, bool>>();
        for (int i = 0; i < remaining.Count && budget > 0; )
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            var part = remaining[i];
            var key = Tuple.Create(part.Width, part.Height, part.CanRotate);
            var found = failed.Contains(key) ? null : Find(part, boardIndex, board, placed, options, ordering, ref budget);
            if (found is null)
            {
                failed.Add(key);
                i++;
                continue;
            }
            placed.Add(found);
            // RemoveAt shifts the next part into slot i, so i is not advanced.
            remaining.RemoveAt(i);
            // A new placement adds new candidate coordinates in Coordinates, so shapes that failed
            // before may now fit and are retried.
            failed.Clear();
            // With guillotine cuts the scan restarts from the first remaining part, so larger
            // parts skipped earlier get another try; otherwise only later parts are tried on this
            // board.
            if (options.AllowGuillotineCuts) i = 0;
        }
        return placed;
    }

    /// <summary>
    /// Walks boards from last to first, laying each board out again from scratch with its own parts
    /// plus the unplaced ones. A new layout replaces the board only if it keeps all of the board's
    /// original parts and places strictly more parts. The walk stops once nothing is unplaced.
    /// </summary>
    private static NestingPlan RepackBoards(
        NestingPlan plan,
        IReadOnlyList<NestingBoard> boards,
        PackingOptions options,
        int attempts)
    {
        for (int boardIndex = boards.Count - 1; boardIndex >= 0 && plan.UnplacedParts.Count > 0; boardIndex--)
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            // Parts currently on this board; every one of them must come back in any accepted
            // repack.
            var existing = plan.Placements.Where(placed => placed.BoardIndex == boardIndex)
                .Select(placed => placed.Part).ToList();
            List<Placement>? best = null;
            for (int ordering = 0; ordering < attempts; ordering++)
            {
                NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
                var pool = ScopedSearchOrdering.ThenByScoped<NestingPart, int>(
                        ScopedSearchOrdering.ThenByDescendingScoped<NestingPart, double>(
                            ScopedSearchOrdering.OrderByDescendingScoped<NestingPart, double>(
                                existing.Concat(plan.UnplacedParts),
                                part => Priority(part, ordering % 4), null),
                            part => part.Area, null),
                        part => part.SourceIndex, null)
                    .ToList();
                // Each repack attempt gets a fresh budget, independent of the budgets used in
                // Plan.
                int budget = 2_000_000;
                // FillBoard starts from an empty placement list, so the whole board is laid out
                // anew, and it removes the parts it places from pool.
                var repacked = FillBoard(pool, boardIndex, boards[boardIndex], options, ordering, ref budget);
                // A part of existing still left in pool means it was dropped, so the attempt is
                // rejected, as is one that does not beat the current count. Example: 3 parts on
                // the board and a repack placing 4 that include all 3 is accepted.
                if (repacked.Count <= existing.Count || existing.Any(part => pool.Contains(part))) continue;
                // Among accepted attempts the one placing the most parts wins; count decides
                // rather than area, and ties keep the earlier ordering.
                if (best is null || repacked.Count > best.Count) best = repacked;
            }
            if (best is null) continue;
            var placedParts = new HashSet<NestingPart>(best.Select(placed => placed.Part));
            // The board's old placements are swapped for the new layout and the newly placed parts
            // leave the unplaced list; other boards keep their placements.
            plan = new NestingPlan(plan.Placements.Where(placed => placed.BoardIndex != boardIndex).Concat(best).ToList(),
                plan.UnplacedParts.Where(part => !placedParts.Contains(part)).ToList());
        }
        return plan;
    }

    /// <summary>
    /// Tries each unplaced part of source, largest area first, on the first board where a first-fit
    /// Find succeeds, leaving existing placements where they are; parts that fit nowhere stay
    /// unplaced.
    /// </summary>
    internal static NestingPlan Fill(NestingPlan source, IReadOnlyList<NestingBoard> boards, PackingOptions options)
    {
        var placements = source.Placements.ToList();
        var remaining = ScopedSearchOrdering.ThenByScoped<NestingPart, int>(
                ScopedSearchOrdering.OrderByDescendingScoped<NestingPart, double>(source.UnplacedParts,
                    part => part.Area, null),
                part => part.SourceIndex, null)
            .ToList();
        // One budget of 2,000,000 checks covers all parts and boards; once it is spent, no further
        // board is tried for any part.
        int budget = 2_000_000;
        // Iterates over a copy because placed parts are removed from remaining inside the loop.
        foreach (var part in remaining.ToArray())
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            for (int boardIndex = 0; boardIndex < boards.Count && budget > 0; boardIndex++)
            {
                NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
                var current = placements.Where(item => item.BoardIndex == boardIndex).ToArray();
                // Ordering 0 makes Find take the first fitting position per orientation and skip
                // gap coordinates.
                var result = Find(part, boardIndex, boards[boardIndex], current, options, 0, ref budget);
                if (result is null) continue;
                placements.Add(result);
                remaining.Remove(part);
                break;
            }
        }
        return new NestingPlan(placements, remaining);
    }

    /// <summary>
    /// The plan built from the layout GrainLayout.Create gives for size 1 is the baseline. Each
    /// further grouping is planned, expanded back, and kept if it is valid and
    /// LegacyGrainPriorityPlanner.Better prefers it. Finally a grid plan built from the sources is
    /// compared. Timings go to timingReport when one is given.
    /// </summary>
    internal static NestingPlan PlanGrain(
        IReadOnlyList<GrainSource> sources,
        IReadOnlyList<NestingBoard> boards,
        PackingOptions options,
        Action<string>? timingReport = null)
    {
        var time = timingReport is null ? null : System.Diagnostics.Stopwatch.StartNew();
        var singleLayout = GrainLayout.Create(sources, options.Spacing, 1);
        var limitedBest = singleLayout.Expand(Plan(singleLayout.Parts, boards, options));
        double singlesMs = time?.Elapsed.TotalMilliseconds ?? 0;
        double tryMs = 0, compareMs = 0;
        int tried = 0, skipped = 0;
        // Candidate groupings are the sizes int.MaxValue, 9, 6, 4, 3 and 2 plus the board-fit
        // groupings; the sequence is lazy, so building each layout happens inside the loop below.
        var candidates = new[] { int.MaxValue, 9, 6, 4, 3, 2 }.Select(size => GrainLayout.Create(sources, options.Spacing, size))
            .Concat(GrainBoardFitLayout.Candidates(sources, boards, options, options.AllowRotation));
        var triedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layout in candidates)
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            // Layouts with as many parts as the baseline, and partitions whose key was already
            // tried, are skipped; HashSet.Add returns false for a repeated key.
            if (layout.Parts.Count == singleLayout.Parts.Count || !triedKeys.Add(GrainBoardFitLayout.PartitionKey(layout)))
            {
                skipped++;
                continue;
            }
            tried++;
            NestingSearchScope.Report($"{nameof(DirectionalToolpathPlanner)} · grouping {tried}, groups {layout.Parts.Count}", 0, 0);
            var layoutStart = time?.Elapsed.TotalMilliseconds ?? 0;
            var candidate = layout.Expand(Plan(layout.Parts, boards, options));
            var candidateEnd = time?.Elapsed.TotalMilliseconds ?? 0;
            tryMs += candidateEnd - layoutStart;
            // A candidate must be valid either with its group members as placed or with each group
            // merged into its bounding box.
            if (IsValidWithGrainGroups(candidate, boards, options) && LegacyGrainPriorityPlanner.Better(candidate, limitedBest, sources, options.Spacing))
                limitedBest = candidate;
            compareMs += (time?.Elapsed.TotalMilliseconds ?? 0) - candidateEnd;
        }
        double preGridMs = time?.Elapsed.TotalMilliseconds ?? 0;
        var gridResult = DirectionalGridPlanner.Plan(sources.Select(source => source.Part).ToArray(), boards,
            options, sources);
        double gridMs = time?.Elapsed.TotalMilliseconds ?? 0;
        if (gridResult is not null && IsValid(gridResult, boards, options))
        {
            // The grid plan can also win without Better when it leaves no more unplaced parts or
            // area, uses no more boards and keeps more grain neighbours adjacent.
            bool noMoreUnplaced = gridResult.UnplacedParts.Count <= limitedBest.UnplacedParts.Count &&
                gridResult.UnplacedParts.Sum(part => part.Area) <= limitedBest.UnplacedParts.Sum(part => part.Area) + Epsilon;
            bool fewerBoards = gridResult.Placements.Select(item => item.BoardIndex).Distinct().Count() <=
                limitedBest.Placements.Select(item => item.BoardIndex).Distinct().Count();
            bool keepsMoreNeighbours = DirectionalGridPlanner.CountGrainAdjacency(gridResult, sources, options.Spacing) >
                DirectionalGridPlanner.CountGrainAdjacency(limitedBest, sources, options.Spacing);
            if (LegacyGrainPriorityPlanner.Better(gridResult, limitedBest, sources, options.Spacing) ||
                noMoreUnplaced && fewerBoards && keepsMoreNeighbours)
                limitedBest = gridResult;
        }
        // The null-conditional call skips evaluating its arguments when timingReport is null, so
        // time is non-null whenever time! runs. The layouts figure is the pre-grid time left after
        // the singles, the grouped planning and the comparisons.
        timingReport?.Invoke(string.Format(CultureInfo.InvariantCulture,
        "singles={0:F1} ms; layouts={1:F1} ms; grouped={2:F1} ms; compare={3:F1} ms; grid={4:F1} ms; gridCompare={5:F1} ms; tried={6}; skipped={7}",
        singlesMs, preGridMs - singlesMs - tryMs - compareMs, tryMs, compareMs,
        gridMs - preGridMs, time!.Elapsed.TotalMilliseconds - gridMs, tried, skipped));
        return limitedBest;
    }

    /// <summary>
    /// Replaces the placements on a board that share a SpacingGroupId with one non-rotated
    /// placement covering their bounding box, built from the group id and the lowest member
    /// SourceIndex. Ungrouped placements and single-member groups pass through unchanged. Example:
    /// members at (10,10) 50×20 and (60,10) 30×20 become one 80×20 part at (10,10).
    /// </summary>
    internal static NestingPlan CollapseGrainGroups(NestingPlan plan)
    {
        var collapsed = new List<Placement>();
        // All ungrouped placements share the null key, and the check below copies them unchanged.
        foreach (var group in plan.Placements.GroupBy(placed => placed.Part.SpacingGroupId is null
            ? null : Tuple.Create(placed.BoardIndex, placed.Part.SpacingGroupId)))
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            var members = group.ToArray();
            if (group.Key is null || members.Length < 2) { collapsed.AddRange(members); continue; }
            double x = members.Min(placed => placed.X), y = members.Min(placed => placed.Y);
            double width = members.Max(placed => placed.X + placed.Width) - x;
            double height = members.Max(placed => placed.Y + placed.Height) - y;
            var part = new NestingPart(group.Key.Item2, members.Min(placed => placed.Part.SourceIndex),
                width, height, false);
            collapsed.Add(new Placement(part, group.Key.Item1, x, y, width, height, false));
        }
        return new NestingPlan(collapsed, plan.UnplacedParts.ToList());
    }

    // A grouping is an accounting device.  It is valid when its members use the layout's own
    // zero spacing; it is also valid when the equivalent merged dimensions are tested against
    // the ordinary physical spacing after grouping has been removed.
    internal static bool IsValidWithGrainGroups(
        NestingPlan plan, IReadOnlyList<NestingBoard> boards, PackingOptions options) =>
        IsValid(plan, boards, options) || IsValid(CollapseGrainGroups(plan), boards, options);

    /// <summary>
    /// Replays each board's placements in order, requiring each one to lie inside the board and be
    /// compatible with those before it; an empty plan is valid.
    /// </summary>
    internal static bool IsValid(NestingPlan plan, IReadOnlyList<NestingBoard> boards, PackingOptions options)
    {
        foreach (var group in plan.Placements.GroupBy(placed => placed.BoardIndex))
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            var placed = new List<Placement>();
            foreach (var item in group)
            {
                NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
                if (!Inside(item, boards[group.Key], options) || !Compatible(item, placed, options)) return false;
                placed.Add(item);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the placement of part on this board that keeps the used area from ProcessEdge to the
    /// farthest edges smallest, or null if none fits. Orderings below 4 take the first fit in scan
    /// order for each orientation. Orderings 4 and up scan every candidate until the budget or the
    /// cap of 4096 compatible candidates runs out.
    /// </summary>
    private static Placement? Find(
        NestingPart part,
        int boardIndex,
        NestingBoard board,
        IReadOnlyList<Placement> placed,
        PackingOptions options,
        int ordering,
        ref int budget)
    {
        Placement? best = null;
        double bestArea = double.PositiveInfinity;
        // Current extents of the used area; an empty board starts at ProcessEdge, so its first
        // part is scored by its own size.
        double currentWidth = placed.Select(member => member.X + member.Width).DefaultIfEmpty(options.ProcessEdge).Max();
        double currentHeight = placed.Select(member => member.Y + member.Height).DefaultIfEmpty(options.ProcessEdge).Max();
        // A second, rotated orientation is tried only when both the options and the part allow
        // rotation.
        for (int orientation = 0; orientation < (options.AllowRotation && part.CanRotate ? 2 : 1); orientation++)
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            double width = orientation == 0 ? part.Width : part.Height;
            double height = orientation == 0 ? part.Height : part.Width;
            var xs = Coordinates(placed, board, options, width, false, ordering >= 4);
            var ys = Coordinates(placed, board, options, height, true, ordering >= 4);
            // A Vertical restriction, or both restrictions on odd orderings, makes the outer loop
            // walk x values so y varies fastest; otherwise the outer loop walks y values and x
            // varies fastest.
            bool yFirst = options.Restriction == ToolpathRestriction.Vertical ||
                (options.Restriction == (ToolpathRestriction.Horizontal | ToolpathRestriction.Vertical) && ordering % 2 == 1);
            var first = yFirst ? xs : ys;
            var second = yFirst ? ys : xs;
            bool foundInPrimary = false;
            int accepted = 0;
            foreach (var firstValue in first)
            {
                NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            foreach (var secondValue in second)
            {
                NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
                var candidate = new Placement(part, boardIndex, yFirst ? firstValue : secondValue,
                    yFirst ? secondValue : firstValue, width, height, orientation != 0);
                // Gap-exploring orderings charge the budget for every candidate, first-fit
                // orderings only for compatible ones; once the budget runs out, the best placement
                // found so far is returned.
                if (ordering >= 4 && --budget < 0) return best;
                if (!Compatible(candidate, placed, options)) continue;
                if (ordering < 4 && --budget < 0) return best;
                // At most 4096 compatible candidates are examined per call, across both
                // orientations.
                if (++accepted > 4096) return best;
                if (!Inside(candidate, board, options)) continue;
                // The score is the area from ProcessEdge to the farthest right and top edges once
                // the candidate is added. Example: edge 10, extents 110×60, and a 50×40 part at
                // (110,10) give (160−10)×(60−10) = 7500.
                double area = (Math.Max(currentWidth, candidate.X + width) - options.ProcessEdge) *
                              (Math.Max(currentHeight, candidate.Y + height) - options.ProcessEdge);
                // Only an improvement larger than Epsilon replaces best, so earlier candidates win
                // ties.
                if (area < bestArea - Epsilon) { best = candidate; bestArea = area; }
                foundInPrimary = true;
                if (ordering < 4) break;
            }
            // First-fit orderings stop this orientation at the first inside position; the rotated
            // orientation is still tried, and the smaller score is kept.
            if (foundInPrimary && ordering < 4) break;
            }
        }
        return best;
    }

    /// <summary>
    /// Builds sorted, distinct start positions along one axis for a part of the given size: the
    /// edge margin, each member's start, each member's far edge plus spacing, and polygon vertices
    /// with their size-shifted values. Only values that keep the part within the margins survive.
    /// </summary>
    private static double[] Coordinates(IReadOnlyList<Placement> placed, NestingBoard board, PackingOptions options,
        double size, bool vertical, bool exploreGaps = false)
    {
        var values = new SortedSet<double> { options.ProcessEdge };
        foreach (var member in placed)
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            double start = vertical ? member.Y : member.X;
            values.Add(start);
            values.Add(start + (vertical ? member.Height : member.Width) + options.Spacing);
            if (exploreGaps)
            {
                // Gap search adds positions ending spacing before a member and positions aligned
                // with a member's far edge.
                values.Add(start - size - options.Spacing);
                values.Add(start + (vertical ? member.Height : member.Width) - size);
            }
        }
        if (board.UsablePolygon is not null)
            foreach (var point in board.UsablePolygon.Points)
            {
                NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
                double value = vertical ? point.Y : point.X;
                values.Add(value);
                values.Add(value - size);
            }
        // Largest start that keeps the part inside the far margin. Example: board width 1000, edge
        // 10 and size 200 give 790.
        double limit = (vertical ? board.Height : board.Width) - options.ProcessEdge - size;
        if (exploreGaps) values.Add(limit);
        // In the strict row or column mode, a y value is kept only if it clears every member's y
        // span by spacing or repeats that span exactly, matching the row rule in Compatible; x
        // values follow the column rule the same way.
        bool constrained = !options.AllowStripTrimming && !options.AllowGuillotineCuts &&
            (options.Restriction & (vertical ? ToolpathRestriction.Horizontal : ToolpathRestriction.Vertical)) != 0;
        return values.Where(value => value >= options.ProcessEdge - Epsilon && value <= limit + Epsilon &&
            (!constrained || placed.All(member => Separated(value, size,
                vertical ? member.Y : member.X, vertical ? member.Height : member.Width, options.Spacing) ||
                Same(value, size, vertical ? member.Y : member.X, vertical ? member.Height : member.Width))))
        .ToArray();
    }

    /// <summary>
    /// True when the rectangle stays within the ProcessEdge margin on all four sides, within
    /// Epsilon, and inside the usable polygon when the board has one.
    /// </summary>
    private static bool Inside(Placement placed, NestingBoard board, PackingOptions options)
    {
        return placed.X >= options.ProcessEdge - Epsilon && placed.Y >= options.ProcessEdge - Epsilon &&
            placed.X + placed.Width <= board.Width - options.ProcessEdge + Epsilon &&
            placed.Y + placed.Height <= board.Height - options.ProcessEdge + Epsilon &&
            (board.UsablePolygon is null || ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon, placed.Bounds));
    }

    /// <summary>
    /// Requires the candidate to be at least spacing apart on one axis from each member. Without
    /// strip trimming or guillotine cuts, the Horizontal flag forces any part overlapping in y onto
    /// the exact same row, and the Vertical flag does the same for columns. The whole set must then
    /// pass the guillotine or strip check when either is enabled.
    /// </summary>
    private static bool Compatible(Placement candidate, IEnumerable<Placement> placed, PackingOptions options)
    {
        foreach (var other in placed)
        {
            NestingSearchScope.Checkpoint(nameof(DirectionalToolpathPlanner));
            bool separatedX = Separated(candidate.X, candidate.Width, other.X, other.Width, options.Spacing);
            bool separatedY = Separated(candidate.Y, candidate.Height, other.Y, other.Height, options.Spacing);
            if (!separatedX && !separatedY) return false;
            if (!options.AllowStripTrimming && !options.AllowGuillotineCuts &&
                (options.Restriction & ToolpathRestriction.Horizontal) != 0 && !separatedY &&
                !Same(candidate.Y, candidate.Height, other.Y, other.Height)) return false;
            if (!options.AllowStripTrimming && !options.AllowGuillotineCuts &&
                (options.Restriction & ToolpathRestriction.Vertical) != 0 && !separatedX &&
                !Same(candidate.X, candidate.Width, other.X, other.Width)) return false;
        }
        // The guillotine check runs on all placed bounds plus the candidate; its boolean argument
        // is false only when Restriction is exactly Vertical.
        if (options.AllowGuillotineCuts)
            return GuillotineCutPlan.CanCut(placed.Select(item => item.Bounds).Concat(new[] { candidate.Bounds }),
                options.Spacing, options.Restriction != ToolpathRestriction.Vertical, Epsilon);
        if (!options.AllowStripTrimming) return true;
        var members = placed.Concat(new[] { candidate }).ToArray();
        // With strip trimming, the set must split into valid strips in at least one direction
        // whose restriction flag is set.
        return (options.Restriction & ToolpathRestriction.Horizontal) != 0 && HasStrips(members, options.Spacing, true) ||
            (options.Restriction & ToolpathRestriction.Vertical) != 0 && HasStrips(members, options.Spacing, false);
    }

    /// <summary>
    /// Groups members into strips along one axis (rows when horizontal) and requires the members
    /// within each strip to be at least spacing apart across it. A member joins the current strip
    /// when it starts less than spacing after the strip's farthest end so far.
    /// </summary>
    private static bool HasStrips(Placement[] members, double spacing, bool horizontal)
    {
        double Start(Placement member) => horizontal ? member.Y : member.X;
        double End(Placement member) => Start(member) + (horizontal ? member.Height : member.Width);
        double Cross(Placement member) => horizontal ? member.X : member.Y;
        double CrossEnd(Placement member) => Cross(member) + (horizontal ? member.Width : member.Height);
        var ordered = members.OrderBy(Start).ThenBy(End).ToArray();
        for (int first = 0; first < ordered.Length; )
        {
            NestingSearchScope.Checkpoint("DirectionalStripTrimming");
            int final = first + 1;
            double boundary = End(ordered[first]);
            // Example: spacing 5 and a strip ending at 40; a member starting at 44 joins it, while
            // one starting at 45 begins a new strip.
            while (final < ordered.Length && Start(ordered[final]) < boundary + Math.Max(0, spacing - Epsilon))
            {
                boundary = Math.Max(boundary, End(ordered[final]));
                final++;
            }
            var strip = ordered.Skip(first).Take(final - first).OrderBy(Cross).ToArray();
            for (int item = 1; item < strip.Length; item++)
                if (Cross(strip[item]) < CrossEnd(strip[item - 1]) + Math.Max(0, spacing - Epsilon)) return false;
            first = final;
        }
        return true;
    }

    /// <summary>
    /// True when the two spans leave at least spacing between them, in either order. Example: span
    /// 0..100 with spacing 5 clears a span starting at 105 but not one starting at 104.
    /// </summary>
    private static bool Separated(double first, double firstSize, double second, double secondSize, double spacing) =>
        first + firstSize + spacing <= second + Epsilon || second + secondSize + spacing <= first + Epsilon;

    /// <summary>
    /// Same start and same size within Epsilon, so the two parts share a row or column exactly.
    /// </summary>
    private static bool Same(double first, double firstSize, double second, double secondSize) =>
        Math.Abs(first - second) <= Epsilon && Math.Abs(firstSize - secondSize) <= Epsilon;

    /// <summary>
    /// Sort priority for ordering modulo 4: 1 is the longest side, 2 the height, 3 the width, and 0
    /// the area.
    /// </summary>
    private static double Priority(NestingPart part, int ordering) => ordering switch
    {
        1 => Math.Max(part.Width, part.Height),
        2 => part.Height,
        3 => part.Width,
        _ => part.Area
    };

    /// <summary>
    /// Ranks plans by fewer unplaced parts, then less unplaced area, then fewer boards used; with
    /// materialFirst, more placed area is compared first. A full tie returns false.
    /// </summary>
    private static bool Better(NestingPlan candidate, NestingPlan current, bool materialFirst = false)
    {
        double candidatePlaced = candidate.Placements.Sum(placed => placed.Part.Area);
        double currentPlaced = current.Placements.Sum(placed => placed.Part.Area);
        if (materialFirst && Math.Abs(candidatePlaced - currentPlaced) > Epsilon) return candidatePlaced > currentPlaced;
        if (candidate.UnplacedParts.Count != current.UnplacedParts.Count) return candidate.UnplacedParts.Count < current.UnplacedParts.Count;
        double candidateRemaining = candidate.UnplacedParts.Sum(part => part.Area);
        double currentRemaining = current.UnplacedParts.Sum(part => part.Area);
        if (Math.Abs(candidateRemaining - currentRemaining) > Epsilon) return candidateRemaining < currentRemaining;
        return candidate.Placements.Select(placed => placed.BoardIndex).Distinct().Count() <
               current.Placements.Select(placed => placed.BoardIndex).Distinct().Count();
    }
}
