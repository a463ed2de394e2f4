/*
 * Improves the toolpath seam quality of an existing plan by nudging parts a short distance so
 * their cut lines fall onto neighbours' cut lines. Improve works one board at a time. For each
 * anchor part and each axis, it takes candidate shifts from the gaps between the anchor's cut
 * coordinates and those of other parts. MoveChain then applies a shift and drags along every part
 * the move would crowd within the spacing. A shift is kept only if the measure drops strictly, the
 * parts stay inside the process edge and usable polygon, and a guillotine-cuttable board stays
 * cuttable.
 */
namespace TortaRia.RecNest.Packing;

using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

internal static class CommonCutRetreat
{
    /// <summary>
    /// Tolerance for the edge, polygon, spacing and guillotine checks, so floating-point noise at
    /// exact contact does not reject a move.
    /// </summary>
    private const double Epsilon = 1.0e-7;

    /// <summary>
    /// Shifts the placement at start by shift, along X when vertical is true and along Y otherwise.
    /// Breadth-first, it also shifts every placement that a moved part would come closer to than
    /// the spacing, so a push ripples through a chain of neighbours. Returns null as soon as any
    /// moved part leaves the area inside the process edge or the usable polygon. Otherwise returns
    /// a new array in the same order, with only the chained parts shifted.
    /// </summary>
    private static Placement[] MoveChain(
        Placement[] source,
        int start,
        double shift,
        bool vertical,
        NestingBoard board,
        PackingOptions options)
    {
        // Indices already in the chain; each index is enqueued at most once, so the loop ends
        // after at most source.Length dequeues.
        var moving = new HashSet<int> { start };
        var pending = new Queue<int>();
        pending.Enqueue(start);
        while (pending.Count > 0)
        {
            NestingSearchScope.Checkpoint("CommonCutRetreat");
            var current = source[pending.Dequeue()];
            var moved = new Placement(
                current.Part,
                current.BoardIndex,
                current.X + (vertical ? shift : 0.0),
                current.Y + (vertical ? 0.0 : shift),
                current.Width,
                current.Height,
                current.Rotated);
            if (moved.X < options.ProcessEdge - Epsilon ||
                moved.Y < options.ProcessEdge - Epsilon ||
                moved.X + moved.Width >
                board.Width - options.ProcessEdge + Epsilon ||
                moved.Y + moved.Height >
                board.Height - options.ProcessEdge + Epsilon ||
                (board.UsablePolygon != null &&
                    !board.UsablePolygon.Contains(
                        moved.Bounds,
                        Epsilon)))
            {
                return null;
            }
            for (int index = 0;
                 index < source.Length;
                 index++)
            {
                if (moving.Contains(index))
                {
                    continue;
                }
                var other = source[index];
                double pitch = options.Spacing;
                // True when the moved part and the other part, the latter still at its original
                // position, are closer than the spacing on both axes. Example with spacing 5: the
                // moved part spans X 100 to 200 and the other starts at X 203, so 200 + 5 <= 203
                // fails, and the other joins the chain if the Y ranges also come within 5.
                bool pushed =
                    !(moved.X + moved.Width + pitch <=
                        other.X + Epsilon) &&
                    !(other.X + other.Width + pitch <=
                        moved.X + Epsilon) &&
                    !(moved.Y + moved.Height + pitch <=
                        other.Y + Epsilon) &&
                    !(other.Y + other.Height + pitch <=
                        moved.Y + Epsilon);
                if (pushed)
                {
                    moving.Add(index);
                    pending.Enqueue(index);
                }
            }
        }
        // All shifts are applied here at once from the original coordinates; source itself is not
        // written to, so a rejected chain leaves the caller's array as it was.
        return source.Select(
            (placement, index) => moving.Contains(index)
                ? new Placement(
                    placement.Part,
                    placement.BoardIndex,
                    placement.X + (vertical ? shift : 0.0),
                    placement.Y + (vertical ? 0.0 : shift),
                    placement.Width,
                    placement.Height,
                    placement.Rotated)
                : placement)
            .ToArray();
    }

