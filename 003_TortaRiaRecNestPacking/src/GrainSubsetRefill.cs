/*
 * Tries to place leftover parts, first by refilling them with their group ids cleared. For small
 * problems it then groups the leftovers into composite parts through GrainBoardFitLayout and fills
 * only the composites that have more than one toolpath member. Each orientation pass starts again
 * from the baseline and tries support counts 6, 4, 3 and 2 in turn, and each step's accepted
 * placements feed the next step. Layouts are built from the first GrainSource per source id with
 * the leftover count, and both passes share one feasibility cache. A pass result is kept only if
 * GrainBoardFitLayout.IsBetter ranks it above the best so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Searches composite subsets with unrestricted feature and ordered-support layouts.</summary>
    internal static class GrainSubsetRefill
    {
        internal static NestingPlan Improve(NestingPlan baseline, IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            if (baseline.UnplacedParts.Count == 0) return baseline;
            LinkRectNestEngine engine = new LinkRectNestEngine();
            NestingPlan fallback = ClearUnplacedGroups(baseline);
            // This plain refill of the leftovers, with groups cleared, is the result to beat. It
            // is also the only result when there are fewer than 2 leftovers, more than 64
            // leftovers or more than 128 placements.
            NestingPlan best = engine.Fill(fallback, fallback.UnplacedParts, boards, options, true);
            if (baseline.UnplacedParts.Count < 2 || baseline.UnplacedParts.Count > 64 ||
                baseline.Placements.Count > 128) return best;

            Dictionary<string, GrainSource> byId = sources.GroupBy(delegate(GrainSource source) { return source.Part.SourceId; },
                StringComparer.Ordinal).ToDictionary(delegate(IGrouping<string, GrainSource> group) { return group.Key; },
                delegate(IGrouping<string, GrainSource> group) { return group.First(); }, StringComparer.Ordinal);
            Dictionary<Tuple<double, double>, bool> feasibility = new Dictionary<Tuple<double, double>, bool>();
            // Keys of states already tried, so a repeated placement set and partition is skipped
            // instead of filled again.
            HashSet<string> examined = new HashSet<string>(StringComparer.Ordinal);
            foreach (bool horizontal in new[] { false, true })
            {
                NestingSearchScope.Checkpoint("GrainSubsetRefill");
                NestingPlan current = baseline;
                foreach (int supportCount in new[] { 6, 4, 3, 2 })
                {
                    NestingSearchScope.Checkpoint("GrainSubsetRefill");
                    if (current.UnplacedParts.Count < 2) break;
                    GrainLayout layout = GrainBoardFitLayout.Create(current.UnplacedParts.GroupBy(
                        delegate(NestingPart part) { return part.SourceId; }, StringComparer.Ordinal).Select(
                        delegate(IGrouping<string, NestingPart> group) { return new GrainSource(byId[group.Key].Part,
                            byId[group.Key].SourceBounds, group.Count()); }).ToArray(),
                        boards, options, supportCount, false, false, horizontal, feasibility);
                    if (layout == null) break;
                    // Each id is prefixed by its length so that ids containing colons cannot make
                    // two different placement lists encode alike. Coordinates use round-trip
                    // invariant formatting so the key does not depend on culture.
                    string eligibilityKey = string.Join("|", current.Placements.Select(
                        delegate(Placement placed) { return placed.Part.SourceId.Length.ToString() +
                        ":" + placed.Part.SourceId + ":" + placed.BoardIndex.ToString() + ":" +
                        placed.X.ToString("R", CultureInfo.InvariantCulture) + ":" +
                        placed.Y.ToString("R", CultureInfo.InvariantCulture); })) + "::" +
                        GrainBoardFitLayout.PartitionKey(layout);
                    if (!examined.Add(eligibilityKey)) continue;
                    NestingPart[] subset = layout.Parts.Where(delegate(NestingPart part)
                    { return part.ToolpathMembers != null && part.ToolpathMembers.Count > 1; }).ToArray();
                    if (subset.Length == 0) continue;
                    // The fill sees the existing placements as fixed and the whole layout as
                    // unplaced, but is asked to place only the composite subset.
                    NestingPlan isolated = new NestingPlan(current.Placements.ToArray(), layout.Parts.ToArray());
                    NestingPlan result = engine.Fill(isolated, subset, boards, options, false);
                    HashSet<NestingPart> compositeSet = new HashSet<NestingPart>(subset);
                    // Keeps only the composites' new placements; the existing ones are added back
                    // from current below.
                    Placement[] compositePlacements = result.Placements.Where(delegate(Placement placed)
                    { return compositeSet.Contains(placed.Part); }).ToArray();
                    if (compositePlacements.Length == 0) continue;
                    NestingPlan original = layout.Expand(new NestingPlan(compositePlacements, result.UnplacedParts.ToArray()));
                    HashSet<string> usedGroups = new HashSet<string>(current.Placements.Select(
                        delegate(Placement placed) { return placed.Part.SpacingGroupId; }), StringComparer.Ordinal);
                    Dictionary<string, string> groupReplacements = new Dictionary<string, string>(StringComparer.Ordinal);
                    List<Placement> replacement = current.Placements.ToList();
                    foreach (Placement placed in original.Placements)
                    {
                        NestingSearchScope.Checkpoint("GrainSubsetRefill");
                        string groupId;
                        if (!groupReplacements.TryGetValue(placed.Part.SpacingGroupId, out groupId))
                        {
                            // Fresh ids start at the number of used ids and step up until one is
                            // free. With 3 used ids the first try is $GRAIN-SUBSET-3, then 4 if
                            // that is taken. Every member of one original group gets the same new
                            // id.
                            int next = usedGroups.Count;
                            do groupId = "$GRAIN-SUBSET-" + (next++).ToString();
                            while (!usedGroups.Add(groupId));
                            groupReplacements.Add(placed.Part.SpacingGroupId, groupId);
                        }
                        NestingPart grouped = new NestingPart(placed.Part.SourceId, placed.Part.SourceIndex,
                            placed.Part.Width, placed.Part.Height, placed.Part.CanRotate, groupId, placed.Part.Identifier);
                        replacement.Add(new Placement(grouped, placed.BoardIndex, placed.X, placed.Y,
                            placed.Width, placed.Height, placed.Rotated));
                    }
                    current = new NestingPlan(replacement.ToArray(), original.UnplacedParts.ToArray());
                }
                // Leftover groups are cleared before a final refill, with the flag set as in the
                // first fallback refill.
                current = ClearUnplacedGroups(current);
                current = engine.Fill(current, current.UnplacedParts, boards, options, true);
                if (GrainBoardFitLayout.IsBetter(current, best, sources, options)) best = current;
            }
            return best;
        }

        private static NestingPlan ClearUnplacedGroups(NestingPlan plan)
        {
            return new NestingPlan(plan.Placements.ToArray(), plan.UnplacedParts.Select(
                delegate(NestingPart part) { return new NestingPart(part.SourceId, part.SourceIndex,
                    part.Width, part.Height, part.CanRotate, null, part.Identifier); }).ToArray());
        }
    }
}
