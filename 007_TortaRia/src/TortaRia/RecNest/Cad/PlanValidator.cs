/*
 * Checks an approved nesting plan before any result is written, and throws
 * InvalidOperationException at the first violation. Each placement must name a known source id and
 * a valid board index, and must lie within that board. It must also keep the required spacing from
 * every earlier placement on the same board. Placed outlines are compared when both parts have
 * them; otherwise bounding rectangles are used.
 */
using System;
using System.Collections.Generic;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad;

/// <summary>Provides the writer-boundary certificate for the approved NestingPlan.</summary>
public static class PlanValidator
{
    public static void Validate(
        NestingPlan plan,
        IReadOnlyList<ResultBoardRegion> boards,
        IReadOnlyList<string> sourceIds,
        double spacing,
        double tolerance)
    {
        if (plan == null || boards == null || sourceIds == null)
            throw new ArgumentNullException("approved result plan");
        // Source ids are matched by ordinal, case-sensitive comparison. Duplicate ids collapse
        // into one entry.
        var source = new HashSet<string>(sourceIds, StringComparer.Ordinal);
        for (var index = 0; index < plan.Placements.Count; index++)
        {
            var placement = plan.Placements[index];
            if (!source.Contains(placement.Part.SourceId))
                throw new InvalidOperationException("Placement references an unknown part.");
            if (placement.BoardIndex < 0 || placement.BoardIndex >= boards.Count)
                throw new InvalidOperationException("Placement references an invalid board.");
            if (!IsWithinBoard(boards[placement.BoardIndex], placement.Bounds, tolerance))
                throw new InvalidOperationException("Placement is outside its approved board.");
            var outline = placement.PlacedOutline();
            // Each placement is compared only with those before it, so every pair on a board is
            // tested once.
            for (var previousIndex = 0; previousIndex < index; previousIndex++)
            {
                var previous = plan.Placements[previousIndex];
                if (previous.BoardIndex != placement.BoardIndex)
                    continue;
                // Parts in the same non-null spacing group need no gap. A null group never counts
                // as a match, so the normal spacing applies.
                var required = placement.Part.SpacingGroupId != null
                    && placement.Part.SpacingGroupId == previous.Part.SpacingGroupId
                    ? 0.0 : spacing;
                // The earlier outline is fetched only when the current one exists, because both
                // are needed for the outline test.
                var previousOutline = outline == null ? null : previous.PlacedOutline();
                var invalid = outline != null && previousOutline != null
                    ? Intersects(outline, previousOutline, placement.Bounds, previous.Bounds, required, tolerance)
                    : Intersects(placement.Bounds, previous.Bounds, required, tolerance);
                if (invalid)
                    throw new InvalidOperationException("Approved placements overlap or violate required kerf.");
            }
        }
    }

    internal static bool IsWithinBoard(ResultBoardRegion board, Rect2 bounds, double tolerance)
    {
        // A usable polygon, when present, replaces the rectangular board bounds.
        if (board.UsablePolygon != null)
            return board.UsablePolygon.Contains(bounds, tolerance);
        return bounds.X >= board.X - tolerance && bounds.Y >= board.Y - tolerance
            && bounds.X + bounds.Width <= board.X + board.Width + tolerance
            && bounds.Y + bounds.Height <= board.Y + board.Height + tolerance;
    }

    private static bool Intersects(
        IReadOnlyList<Point2> a,
        IReadOnlyList<Point2> b,
        Rect2 boundsA,
        Rect2 boundsB,
        double spacing,
        double tolerance)
    {
        // The rectangle test is a cheap prefilter. Pairs whose padded boxes do not meet skip the
        // outline distance calculation.
        if (!Intersects(boundsA, boundsB, spacing, tolerance))
            return false;
        // When the required gap is zero or less, the distance comparison alone cannot flag
        // touching outlines. An explicit intersection test with a tolerance of at least 1e-6 then
        // decides.
        var required = LinkRectNestEngine.EffectiveSpacing(spacing) - tolerance;
        return SharedEdgeGeometry.Distance(a, b) < required
            || (required <= 0 && SharedEdgeGeometry.Intersects(
                a, b, Math.Max(tolerance, 1e-6)));
    }

    private static bool Intersects(Rect2 a, Rect2 b, double spacing, double tolerance)
    {
        var required = LinkRectNestEngine.EffectiveSpacing(spacing) - tolerance;
        // The comparisons are strict, so boxes exactly the required gap apart pass. With a at X 0
        // and width 100, b at X 105 and a required gap of 5, 105 < 105 is false and no conflict is
        // reported.
        return a.X < b.X + b.Width + required && b.X < a.X + a.Width + required
            && a.Y < b.Y + b.Height + required && b.Y < a.Y + a.Height + required;
    }
}
