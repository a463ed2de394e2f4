/*
 * Holds a named rectangle for plotting and sorts such rectangles into reading order. FrameInfo
 * forwards its size and position to its GeometryBounds. FrameOrdering.Sort drops invalid bounds
 * and builds rows by repeatedly taking the highest, then leftmost, remaining frame. It adds to
 * that row every frame whose centre is close enough vertically to the row's average centre, then
 * emits rows top to bottom and each row left to right.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.SimpleBatchPlot;

public sealed class FrameInfo
{
    public FrameInfo(string name, GeometryBounds bounds)
    {
        // A blank or null name becomes "Frame".
        Name = string.IsNullOrWhiteSpace(name) ? "Frame" : name;
        Bounds = bounds;
    }

    public string Name { get; }
    public GeometryBounds Bounds { get; }
    public double MinX => Bounds.MinX;
    public double MinY => Bounds.MinY;
    public double MaxX => Bounds.MaxX;
    public double MaxY => Bounds.MaxY;
    public double Width => Bounds.Width;
    public double Height => Bounds.Height;
    public bool IsLandscape => Bounds.IsLandscape;
}

public static class FrameOrdering
{
    public static IReadOnlyList<FrameInfo> Sort(IEnumerable<FrameInfo> frames)
    {
        var remaining = frames
            .Where(frame => frame.Bounds.IsValid)
            .OrderByDescending(frame => frame.Bounds.CenterY)
            .ThenBy(frame => frame.Bounds.CenterX)
            .ToList();
        var rows = new List<List<FrameInfo>>();

        while (remaining.Count > 0)
        {
            var row = new List<FrameInfo> { remaining[0] };
            remaining.RemoveAt(0);
            var changed = true;

            while (changed)
            {
                changed = false;
                // Anchor and tolerance are recomputed on each pass because every added frame
                // shifts the row's average centre and height.
                var anchor = row.Average(frame => frame.Bounds.CenterY);
                var tolerance = RowTolerance(row);

                for (var index = remaining.Count - 1; index >= 0; index--)
                {
                    var candidate = remaining[index];
                    // The tolerance is half the sum of the row's average height and the candidate's
                    // own height, so frames join only when they overlap vertically, and one tall
                    // frame can still join a row of short ones.
                    var candidateTolerance = (tolerance + candidate.Bounds.Height) / 2;
                    // Example: a row average height of 100 and a candidate height of 60 give 80; a
                    // centre 70 away joins, one exactly 80 away does not.
                    if (Math.Abs(candidate.Bounds.CenterY - anchor) >= candidateTolerance)
                    {
                        continue;
                    }

                    row.Add(candidate);
                    remaining.RemoveAt(index);
                    changed = true;
                }
            }

            rows.Add(row);
        }

        // Larger Y is treated as higher, so rows with the greatest average centre Y come first.
        return rows
            .OrderByDescending(row => row.Average(frame => frame.Bounds.CenterY))
            .SelectMany(row => row.OrderBy(frame => frame.Bounds.CenterX))
            .ToArray();
    }

    private static double RowTolerance(IReadOnlyCollection<FrameInfo> row)
    {
        // The floor of 1 keeps zero-height frames from getting zero tolerance.
        return Math.Max(1, row.Average(frame => frame.Bounds.Height));
    }
}
