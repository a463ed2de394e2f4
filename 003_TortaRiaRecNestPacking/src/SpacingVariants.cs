/*
 * Scores sheet layouts by how obstructed their straight cut lines are, renumbers the boards a plan
 * uses, and tries to pull parts from later boards onto earlier ones. ToolpathSeamQuality flattens
 * toolpath groups into their member parts and works one board at a time. For each axis it sums the
 * cross-axis length that other parts place across the cut lines beside each part's nearest
 * neighbour, then counts distinct cut coordinates; CompareTo ranks two results.
 * XgaEarlierBoardRefill packs spacing groups into bounding-box units, refills each earlier board
 * with units from later ones through LinkRectNestEngine.Fill, and expands the units back into
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    public sealed class ToolpathSeamQuality
    {
        private const double Epsilon = 1E-09;

        private ToolpathSeamQuality(double horizontal, double vertical, int cutLines)
        {
            Horizontal = horizontal;
            Vertical = vertical;
            CutLines = cutLines;
        }

        public double Horizontal { get; }

        public double Vertical { get; }

        public int CutLines { get; }

        /// <summary>
        /// Board indices follow enumeration order, so a layout with no rectangles still uses up an
        /// index. Each rectangle becomes an unrotated part whose name and number are its position
        /// in the flattened list.
        /// </summary>
        public static ToolpathSeamQuality MeasureRectangles(IEnumerable<IEnumerable<Rect2>> boards, double spacing)
        {
            List<Placement> units = new List<Placement>();
            int boardIndex = 0;
            foreach (IEnumerable<Rect2> layout in boards)
            {
                foreach (Rect2 rectangle in layout)
                {
                    NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                    NestingPart part = new NestingPart(
                        units.Count.ToString(CultureInfo.InvariantCulture),
                        units.Count,
                        rectangle.Width,
                        rectangle.Height,
                        false);
                    units.Add(new Placement(part, boardIndex, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, false));
                }
                boardIndex++;
            }

            return Measure(new NestingPlan(units, new NestingPart[0]), spacing);
        }

        /// <summary>
        /// The blockage totals are divided by the sum of the square roots of the part areas. A plan
        /// with no parts, or with zero total, scores 0 on both axes instead of dividing by zero.
        /// </summary>
        internal static ToolpathSeamQuality Measure(NestingPlan plan, double spacing)
        {
            double horizontalBlockage = 0;
            double verticalBlockage = 0;
            int cutLines = 0;
            Placement[] actualParts = plan.Placements
                .SelectMany(ActualParts)
                .ToArray();

            foreach (IGrouping<int, Placement> board in actualParts.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                Placement[] parts = board.ToArray();
                horizontalBlockage += Obstruction(parts, spacing, false);
                verticalBlockage += Obstruction(parts, spacing, true);
                // The count covers cut lines at both X and Y coordinates on this board.
                cutLines += CountCutLines(parts, spacing, false) + CountCutLines(parts, spacing, true);
            }

            double area = actualParts.Sum(placed => Math.Sqrt(placed.Part.Area));
            return new ToolpathSeamQuality(
                area > 0 ? horizontalBlockage / area : 0,
                area > 0 ? verticalBlockage / area : 0,
                cutLines);
        }

        /// <summary>
        /// Negative means this result ranks first. The larger of the two blockage ratios is
        /// compared first, then their sum, each with a tolerance of Epsilon; the cut-line count
        /// breaks the final tie.
        /// </summary>
        public int CompareTo(ToolpathSeamQuality other)
        {
            double worst = Math.Max(Horizontal, Vertical) - Math.Max(other.Horizontal, other.Vertical);
            if (Math.Abs(worst) > Epsilon)
            {
                return worst < 0 ? -1 : 1;
            }

            double total = Horizontal + Vertical - other.Horizontal - other.Vertical;
            if (Math.Abs(total) > Epsilon)
            {
                return total < 0 ? -1 : 1;
            }

            return CutLines.CompareTo(other.CutLines);
        }

        /// <summary>
        /// A placement with no ToolpathMembers stands for itself. Otherwise each member is offset
        /// by the parent's X and Y. Width and height are swapped only when there is exactly one
        /// member and the parent is rotated.
        /// </summary>
        private static IEnumerable<Placement> ActualParts(Placement placed)
        {
            IReadOnlyList<Placement> members = placed.Part.ToolpathMembers;
            if (members == null)
            {
                yield return placed;
                yield break;
            }

            foreach (Placement member in members)
            {
                NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                bool swap = members.Count == 1 && placed.Rotated;
                NestingPart part = member.Part;
                double width = swap ? member.Height : member.Width;
                double height = swap ? member.Width : member.Height;
                yield return new Placement(part, placed.BoardIndex, placed.X + member.X, placed.Y + member.Y, width, height, swap);
            }
        }

        /// <summary>
        /// Yields two coordinates for each actual part: half a spacing before its start and half a
        /// spacing past its end on the chosen axis.
        /// </summary>
        internal static IEnumerable<double> CutCoordinates(Placement placed, double spacing, bool vertical)
        {
            foreach (Placement member in ActualParts(placed))
            {
                NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                yield return AxisStart(member, vertical) - spacing / 2;
                yield return AxisStart(member, vertical) + AxisSize(member, vertical) + spacing / 2;
            }
        }

        /// <summary>
        /// With vertical true the cuts run along X coordinates, and otherwise along Y. For each
        /// part the nearest other part is found that starts at or past its end and overlaps it on
        /// the cross axis. Cuts are placed half a spacing after the source and half a spacing
        /// before that neighbour, and parts lying across either cut are charged.
        /// </summary>
        private static double Obstruction(Placement[] placements, double spacing, bool vertical)
        {
            double blockage = 0;
            foreach (Placement source in placements)
            {
                NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                double sourceEnd = AxisStart(source, vertical) + AxisSize(source, vertical);
                double nearest = double.PositiveInfinity;
                double crossStart = AxisStart(source, !vertical);
                double crossEnd = crossStart + AxisSize(source, !vertical);
                foreach (Placement target in placements)
                {
                    NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                    if (ReferenceEquals(target, source))
                    {
                        continue;
                    }

                    double overlap = Math.Min(crossEnd, AxisStart(target, !vertical) + AxisSize(target, !vertical))
                        - Math.Max(crossStart, AxisStart(target, !vertical));
                    double start = AxisStart(target, vertical);
                    // Touching parts count because of the Epsilon slack on start. Parts that only
                    // share an edge on the cross axis have no positive overlap and are skipped.
                    if (overlap > Epsilon && start >= sourceEnd - Epsilon && start < nearest)
                    {
                        nearest = start;
                    }
                }

                // A part with no such neighbour adds no blockage.
                if (double.IsInfinity(nearest))
                {
                    continue;
                }

                double firstCut = sourceEnd + spacing / 2;
                double secondCut = nearest - spacing / 2;
                blockage += BlockageAt(placements, vertical, firstCut, spacing);
                // Example with spacing 4 and a source ending at 10: a neighbour at 20 gives cuts
                // at 12 and 18, both charged. A neighbour at 14 gives 12 twice, so that line is
                // charged only once.
                if (Math.Abs(secondCut - firstCut) > Epsilon)
                {
                    blockage += BlockageAt(placements, vertical, secondCut, spacing);
                }
            }

            return blockage;
        }

        /// <summary>
        /// A part blocks the coordinate only when the coordinate falls strictly inside its extent
        /// widened by half a spacing and narrowed by Epsilon. For this reason the source and the
        /// neighbour that framed the cut never charge themselves.
        /// </summary>
        private static double BlockageAt(Placement[] placements, bool vertical, double coordinate, double spacing)
        {
            double value = 0;
            foreach (Placement placed in placements)
            {
                NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                double start = AxisStart(placed, vertical) - spacing / 2 + Epsilon;
                double end = AxisStart(placed, vertical) + AxisSize(placed, vertical) + spacing / 2 - Epsilon;
                if (start < coordinate && end > coordinate)
                {
                    value += AxisSize(placed, !vertical);
                }
            }

            return value;
        }

        /// <summary>
        /// Counts clusters of sorted cut coordinates. A value starts a new line only when it
        /// differs by more than 1E-07 from the last value that started one. Example with spacing 2
        /// and parts spanning 0..10 and 12..20: the candidates -1, 11, 11 and 21 give 3 lines.
        /// </summary>
        private static int CountCutLines(Placement[] placements, double spacing, bool vertical)
        {
            double[] candidates = ScopedSearchOrdering.OrderByScoped(placements
                .SelectMany(placed => new[]
                {
                    AxisStart(placed, vertical) - spacing / 2,
                    AxisStart(placed, vertical) + AxisSize(placed, vertical) + spacing / 2
                }), value => value)
                .ToArray();
            int lines = 0;
            double last = 0;
            foreach (double candidate in candidates)
            {
                NestingSearchScope.Checkpoint("ToolpathSeamQuality");
                // The lines <= 0 test makes the first candidate always start a line, whatever the
                // initial value of last.
                if (lines <= 0 || !(Math.Abs(candidate - last) <= 1E-07))
                {
                    last = candidate;
                    lines++;
                }
            }

            return lines;
        }

        /// <summary>
        /// In the vertical case the X coordinate and the width are measured, and otherwise Y and
        /// the height.
        /// </summary>
        private static double AxisStart(Placement placed, bool vertical)
        {
            return vertical ? placed.X : placed.Y;
        }

        private static double AxisSize(Placement placed, bool vertical)
        {
            return vertical ? placed.Width : placed.Height;
        }
    }

    public sealed class UsedBoardProjection
    {
        private UsedBoardProjection(NestingPlan plan, IList<int> originalBoardIndices)
        {
            Plan = plan;
            OriginalBoardIndices = new System.Collections.ObjectModel.ReadOnlyCollection<int>(
                new List<int>(originalBoardIndices));
        }

        public NestingPlan Plan { get; private set; }

        public IReadOnlyList<int> OriginalBoardIndices { get; private set; }

        /// <summary>
        /// Renumbers the used boards in ascending order to 0, 1, 2 and so on, and keeps positions.
        /// For example, boards 0, 3 and 5 become 0, 1 and 2, and OriginalBoardIndices reads [0, 3,
        /// 5]. Unused board numbers vanish, and unplaced parts are copied unchanged.
        /// </summary>
        public static UsedBoardProjection Create(NestingPlan plan)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }

            List<int> originalIndices = plan.Placements
                .Select(p => p.BoardIndex)
                .Distinct()
                .OrderBy(i => i)
                .ToList();
            Dictionary<int, int> remap = new Dictionary<int, int>();
            for (int index = 0; index < originalIndices.Count; index++)
            {
                remap.Add(originalIndices[index], index);
            }

            List<Placement> placements = new List<Placement>(plan.Placements.Count);
            for (int index = 0; index < plan.Placements.Count; index++)
            {
                Placement placed = plan.Placements[index];
                placements.Add(placed.Relocated(remap[placed.BoardIndex], placed.X, placed.Y));
            }

            return new UsedBoardProjection(
                new NestingPlan(placements, plan.UnplacedParts.ToList()),
                originalIndices);
        }
    }

    internal static class XgaEarlierBoardRefill
    {
        /// <summary>
        /// Plans with fewer than 2 or more than 64 boards, or more than 512 placements, are
        /// returned unchanged.
        /// </summary>
        internal static NestingPlan Improve(NestingPlan baseline, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            if (boards.Count < 2 || boards.Count > 64 || baseline.Placements.Count > 512)
            {
                return baseline;
            }

            // Parts that share a SpacingGroupId on one board form a single unit. Parts without one
            // get their own unit, because their placement index is part of the key.
            var groups =
                baseline.Placements
                    .Select((placed, index) => new { Placed = placed, Index = index })
                    .GroupBy(item => Tuple.Create(
                        item.Placed.BoardIndex,
                        item.Placed.Part.SpacingGroupId,
                        item.Placed.Part.SpacingGroupId == null ? item.Index : -1));
            List<Placement> units = new List<Placement>();
            Dictionary<NestingPart, Placement[]> actualByUnit = new Dictionary<NestingPart, Placement[]>();
            foreach (var group in groups)
            {
                Placement[] members = group.Select(item => item.Placed).ToArray();
                double minX = members.Min(member => member.X);
                double minY = members.Min(member => member.Y);
                double width = members.Max(member => member.X + member.Width) - minX;
                double height = members.Max(member => member.Y + member.Height) - minY;
                // The unit's bounding box becomes a synthetic unrotated part. actualByUnit keeps
                // its real members so they can be restored after any move.
                NestingPart unitPart = new NestingPart("$XGA-FORWARD-" + units.Count, units.Count, width, height, false);
                actualByUnit.Add(unitPart, members);
                units.Add(new Placement(unitPart, group.Key.Item1, minX, minY, width, height, false));
            }

            // A refill is rejected if it would make the plan use more boards than it does at this
            // point.
            int originalBoardCount = units.Select(unit => unit.BoardIndex).Distinct().Count();
            // The budget caps the total number of candidate units offered to the engine, counted
            // over all target boards.
            int budget = 256;
            bool changed = false;
            LinkRectNestEngine engine = new LinkRectNestEngine();
            // The last board is never a target, since nothing comes after it.
            for (int target = 0; target < boards.Count - 1 && budget > 0; target++)
            {
                NestingBoard board = boards[target];
                // Candidates come only from later boards and must fit inside the board less
                // ProcessEdge on each side. They are ordered by board, then by larger part area.
                NestingPart[] candidates = units
                    .Where(unit => unit.BoardIndex > target
                        && unit.Width <= board.Width - 2 * options.ProcessEdge + 1E-9
                        && unit.Height <= board.Height - 2 * options.ProcessEdge + 1E-9)
                    .OrderBy(unit => unit.BoardIndex)
                    .ThenByDescending(unit => unit.Part.Area)
                    .Take(budget)
                    .Select(unit => unit.Part)
                    .ToArray();
                if (candidates.Length == 0)
                {
                    continue;
                }

                budget -= candidates.Length;
                // Units already on the target board are fixed residents with board index 0,
                // because the engine is handed that single board only.
                NestingPlan resident = new NestingPlan(units
                    .Where(unit => unit.BoardIndex == target)
                    .Select(unit => new Placement(unit.Part, 0, unit.X, unit.Y, unit.Width, unit.Height, false))
                    .ToArray(), candidates);
                NestingPlan filled = engine.Fill(resident, candidates, new[] { board }, options, false);
                HashSet<NestingPart> candidateSet = new HashSet<NestingPart>(candidates);
                // Only candidates the engine actually placed are moved; the engine's X and Y are
                // taken, and the unit's size and orientation are kept.
                Dictionary<NestingPart, Placement> moved = filled.Placements
                    .Where(unit => candidateSet.Contains(unit.Part))
                    .ToDictionary(unit => unit.Part);
                if (moved.Count == 0)
                {
                    continue;
                }

                List<Placement> next = units.Select(unit => moved.ContainsKey(unit.Part)
                    ? new Placement(unit.Part, target, moved[unit.Part].X, moved[unit.Part].Y, unit.Width, unit.Height, false)
                    : unit).ToList();
                // The candidate budget stays spent even when the result is rejected here.
                if (next.Select(unit => unit.BoardIndex).Distinct().Count() > originalBoardCount)
                {
                    continue;
                }

                units = next;
                changed = true;
            }

            // If no refill was accepted, the original plan object is returned as is.
            if (!changed)
            {
                return baseline;
            }

            List<Placement> mapped = new List<Placement>();
            foreach (Placement unit in units)
            {
                Placement[] actual = actualByUnit[unit.Part];
                double minX = actual.Min(member => member.X);
                double minY = actual.Min(member => member.Y);
                // Members keep their own placement when the unit stayed on its board. Moved
                // members keep their offsets from the group's original corner, added to the unit's
                // new position.
                mapped.AddRange(actual.Select(member => member.BoardIndex == unit.BoardIndex
                    ? member
                    : new Placement(member.Part, unit.BoardIndex, unit.X + member.X - minX, unit.Y + member.Y - minY, member.Width, member.Height, member.Rotated)));
            }

            return new NestingPlan(mapped, baseline.UnplacedParts.ToArray());
        }
    }
}
