/*
 * Chooses a grain-priority nesting plan by trying several limits on group size and keeping the
 * best result. Plan builds connected grain groups once. For each limit, it splits those groups and
 * expands quantities into whole-group copies and single-part leftovers. It then runs the supplied
 * planner on a layout that keeps each group's internal arrangement, and expands the result back to
 * source parts. When rotation is allowed, small rotatable parts from single-member groups that
 * were left unplaced get a second fill. Better ranks the candidate plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// 自動木裡優先配置計畫：固定木裡成員內部相對位置與旋轉，
    /// 只在必要時調整整組擺放位置，讓木裡塊整體能放進剩餘空間。
    /// </summary>
    public static class LegacyGrainPriorityPlanner
    {
        /// <summary>
        /// Used for the strict footprint comparison in Better and as slack in the small-filler
        /// thresholds.
        /// </summary>
        private const double Tolerance = 1e-9;

        /// <summary>
        /// 以舊版完整控制流程規劃自動木裡優先配置。
        /// </summary>
        /// <param name="sources">尚未展開的原始零件清單。</param>
        /// <param name="boards">原始原料尺寸清單。</param>
        /// <param name="options">計算參數。</param>
        /// <param name="planner">套用固定木裡後，內部面積配置函式。</param>
        /// <returns>原始零件編號的排版方案。</returns>
        public static NestingPlan Plan(
            IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            Func<IReadOnlyList<NestingPart>, NestingPlan> planner)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            if (boards == null) throw new ArgumentNullException(nameof(boards));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (planner == null) throw new ArgumentNullException(nameof(planner));
            // IsLegacySmallFiller reads each board's width and height, so null entries are
            // rejected up front.
            if (boards.Any(board => board == null)) throw new ArgumentException("Boards cannot contain null.", nameof(boards));
            IReadOnlyList<IReadOnlyList<GrainSource>> connectedGroups =
                GrainLayout.BuildConnectedGroups(sources, options.Spacing);
            int expandedPartCount = sources.Sum(source => source.Quantity);
            NestingPlan bestPlan = null;
            // The first candidate is kept without comparison. A later one replaces it only when
            // Better is strictly true, so on a tie the earlier, larger size limit wins.
            foreach (int maximumGroupSize in CandidateMaximumGroupSizes(expandedPartCount))
            {
                NestingSearchScope.Checkpoint(nameof(LegacyGrainPriorityPlanner));
                // Recreated on every pass because BuildCandidateGroups adds to it.
                var independentSources = new HashSet<GrainSource>();
                IReadOnlyList<IReadOnlyList<GrainSource>> candidateGroups =
                    BuildCandidateGroups(connectedGroups, maximumGroupSize, options.Spacing, independentSources);
                NestingPlan candidatePlan = PlanCandidate(candidateGroups, independentSources, boards, options, planner);
                if (bestPlan == null || Better(candidatePlan, bestPlan, sources, options.Spacing))
                    bestPlan = candidatePlan;
            }

            // Falls back to an empty plan with no placements and no unplaced parts.
            return bestPlan ?? new NestingPlan(new Placement[0], new NestingPart[0]);
        }

        /// <summary>
        /// 依整體零件數量產生候選群組大小。
        /// 零件數量較少時嘗試較多群組大小；數量較多時只保留代表性候選，
        /// 同時保留單體群組。
        /// </summary>
        /// <param name="expandedPartCount">展開數量後的零件總數。</param>
        internal static int[] CandidateMaximumGroupSizes(int expandedPartCount)
        {
            if (expandedPartCount < 0) throw new ArgumentOutOfRangeException(nameof(expandedPartCount));
            // Below 150 expanded parts, seven limits are tried, starting with no limit. From 150
            // parts up, only 9, 4 and 1 are tried, so 149 parts cost seven planner runs and 150
            // cost three. A count of zero still gets the seven-size list.
            return expandedPartCount < 150 ? new[] { int.MaxValue, 9, 6, 4, 3, 2, 1 } : new[] { 9, 4, 1 };
        }

        /// <summary>
        /// Each split group is repeated as a whole as many times as its smallest member quantity.
        /// Each member's extra quantity becomes single-part groups. For example, A with quantity 3
        /// and B with quantity 1 give [A,B] once, then [A] twice.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<GrainSource>> BuildCandidateGroups(
            IReadOnlyList<IReadOnlyList<GrainSource>> connected,
            int maximumGroupSize,
            double spacing,
            ISet<GrainSource> independentSources)
        {
            var expanded = new List<IReadOnlyList<GrainSource>>();
            double adjacencyGap = GrainLayout.AdjacencyGap(spacing);
            foreach (IReadOnlyList<GrainSource> component in connected)
            {
                NestingSearchScope.Checkpoint(nameof(LegacyGrainPriorityPlanner));
                // Only sources whose whole connected component has one member count as
                // independent. Members of larger components do not, even if splitting later
                // isolates them.
                if (component.Count == 1) independentSources.Add(component[0]);
                foreach (List<GrainSource> parts in GrainLayout.SplitGroup(component, maximumGroupSize, adjacencyGap))
                {
                    NestingSearchScope.Checkpoint(nameof(LegacyGrainPriorityPlanner));
                    int sharedCount = parts.Min(source => source.Quantity);
                    for (int index = 0; index < sharedCount; index++) expanded.Add(parts);
                    foreach (GrainSource source in parts)
                        for (int index = sharedCount; index < source.Quantity; index++)
                            expanded.Add(new[] { source });
                }
            }

            return expanded;
        }

        private static NestingPlan PlanCandidate(
            IReadOnlyList<IReadOnlyList<GrainSource>> groups,
            ISet<GrainSource> independentSources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            Func<IReadOnlyList<NestingPart>, NestingPlan> planner)
        {
            // The planner sees only the layout's parts. Expand maps its placements and unplaced
            // parts back to the grouped source parts.
            GrainLayout layout = GrainLayout.CreatePreserved(groups);
            NestingPlan plan = planner(layout.Parts);
            // A missing plan aborts the whole Plan call rather than just this candidate.
            if (plan == null) throw new InvalidOperationException("Planner returned no plan.");
            NestingPlan expandedPlan = layout.Expand(plan);
            if (!options.AllowRotation) return expandedPlan;

            // Small, rotatable parts that were grouped on their own and are still
            // unplaced get a second pass of ordinary single-part filling.
            HashSet<string> fillerIds = new HashSet<string>(independentSources
                .Where(source => source.Part.CanRotate && boards.Any(board => IsLegacySmallFiller(source, board, options.ProcessEdge)))
                .Select(source => source.Part.SourceId), StringComparer.Ordinal);
            // Ids identify a source, not a copy, so every unplaced copy of a qualifying source is
            // passed to the filler.
            IReadOnlyList<NestingPart> fillers = expandedPlan.UnplacedParts
                .Where(part => fillerIds.Contains(part.SourceId)).ToList();
            return fillers.Count == 0
                ? expandedPlan
                : new LinkRectNestEngine().Fill(expandedPlan, fillers, boards,
                    options);
        }

        /// <summary>
        /// Criteria apply in order until one differs. Less unplaced area wins, then fewer unplaced
        /// parts, then fewer boards beyond the allowance. After that, more preserved adjacent
        /// members wins, then more preserved adjacency, then fewer boards, and finally a smaller
        /// footprint.
        /// </summary>
        internal static bool Better(
            NestingPlan candidate,
            NestingPlan current,
            IReadOnlyList<GrainSource> sources,
            double spacing)
        {
            int comparison = GrainBoardAllowance.CompareUnplacedArea(candidate.UnplacedParts, current.UnplacedParts);
            if (comparison != 0) return comparison < 0;
            comparison = candidate.UnplacedParts.Count.CompareTo(current.UnplacedParts.Count);
            if (comparison != 0) return comparison < 0;
            comparison = GrainBoardAllowance.CompareBoardsBeyondAllowance(UsedBoards(candidate), UsedBoards(current));
            if (comparison != 0) return comparison < 0;
            comparison = GrainBoardFitLayout.PreservedAdjacentMembers(candidate, sources, spacing)
                .CompareTo(GrainBoardFitLayout.PreservedAdjacentMembers(current, sources, spacing));
            if (comparison != 0) return comparison > 0;
            comparison = GrainOptimizer.CountPreservedAdjacency(candidate, sources, spacing)
                .CompareTo(GrainOptimizer.CountPreservedAdjacency(current, sources, spacing));
            if (comparison != 0) return comparison > 0;
            comparison = UsedBoards(candidate).CompareTo(UsedBoards(current));
            if (comparison != 0) return comparison < 0;
            // The footprint must shrink by more than Tolerance, so equal plans return false and
            // the current plan stays.
            return Footprint(candidate) < Footprint(current) - Tolerance;
        }

        /// <summary>
        /// Counts distinct board indices that have any placement.
        /// </summary>
        private static int UsedBoards(NestingPlan plan) { return plan.Placements.Select(placement => placement.BoardIndex).Distinct().Count(); }
        private static double Footprint(NestingPlan plan)
        {
            // Sums one bounding-box area per board. Placements at (0,0) sized 10x5 and at (12,0)
            // sized 3x8 span 15 by 8, giving 120.
            return plan.Placements.GroupBy(placement => placement.BoardIndex).Sum(group =>
                (group.Max(placement => placement.X + placement.Width) - group.Min(placement => placement.X)) *
                (group.Max(placement => placement.Y + placement.Height) - group.Min(placement => placement.Y)));
        }

        private static bool IsLegacySmallFiller(GrainSource source, NestingBoard board, double processEdge)
        {
            // The process edge is removed from both sides of each dimension.
            double usableWidth = board.Width - 2.0 * processEdge;
            double usableHeight = board.Height - 2.0 * processEdge;
            // A board with no usable interior never makes a part a filler.
            if (usableWidth <= 0.0 || usableHeight <= 0.0) return false;
            double partShortestSide = Math.Min(source.Part.Width, source.Part.Height);
            double boardShortestSide = Math.Min(usableWidth, usableHeight);
            // A part counts as small if its shortest side is at most 18% of the board's shortest
            // usable side, or its area is at most 8% of the usable area. For a 980x580 usable
            // board, these limits are 104.4 and 45472.
            return partShortestSide <= boardShortestSide * 0.18 + Tolerance
                || source.Part.Area <= usableWidth * usableHeight * 0.08 + Tolerance;
        }
    }
}
