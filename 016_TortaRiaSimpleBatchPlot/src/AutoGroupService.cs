/*
 * Merges drawing extents that touch or lie within a gap of each other into combined bounds, then
 * returns those groups in reading order. Group clamps the gap through NormalizeGap, drops invalid
 * bounds and grows one group at a time from the first remaining item. The finished groups are
 * wrapped as frames only so FrameOrdering.Sort can order them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.SimpleBatchPlot;

public static class AutoGroupService
{
    public const double DefaultGap = 500;
    public const double MinGap = 0;
    public const double MaxGap = 100000;

    public static IReadOnlyList<GeometryBounds> Group(IEnumerable<GeometryBounds> sourceBounds, double gap)
    {
        var remaining = sourceBounds.Where(bounds => bounds.IsValid).ToList();
        var actualGap = NormalizeGap(gap);
        var result = new List<GeometryBounds>();

        while (remaining.Count > 0)
        {
            var group = remaining[0];
            remaining.RemoveAt(0);
            var changed = true;

            // A union can reach items that were out of range before, so the scan repeats until a
            // full pass adds nothing; iterating backwards keeps RemoveAt from skipping entries.
            while (changed)
            {
                changed = false;

                for (var index = remaining.Count - 1; index >= 0; index--)
                {
                    if (!group.IntersectsOrNear(remaining[index], actualGap))
                    {
                        continue;
                    }

                    group = group.Union(remaining[index]);
                    remaining.RemoveAt(index);
                    changed = true;
                }
            }

            result.Add(group);
        }

        return FrameOrdering.Sort(result.Select((bounds, index) =>
                new FrameInfo(index.ToString(CultureInfo.InvariantCulture), bounds)))
            .Select(frame => frame.Bounds)
            .ToArray();
    }

    /// <summary>
    /// NaN or infinity falls back to 500; other values are clamped to 0..100000, so -5 becomes 0
    /// and 200000 becomes 100000.
    /// </summary>
    public static double NormalizeGap(double gap)
    {
        if (double.IsNaN(gap) || double.IsInfinity(gap))
        {
            return DefaultGap;
        }

        return Math.Min(MaxGap, Math.Max(MinGap, gap));
    }
}
