/*
 * Fills a single board that already holds obstacle rectangles, trying several grain layouts and
 * keeping the best resulting plan. Obstacles become fixed placements that every fill starts from
 * and that are stripped from each result. For each distinct layout, a virtual fill places the
 * layout's parts, Expand turns them into placements, and a second fill tries the parts still
 * unplaced. Under a toolpath restriction, placements are filtered with SeamsFit and the leftovers
 * are handed to DirectionalToolpathPlanner. LegacyGrainPriorityPlanner.Better ranks the candidate
 * plans.
 */
namespace TortaRia.RecNest.Packing;

using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

public static class CurrentBoardFill
{
    public static NestingPlan Plan(
        GrainSource[] sources,
        NestingBoard board,
        PackingOptions options,
        IReadOnlyList<Rect2> obstacles)
    {
        var boards = new[] { board };
        // Each obstacle becomes a part named "$FIXED:" plus its index, placed unrotated on board 0
        // at the obstacle's own rectangle, so fills treat it as occupied. Later filters drop
        // placements whose part is one of these.
        NestingPart[] fixedParts = obstacles
            .Select(
                (rect, index) => new NestingPart(
                    "$FIXED:" + index,
                    index,
                    rect.Width,
                    rect.Height))
            .ToArray();
        Placement[] fixedPlacements = obstacles
            .Select(
                (rect, index) => new Placement(
                    fixedParts[index],
                    0,
                    rect.X,
                    rect.Y,
                    rect.Width,
                    rect.Height,
                    false))
            .ToArray();
        // Two GrainLayout.Create variants plus the board-fit candidates; layouts sharing a
        // partition key are tried only once.
        IEnumerable<GrainLayout> candidates = new[]
            {
                GrainLayout.Create(
                    sources,
                    options.Spacing),
                GrainLayout.Create(
                    sources,
                    options.Spacing,
                    1)
            }
            .Concat(
                GrainBoardFitLayout.Candidates(
                    sources,
                    boards,
                    options,
                    options.AllowRotation));
        var virtualEngine = new LinkRectNestEngine();
        var tested = new HashSet<string>(StringComparer.Ordinal);
        NestingPlan best = null;
        foreach (GrainLayout layout in candidates)
        {
            if (!tested.Add(
                    GrainBoardFitLayout.PartitionKey(layout)))
            {
                continue;
            }
            NestingPlan virtualPlan = virtualEngine.Fill(
                new NestingPlan(
                    fixedPlacements,
                    layout.Parts.ToArray()),
                layout.Parts,
                boards,
                options,
                true);
            // Removes the obstacle placements so only the layout's own contacts are expanded.
            Placement[] candidateContacts = virtualPlan.Placements
                .Where(
                    item => !fixedParts.Contains(item.Part))
                .ToArray();
            var layoutPlan = layout.Expand(
                new NestingPlan(
                    candidateContacts,
                    virtualPlan.UnplacedParts.ToArray()));
            // Parts left unplaced after expansion are rebuilt from source id, index and size for
            // the second fill.
            NestingPart[] remaining = layoutPlan.UnplacedParts
                .Select(
                    part => new NestingPart(
                        part.SourceId,
                        part.SourceIndex,
                        part.Width,
                        part.Height))
                .ToArray();
            // The second fill starts from the obstacles plus the expanded placements, so leftover
            // parts only go into the space still free.
            NestingPlan fallbackVirtualPlan =
                virtualEngine.Fill(
                    new NestingPlan(
                        fixedPlacements
                            .Concat(layoutPlan.Placements)
                            .ToArray(),
                        remaining),
                    remaining,
                    boards,
                    options,
                    true);
            Placement[] fallbackContacts =
                fallbackVirtualPlan.Placements
                    .Where(item => !fixedParts.Contains(item.Part))
                    .ToArray();
            var accepted = new List<Placement>();
            // Without a restriction every placement is kept. With one, each placement is checked
            // in order against the obstacles and the placements accepted before it, so an earlier
            // placement wins a conflict.
            foreach (Placement placement in fallbackContacts)
            {
                if (!options.HasToolpathRestriction ||
                    SeamsFit(placement, fixedPlacements.Concat(accepted), options))
                {
                    accepted.Add(placement);
                }
            }
            if (options.HasToolpathRestriction)
            {
                var existingIds = new HashSet<string>(
                    accepted.Select(item => item.Part.SourceId));
                // Every source whose id was not accepted is rebuilt as a plain part and given to
                // the directional planner, which starts from the obstacles plus the accepted
                // placements. Its placements, minus the obstacles, replace accepted.
                NestingPart[] toolpathRemaining = sources
                    .Where(source => !existingIds.Contains(
                        source.Part.SourceId))
                    .Select(source => new NestingPart(
                        source.Part.SourceId,
                        source.Part.SourceIndex,
                        source.Part.Width,
                        source.Part.Height))
                    .ToArray();
                NestingPlan orthogonalPlan =
                    DirectionalToolpathPlanner.Fill(
                        new NestingPlan(
                            fixedPlacements.Concat(accepted).ToArray(),
                            toolpathRemaining),
                        boards,
                        options);
                accepted = orthogonalPlan.Placements
                    .Where(item => !fixedParts.Contains(item.Part))
                    .ToList();
            }
            var acceptedIds = new HashSet<string>(
                accepted.Select(item => item.Part.SourceId));
            // Unplaced parts are the sources whose id has no accepted placement, in source order.
            var plan = new NestingPlan(
                accepted,
                sources.Where(source =>
                        !acceptedIds.Contains(source.Part.SourceId))
                    .Select(source => source.Part)
                    .ToArray());
            if (best == null ||
                LegacyGrainPriorityPlanner.Better(
                    plan,
                    best,
                    sources,
                    options.Spacing))
            {
                best = plan;
            }
        }
        // Falls back to a plan with every source unplaced when no candidate produced a plan.
        return best ?? new NestingPlan(
            Array.Empty<Placement>(),
            sources.Select(source => source.Part).ToArray());
    }