    internal static NestingPlan Improve(
        IReadOnlyList<NestingBoard> boards,
        PackingOptions options,
        NestingPlan baseline)
    {
        // Plans with a toolpath restriction, quick mode, fewer than two placements or any part
        // carrying toolpath members are returned as they are.
        if (options.HasToolpathRestriction ||
            options.Mode == PackingMode.Quick ||
            baseline.Placements.Count < 2 ||
            baseline.Placements.Any(
                placement => placement.Part.ToolpathMembers != null))
        {
            return baseline;
        }
        var improved = new List<Placement>();
        foreach (var byBoard in baseline.Placements
                     .GroupBy(placement => placement.BoardIndex))
        {
            NestingSearchScope.Checkpoint("CommonCutRetreat");
            var boardPlacements = byBoard.ToArray();
            var board = boards[byBoard.Key];
            // Boards with more than 96 parts, without a usable polygon, or judged rectangular keep
            // their placements untouched.
            if (boardPlacements.Length > 96 ||
                board.UsablePolygon == null ||
                QuickToolpathPlanner.IsRectangular(board))
            {
                improved.AddRange(boardPlacements);
                continue;
            }
            ToolpathSeamQuality beforeMeasure =
                ToolpathSeamQuality.Measure(
                    new NestingPlan(
                        boardPlacements,
                        Array.Empty<NestingPart>()),
                    options.Spacing);
            // Records whether the board was guillotine-cuttable before any move; only then must
            // each accepted candidate stay cuttable.
            bool guillotine = GuillotineCutPlan.CanCut(
                boardPlacements.Select(placement => placement.Bounds),
                options.Spacing,
                true,
                Epsilon);
            // Budget of 192 shift attempts per board, spent on every tried target including
            // rejected ones, which bounds the work however many anchors there are.
            int remaining = 192;
            // At most two passes over all anchors; a pass that accepts nothing ends the search
            // early.
            for (int accepted = 0; accepted < 2 && remaining > 0;
                accepted++)
            {
                bool changed = false;
                for (int anchor = 0;
                     anchor < boardPlacements.Length && remaining > 0;
                     anchor++)
                {
                    var pending = new[] { false, true };
                    for (int direction = 0;
                         direction < pending.Length;
                         direction++)
                    {
                        bool vertical = pending[direction];
                        // Largest shift tried: the larger of twice the spacing and 2% of the
                        // anchor's shorter side, capped at 20. Example: spacing 6 on a 500 by 300
                        // part gives max(12, 6) = 12, under the cap.
                        double maximumMove = Math.Min(
                            20.0,
                            Math.Max(
                                options.Spacing * 2.0,
                                Math.Min(
                                    boardPlacements[anchor].Width,
                                    boardPlacements[anchor].Height)
                                * .02));
                        double[] ownCoordinates =
                            ToolpathSeamQuality.CutCoordinates(
                                boardPlacements[anchor],
                                options.Spacing,
                                vertical).ToArray();
                        // Candidate shifts are the signed distances that would bring one of the
                        // anchor's cut coordinates onto another part's, kept only if non-zero and
                        // within maximumMove. The six smallest by magnitude are tried, negative
                        // before positive at equal size.
                        double[] targets = boardPlacements
                            .Where((_, index) => index != anchor)
                            .SelectMany(placement =>
                                ToolpathSeamQuality.CutCoordinates(
                                    placement,
                                    options.Spacing,
                                    vertical))
                            .SelectMany(target => ownCoordinates
                                .Select(own => target - own))
                            .Where(distance =>
                                Math.Abs(distance) > Epsilon &&
                                Math.Abs(distance) <= maximumMove)
                            .Distinct()
                            .OrderBy(Math.Abs)
                            .ThenBy(distance => distance)
                            .Take(6)
                            .ToArray();
                        foreach (double shift in targets)
                        {
                            NestingSearchScope.Checkpoint(
                                "CommonCutRetreat");
                            if (remaining-- <= 0)
                            {
                                break;
                            }
                            Placement[] moved = MoveChain(
                                boardPlacements,
                                anchor,
                                shift,
                                vertical,
                                board,
                                options);
                            if (moved == null)
                            {
                                continue;
                            }
                            var candidate = new NestingPlan(
                                moved,
                                Array.Empty<NestingPart>());
                            var afterMeasure =
                                ToolpathSeamQuality.Measure(
                                    candidate,
                                    options.Spacing);
                            // Only a strictly lower measure counts as progress; a tie is rejected.
                            if (afterMeasure.CompareTo(beforeMeasure) >= 0)
                            {
                                continue;
                            }
                            if (guillotine &&
                                !GuillotineCutPlan.CanCut(
                                    moved.Select(placement =>
                                        placement.Bounds),
                                    options.Spacing,
                                    true,
                                    Epsilon))
                            {
                                continue;
                            }
                            // The accepted layout becomes the base for later anchors and its
                            // measure the new bar. The break skips the remaining targets for this
                            // axis, and the search goes on with the other axis.
                            boardPlacements = moved;
                            beforeMeasure = afterMeasure;
                            changed = true;
                            break;
                        }
                    }
                }
                if (!changed)
                {
                    break;
                }
            }
            improved.AddRange(boardPlacements);
        }
        // Placements are regrouped by board in first-appearance order; unplaced parts and both
        // toolpath reports are carried over from baseline.
        var result = new NestingPlan(
            improved,
            baseline.UnplacedParts.ToArray())
        {
            QuickToolpathReport = baseline.QuickToolpathReport,
            PolygonToolpathReport = baseline.PolygonToolpathReport
        };
        // The adjusted result is returned only if its whole-plan measure is not worse than
        // baseline's; otherwise baseline is returned.
        return ToolpathSeamQuality.Measure(
                result,
                options.Spacing).CompareTo(
                ToolpathSeamQuality.Measure(
                    baseline,
                    options.Spacing)) <= 0
            ? result
            : baseline;
    }
}
