/*
 * Checks that emitted points, after a part transform, fall within an expected rectangle widened by
 * a tolerance. Contains tests each point on its own. ContainsAll builds one bounding box over
 * every entity's points and passes it to ContainsBounds. That method checks the box against the
 * placement and then against the board through PlanValidator.IsWithinBoard. Null or empty inputs
 * return false rather than throwing.
 */
using System;
using System.Collections.Generic;
using TortaRia.RecNest.Geometry;
namespace TortaRia.RecNest.Cad;

/// <summary>
/// Verifies emitted geometry against a transform and its expected placement.
/// </summary>
public static class EmittedTransformValidator
{
    public static bool Contains(
        PartTransform transform,
        IReadOnlyList<Point2> points,
        Rect2 expected,
        double tolerance)
    {
        // Null input is reported as a failed check, not as an exception.
        if (transform == null || points == null || expected == null)
            return false;
        for (var index = 0; index < points.Count; index++)
        {
            var transformed = transform.Apply(points[index]);
            // The tolerance widens the rectangle on all four sides. A point at X − tolerance still
            // passes.
            if (transformed.X < expected.X - tolerance
                || transformed.Y < expected.Y - tolerance
                || transformed.X > expected.X + expected.Width + tolerance
                || transformed.Y > expected.Y + expected.Height + tolerance)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Verifies that the transformed points of every entity lie within the placement
    /// and the usable region of the board.
    /// </summary>
    public static bool ContainsAll(
        PartTransform transform,
        IReadOnlyList<IReadOnlyList<Point2>> entityPoints,
        Rect2 placement,
        ResultBoardRegion board,
        double tolerance)
    {
        if (transform == null || entityPoints == null || entityPoints.Count == 0)
            return false;
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var hasPoint = false;
        for (var entity = 0; entity < entityPoints.Count; entity++)
        {
            var points = entityPoints[entity];
            // A single null or empty entity fails the whole set, even if the other entities fit.
            if (points == null || points.Count == 0)
                return false;
            for (var point = 0; point < points.Count; point++)
            {
                // Only the extremes are kept, so the later checks see the bounding box and not the
                // individual points.
                var transformed = transform.Apply(points[point]);
                hasPoint = true;
                minX = Math.Min(minX, transformed.X);
                minY = Math.Min(minY, transformed.Y);
                maxX = Math.Max(maxX, transformed.X);
                maxY = Math.Max(maxY, transformed.Y);
            }
        }
        return hasPoint && ContainsBounds(minX, minY, maxX, maxY, placement, board, tolerance);
    }

    public static bool ContainsBounds(
        double minX,
        double minY,
        double maxX,
        double maxY,
        Rect2 placement,
        ResultBoardRegion board,
        double tolerance)
    {
        // NaN is rejected explicitly because every comparison with NaN is false, so it would pass
        // the range tests below. An inverted box is also refused.
        if (placement == null || board == null
            || double.IsNaN(minX) || double.IsNaN(minY)
            || double.IsNaN(maxX) || double.IsNaN(maxY)
            || maxX < minX || maxY < minY)
            return false;
        if (minX < placement.X - tolerance
            || minY < placement.Y - tolerance
            || maxX > placement.X + placement.Width + tolerance
            || maxY > placement.Y + placement.Height + tolerance)
            return false;
        var width = maxX - minX;
        var height = maxY - minY;
        // A degenerate box is rejected even when it lies inside the placement. Points along one
        // horizontal line give a height of 0 and fail.
        if (width <= 0 || height <= 0)
            return false;
        // The board check uses the box size itself, not the placement size, so geometry narrower
        // than its placement is judged by its real extent.
        return PlanValidator.IsWithinBoard(
            board, new Rect2(minX, minY, width, height), tolerance);
    }
}
