/*
 * Builds a grain-aware nesting plan and returns whichever candidate the comparison helpers prefer.
 * Plan takes a base plan from DirectionalToolpathPlanner when a toolpath restriction is set, or
 * otherwise from PlanUnrestricted. PlanUnrestricted packs grouped layouts with LinkRectNestEngine,
 * expands them, refills them, and then runs toolpath, utilization and grid passes in that order.
 * WithBoardFit then tries an alternative plan that keeps source positions, optionally repaired by
 * MakeCuttable so every board is guillotine-cuttable. GrainPlacedToolpathOptimizer collapses each
 * board's spacing groups into rigid rectangles, re-optimizes them, and restores the members only
 * when seam quality improves.
 */
using TortaRia.RecNest.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// Grain-aware optimization of nesting plans over a sequence of boards.
    /// </summary>
    public static class GrainOptimizer
    {
        /// <summary>
        /// Convenience overload that passes no timing reporter.
        /// </summary>
        public static NestingPlan Plan(
            IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options) => Plan(sources, boards, options, null);

        public static NestingPlan Plan(
            IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            Action<string> timingReport)
        {
            // All three arguments are required; the null checks run before either planning branch.
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            if (boards == null) throw new ArgumentNullException(nameof(boards));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // The timing reporter reaches only DirectionalToolpathPlanner; the unrestricted branch
            // never uses it.
            if (options.HasToolpathRestriction)
                return WithBoardFit(
                    DirectionalToolpathPlanner.PlanGrain(sources, boards, options, timingReport),
                    sources,
                    boards,
                    options);
            return WithBoardFit(PlanUnrestricted(sources, boards, options), sources, boards, options);
        }

        /// <summary>
        /// Returns best unchanged whenever the inputs fail the guards below or the board-fit plan
        /// loses the final comparison; best may be null, in which case a valid fit wins outright.
        /// </summary>
        static NestingPlan WithBoardFit(
            NestingPlan best,
            IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Board fit runs only for 1 to 4096 sources, at most 1024 boards, quantities of
            // exactly 1 and ordinally unique SourceIds; uniqueness matters because the SourceId
            // dictionaries below would throw on duplicates.
            if (sources.Count == 0 || sources.Count > 4096 || boards.Count > 1024 ||
                sources.Any(source => source.Quantity != 1) ||
                sources.Select(source => source.Part.SourceId).Distinct(StringComparer.Ordinal).Count() != sources.Count)
                return best;
            // Sweep over sources sorted by X to find any pair whose source rectangles overlap.
            var overlappingSources = new HashSet<int>();
            var byX = Enumerable.Range(0, sources.Count)
                .OrderBy(index => sources[index].SourceBounds.X).ToArray();
            for (int position = 0; position < byX.Length; position++)
                for (int other = position + 1; other < byX.Length; other++)
                {
                    var left = sources[byX[position]].SourceBounds;
                    var right = sources[byX[other]].SourceBounds;
                    // Because later entries start at an X no smaller than right.X, once right
                    // begins at or past left's right edge no later source can overlap left in X.
                    if (right.X >= left.X + left.Width) break;
                    // An overlap must exceed 0.01 on both axes, so touching edges and slivers do
                    // not count; for example, left at X 0 with width 100 and right at X 99.995
                    // overlap by only 0.005.
                    if (Math.Min(left.X + left.Width, right.X + right.Width) - Math.Max(left.X, right.X) > 0.01 &&
                        Math.Min(left.Y + left.Height, right.Y + right.Height) - Math.Max(left.Y, right.Y) > 0.01)
                    {
                        overlappingSources.Add(byX[position]);
                        overlappingSources.Add(byX[other]);
                    }
                }
            // Overlapping sources are moved to a loose row far to the right at the smallest source
            // Y. Example: if the rightmost source edge is 500, the first moved part of width 50
            // goes to x 100500 and the next to 200550.
            double looseX = sources.Max(source => source.SourceBounds.X + source.SourceBounds.Width) + 100000;
            double looseY = sources.Min(source => source.SourceBounds.Y);
            var parts = sources.Select((source, index) =>
            {
                double x = source.SourceBounds.X, y = source.SourceBounds.Y;
                if (overlappingSources.Contains(index))
                {
                    x = looseX;
                    looseX += source.SourceBounds.Width + 100000;
                    y = looseY;
                }
                return new XgaNestingPart(source.Part.SourceId, source.Part.SourceIndex,
                    source.Part.Width, source.Part.Height, source.Part.CanRotate, x, y,
                    source.Part.Identifier);
            }).ToArray();
            // Without a toolpath restriction, the engine callback packs in PackingMode.Optimized
            // with the other listed settings copied; PlanBoardFitPreserve itself still receives
            // the original options.
            var planning = options.HasToolpathRestriction
                ? options
                : new PackingOptions(options.ProcessEdge, options.Spacing, options.Ordering,
                    PackingMode.Optimized, options.AllowRotation,
                    options.MinimumReusableRemnantAreaSquareMeters);
            var fit = XgaGrainPlanner.PlanBoardFitPreserve(
                parts, boards, options,
                (values, targetBoards) => new LinkRectNestEngine().Plan(values, targetBoards, planning));
            // Maps each SourceId back to the caller's original part, so placements and unplaced
            // parts report the input objects rather than the rebuilt XgaNestingPart values.
            var byId = sources.ToDictionary(
                source => source.Part.SourceId,
                source => source.Part,
                StringComparer.Ordinal);
            // Unplaced parts are restored without any spacing group id, while placements keep the
            // group id assigned during fitting (see Restore).
            fit = new NestingPlan(fit.Placements.Select(placed => new Placement(
                Restore(placed.Part, byId), placed.BoardIndex, placed.X, placed.Y,
                placed.Width, placed.Height, placed.Rotated)).ToList(),
                fit.UnplacedParts.Select(part => byId[part.SourceId]).ToList());
            if (options.AllowGuillotineCuts) fit = MakeCuttable(fit, boards, planning);
            // A restricted plan that breaks its grain groups is discarded in favour of best.
            if (options.HasToolpathRestriction && !DirectionalToolpathPlanner.IsValidWithGrainGroups(fit, boards, options))
                return best;
            return best == null || LegacyGrainPriorityPlanner.Better(fit, best, sources, options.Spacing)
                ? fit : best;
        }

        /// <summary>
        /// Per board, drops the smallest removable parts until the board is guillotine-cuttable,
        /// falls back to row alignment, and otherwise clears the board; the dropped parts are then
        /// repacked onto boards left empty.
        /// </summary>
        static NestingPlan MakeCuttable(
            NestingPlan plan,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Counts placements per (board, spacing group), so the whole predicate can tell real
            // multi-part groups from lone group members.
            var groupSizes = plan.Placements
                .Where(placed => placed.Part.SpacingGroupId != null)
                .GroupBy(placed => Tuple.Create(placed.BoardIndex, placed.Part.SpacingGroupId))
                .ToDictionary(group => group.Key, group => group.Count());
            // Members of a group with more than one placement on the same board are never removed
            // one by one; a group member alone on its board can be.
            Func<Placement, bool> whole = placed => placed.Part.SpacingGroupId != null &&
                groupSizes[Tuple.Create(placed.BoardIndex, placed.Part.SpacingGroupId)] > 1;
            // Cut feasibility uses the spacing reduced by 0.02 and floored at 0, with a 0.01
            // tolerance.
            Func<IEnumerable<Placement>, bool> cuttable = members =>
                GuillotineCutPlan.CanCut(
                    members.Select(placed => placed.Bounds),
                    Math.Max(0, options.Spacing - 0.02),
                    true, 0.01);
            var repaired = new List<Placement>();
            var removed = new List<NestingPart>();
            foreach (var boardGroup in plan.Placements.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("GrainOptimizer");
                var members = boardGroup.ToList();
                // Candidates go smallest area first, and cuttability is tested before each
                // removal, so removal stops as soon as the board cuts; ToList snapshots the
                // candidates because members changes inside the loop.
                foreach (var member in members
                    .Where(placed => !whole(placed))
                    .OrderBy(placed => placed.Width * placed.Height)
                    .ToList())
                {
                    if (cuttable(members)) break;
                    members.Remove(member);
                    removed.Add(member.Part);
                }
                // If removing every removable part still leaves an uncuttable board, row alignment
                // is tried; if that fails, every remaining part on the board is removed, including
                // whole groups.
                if (!cuttable(members))
                {
                    var aligned = AlignRows(members, boards[boardGroup.Key], options);
                    if (aligned != null && cuttable(aligned)) members = aligned;
                    else
                    {
                        removed.AddRange(members.Select(placed => placed.Part));
                        members.Clear();
                    }
                }
                repaired.AddRange(members);
            }
            // When nothing was removed, the original plan object is returned unchanged.
            if (removed.Count == 0) return plan;
            // Empty boards include any board with no placements in the input plan and any board
            // cleared above.
            var used = new HashSet<int>(repaired.Select(placed => placed.BoardIndex));
            var empty = Enumerable.Range(0, boards.Count)
                .Where(index => !used.Contains(index)).ToArray();
            // With no empty board available, removed parts simply become unplaced.
            if (empty.Length == 0)
                return new NestingPlan(repaired, plan.UnplacedParts.Concat(removed).ToList());
            // The refill packs in optimized mode with a horizontal toolpath restriction and
            // guillotine cuts enabled.
            var refillOptions = new PackingOptions(options.ProcessEdge, options.Spacing,
                options.Ordering, PackingMode.Optimized,
                options.AllowRotation, options.MinimumReusableRemnantAreaSquareMeters,
                true, 0, ToolpathRestriction.Horizontal) { AllowGuillotineCuts = true };
            // Parts are repacked without their spacing group id, so former group members are
            // placed independently.
            var refill = new LinkRectNestEngine().Plan(
                removed.Select(part => new NestingPart(part.SourceId, part.SourceIndex,
                    part.Width, part.Height, part.CanRotate, null, part.Identifier)).ToList(),
                empty.Select(index => boards[index]).ToList(),
                refillOptions);
            // SourceIds here are unique because the only caller, WithBoardFit, has already
            // enforced uniqueness.
            var byId = removed.ToDictionary(part => part.SourceId, StringComparer.Ordinal);
            // The refill's board indices refer to positions in the empty array and are translated
            // back through empty[...].
            repaired.AddRange(refill.Placements.Select(placed => new Placement(
                byId[placed.Part.SourceId], empty[placed.BoardIndex], placed.X, placed.Y,
                placed.Width, placed.Height, placed.Rotated)));
            return new NestingPlan(repaired, plan.UnplacedParts
                .Concat(refill.UnplacedParts.Select(part => byId[part.SourceId])).ToList());
        }

        /// <summary>
        /// Snap the adjacency bands of a single board's placements into rows separated
        /// by the spacing, moving parts only downwards in y. Returns null when a band
        /// would move further than the adjacency gap or a part would leave the usable board.
        /// </summary>
        static List<Placement> AlignRows(
            List<Placement> members,
            NestingBoard board,
            PackingOptions options)
        {
            // Each placement joins the current band when its Y is within the adjacency gap of the
            // band's first (lowest) Y. For example, with gap 5, Ys 0, 4 and 8 give bands {0, 4}
            // and {8}, because 8 − 0 > 5.
            double adjacency = GrainLayout.AdjacencyGap(options.Spacing);
            var bands = new List<List<Placement>>();
            foreach (var placed in members.OrderBy(item => item.Y))
            {
                if (bands.Count > 0 && placed.Y - bands[bands.Count - 1][0].Y <= adjacency)
                    bands[bands.Count - 1].Add(placed);
                else bands.Add(new List<Placement> { placed });
            }
            var aligned = new List<Placement>();
            double floor = double.NegativeInfinity;
            foreach (var band in bands)
            {
                // The shift is how far the band's lowest Y sits below the floor, never negative.
                // Example: previous bottoms reach 100 and spacing is 6, so the floor is 106; a
                // band at 103 moves by 3, while a band at 110 stays put.
                double target = Math.Max(0, floor - band.Min(item => item.Y));
                if (target > adjacency) return null;
                foreach (var item in band)
                    aligned.Add(new Placement(item.Part, item.BoardIndex, item.X,
                        item.Y + target, item.Width, item.Height, item.Rotated));
                // The floor is taken only from the band just appended, i.e. the last band.Count
                // entries of aligned.
                floor = aligned.Skip(aligned.Count - band.Count)
                    .Max(item => item.Y + item.Height) + options.Spacing;
            }
            // The top limit is the board height minus the process edge, with a 1e-7 tolerance; a
            // usable polygon, when present, must also contain every rectangle.
            if (aligned.Any(item => item.Y + item.Height > board.Height - options.ProcessEdge + 1e-7))
                return null;
            if (board.UsablePolygon != null && aligned.Any(item => !ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon, item.Bounds)))
                return null;
            return aligned;
        }

        /// <summary>
        /// Returns the original part itself unless the placed copy carries a spacing group id, in
        /// which case it returns a copy of the original with that id.
        /// </summary>
        static NestingPart Restore(NestingPart placed, IDictionary<string, NestingPart> byId)
        {
            var source = byId[placed.SourceId];
            return placed.SpacingGroupId == null ? source :
                new NestingPart(source.SourceId, source.SourceIndex, source.Width, source.Height,
                    source.CanRotate, placed.SpacingGroupId, source.Identifier);
        }

        /// <summary>
        /// Runs two candidate searches, one over maximum group sizes and one over board-fit
        /// layouts, and then applies the finishing passes to the winner.
        /// </summary>
        static NestingPlan PlanUnrestricted(
            IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            int[] orders = LegacyGrainPriorityPlanner.CandidateMaximumGroupSizes(sources.Count);
            NestingPlan best = null;
            GrainLayout bestLayout = null;
            NestingPlan bestShelf = null;
            var engine = new LinkRectNestEngine();
            // All grouped layouts are packed in PackingMode.Optimized, whatever mode the caller
            // requested.
            var shelf = new PackingOptions(options.ProcessEdge, options.Spacing,
                options.Ordering, PackingMode.Optimized,
                options.AllowRotation,
                options.MinimumReusableRemnantAreaSquareMeters);
            // Layouts with an identical SearchKey are packed only once per loop.
            var attempted = new HashSet<string>(StringComparer.Ordinal);
            int stage = 0;
            foreach (int order in orders)
            {
                NestingSearchScope.Checkpoint("GrainOptimizer");
                NestingSearchScope.Report(
                    "GrainOptimizer"
                        + " · maximum group size " + order,
                    stage++,
                    orders.Length);
                var layout = GrainLayout.Create(sources, options.Spacing, order);
                if (!attempted.Add(layout.SearchKey())) continue;
                var grouped = engine.Plan(layout.Parts, boards, shelf);
                var expanded = layout.Expand(grouped);
                var plan = GrainSubsetRefill.Improve(expanded, sources, boards, options);
                // This loop compares plans with LegacyGrainPriorityPlanner.Better; the board-fit
                // loop below uses GrainBoardFitLayout.IsBetter instead.
                if (best == null || LegacyGrainPriorityPlanner.Better(plan, best, sources, options.Spacing))
                {
                    best = plan;
                    // The layout is kept only when the refill returned the expanded plan itself;
                    // only then can the layout re-expand a toolpath-optimized shelf. Otherwise the
                    // null routes best to GrainPlacedToolpathOptimizer.
                    bestLayout = ReferenceEquals(plan, expanded)
                        ? layout : null;
                    bestShelf = grouped;
                }
            }
            // Board-fit keys are deduplicated separately from the group-size keys.
            attempted.Clear();
            foreach (var layout in GrainBoardFitLayout.Candidates(
                sources, boards, options, options.AllowRotation))
            {
                NestingSearchScope.Checkpoint("GrainOptimizer");
                NestingSearchScope.Report(
                    "GrainOptimizer"
                        + " · board-fit groups " + layout.Parts.Count, 0, 0);
                if (!attempted.Add(layout.SearchKey())) continue;
                var grouped = engine.Plan(layout.Parts, boards, shelf);
                var expanded = layout.Expand(grouped);
                var plan = GrainSubsetRefill.Improve(expanded, sources, boards, options);
                if (best == null || GrainBoardFitLayout.IsBetter(plan, best, sources, options))
                {
                    best = plan;
                    bestLayout = ReferenceEquals(plan, expanded)
                        ? layout : null;
                    bestShelf = grouped;
                }
            }
            // The grouped parts are re-optimized starting from the winning shelf. The result is
            // accepted only if it preserves at least as many adjacencies, uses no more distinct
            // boards, and ThroughCutOptimizer judges it better.
            if (options.OptimizeToolpath && bestLayout != null)
            {
                var optimized = bestLayout.Expand(
                    ThroughCutOptimizer.Improve(bestLayout.Parts, boards, options, bestShelf));
                if (CountPreservedAdjacency(optimized, sources, options.Spacing) >=
                    CountPreservedAdjacency(best, sources, options.Spacing) &&
                    optimized.Placements.Select(placed => placed.BoardIndex).Distinct().Count() <=
                        best.Placements.Select(placed => placed.BoardIndex).Distinct().Count() &&
                    ThroughCutOptimizer.IsBetter(optimized, best, boards, options))
                    best = optimized;
            }
            if (best != null && bestLayout == null)
                best = GrainPlacedToolpathOptimizer.Improve(best, boards, options);
            // Utilization refill runs before the grid pass; both are skipped when no candidate was
            // produced.
            if (best != null) best = GrainUtilizationRefill.Finish(best, sources, boards, options);
            if (best != null) best = GrainGridPlanner.Improve(best, sources, boards, options);
            // An empty plan results only when neither loop yielded any layout.
            return best ?? new NestingPlan(
                Array.Empty<Placement>(), Array.Empty<NestingPart>());
        }

        /// <summary>
        /// Counts pairs within the same board and spacing group that are unrotated, keep exactly
        /// their source offset (within 1e-7), and were adjacent in the source.
        /// </summary>
        internal static int CountPreservedAdjacency(
            NestingPlan plan,
            IReadOnlyList<GrainSource> sources,
            double spacing)
        {
            // Duplicate SourceIds resolve to the first source with that id.
            var source = sources.GroupBy(item => item.Part.SourceId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            int preserved = 0;
            foreach (var group in plan.Placements
                .Where(item => item.Part.SpacingGroupId != null)
                .GroupBy(item => item.BoardIndex + "\u001f" + item.Part.SpacingGroupId, StringComparer.Ordinal))
            {
                NestingSearchScope.Checkpoint("GrainOptimizer");
                var members = group.ToArray();
                for (int index = 0; index < members.Length; index++)
                    for (int other = index + 1; other < members.Length; other++)
                    {
                        NestingSearchScope.Checkpoint("GrainOptimizer");
                        GrainSource leftSource, rightSource;
                        // Example: sources at X 0 and 120 placed at X 500 and 620 give 620 − 500 −
                        // 120 + 0 = 0, so the pair's offset is preserved.
                        if (members[index].Rotated || members[other].Rotated ||
                            !source.TryGetValue(members[index].Part.SourceId, out leftSource) ||
                            !source.TryGetValue(members[other].Part.SourceId, out rightSource) ||
                            Math.Abs(members[other].X - members[index].X
                                - rightSource.SourceBounds.X + leftSource.SourceBounds.X) >= 1e-7 ||
                            Math.Abs(members[other].Y - members[index].Y
                                - rightSource.SourceBounds.Y + leftSource.SourceBounds.Y) >= 1e-7)
                            continue;
                        if (GrainLayout.AreAdjacent(
                            leftSource.SourceBounds, rightSource.SourceBounds, GrainLayout.AdjacencyGap(spacing)))
                            preserved++;
                    }
            }
            return preserved;
        }
    }

    /// <summary>
    /// Treats each spacing group on a board as one rigid rectangle, re-runs through-cut
    /// optimization per board, and keeps the result only when seam quality strictly improves.
    /// </summary>
    internal static class GrainPlacedToolpathOptimizer
    {
        internal static NestingPlan Improve(NestingPlan baseline, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            // Does nothing unless toolpath optimization is enabled.
            if (!options.OptimizeToolpath) return baseline;
            var plan = new List<Placement>();
            foreach (var boardGroup in baseline.Placements.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("GrainPlacedToolpathOptimizer");
                // Boards with more than 128 placements are copied through unchanged.
                if (boardGroup.Count() > 128) { plan.AddRange(boardGroup); continue; }
                var refilled = new List<Placement>();
                // Grouped parts share the key (group, −1), while each ungrouped part gets its own
                // index as key and so becomes a singleton.
                var grouped = boardGroup.Select((placed, index) => new { Placed = placed, Index = index })
                    .GroupBy(item => Tuple.Create(item.Placed.Part.SpacingGroupId,
                        item.Placed.Part.SpacingGroupId == null ? item.Index : -1));
                foreach (var group in grouped)
                {
                    NestingSearchScope.Checkpoint("GrainPlacedToolpathOptimizer");
                    double minX = group.Min(item => item.Placed.X), minY = group.Min(item => item.Placed.Y);
                    double width = group.Max(item => item.Placed.X + item.Placed.Width) - minX;
                    double height = group.Max(item => item.Placed.Y + item.Placed.Height) - minY;
                    // The synthetic part is the group's bounding box and cannot rotate; its
                    // members are stored relative to the box corner on board 0.
                    var synthetic = new NestingPart("$GRAIN-REFILLED-" + refilled.Count,
                        refilled.Count, width, height, false, null, null);
                    synthetic.ToolpathMembers = group.Select(item => new Placement(
                        item.Placed.Part, 0, item.Placed.X - minX,
                        item.Placed.Y - minY, item.Placed.Width,
                        item.Placed.Height, item.Placed.Rotated)).ToArray();
                    refilled.Add(new Placement(synthetic, 0, minX, minY, width, height, false));
                }
                // The board is optimized in isolation as board 0.
                var singleBoard = new NestingPlan(refilled, Array.Empty<NestingPart>());
                var board = boards[boardGroup.Key];
                var optimized = ThroughCutOptimizer.Improve(
                    refilled.Select(placed => placed.Part).ToArray(), new[] { board }, options, singleBoard);
                optimized = PolygonToolpathOptimizer.AlignLocally(
                    board,
                    options,
                    optimized,
                    fullSweep: true);

                // The result is rejected if anything is unplaced, moves off board 0, or is
                // rotated, since a rotated box would misplace the stored member offsets.
                bool accepted = ThroughCutOptimizer
                    .WithinBudget(optimized, singleBoard, new[] { board }, options)
                    && optimized.UnplacedParts.Count == 0
                    && !optimized.Placements.Any(placed => placed.BoardIndex != 0 || placed.Rotated);

                IReadOnlyList<Placement> restored = null;
                if (accepted)
                {
                    // Members are put back by adding the box's new position to their stored
                    // offsets, on the original board index.
                    restored = optimized.Placements.SelectMany(placed =>
                        placed.Part.ToolpathMembers.Select(member => new Placement(
                            member.Part, boardGroup.Key,
                            placed.X + member.X, placed.Y + member.Y,
                            member.Width, member.Height, member.Rotated))).ToArray();
                    var candidate = new NestingPlan(restored, Array.Empty<NestingPart>());
                    var baselineLocal = new NestingPlan(boardGroup.ToArray(), Array.Empty<NestingPart>());
                    // The candidate must restore every placement, and its measured seam quality
                    // must compare strictly lower than the board's original layout.
                    accepted = restored.Count == boardGroup.Count() &&
                        ToolpathSeamQuality.Measure(candidate, options.Spacing)
                            .CompareTo(ToolpathSeamQuality.Measure(baselineLocal, options.Spacing)) < 0;
                }
                if (accepted) plan.AddRange(restored);
                else plan.AddRange(boardGroup);
            }
            // Unplaced parts pass through from the baseline untouched.
            return new NestingPlan(plan, baseline.UnplacedParts.ToArray());
        }
    }
}
