/*
 * Pushes source rectangles apart so that any two boxes lined up on one axis end at least gap
 * apart. It first computes rightward X shifts from the original bounds, then upward Y shifts from
 * the X-shifted boxes. Both passes use Shifts, which sweeps the boxes in start order and adds up
 * each box's shift from every earlier box it must clear. Shifts therefore never go negative, and a
 * push on one box carries on to every box behind it. Sizes, parts and quantities are kept; only
 * positions change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Adds requested clearance around immutable source geometry before grain layout or placement.</summary>
    internal static class GrainSourceSpacing
    {
        /// <summary>
        /// Slack for the touching and overlap tests, so edges that meet within a thousandth still
        /// count as adjacent.
        /// </summary>
        private const double Tolerance = 0.001;

        internal static IReadOnlyList<GrainSource> Spread(IReadOnlyList<GrainSource> sources, double gap)
        {
            if (sources == null) throw new ArgumentNullException("sources");
            // A single source, or a gap that is zero, negative or NaN, returns the same list
            // instance unchanged.
            if (sources.Count < 2 || !(gap > 0d)) return sources;
            double[] shiftX = Shifts(sources.Select(delegate(GrainSource source) { return source.SourceBounds; }).ToArray(), gap, true, 0d);
            Rect2[] xBoxes = sources.Select(delegate(GrainSource source, int index) { return new Rect2(source.SourceBounds.X + shiftX[index], source.SourceBounds.Y, source.SourceBounds.Width, source.SourceBounds.Height); }).ToArray();
            // The Y pass passes gap as crossReach. Boxes whose X ranges miss each other by less
            // than the gap then still count, which keeps diagonal neighbours apart as well.
            double[] shiftY = Shifts(xBoxes, gap, false, gap);
            return sources.Select(delegate(GrainSource source, int index)
            {
                Rect2 bounds = source.SourceBounds;
                return new GrainSource(source.Part, new Rect2(bounds.X + shiftX[index],
                    bounds.Y + shiftY[index], bounds.Width, bounds.Height), source.Quantity);
            }).ToArray();
        }

        private static double[] Shifts(IReadOnlyList<Rect2> boxes, double gap, bool horizontal, double crossReach)
        {
            Func<Rect2, double> start = delegate(Rect2 box) { return horizontal ? box.X : box.Y; };
            Func<Rect2, double> end = delegate(Rect2 box) { return horizontal ? box.X + box.Width : box.Y + box.Height; };
            Func<Rect2, double> crossStart = delegate(Rect2 box) { return horizontal ? box.Y : box.X; };
            Func<Rect2, double> crossEnd = delegate(Rect2 box) { return horizontal ? box.Y + box.Height : box.X + box.Width; };
            double[] shifts = new double[boxes.Count];
            List<int> neighbours = new List<int>();
            foreach (int index in Enumerable.Range(0, boxes.Count).OrderBy(delegate(int i) { return start(boxes[i]); }).ThenBy(delegate(int i) { return i; }))
            {
                NestingSearchScope.Checkpoint("GrainSourceSpacing");
                Rect2 box = boxes[index];
                double result = 0d;
                foreach (int previous in neighbours)
                {
                    Rect2 other = boxes[previous];
                    // Only earlier boxes that lie wholly before this one on the sweep axis and
                    // overlap it across count. Example with gap 5: the other box spans 0 to 10 and
                    // this box starts at 12, so this box needs shifts[previous] + 3.
                    if (end(other) <= start(box) + Tolerance && Math.Min(crossEnd(other), crossEnd(box)) - Math.Max(crossStart(other), crossStart(box)) > Tolerance - crossReach)
                        result = Math.Max(result, shifts[previous] + Math.Max(
                            0d, gap - (start(box) - end(other))));
                }
                shifts[index] = result;
                neighbours.Add(index);
            }
            return shifts;
        }
    }
}
