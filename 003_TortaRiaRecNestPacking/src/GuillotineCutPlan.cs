/*
 * Checks whether rectangles can be separated by repeated full-length straight cuts, each passing
 * through a gap of at least spacing. It works through a stack of index ranges over one box array.
 * Split sorts a range by its start edge in the preferred direction, falls back to the other
 * direction, and records the cut positions. Sub-ranges holding more than one box are pushed for
 * further splitting. A range of several boxes with no cut in either direction makes the answer
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Represents axis-aligned guillotine cuts without synthetic joining rectangles.</summary>
    public static class GuillotineCutPlan
    {
        /// <summary>Returns true when each gap is cut from both edges by a completion-gated full-board cut.</summary>
        public static bool CanCut(IEnumerable<Rect2> rectangles, double spacing, bool horizontalFirst = true, double tolerance = 1e-7)
        {
            if (rectangles == null || double.IsNaN(spacing) || double.IsInfinity(spacing) || spacing < 0d ||
                double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0d) return false;
            Box[] boxes = rectangles.Select(delegate(Rect2 rectangle) { return new Box {
                X = rectangle.X, Y = rectangle.Y, Right = rectangle.X + rectangle.Width, Top = rectangle.Y + rectangle.Height }; }).ToArray();
            double[] keys = new double[boxes.Length];
            Stack<KeyValuePair<int, int>> work = new Stack<KeyValuePair<int, int>>();
            work.Push(new KeyValuePair<int, int>(0, boxes.Length));
            // Tolerance is subtracted so that a gap of exactly spacing still passes despite
            // rounding.
            double cutGap = Math.Max(0d, spacing - tolerance);
            List<int> cuts = new List<int>();
            while (work.Count > 0)
            {
                NestingSearchScope.Checkpoint("GuillotineCutPlan");
                KeyValuePair<int, int> range = work.Pop();
                int first = range.Key;
                int last = range.Value;
                if (last - first <= 1) continue;
                if (!Split(boxes, keys, first, last, cutGap, horizontalFirst, cuts) &&
                    !Split(boxes, keys, first, last, cutGap, !horizontalFirst, cuts)) return false;
                for (int i = 0; i + 1 < cuts.Count; i++) if (cuts[i + 1] - cuts[i] > 1)
                    work.Push(new KeyValuePair<int, int>(cuts[i], cuts[i + 1]));
            }
            return true;
        }

        private struct Box { public double X; public double Y; public double Right; public double Top; }

        private static bool Split(Box[] boxes, double[] keys, int first, int last, double gap, bool horizontal, List<int> cuts)
        {
            for (int i = first; i < last; i++) keys[i] = horizontal ? boxes[i].Y : boxes[i].X;
            // Boxes are sorted in place along with their keys, so each strip stays a contiguous
            // range for the stack.
            Array.Sort(keys, boxes, first, last - first);
            cuts.Clear();
            cuts.Add(first);
            double cover = double.NegativeInfinity;
            for (int i = first; i < last; i++)
            {
                // cover is the farthest end reached in the current strip; a box starting at least
                // gap beyond it opens a new strip. Example with gap 2: boxes spanning 0 to 10 and
                // 12 to 20 split at the second box, but a start of 11 would not.
                if (i > first && keys[i] >= cover + gap)
                {
                    cuts.Add(i);
                    cover = double.NegativeInfinity;
                }
                cover = Math.Max(cover, horizontal ? boxes[i].Top : boxes[i].Right);
            }
            cuts.Add(last);
            // cuts always holds first and last, so more than two entries means at least one cut.
            return cuts.Count > 2;
        }
    }
}
