/*
 * Finish runs Improve, and repeats it after the placed toolpath optimizer when that option is on
 * and Improve changed something. It then left-aligns the plan; if alignment changed it, Finish
 * improves and left-aligns once more, detecting unchanged results by reference. Improve first
 * applies XgaEarlierBoardRefill, then visits boards from first to last and offers each one
 * candidate parts: the unplaced parts, then parts placed on later boards. GrainSubsetRefill fills
 * the target board on its own, and its new placements replace the parts they came from. A move is
 * kept only if it places no fewer parts and uses no more boards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Moves individual parts whose axis-aligned spans fit an earlier sheet and regenerates later sheets.</summary>
    internal static class GrainUtilizationRefill
    {
        internal static NestingPlan Finish(NestingPlan baseline, IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            NestingPlan improved = Improve(baseline, sources, boards, options);
            if (!ReferenceEquals(improved, baseline) && options.OptimizeToolpath)
                improved = Improve(GrainPlacedToolpathOptimizer.Improve(improved, boards, options), sources, boards, options);
            NestingPlan aligned = GrainLeftAlign.Improve(improved, boards, options);
            if (ReferenceEquals(aligned, improved)) return improved;
            return GrainLeftAlign.Improve(Improve(aligned, sources, boards, options), boards, options);
        }

        internal static NestingPlan Improve(NestingPlan baseline, IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            // Large inputs are returned untouched: more than 64 boards, or more than 2048 parts
            // placed and unplaced together.
            if (boards.Count > 64 || baseline.Placements.Count + baseline.UnplacedParts.Count > 2048)
                return baseline;
            NestingPlan result = XgaEarlierBoardRefill.Improve(baseline, boards, options);
            // candidateBudget caps the total number of candidate parts tried across all target
            // boards. Each board takes at most 128 of it.
            int candidateBudget = 512;
            for (int target = 0; target < boards.Count && candidateBudget > 0; target++)
            {
                NestingSearchScope.Checkpoint("GrainUtilizationRefill");
                NestingBoard board = boards[target];
                // The usable area excludes the process edge on both sides. fitsSize allows 1e-9
                // slack and also tries the swapped orientation when rotation is allowed and the
                // part can rotate.
                double maximumWidth = board.Width - 2d * options.ProcessEdge;
                double maximumHeight = board.Height - 2d * options.ProcessEdge;
                Func<NestingPart, bool> fitsSize = delegate(NestingPart part)
                { return (part.Width <= maximumWidth + 1e-9 && part.Height <= maximumHeight + 1e-9) ||
                    (options.AllowRotation && part.CanRotate && part.Height <= maximumWidth + 1e-9 &&
                    part.Width <= maximumHeight + 1e-9); };
                // Unplaced parts come first in list order, followed by later-board placements
                // ordered by board and then source index. Rotated placements are skipped unless
                // they could be rotated again. Each Origin records where its part came from.
                Origin[] origins = result.UnplacedParts.Select(delegate(NestingPart part, int index)
                { return new Origin(part, -1, index); }).Concat(ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.OrderByScoped(result.Placements.Select(
                    (placed, index) => new { Placed = placed, Index = index })
                    .Where(item => item.Placed.BoardIndex > target &&
                        (!item.Placed.Rotated || (options.AllowRotation && item.Placed.Part.CanRotate))),
                    item => item.Placed.BoardIndex, null),
                    item => item.Placed.Part.SourceIndex, null)
                    .Select(item => new Origin(item.Placed.Part, item.Index, -1)))
                    .Where(delegate(Origin origin) { return fitsSize(origin.Part); })
                    .Take(Math.Min(128, candidateBudget)).ToArray();
                if (origins.Length == 0) continue;
                candidateBudget -= origins.Length;
                // Target placements are copied to board 0 because the refill receives a one-board
                // list. Result placements contained in the seed set are filtered out as existing
                // ones.
                Placement[] seed = result.Placements.Where(delegate(Placement placed)
                { return placed.BoardIndex == target; }).Select(delegate(Placement placed)
                { return new Placement(placed.Part, 0, placed.X, placed.Y, placed.Width, placed.Height,
                    placed.Rotated); }).ToArray();
                HashSet<Placement> protectedSet = new HashSet<Placement>(seed);
                NestingPlan candidate = new NestingPlan(seed, origins.Select(
                    delegate(Origin origin) { return origin.Part; }).ToArray());
                Placement[] newlyPlaced = GrainSubsetRefill.Improve(candidate,
                    sources, new[] { board }, options).Placements.Where(
                    delegate(Placement placed) { return !protectedSet.Contains(placed); }).ToArray();
                if (newlyPlaced.Length == 0) continue;
                // New placements are matched to candidates by source id in candidate order. Parts
                // of one source are therefore treated as interchangeable, and unplaced parts are
                // used before later-board ones.
                Dictionary<string, Queue<Origin>> queues = origins.GroupBy(
                    delegate(Origin origin) { return origin.Part.SourceId; }, StringComparer.Ordinal)
                    .ToDictionary(delegate(IGrouping<string, Origin> group) { return group.Key; },
                    delegate(IGrouping<string, Origin> group) { return new Queue<Origin>(group); },
                    StringComparer.Ordinal);
                HashSet<int> removePlaced = new HashSet<int>();
                HashSet<int> removeUnplaced = new HashSet<int>();
                HashSet<string> usedGroups = new HashSet<string>(result.Placements.Select(
                    delegate(Placement placed) { return placed.Part.SpacingGroupId; }), StringComparer.Ordinal);
                Dictionary<string, string> groupReplacements = new Dictionary<string, string>(StringComparer.Ordinal);
                List<Placement> replacement = new List<Placement>();
                int counter = 0;
                foreach (Placement placed in newlyPlaced)
                {
                    NestingSearchScope.Checkpoint("GrainUtilizationRefill");
                    Origin origin = queues[placed.Part.SourceId].Dequeue();
                    if (origin.PlacedIndex >= 0) removePlaced.Add(origin.PlacedIndex);
                    else removeUnplaced.Add(origin.UnplacedIndex);
                    string groupId = null;
                    // A null group stays null. Each other group gets one id per target,
                    // $GRAIN-UTIL-target-counter, with the counter stepping past ids already in
                    // use.
                    if (placed.Part.SpacingGroupId != null &&
                        !groupReplacements.TryGetValue(placed.Part.SpacingGroupId, out groupId))
                    {
                        do
                            groupId = "$GRAIN-UTIL-" + target.ToString() + "-" + (counter++).ToString();
                        while (!usedGroups.Add(groupId));
                        groupReplacements.Add(placed.Part.SpacingGroupId, groupId);
                    }
                    // The part data comes from the origin; only the group, board and position come
                    // from the refill result.
                    NestingPart grouped = new NestingPart(origin.Part.SourceId, origin.Part.SourceIndex, origin.Part.Width,
                        origin.Part.Height, origin.Part.CanRotate, groupId, origin.Part.Identifier);
                    replacement.Add(new Placement(grouped, target, placed.X, placed.Y, placed.Width,
                        placed.Height, placed.Rotated));
                }
                NestingPlan combined = new NestingPlan(result.Placements.Where(
                    delegate(Placement placed, int index) { return !removePlaced.Contains(index); })
                    .Concat(replacement).ToArray(), result.UnplacedParts.Where(
                    delegate(NestingPart part, int index) { return !removeUnplaced.Contains(index); }).ToArray());
                // Example: moving the only part on board 3 to board 1 keeps the count and drops
                // one used board, so it is accepted. Placing an unplaced part raises the count.
                if (combined.Placements.Count >= result.Placements.Count &&
                    combined.Placements.Select(delegate(Placement placed) { return placed.BoardIndex; }).Distinct().Count() <=
                    result.Placements.Select(delegate(Placement placed) { return placed.BoardIndex; }).Distinct().Count())
                    result = combined;
            }
            return result;
        }

        /// <summary>
        /// Candidate source. PlacedIndex points into result.Placements for a part on a later board,
        /// UnplacedIndex points into result.UnplacedParts, and the unused one is -1.
        /// </summary>
        private sealed class Origin
        {
            internal NestingPart Part;
            internal int PlacedIndex;
            internal int UnplacedIndex;
            internal Origin(NestingPart part, int placedIndex, int unplacedIndex)
            { Part = part; PlacedIndex = placedIndex; UnplacedIndex = unplacedIndex; }
        }
    }
}
