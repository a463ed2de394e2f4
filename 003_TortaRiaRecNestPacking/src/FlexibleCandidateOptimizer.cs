/*
 * Tries alternative rectangular layouts against a baseline plan and keeps the best one. Each
 * candidate goes through Accept, which needs a strict win under Better and a pass from
 * DirectionalToolpathPlanner.IsValid. For a single irregular board, packing runs on the largest
 * rectangle Interior finds inside its polygon, and the result is shifted back onto the board.
 * Better ranks plans by placed part area, then unplaced count, used area, boards touched and seam
 * quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    internal static class FlexibleCandidateOptimizer
    {
        internal static NestingPlan Improve(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            NestingPlan baseline)
        {
            // The baseline comes back unchanged if guillotine cuts are off, the mode is Quick, or
            // any part carries toolpath members.
            if (!options.AllowGuillotineCuts || options.Mode == PackingMode.Quick
                || parts.Any(part => part.ToolpathMembers != null))
            {
                return baseline;
            }

            var guillotineOptions = new PackingOptions(options.ProcessEdge, options.Spacing, options.Ordering, options.Mode, options.AllowRotation, options.MinimumReusableRemnantAreaSquareMeters);
            // A board whose usable polygon covers its whole rectangle, within 1e-7, is rebuilt
            // from its source id and size alone; other boards pass through unchanged.
            var orthogonalBoards = boards.Select(board => board.UsablePolygon != null && board.UsablePolygon.Contains(new Rect2(0, 0, board.Width, board.Height), 0.0000001) ? new NestingBoard(board.SourceId, board.Width, board.Height) : board).ToArray();
            var best = baseline;
            Accept(new LinkRectNestEngine().Plan(parts, orthogonalBoards, guillotineOptions));
            // When no board has a polygon, four batch strategies and two pattern strategies are
            // tried, and the search ends here.
            if (orthogonalBoards.All(board => board.UsablePolygon == null))
            {
                for (var strategy = 0; strategy < 4; strategy++)
                {
                    Accept(RectangularBatchOptimizer.Pack(parts, orthogonalBoards, guillotineOptions, strategy));
                }
                for (var strategy = 0; strategy < 2; strategy++)
                {
                    Accept(RectangularPatternPlanner.Plan(parts, orthogonalBoards, guillotineOptions, strategy, new RectangleSearchBudget(250000), new RectangleSearchBudget(250000)));
                }
                return best;
            }

            // Boards with polygons are handled only when there is exactly one of them; otherwise
            // the best plan so far is kept.
            if (boards.Count != 1)
            {
                return best;
            }
            var region = Interior(boards[0], options.ProcessEdge);
            if (region == null)
            {
                return best;
            }

            var subBoards = new[] { new NestingBoard(boards[0].SourceId, region.Width, region.Height) };
            // Process edge is zero because Interior keeps the region inside the edge margin
            // already.
            var subOptions = new PackingOptions(0, options.Spacing, options.Ordering, options.Mode, options.AllowRotation, options.MinimumReusableRemnantAreaSquareMeters);
            for (var strategy = 0; strategy < 4; strategy++)
            {
                AcceptOffset(RectangularBatchOptimizer.Pack(parts, subBoards, subOptions, strategy));
            }
            for (var strategy = 0; strategy < 2; strategy++)
            {
                AcceptOffset(RectangularPatternPlanner.Plan(parts, subBoards, subOptions, strategy, new RectangleSearchBudget(250000), new RectangleSearchBudget(250000)));
            }
            return best;

            void AcceptOffset(NestingPlan candidate)
            {
                // Placements are moved from sub-board coordinates by the region's origin and given
                // board index 0; unplaced parts are copied across.
                var offset = new NestingPlan(candidate.Placements.Select(placed => new Placement(placed.Part, 0, placed.X + region.X, placed.Y + region.Y, placed.Width, placed.Height, placed.Rotated)).ToArray(), candidate.UnplacedParts.ToArray());
                if (!DirectionalToolpathPlanner.IsValid(offset, boards, options)) return;
                // The filled plan goes through Accept, which runs the validity check a second
                // time.
                Accept(DirectionalToolpathPlanner.Fill(offset, boards, options));
            }

            void Accept(NestingPlan candidate)
            {
                NestingSearchScope.Checkpoint("FlexibleCandidateOptimizer");
                // Only a strict improvement replaces best, so on a tie the earlier plan stays, and
                // the baseline stays if nothing beats it.
                if (Better(candidate, best, boards, options) && DirectionalToolpathPlanner.IsValid(candidate, boards, options)) best = candidate;
            }
        }

        /// <summary>
        /// Finds the largest-area rectangle inside the polygon with left and bottom sides in the
        /// board's first quarter and right and top sides in its last quarter; returns null if none
        /// fits.
        /// </summary>
        private static Rect2? Interior(NestingBoard board, double edge)
        {
            var polygon = board.UsablePolygon!;
            double[] xs = Boundaries(false), ys = Boundaries(true);
            // More than 32 candidates on either axis stops the search, which bounds the four
            // nested loops.
            if (xs.Length > 32 || ys.Length > 32) return null;
            Rect2? best = null;
            foreach (var left in xs.Where(value => value <= board.Width * 0.25)) foreach (var right in xs.Where(value => value >= board.Width * 0.75 && value > left)) foreach (var bottom in ys.Where(value => value <= board.Height * 0.25)) foreach (var top in ys.Where(value => value >= board.Height * 0.75 && value > bottom))
            {
                NestingSearchScope.Checkpoint("FlexibleInteriorRegion");
                // A rectangle no larger than the current best is skipped before the costlier
                // containment test.
                if (best != null && (right - left) * (top - bottom) <= best.Width * best.Height) continue;
                var region = new Rect2(left, bottom, right - left, top - bottom);
                if (ThroughCutOptimizer.ContainsRectangle(polygon, region)) best = region;
            }
            return best;

            double[] Boundaries(bool vertical)
            {
                var limit = vertical ? board.Height : board.Width;
                // Example: width 1000 and edge 10 add 10, 990, 25, 50, 100, 900, 950 and 975 to
                // the vertex X values, and any value outside 10..990 is dropped.
                return polygon.Points.Select(point => vertical ? point.Y : point.X).Concat([edge, limit - edge, limit * 0.025, limit * 0.05, limit * 0.1, limit * 0.9, limit * 0.95, limit * 0.975]).Where(value => value >= edge && value <= limit - edge).Distinct().OrderBy(value => value).ToArray();
            }
        }

        private static bool Better(NestingPlan candidate, NestingPlan current, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            var areaDelta = candidate.Placements.Sum(placed => placed.Part.Area) - current.Placements.Sum(placed => placed.Part.Area);
            if (Math.Abs(areaDelta) > 0.0000001) return areaDelta > 0;
            if (candidate.UnplacedParts.Count != current.UnplacedParts.Count) return candidate.UnplacedParts.Count < current.UnplacedParts.Count;
            var usedDelta = ThroughCutOptimizer.UsedArea(candidate, boards) - ThroughCutOptimizer.UsedArea(current, boards);
            if (Math.Abs(usedDelta) > 0.0000001) return usedDelta < 0;
            var boardComparison = candidate.Placements.Select(placed => placed.BoardIndex).Distinct().Count().CompareTo(current.Placements.Select(placed => placed.BoardIndex).Distinct().Count());
            if (boardComparison != 0) return boardComparison < 0;
            // Ties on every earlier criterion are settled by the lower seam measure; equal
            // measures return false.
            return ToolpathSeamQuality.Measure(candidate, options.Spacing).CompareTo(ToolpathSeamQuality.Measure(current, options.Spacing)) < 0;
        }
    }
}
