using System;
using System.Collections.Generic;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Cad;
/// <summary>Calculates deterministic manufactured board-list coordinates.</summary>
public static class OutputBoardLayout
{
    /// <summary>
    /// Returns top-left coordinates in row-major order, beginning at origin and moving
    /// rightwards then downwards at the given size and spacing pitches.
    /// </summary>
    public static IReadOnlyList<Point2> Create(
        Point2 origin,
        int count,
        int columns,
        double width,
        double height,
        double xSpacing,
        double ySpacing)
    {
        // A zero count is allowed and gives an empty list; columns must be at least one for the
        // modulo and division below.
        if (count < 0 || columns < 1)
            throw new ArgumentOutOfRangeException(nameof(columns));
        var layout = new List<Point2>(count);
        for (var index = 0; index < count; index++)
        {
            var column = index % columns;
            var row = index / columns;
            layout.Add(new Point2(
                origin.X + column * (width + xSpacing),
                origin.Y - row * (height + ySpacing)));
        }
        return layout.AsReadOnly();
    }
}
