/*
 * Rebuilds a single-board plan whose usable area is a polygon into a regular grid of lanes so that
 * cuts line up across parts, keeping the result only when it measures better and passes
 * validation. Improve tries both orientations. For each one it picks origin offsets for the lanes,
 * clips the polygon against each lane strip in Corridors to find spans where a full-size cell
 * fits, picks phases along the lanes, and lets Pack assign every baseline placement to a slot. A
 * visit budget passed by ref bounds the polygon work per orientation, and IsValid rechecks each
 * candidate against the board, the margins, the spacing and the baseline parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing;

internal static class PolygonMainSeamPlanner
{
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Upper bound on both the placement count and the summed toolpath members; larger plans are
    /// returned unchanged.
    /// </summary>
    private const int MaximumParts = 128;
    /// <summary>
    /// Polygons with more vertices than this are not searched, because every lane clip walks every
    /// edge.
    /// </summary>
    private const int MaximumContourPoints = 512;
    /// <summary>
    /// Total budget of edge visits; Improve gives half to each orientation, and Corridors and
    /// AddCorridor draw it down by the vertex count on each pass.
    /// </summary>
    private const int MaximumContourVisits = 250_000;

    internal static NestingPlan Improve(NestingBoard board, PackingOptions options, NestingPlan baseline, int candidateLimit = 256)
    {
        // Any of these cases returns the baseline itself: optimization off, no polygon, fewer than
        // two or more than MaximumParts placements, a non-positive candidate limit, an oversized
        // polygon, or too many toolpath members, where a part without members counts as one.
        if (!options.OptimizeToolpath || board.UsablePolygon is null || baseline.Placements.Count < 2 || baseline.Placements.Count > MaximumParts || candidateLimit <= 0 || board.UsablePolygon.Points.Count > MaximumContourPoints || baseline.Placements.Sum(placed => placed.Part.ToolpathMembers?.Count ?? 1) > MaximumParts)
        {
            return baseline;
        }

        // The lane grid is laid out on one board, so plans spread over several boards are left as
        // they are.
        if (baseline.Placements.Select(placed => placed.BoardIndex).Distinct().Count() != 1)
        {
            return baseline;
        }

        var best = baseline;
        // A candidate must compare strictly lower than this; an equal score keeps the earlier
        // plan.
        var bestQuality = ToolpathSeamQuality.Measure(baseline, options.Spacing);
        var count = baseline.Placements.Count;
        // Large plans get at most 32 candidates and small ones up to 256; for example, count 40
        // with limit 256 gives 32.
        candidateLimit = Math.Min(candidateLimit, count > 32 ? 32 : 256);
        foreach (var vertical in new[] { true, false })
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            // The limit is split between the orientations, with vertical taking the odd one: a
            // limit of 33 gives 17 vertical and 16 horizontal. It counts phases tried across all
            // origins of one orientation.
            var laneLimit = (candidateLimit + (vertical ? 1 : 0)) / 2;
            var visits = MaximumContourVisits / 2;
            // Every lane is as wide as the widest part across it and every slot as long as the
            // longest part along it, so any part fits any slot with its own size and rotation
            // unchanged.
            var crossSize = baseline.Placements.Max(placed => vertical ? placed.Width : placed.Height);
            var alongSize = baseline.Placements.Max(placed => vertical ? placed.Height : placed.Width);
            var cross = crossSize + options.Spacing;
            var alongPitch = alongSize + options.Spacing;
            // Last lane origin that still keeps the lane inside the process edge; the process edge
            // itself is the first possible origin.
            var crossMaximum = (vertical ? board.Width : board.Height) - options.ProcessEdge - crossSize;
            var alongMaximum = (vertical ? board.Height : board.Width) - options.ProcessEdge;
            // Existing cut positions, moved to the middle of the spacing gap, serve as origin
            // hints so the new lanes can reuse cuts the baseline already makes.
            var crossAnchors = baseline.Placements
                .SelectMany(placed => ToolpathSeamQuality.CutCoordinates(placed, options.Spacing, vertical))
                .Select(value => value + options.Spacing / 2d)
                .ToArray();
            foreach (var firstCross in OriginPhases(board, vertical, cross, options.ProcessEdge, crossMaximum, crossAnchors))
            {
                NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
                if (laneLimit <= 0 || visits <= 0)
                {
                    break;
                }

                var lanes = new List<Lane>();
                var steps = 0;
                // Lanes step by lane width plus spacing. Stopping at count lanes, since each lane
                // holds at least one part, or at 256 steps bounds the work.
                for (var currentCross = firstCross; currentCross <= crossMaximum + Epsilon && lanes.Count < count && steps < 256; steps++)
                {
                    NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
                    // Stops before a clip could overdraw the visit budget, which Corridors charges
                    // by the vertex count.
                    if (visits < board.UsablePolygon.Points.Count)
                    {
                        break;
                    }

                    // Only spans long enough for one slot are kept; a lane with none is dropped,
                    // but the cross position still advances.
                    var corridors = Corridors(board.UsablePolygon, vertical, currentCross, crossSize, options.ProcessEdge, alongMaximum, ref visits)
                        .Where(interval => interval.End - interval.Start >= alongSize - Epsilon)
                        .ToArray();
                    if (corridors.Length > 0)
                    {
                        lanes.Add(new Lane { Cross = currentCross, Corridors = corridors });
                    }

                    currentCross += cross;
                }

                // Skips origins whose lanes cannot hold every part even when slots start at each
                // corridor start.
                if (lanes.Sum(lane => Capacity(lane, alongSize, alongPitch, count)) < count)
                {
                    continue;
                }

                var alongPhases = AlongPhases(lanes, baseline, options, vertical, alongSize, alongPitch);
                // Phases that give the most grid-aligned slots across lanes come first, ties going
                // to the smaller phase; only the best 1 (over 32 parts) or 4 are packed.
                var orderedPhases = ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.OrderByDescendingScoped(alongPhases, phase => lanes.Sum(lane => SharedSlots(lane, phase, alongSize, alongPitch, count).Count), null),
                    phase => phase,
                    null);
                foreach (var phase in orderedPhases.Take(count > 32 ? 1 : 4).ToArray())
                {
                    NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
                    // laneLimit is shared across origins, so once it is spent the remaining
                    // origins break at the check above.
                    if (laneLimit-- <= 0)
                    {
                        break;
                    }

                    var candidate = Pack(lanes, phase, vertical, alongSize, alongPitch, baseline);
                    if (candidate is null)
                    {
                        continue;
                    }

                    var quality = ToolpathSeamQuality.Measure(candidate, options.Spacing);
                    // Validation runs only for candidates that already score better.
                    if (quality.CompareTo(bestQuality) < 0 && IsValid(board, options, baseline, candidate))
                    {
                        best = candidate;
                        bestQuality = quality;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Returns up to 64 distinct lane origins in [minimum, maximum]. It takes 32 even steps across
    /// one pitch from minimum, then each anchor and polygon vertex coordinate folded into that
    /// pitch, then the fold of maximum, so that a grid ending flush at the far edge is also tried.
    /// Steps past maximum are dropped by AddDistinct. Example: minimum 10, pitch 40 and anchor 95
    /// give 10 + Phase(85, 40) = 15.
    /// </summary>
    private static double[] OriginPhases(NestingBoard board, bool vertical, double pitch, double minimum, double maximum, double[] anchors)
    {
        if (maximum < minimum - Epsilon)
        {
            return [];
        }

        var values = new List<double>();
        for (var i = 0; i < 32; i++)
        {
            AddDistinct(values, minimum + pitch * i / 32d, minimum, maximum);
        }

        foreach (var anchor in anchors)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            AddDistinct(values, minimum + Phase(anchor - minimum, pitch), minimum, maximum);
            if (values.Count >= 64)
            {
                break;
            }
        }

        foreach (var point in board.UsablePolygon!.Points)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            AddDistinct(values, minimum + Phase((vertical ? point.X : point.Y) - minimum, pitch), minimum, maximum);
            if (values.Count >= 64)
            {
                break;
            }
        }

        AddDistinct(values, minimum + Phase(maximum - minimum, pitch), minimum, maximum);
        return values.Take(64).ToArray();
    }

    /// <summary>
    /// Gathers candidate offsets in [0, pitch) for slot starts along the lanes, capped at 64.
    /// Sources are the process edge, each corridor start, each corridor end less one slot, and
    /// baseline cut positions across the other axis shifted to mid-gap, each folded by the pitch.
    /// </summary>
    private static double[] AlongPhases(IReadOnlyList<Lane> lanes, NestingPlan baseline, PackingOptions options, bool vertical, double size, double pitch)
    {
        var values = new List<double>();
        AddDistinct(values, Phase(options.ProcessEdge, pitch), 0, pitch);
        foreach (var lane in lanes)
        {
            foreach (var interval in lane.Corridors)
            {
                NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
                AddDistinct(values, Phase(interval.Start, pitch), 0, pitch);
                AddDistinct(values, Phase(interval.End - size, pitch), 0, pitch);
            }
        }

        foreach (var coordinate in baseline.Placements.SelectMany(placed => ToolpathSeamQuality.CutCoordinates(placed, options.Spacing, !vertical)))
        {
            AddDistinct(values, Phase(coordinate + options.Spacing / 2d, pitch), 0, pitch);
        }

        return values.Take(64).ToArray();
    }

    /// <summary>
    /// Folds value into [0, pitch) and snaps results within Epsilon of either end to 0: Phase(25,
    /// 10) is 5 and Phase(29.9999999999, 10) is 0. Negative values fold upward, so Phase(-3, 10) is
    /// 7.
    /// </summary>
    private static double Phase(double value, double pitch)
    {
        var phase = value - Math.Floor(value / pitch) * pitch;
        return phase >= pitch - Epsilon || phase <= Epsilon ? 0 : phase;
    }

    /// <summary>
    /// Ignores the value when 64 are already held, when it lies outside [minimum, maximum] by more
    /// than Epsilon, or when a value within 1e-7 is already present. Otherwise it adds the value
    /// clamped into the range, so the order of calls decides which near-duplicate is kept.
    /// </summary>
    private static void AddDistinct(List<double> values, double value, double minimum, double maximum)
    {
        if (values.Count >= 64 || value < minimum - Epsilon || value > maximum + Epsilon || values.Any(existing => Math.Abs(existing - value) < 1e-7))
        {
            return;
        }

        values.Add(Math.Max(minimum, Math.Min(maximum, value)));
    }

    /// <summary>
    /// Finds spans along the strip from cross to cross + width that the polygon boundary does not
    /// enter, clamped to [minimum, maximum]. Each edge is clipped to the strip by its parameter and
    /// the along-range it covers is recorded. The gaps between these ranges, swept in start order,
    /// become corridors once AddCorridor accepts them. Returns an empty array if the visit budget
    /// runs out during the sweep.
    /// </summary>
    private static Interval[] Corridors(SimplePolygonRegion polygon, bool vertical, double cross, double width, double minimum, double maximum, ref int visits)
    {
        visits -= polygon.Points.Count;
        var raw = new List<Interval>();
        for (var i = 0; i < polygon.Points.Count; i++)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            var first = polygon.Points[i];
            var second = polygon.Points[(i + 1) % polygon.Points.Count];
            var firstCross = vertical ? first.X : first.Y;
            var secondCross = vertical ? second.X : second.Y;
            var firstLongitudinal = vertical ? first.Y : first.X;
            var secondLongitudinal = vertical ? second.Y : second.X;
            var deltaCross = secondCross - firstCross;
            double startFactor = 0, endFactor = 1;
            // An edge parallel to the strip counts only when it lies strictly inside it; an edge
            // on a strip side or outside the strip is skipped.
            if (Math.Abs(deltaCross) <= Epsilon)
            {
                if (firstCross <= cross + Epsilon || firstCross >= cross + width - Epsilon)
                {
                    continue;
                }
            }
            else
            {
                // Parameters where the edge meets each strip side; clamped to [0, 1], they bound
                // the part of the edge inside the strip. For cross 0, width 10 and an edge running
                // from cross -5 to 15, entering is 0.25 and exiting is 0.75.
                var entering = (cross - firstCross) / deltaCross;
                var exiting = (cross + width - firstCross) / deltaCross;
                startFactor = Math.Max(0, Math.Min(entering, exiting));
                endFactor = Math.Min(1, Math.Max(entering, exiting));
                // Edges that miss the strip or only touch it give an empty range and are skipped.
                if (endFactor <= startFactor + 1e-12)
                {
                    continue;
                }
            }

            var startLongitudinal = firstLongitudinal + (secondLongitudinal - firstLongitudinal) * startFactor;
            var endLongitudinal = firstLongitudinal + (secondLongitudinal - firstLongitudinal) * endFactor;
            var start = Math.Max(minimum, Math.Min(startLongitudinal, endLongitudinal));
            var end = Math.Min(maximum, Math.Max(startLongitudinal, endLongitudinal));
            if (end >= start)
            {
                raw.Add(new Interval(start, end));
            }
        }

        var result = new List<Interval>();
        // cursor is the farthest along point any boundary range has reached so far; only the gap
        // from it to the next range's start can be free.
        var cursor = minimum;
        var ordered = ScopedSearchOrdering.ThenByScoped(
            ScopedSearchOrdering.OrderByScoped(raw, interval => interval.Start, null),
            interval => interval.End,
            null);
        foreach (var interval in ordered)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            AddCorridor(result, polygon, vertical, cross, width, cursor, interval.Start, ref visits);
            if (visits <= 0)
            {
                return [];
            }

            cursor = Math.Max(cursor, interval.End);
        }

        // Trailing gap between the last boundary range and maximum.
        AddCorridor(result, polygon, vertical, cross, width, cursor, maximum, ref visits);

        return result.ToArray();
    }

    /// <summary>
    /// Adds start..end as a corridor when it is longer than Epsilon and the point at its middle, on
    /// the strip's centre line, lies inside the polygon; the whole gap is accepted or rejected on
    /// that single sample. Charges twice the vertex count against the budget and adds nothing if
    /// that exhausts it.
    /// </summary>
    private static void AddCorridor(List<Interval> result, SimplePolygonRegion polygon, bool vertical, double cross, double width, double start, double end, ref int visits)
    {
        if (end <= start + Epsilon)
        {
            return;
        }

        visits -= polygon.Points.Count * 2;
        if (visits <= 0)
        {
            return;
        }

        var mid = (start + end) / 2d;
        var sample = vertical ? new Point2(cross + width / 2d, mid) : new Point2(mid, cross + width / 2d);
        if (polygon.Contains(sample, Epsilon))
        {
            result.Add(new Interval(start, end));
        }
    }

    /// <summary>
    /// Counts the slots of the given size, spaced by pitch, that fit from each corridor start,
    /// summed and capped at limit. A corridor 100 long with size 30 and pitch 35 holds floor(70 /
    /// 35) + 1 = 3; a corridor shorter than size counts 0.
    /// </summary>
    private static int Capacity(Lane lane, double size, double pitch, int limit)
    {
        return Math.Min(limit, lane.Corridors.Sum(interval => Math.Min(limit, Math.Max(0, (int)Math.Min(limit, Math.Floor((interval.End - interval.Start - size + Epsilon) / pitch) + 1)))));
    }

    /// <summary>
    /// Slot starts on the common grid phase + k * pitch that fit wholly inside a corridor, so slots
    /// in different lanes line up and share cut lines; stops at limit in total. Example: phase 5,
    /// pitch 35 and start 12 give 40 first, then 75, for as long as along + size stays within the
    /// end.
    /// </summary>
    private static List<double> SharedSlots(Lane lane, double phase, double size, double pitch, int limit)
    {
        var slots = new List<double>();
        foreach (var interval in lane.Corridors)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            var first = phase + Math.Ceiling((interval.Start - phase - Epsilon) / pitch) * pitch;
            for (var along = first; along + size <= interval.End + Epsilon && slots.Count < limit; along += pitch)
            {
                slots.Add(along);
            }
        }

        return slots;
    }

    /// <summary>
    /// Slots packed from each corridor start without regard to the grid: as many as the corridor
    /// holds, but not aligned with other lanes.
    /// </summary>
    private static List<double> PrivateSlots(Lane lane, double size, double pitch, int limit)
    {
        var slots = new List<double>();
        foreach (var interval in lane.Corridors)
        {
            for (var along = interval.Start; along + size <= interval.End + Epsilon && slots.Count < limit; along += pitch)
            {
                slots.Add(along);
            }
        }

        return slots;
    }

    /// <summary>
    /// Starts from grid slots in every lane and, while short of count, swaps lanes to private
    /// slots, taking the largest gain first and then the higher index; returns null if that still
    /// falls short. Slots are then filled lane by lane with baseline placements sorted by area
    /// descending, then by SourceIndex, each keeping its part, board, size and rotation.
    /// </summary>
    private static NestingPlan? Pack(IReadOnlyList<Lane> lanes, double phase, bool vertical, double size, double pitch, NestingPlan baseline)
    {
        var count = baseline.Placements.Count;
        var slots = lanes.Select(lane => SharedSlots(lane, phase, size, pitch, count)).ToArray();
        var total = slots.Sum(values => values.Count);
        var laneOrder = ScopedSearchOrdering.ThenByDescendingScoped(
            ScopedSearchOrdering.OrderByDescendingScoped(Enumerable.Range(0, lanes.Count), index => Capacity(lanes[index], size, pitch, count) - slots[index].Count, null),
            index => index,
            null);
        foreach (var index in laneOrder)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            if (total >= count)
            {
                break;
            }

            var exact = PrivateSlots(lanes[index], size, pitch, count);
            // Adjusts the running total by the difference, since the private list can differ in
            // length from the shared one.
            total += exact.Count - slots[index].Count;
            slots[index] = exact;
        }

        if (total < count)
        {
            return null;
        }

        var originals = ScopedSearchOrdering.ThenByScoped(
            ScopedSearchOrdering.OrderByDescendingScoped(baseline.Placements, placed => placed.Width * placed.Height, null),
            placed => placed.Part.SourceIndex,
            null).ToArray();
        var placements = new List<Placement>();
        for (var i = 0; i < lanes.Count && placements.Count < count; i++)
        {
            foreach (var along in slots[i])
            {
                NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
                if (placements.Count >= count)
                {
                    break;
                }

                // placements.Count indexes originals, so each baseline placement is used once, in
                // sorted order.
                var original = originals[placements.Count];
                // Position is the lane origin on the cross axis and the slot start along it, so
                // each part sits at the low corner of its cell.
                placements.Add(new Placement(original.Part, original.BoardIndex, vertical ? lanes[i].Cross : along, vertical ? along : lanes[i].Cross, original.Width, original.Height, original.Rotated));
            }
        }

        return new NestingPlan(placements, [.. baseline.UnplacedParts]);
    }

    /// <summary>
    /// Accepts the candidate only when it has the same placement count and the same unplaced parts
    /// in the same order. Each placement must also match a distinct baseline placement with the
    /// same part, board, rotation and size, lie within the process edge and inside the usable
    /// polygon, and keep at least Spacing from every other placement.
    /// </summary>
    internal static bool IsValid(NestingBoard board, PackingOptions options, NestingPlan baseline, NestingPlan candidate)
    {
        if (candidate.Placements.Count != baseline.Placements.Count || !candidate.UnplacedParts.SequenceEqual(baseline.UnplacedParts))
        {
            return false;
        }

        var expected = baseline.Placements.GroupBy(placed => placed.Part).ToDictionary(group => group.Key, group => group.ToList());
        foreach (var placed in candidate.Placements)
        {
            NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
            if (!expected.TryGetValue(placed.Part, out var originals))
            {
                return false;
            }

            // Matched entries are removed, so each copy of a repeated part must match a baseline
            // entry of its own.
            var index = originals.FindIndex(original => original.BoardIndex == placed.BoardIndex && original.Rotated == placed.Rotated && original.Width == placed.Width && original.Height == placed.Height);
            if (index < 0)
            {
                return false;
            }

            originals.RemoveAt(index);
            if (placed.X < options.ProcessEdge - Epsilon || placed.Y < options.ProcessEdge - Epsilon || placed.X + placed.Width > board.Width - options.ProcessEdge + Epsilon || placed.Y + placed.Height > board.Height - options.ProcessEdge + Epsilon || !ThroughCutOptimizer.ContainsRectangle(board.UsablePolygon!, placed.Bounds))
            {
                return false;
            }
        }

        for (var i = 0; i < candidate.Placements.Count; i++)
        {
            for (var j = i + 1; j < candidate.Placements.Count; j++)
            {
                NestingSearchScope.Checkpoint(nameof(PolygonMainSeamPlanner));
                var first = candidate.Placements[i];
                var second = candidate.Placements[j];
                // Two rectangles conflict when, grown by Spacing on their high sides, they overlap
                // by more than Epsilon on both axes; a gap of exactly Spacing passes.
                if (first.X + first.Width + options.Spacing > second.X + Epsilon && second.X + second.Width + options.Spacing > first.X + Epsilon && first.Y + first.Height + options.Spacing > second.Y + Epsilon && second.Y + second.Height + options.Spacing > first.Y + Epsilon)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private sealed class Interval
    {
        internal Interval(double start, double end)
        {
            Start = start;
            End = end;
        }

        internal double Start, End;
    }

    private sealed class Lane
    {
        /// <summary>
        /// Cross is the lane origin on the cross axis; Corridors are the spans along the lane long
        /// enough for one slot.
        /// </summary>
        internal double Cross;
        internal Interval[] Corridors = [];
    }
}