    /// <summary>
    /// Tells whether candidate can join existing while keeping straight seams under the options'
    /// restriction.
    /// </summary>
    private static bool SeamsFit(
        Placement candidate,
        IEnumerable<Placement> existing,
        PackingOptions options)
    {
        double effectiveSpacing = LinkRectNestEngine.EffectiveSpacing(
            options.Spacing);
        // With guillotine cuts allowed, the test is whether the whole set, candidate included, can
        // be guillotine-cut at the effective spacing.
        if (options.AllowGuillotineCuts)
        {
            return GuillotineCutPlan.CanCut(
                existing.Select(placement => placement.Bounds)
                    .Concat(new[] { candidate.Bounds }),
                effectiveSpacing,
                options.Restriction != ToolpathRestriction.Vertical,
                1.0e-7);
        }
        foreach (Placement other in existing)
        {
            // True when the two parts are apart along X by at least the effective spacing, with a
            // 1e-6 tolerance; vertical is the same test along Y.
            bool horizontal =
                candidate.X + candidate.Width + effectiveSpacing <=
                    other.X + 1.0e-6 ||
                other.X + other.Width + effectiveSpacing <=
                    candidate.X + 1.0e-6;
            bool vertical =
                candidate.Y + candidate.Height + effectiveSpacing <=
                    other.Y + 1.0e-6 ||
                other.Y + other.Height + effectiveSpacing <=
                    candidate.Y + 1.0e-6;
            // Restriction is a flag set. Under the horizontal flag, parts that overlap in Y must
            // share the same Y and height, forming one straight row. Example: a candidate at Y 0
            // with height 300 beside another at Y 0 with height 250 is rejected.
            if ((options.Restriction & ToolpathRestriction.Horizontal) != 0 &&
                !vertical &&
                (Math.Abs(candidate.Y - other.Y) > 1.0e-6 ||
                 Math.Abs(candidate.Height - other.Height) > 1.0e-6))
            {
                return false;
            }
            // The vertical flag applies the same rule to columns: parts overlapping in X must
            // share X and width.
            if ((options.Restriction & ToolpathRestriction.Vertical) != 0 &&
                !horizontal &&
                (Math.Abs(candidate.X - other.X) > 1.0e-6 ||
                 Math.Abs(candidate.Width - other.Width) > 1.0e-6))
            {
                return false;
            }
        }
        return true;
    }
}
