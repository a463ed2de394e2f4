/*
 * Splits grain source parts into groups that keep their original relative positions, and judges
 * the plans built from such groups. Create walks each connected group and keeps a subgroup whole
 * when its bounding box fits on some board; otherwise it grows touching clusters greedily up to a
 * size bound. The fit test is cached by bounding-box size in one dictionary of at most 128
 * entries, and running past that limit makes Create return null. Candidates calls Create with
 * falling bounds and two growth orders over one shared cache, yielding only distinct partitions,
 * and IsBetter ranks plans by placements, boards and preserved adjacency.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    internal static class GrainBoardFitLayout
    {
        /// <summary>
        /// Returns null when the input is over the size limits or the fit cache runs out. Otherwise
        /// it returns a layout in which each group appears once per copy, with extra quantities
        /// added as single-part groups. When preserveFitting is true, a subgroup that fits is kept
        /// whole even if it is larger than maximumSplitSize, and leftovers keep their source order;
        /// when it is false, leftovers are sorted so that clusters grow along rows, or along
        /// columns when verticalGrowth is set.
        /// </summary>
        internal static GrainLayout Create(IReadOnlyList<GrainSource> sources, IReadOnlyList<NestingBoard> boards, PackingOptions options, int maximumSplitSize, bool rotateSingles, bool preserveFitting = true, bool verticalGrowth = false, Dictionary<Tuple<double, double>, bool> fitCache = null)
        {
            // The limits are 512 sources, 64 boards, 2048 total copies, and 512 points per usable
            // polygon.
            if (sources.Count > 512 || boards.Count > 64 || sources.Sum(source => (long)source.Quantity) > 2048 || boards.Any(board => board.UsablePolygon != null && board.UsablePolygon.Points.Count > 512))
            {
                return null;
            }

            // Boards with identical dimensions and polygons would give the same fit answer, so
            // each distinct shape is probed only once.
            IReadOnlyList<NestingBoard> fitBoards = DistinctBoards(boards);
            // A cache passed in by the caller carries both its answers and its 128-entry budget
            // across calls.
            Dictionary<Tuple<double, double>, bool> cache = fitCache ?? new Dictionary<Tuple<double, double>,bool>();
            bool exhausted = false;
            Func<IReadOnlyList<GrainSource>, bool> fits = members =>
            {
                // The bounding box spans from the smallest source X/Y to the largest X+Width and
                // Y+Height. Example: members at X=0 width 10 and X=12 width 5 give width 17. Only
                // the box size is used as the key, so member sets with equal extents share one
                // cached answer.
                double minimumX = members.Min(member => member.SourceBounds.X);
                double minimumY = members.Min(member => member.SourceBounds.Y);
                double width = members.Max(member => member.SourceBounds.X + member.Part.Width) - minimumX;
                double height = members.Max(member => member.SourceBounds.Y + member.Part.Height) - minimumY;
                var key = Tuple.Create(width, height);
                bool cached;
                if (cache.TryGetValue(key, out cached)) return cached;
                // A miss with a full cache is reported as not fitting and marks the run as
                // exhausted, so the callers below give up with null instead of building a layout
                // from a partial search.
                if (cache.Count >= 128)
                {
                    exhausted = true;
                    return false;
                }
                // The whole group is tested as one non-rotatable rectangle, planned in Quick mode.
                var part = new NestingPart("$GRAIN-FIT", 0, width, height, false, null, null);
                var planOptions = new PackingOptions(options.ProcessEdge, options.Spacing, options.Ordering, PackingMode.Quick, false);
                bool result = false;
                foreach (NestingBoard board in fitBoards)
                {
                    NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                    NestingPlan probe = new LinkRectNestEngine().Plan(new[] { part }, new[] { board }, planOptions);
                    // A board counts as a fit when a placement exists and, if the board has a
                    // usable polygon, the placed rectangle lies inside that polygon.
                    if (probe.Placements.Any(placed => board.UsablePolygon == null ||
                                                       ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon, placed.Bounds)))
                    {
                        result = true;
                        break;
                    }
                }
                cache.Add(key, result);
                return result;
            };
            var groups = new List<IReadOnlyList<GrainSource>>();
            foreach (IReadOnlyList<GrainSource> connected in GrainLayout.BuildConnectedGroups(sources, options.Spacing))
            {
                NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                foreach (List<GrainSource> subgroup in GrainLayout.SplitGroup(connected, int.MaxValue, GrainLayout.AdjacencyGap(options.Spacing)))
                {
                    NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                    // Single parts need no test. Apart from that, a whole subgroup is tried only
                    // when fitting is preserved or it is within the split bound.
                    if (subgroup.Count == 1 || ((preserveFitting || subgroup.Count <= maximumSplitSize) && fits(subgroup)))
                    {
                        AddCopies(groups, subgroup);
                        continue;
                    }
                    // A failed test may have come from the exhausted cache rather than a real
                    // misfit, so the layout is abandoned.
                    if (exhausted) return null;

                    List<GrainSource> remaining;
                    if (preserveFitting)
                    {
                        remaining = new List<GrainSource>(subgroup);
                    }
                    else
                    {
                        // Horizontal growth sorts by Y, then X; vertical growth sorts by X, then
                        // Y. SourceIndex breaks ties, so the order is deterministic.
                        remaining = ScopedSearchOrdering.OrderByScoped(subgroup,
                                source => verticalGrowth ? source.SourceBounds.X : source.SourceBounds.Y)
                            .ThenByScoped(source => verticalGrowth ? source.SourceBounds.Y : source.SourceBounds.X)
                            .ThenByScoped(source => source.Part.SourceIndex).ToList();
                    }
                    while (remaining.Count > 0)
                    {
                        NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                        // Each cluster is seeded with the first leftover in the current order.
                        var fitting = new List<GrainSource> { remaining[0] };
                        remaining.RemoveAt(0);
                        bool expanded = true;
                        // Growth stops once a full pass adds nothing or the cluster reaches
                        // maximumSplitSize. A bound of 1 therefore yields only singles.
                        while (expanded && fitting.Count < maximumSplitSize)
                        {
                            NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                            expanded = false;
                            for (int i = 0; i < remaining.Count; i++)
                            {
                                NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                                GrainSource next = remaining[i];
                                bool touches = fitting.Any(member => GrainLayout.AreAdjacent(member.SourceBounds,
                                    next.SourceBounds, GrainLayout.AdjacencyGap(options.Spacing)));
                                bool overlaps = fitting.Any(member => GrainLayout.InteriorsOverlap(
                                    member.SourceBounds, next.SourceBounds));
                                // A candidate must touch at least one member within the adjacency
                                // gap, must not overlap the interior of any member, and the
                                // enlarged cluster must still fit.
                                if (touches && !overlaps &&
                                    fits(fitting.Concat(new[] { next }).ToArray()))
                                {
                                    // Removing the candidate shifts later indices, so the scan
                                    // breaks and restarts from the front on the next pass.
                                    fitting.Add(next); remaining.RemoveAt(i); expanded = true; break;
                                }
                                if (exhausted) return null;
                            }
                        }
                        AddCopies(groups, fitting);
                    }
                }
            }
            // Single-part groups may rotate only when rotateSingles is set and the part allows
            // rotation.
            return exhausted ? null : GrainLayout.CreatePreserved(groups, source => rotateSingles && source.Part.CanRotate);
        }

        /// <summary>
        /// Keeps the first board of each distinct shape, in input order.
        /// </summary>
        internal static IReadOnlyList<NestingBoard> DistinctBoards(IReadOnlyList<NestingBoard> boards)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<NestingBoard>();
            foreach (NestingBoard board in boards)
            {
                // The round-trip "R" format with invariant culture gives exact, locale-independent
                // text. A board without a polygon ends in an empty segment after the second slash.
                string key = board.Width.ToString("R", CultureInfo.InvariantCulture) + "/" +
                    board.Height.ToString("R", CultureInfo.InvariantCulture) + "/" +
                    (board.UsablePolygon == null ? "" : string.Join(";", board.UsablePolygon.Points.Select(point =>
                        point.X.ToString("R", CultureInfo.InvariantCulture) + "," +
                        point.Y.ToString("R", CultureInfo.InvariantCulture))));
                if (keys.Add(key)) result.Add(board);
            }
            return result;
        }

        /// <summary>
        /// Example: members A with quantity 3 and B with quantity 1 give the group [A,B] once plus
        /// two single groups of A, so no copies are lost or added.
        /// </summary>
        private static void AddCopies(ICollection<IReadOnlyList<GrainSource>> groups, IReadOnlyList<GrainSource> members)
        {
            int repeated = members.Min(member => member.Quantity);
            for (int i = 0; i < repeated; i++) groups.Add(members);
            foreach (GrainSource member in members)
            {
                for (int i = repeated; i < member.Quantity; i++) groups.Add(new[] { member });
            }
        }

        /// <summary>
        /// Each layout comes from Create, so an abort on oversize input or an exhausted shared
        /// cache stops the whole sequence, and later bounds are not tried.
        /// </summary>
        internal static IEnumerable<GrainLayout> Candidates(IReadOnlyList<GrainSource> sources, IReadOnlyList<NestingBoard> boards, PackingOptions options, bool rotateSingles)
        {
            var fitCache = new Dictionary<Tuple<double, double>, bool>();
            var partitions = new HashSet<string>(StringComparer.Ordinal);
            // Preserving passes run first, from no bound down to 1.
            foreach (int bound in new[] { int.MaxValue, 9, 6, 4, 3, 2, 1 })
            {
                NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                GrainLayout layout = Create(sources, boards, options, bound, rotateSingles, true, false, fitCache);
                if (layout == null) yield break;
                // Layouts whose grouping matches one already yielded are skipped.
                if (partitions.Add(PartitionKey(layout))) yield return layout;
            }
            foreach (bool vertical in new[] { false, true })
            {
                // Inputs with 150 or more sources try fewer bounds in the non-preserving passes.
                foreach (int bound in sources.Count >= 150 ? new[] { 4, 2 } : new[] { 6, 4, 3, 2 })
                {
                    NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                    GrainLayout layout = Create(sources, boards, options, bound, rotateSingles, false, vertical, fitCache);
                    if (layout == null) yield break;
                    if (partitions.Add(PartitionKey(layout))) yield return layout;
                }
            }
        }

        /// <summary>
        /// Builds a key that does not depend on the order of groups or members. Each group lists
        /// its rotation flag and sorted member ids, and the groups are then sorted. Prefixing each
        /// id with its length keeps ids that contain separator characters from producing the same
        /// key.
        /// </summary>
        internal static string PartitionKey(GrainLayout layout)
        {
            return string.Join("|", ScopedSearchOrdering.OrderByScoped(layout.Parts.Select(part => part.CanRotate + ":" +
                string.Join(",", ScopedSearchOrdering.OrderByScoped(part.ToolpathMembers.Select(member =>
                    member.Part.SourceId.Length + ":" + member.Part.SourceId), id => id, StringComparer.Ordinal))),
                group => group, StringComparer.Ordinal));
        }

        /// <summary>
        /// Returns true only when the candidate is strictly better. Fewer placements or a worse
        /// unplaced-area comparison rejects it, and more placements accepts it. After that the
        /// tie-breakers are boards beyond the allowance (fewer wins), preserved adjacent members
        /// (more), preserved adjacency count (more), distinct boards used (fewer), and whole
        /// preserved groups (more). The last step compares toolpath seam quality (lower wins) only
        /// when OptimizeToolpath is on. A full tie returns false.
        /// </summary>
        internal static bool IsBetter(NestingPlan candidate, NestingPlan baseline, IReadOnlyList<GrainSource> sources, PackingOptions options)
        {
            int candidateBoards = candidate.Placements.Select(placed => placed.BoardIndex).Distinct().Count();
            int baselineBoards = baseline.Placements.Select(placed => placed.BoardIndex).Distinct().Count();
            if (candidate.Placements.Count < baseline.Placements.Count ||
                GrainBoardAllowance.CompareUnplacedArea(candidate.UnplacedParts, baseline.UnplacedParts) > 0) return false;
            if (candidate.Placements.Count > baseline.Placements.Count) return true;

            int result = GrainBoardAllowance.CompareBoardsBeyondAllowance(candidateBoards, baselineBoards);
            if (result != 0) return result < 0;
            result = PreservedAdjacentMembers(candidate, sources, options.Spacing).CompareTo(
                PreservedAdjacentMembers(baseline, sources, options.Spacing));
            if (result != 0) return result > 0;
            result = GrainOptimizer.CountPreservedAdjacency(candidate, sources, options.Spacing).CompareTo(
                GrainOptimizer.CountPreservedAdjacency(baseline, sources, options.Spacing));
            if (result != 0) return result > 0;
            if (candidateBoards != baselineBoards) return candidateBoards < baselineBoards;
            result = PreservedWholeMembers(candidate, sources, options.Spacing).CompareTo(
                PreservedWholeMembers(baseline, sources, options.Spacing));
            if (result != 0) return result > 0;
            return options.OptimizeToolpath && ToolpathSeamQuality.Measure(candidate, options.Spacing).CompareTo(
                ToolpathSeamQuality.Measure(baseline, options.Spacing)) < 0;
        }

        internal static int PreservedAdjacentMembers(NestingPlan plan, IReadOnlyList<GrainSource> sources, double spacing)
        {
            // When several sources share an id, only the first one supplies the reference offsets.
            var memberById = sources.GroupBy(source => source.Part.SourceId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            int count = 0;
            // Only unrotated placements with a spacing group are compared, and only within the
            // same board and group.
            foreach (var group in plan.Placements.Where(placed => placed.Part.SpacingGroupId != null && !placed.Rotated)
                .GroupBy(placed => Tuple.Create(placed.BoardIndex, placed.Part.SpacingGroupId)))
            {
                NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                Placement[] placed = group.ToArray();
                var preserved = new HashSet<Placement>();
                for (int first = 0; first < placed.Length; first++)
                {
                    for (int second = first + 1; second < placed.Length; second++)
                    {
                        NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                        Placement firstPlacement = placed[first];
                        Placement secondPlacement = placed[second];
                        GrainSource firstSource;
                        GrainSource secondSource;
                        // A pair counts when the placed offset equals the source offset within
                        // 1e-7 and the sources are adjacent. Example: sources at X 0 and 10,
                        // placed at X 100 and 110, give 110−100−10+0=0.
                        if (memberById.TryGetValue(firstPlacement.Part.SourceId, out firstSource) &&
                            memberById.TryGetValue(secondPlacement.Part.SourceId, out secondSource) &&
                            !ReferenceEquals(firstSource, secondSource) &&
                            Math.Abs(secondPlacement.X - firstPlacement.X - secondSource.SourceBounds.X + firstSource.SourceBounds.X) < 1e-7 &&
                            Math.Abs(secondPlacement.Y - firstPlacement.Y - secondSource.SourceBounds.Y + firstSource.SourceBounds.Y) < 1e-7 &&
                            GrainLayout.AreAdjacent(firstSource.SourceBounds, secondSource.SourceBounds, GrainLayout.AdjacencyGap(spacing)))
                        {
                            preserved.Add(firstPlacement); preserved.Add(secondPlacement);
                        }
                    }
                }
                // The set counts each placement once, even when it belongs to several preserved
                // pairs.
                count += preserved.Count;
            }
            return count;
        }

        /// <summary>
        /// Adds the size of each connected group of two or more sources once for every
        /// board/spacing-group bucket that holds the whole group unrotated at its source offsets,
        /// so a group repeated on several boards counts once per bucket.
        /// </summary>
        internal static int PreservedWholeMembers(NestingPlan plan, IReadOnlyList<GrainSource> sources, double spacing)
        {
            Placement[][] placementGroups = plan.Placements.Where(placed => placed.Part.SpacingGroupId != null)
                .GroupBy(placed => Tuple.Create(placed.BoardIndex, placed.Part.SpacingGroupId))
                .Select(group => group.ToArray()).ToArray();
            int count = 0;
            foreach (IReadOnlyList<GrainSource> connected in GrainLayout.BuildConnectedGroups(sources, spacing).Where(group => group.Count > 1))
            {
                foreach (Placement[] placed in placementGroups)
                {
                    NestingSearchScope.Checkpoint("GrainBoardFitLayout");
                    // The anchor is the first placement of the group's first source, and only that
                    // placement is tried as the reference.
                    Placement anchor = placed.FirstOrDefault(member => member.Part.SourceId == connected[0].Part.SourceId);
                    if (anchor != null && !anchor.Rotated && connected.All(source => placed.Any(member =>
                        member.Part.SourceId == source.Part.SourceId && !member.Rotated &&
                        Math.Abs(member.X - anchor.X - source.SourceBounds.X + connected[0].SourceBounds.X) < 1e-7 &&
                        Math.Abs(member.Y - anchor.Y - source.SourceBounds.Y + connected[0].SourceBounds.Y) < 1e-7))) count += connected.Count;
                }
            }
            return count;
        }
    }
}
