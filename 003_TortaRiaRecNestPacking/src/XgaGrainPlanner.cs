/*
 * Packs parts while keeping together the pieces that sit next to each other in their source
 * layout. It does this by grouping them into preserved components (a GrainLayout), running a
 * caller-supplied planner on the condensed composite parts, and expanding the result back to
 * member placements. PlanPreserve groups by strict edge adjacency and plans all boards in one
 * call. PlanBoardFitPreserve works one board at a time, using groups capped to the board's size.
 * It then compacts the last board, compares layout candidates and runs a chain of improvement
 * passes. RefillDirectional pulls parts and spacing-group blocks from later boards onto earlier
 * ones under toolpath restrictions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    public static class XgaGrainPlanner
    {
        /// <summary>
        /// Equals the gap between 1.0 and the next larger double; it is scaled by magnitude to give
        /// relative tolerances in FitsBoard and Adjacent.
        /// </summary>
        private const double MachineEpsilon = 2.220446049250313E-16;
        /// <summary>
        /// Upper limit on how many parts PlanBoardFitPreserve hands the planner in one board phase,
        /// unless a single group is larger.
        /// </summary>
        private const int BoardFitPoolSize = 96;

        /// <summary>
        /// Groups parts into connected components: two parts are linked when Adjacent holds at the
        /// layout's adjacency gap, and linking is transitive through a breadth-first search. Throws
        /// when spacing is NaN, infinite or negative.
        /// </summary>
        public static GrainLayout CreatePreservedLayout(
            IReadOnlyList<XgaNestingPart> parts,
            double spacing)
        {
            ValidateParts(parts);
            if (!Finite(spacing) || spacing < 0d) throw new ArgumentOutOfRangeException("spacing");

            // Makes component discovery and member order deterministic: by SourceIndex, then
            // ordinal Id, then input position for exact ties.
            List<IndexedPart> ordered = parts
                .Select((part, index) => new IndexedPart(part, index))
                .OrderBy(item => item.Part.SourceIndex)
                .ThenBy(item => item.Part.Id, StringComparer.Ordinal)
                .ThenBy(item => item.InputIndex)
                .ToList();
            // The search scans every part for each dequeued part, so the grouping costs O(n²)
            // comparisons over the whole input.
            double adjacency = GrainLayout.AdjacencyGap(spacing);
            List<IReadOnlyList<GrainSource>> groups = new List<IReadOnlyList<GrainSource>>();
            bool[] visited = new bool[ordered.Count];
            // Each unvisited part seeds a new component; its members appear in breadth-first order
            // starting from that seed.
            for (int start = 0; start < ordered.Count; start++)
            {
                if (visited[start]) continue;

                List<GrainSource> group = new List<GrainSource>();
                Queue<int> queue = new Queue<int>();
                visited[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int index = queue.Dequeue();
                    IndexedPart item = ordered[index];
                    group.Add(ToSource(item.Part));
                    for (int neighbor = 0; neighbor < ordered.Count; neighbor++)
                    {
                        if (visited[neighbor] || !Adjacent(
                            item.Part, ordered[neighbor].Part, adjacency)) continue;

                        visited[neighbor] = true;
                        queue.Enqueue(neighbor);
                    }
                }

                groups.Add(group);
            }

            // Each component becomes one preserved composite in the returned layout.
            return GrainLayout.CreatePreserved(groups);
        }

        /// <summary>
        /// Validates inputs, builds the strict-adjacency layout and runs the planner once on all
        /// composites. Unplaced members keep their spacing groups, so only ungrouped ones are
        /// refilled.
        /// </summary>
        public static NestingPlan PlanPreserve(
            IReadOnlyList<XgaNestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            Func<IReadOnlyList<NestingPart>, NestingPlan> planner)
        {
            ValidateParts(parts);
            if (boards == null) throw new ArgumentNullException("boards");
            if (boards.Any(board => board == null)) throw new ArgumentException(
                "Boards cannot contain null.", "boards");
            if (options == null) throw new ArgumentNullException("options");
            if (planner == null) throw new ArgumentNullException("planner");

            GrainLayout layout = CreatePreservedLayout(parts, options.Spacing);
            return PlanLayout(parts, layout, boards, options, planner, false);
        }

        /// <summary>
        /// Runs one planning phase per board in board order, stopping early once nothing remains.
        /// Each phase plans only the parts not yet placed, against that single board. The merged
        /// result then passes through tail compaction, a candidate comparison and several
        /// improvement passes.
        /// </summary>
        public static NestingPlan PlanBoardFitPreserve(
            IReadOnlyList<XgaNestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            Func<IReadOnlyList<NestingPart>, IReadOnlyList<NestingBoard>, NestingPlan> planner)
        {
            ValidateParts(parts);
            if (boards == null) throw new ArgumentNullException("boards");
            if (boards.Any(board => board == null)) throw new ArgumentException(
                "Boards cannot contain null.", "boards");
            if (options == null) throw new ArgumentNullException("options");
            if (planner == null) throw new ArgumentNullException("planner");

            List<XgaNestingPart> remaining = new List<XgaNestingPart>(parts);
            List<Placement> placements = new List<Placement>();
            List<List<XgaNestingPart>> cachedGroups = null;
            NestingBoard cachedBoard = null;
            for (int phase = 0; phase < boards.Count && remaining.Count > 0; phase++)
            {
                // Called once per board phase; CompactTail makes the same call.
                NestingSearchScope.Checkpoint("XgaGrainPlanner");
                IReadOnlyList<NestingBoard> currentBoards = new[] { boards[phase] };
                List<XgaNestingPart> pool;
                GrainLayout layout;
                // With up to 96 remaining parts, the groups are rebuilt for exactly those parts
                // against the current board.
                if (remaining.Count <= BoardFitPoolSize)
                {
                    pool = remaining;
                    layout = CreateBoardFitPreservedLayout(pool, boards[phase], options.Spacing);
                }
                else
                {
                    // For larger inputs the grouping is computed once and reused while consecutive
                    // boards share the same width and height. A board with different dimensions
                    // triggers regrouping of the parts still remaining.
                    if (cachedGroups == null || cachedBoard.Width != boards[phase].Width ||
                        cachedBoard.Height != boards[phase].Height)
                    {
                        cachedGroups = GroupBoardFit(
                            remaining, boards[phase], options.Spacing);
                        cachedBoard = boards[phase];
                    }

                    // Cached groups may hold parts already placed in earlier phases; filtering by
                    // Id keeps only the live members and drops groups that have become empty.
                    HashSet<string> remainingIds = new HashSet<string>(remaining.Select(
                        part => part.Id), StringComparer.Ordinal);
                    List<List<XgaNestingPart>> selected = new List<List<XgaNestingPart>>();
                    int poolSize = 0;
                    foreach (List<XgaNestingPart> source in cachedGroups)
                    {
                        List<XgaNestingPart> attempt = source.Where(
                            part => remainingIds.Contains(part.Id)).ToList();
                        if (attempt.Count == 0) continue;
                        // Groups are taken in cached order until the next one would push the pool
                        // past 96. The first non-empty group is always taken even if it alone
                        // exceeds the cap, so each phase has work.
                        if (poolSize > 0 && poolSize + attempt.Count > BoardFitPoolSize) break;

                        selected.Add(attempt);
                        poolSize += attempt.Count;
                    }

                    pool = selected.SelectMany(
                        group => group).ToList();
                    layout = GrainLayout.CreatePreserved(
                        selected.Select(group => group.Select(
                            ToSource).ToList()).ToList());
                }

                // Unplaced members are refilled here, and the planner only ever sees the single
                // current board.
                NestingPlan phasePlan = PlanLayout(
                    pool,
                    layout,
                    currentBoards,
                    options,
                    values => planner(values, currentBoards),
                    true);
                // Placements from a single-board plan are moved to this phase's board index.
                foreach (Placement placement in phasePlan.Placements)
                    placements.Add(ToBoardPlacement(placement, phase));

                HashSet<string> placedIds = new HashSet<string>(
                    phasePlan.Placements.Select(placement => placement.Part.SourceId),
                    StringComparer.Ordinal);
                // Parts are matched by Id; ToSource copies Id into SourceId, so every remaining
                // part sharing a placed Id is dropped.
                remaining = remaining.Where(part => !placedIds.Contains(part.Id)).ToList();
            }

            // Leftover parts become the unplaced list before the last board is folded into earlier
            // boards where possible.
            NestingPlan bestPlan = CompactTail(new NestingPlan(
                placements,
                remaining.Select(part => part.ToPackingPart()).ToList()),
                boards,
                options);
            GrainSource[] allSources = parts.Select(ToSource).ToArray();
            // Each alternative layout is planned across all boards at once and replaces the
            // current best only when IsBetter says so.
            foreach (GrainLayout candidate in GrainBoardFitLayout.Candidates(
                allSources, boards, options, false))
            {
                NestingPlan candidatePlan = PlanLayout(
                    parts,
                    candidate,
                    boards,
                    options,
                    values => planner(values, boards),
                    true);
                if (GrainBoardFitLayout.IsBetter(candidatePlan, bestPlan, allSources, options))
                    bestPlan = candidatePlan;
            }

            // Order matters: toolpath improvement comes first, then the grid planner works on a
            // refilled plan, and the final refill runs on the grid planner's output.
            bestPlan = GrainPlacedToolpathOptimizer.Improve(
                bestPlan, boards, options);
            bestPlan = GrainGridPlanner.Improve(
                GrainUtilizationRefill.Finish(bestPlan, allSources, boards, options),
                allSources, boards, options);
            return GrainUtilizationRefill.Finish(
                bestPlan, allSources, boards, options);
        }

        /// <summary>
        /// Moves parts placed on later boards, and still-unplaced parts, onto each board in turn
        /// when they fit a directional toolpath fill. Each board's change is kept only if the
        /// resulting plan stays valid.
        /// </summary>
        internal static NestingPlan RefillDirectional(
            NestingPlan baseline,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Returns the baseline unchanged unless a toolpath restriction is set, there are at
            // most 64 boards, and there are at most 512 placed plus unplaced parts.
            if (!options.HasToolpathRestriction ||
                boards.Count > 64 ||
                baseline.Placements.Count + baseline.UnplacedParts.Count > 512)
                return baseline;

            NestingPlan current = baseline;
            // Caps the total number of filler parts offered across all boards at 512.
            int packingBudget = 512;
            for (int target = 0; target < boards.Count && packingBudget > 0; target++)
            {
                Dictionary<string, Placement[]> blocks =
                    new Dictionary<string, Placement[]>(StringComparer.Ordinal);
                List<NestingPart> packingParts = new List<NestingPart>(current.UnplacedParts);
                // Placements on boards after the target are grouped by board and spacing group.
                // Parts without a spacing group get a unique "#" key, so each stands alone.
                IEnumerable<IGrouping<string, Placement>> spacingGroups = current.Placements
                    .Where(placed => placed.BoardIndex > target)
                    .OrderBy(placed => placed.BoardIndex)
                    .ThenBy(placed => placed.Part.SourceIndex)
                    .GroupBy(
                        placed => placed.Part.SpacingGroupId == null
                            ? "#" + placed.Part.SourceId
                            : placed.BoardIndex + "|" + placed.Part.SpacingGroupId,
                        StringComparer.Ordinal);
                foreach (IGrouping<string, Placement> spacingGroup in spacingGroups)
                {
                    Placement[] group = spacingGroup.ToArray();
                    // A single-member group is offered as its own part.
                    if (group.Length == 1)
                    {
                        packingParts.Add(group[0].Part);
                        continue;
                    }

                    // A multi-member group becomes one non-rotatable block covering its bounding
                    // box. Example: members at (10,20) and (16,20), each 5×5, give left 10, bottom
                    // 20 and a block of 11×5.
                    double left = group.Min(placed => placed.X);
                    double bottom = group.Min(placed => placed.Y);
                    string blockId = "$XGA-BLOCK-" + blocks.Count.ToString();
                    blocks.Add(blockId, group);
                    packingParts.Add(new NestingPart(
                        blockId,
                        group.Min(placed => placed.Part.SourceIndex),
                        group.Max(placed => placed.X + placed.Width) - left,
                        group.Max(placed => placed.Y + placed.Height) - bottom,
                        false,
                        null,
                        null));
                }

                // Keeps parts that fit the target board as they are or, when rotation is allowed
                // and the part can rotate, turned by 90 degrees. Ordinary parts lose their spacing
                // group, while blocks pass through unchanged.
                NestingPart[] candidateFillers = packingParts
                    .Where(part => part.Width <= boards[target].Width &&
                        part.Height <= boards[target].Height ||
                        options.AllowRotation && part.CanRotate &&
                        part.Height <= boards[target].Width &&
                        part.Width <= boards[target].Height)
                    .Take(packingBudget)
                    .Select(part => blocks.ContainsKey(part.SourceId)
                        ? part
                        : new NestingPart(
                            part.SourceId,
                            part.SourceIndex,
                            part.Width,
                            part.Height,
                            part.CanRotate,
                            null,
                            part.Identifier))
                    .ToArray();
                packingBudget -= candidateFillers.Length;
                // The budget is charged before the fill, so a board whose fillers all end up
                // unplaced still uses up its share.
                if (candidateFillers.Length == 0) continue;

                // The target board's existing placements are collapsed to their grain groups and
                // re-indexed to board 0, because the fill below receives only this one board.
                IReadOnlyList<Placement> prefix = DirectionalToolpathPlanner.CollapseGrainGroups(
                    new NestingPlan(
                        current.Placements
                            .Where(placed => placed.BoardIndex == target)
                            .ToArray(),
                        new NestingPart[0])).Placements
                    .Select(placed => new Placement(
                        placed.Part,
                        0,
                        placed.X,
                        placed.Y,
                        placed.Width,
                        placed.Height,
                        placed.Rotated))
                    .ToArray();
                NestingPlan unrestricted = DirectionalToolpathPlanner.Fill(
                    new NestingPlan(prefix, candidateFillers),
                    new[] { boards[target] },
                    options);
                // Only placements of the offered fillers are taken from the fill; the prefix
                // placements are ignored.
                HashSet<NestingPart> fillers =
                    new HashSet<NestingPart>(candidateFillers);
                List<Placement> targetPlacements = new List<Placement>();
                foreach (Placement candidate in unrestricted.Placements.Where(
                    item => fillers.Contains(item.Part)))
                {
                    Placement[] group;
                    // A non-block filler goes straight to the target board with the position the
                    // fill gave it.
                    if (!blocks.TryGetValue(candidate.Part.SourceId, out group))
                    {
                        targetPlacements.Add(new Placement(
                            candidate.Part,
                            target,
                            candidate.X,
                            candidate.Y,
                            candidate.Width,
                            candidate.Height,
                            candidate.Rotated));
                        continue;
                    }

                    // A block is unpacked: each member keeps its offset from the block's corner.
                    // Example: block placed at (0,0) puts members from (10,20) and (16,20) at
                    // (0,0) and (6,0).
                    double left = group.Min(member => member.X);
                    double bottom = group.Min(member => member.Y);
                    int boardIndex = target;
                    targetPlacements.AddRange(group.Select(member => new Placement(
                        member.Part,
                        boardIndex,
                        candidate.X + member.X - left,
                        candidate.Y + member.Y - bottom,
                        member.Width,
                        member.Height,
                        member.Rotated)));
                }
                if (targetPlacements.Count == 0) continue;

                // Every placed or unplaced entry with a moved SourceId is replaced by its new
                // target placement.
                HashSet<string> moved =
                    new HashSet<string>(targetPlacements.Select(
                        placed => placed.Part.SourceId), StringComparer.Ordinal);
                NestingPlan attempt = new NestingPlan(
                    current.Placements.Where(
                        placed => !moved.Contains(placed.Part.SourceId))
                        .Concat(targetPlacements)
                        .ToArray(),
                    current.UnplacedParts.Where(
                        part => !moved.Contains(part.SourceId)).ToArray());
                // The move is rejected if it places no previously unplaced part but spreads
                // placements over more distinct boards.
                if (attempt.UnplacedParts.Count == current.UnplacedParts.Count &&
                    attempt.Placements.Select(placed => placed.BoardIndex).Distinct().Count() >
                        current.Placements.Select(placed => placed.BoardIndex).Distinct().Count()) continue;
                // Any change that breaks the grain-group toolpath rules is discarded, leaving
                // current as it was for this board.
                if (!DirectionalToolpathPlanner.IsValidWithGrainGroups(
                    attempt, boards, options)) continue;

                current = attempt;
            }

            return current;
        }

        /// <summary>
        /// Runs the planner on the layout's composites, checks the answer and expands it to
        /// members. It then refills unplaced parts and sorts the unplaced list by input order.
        /// </summary>
        private static NestingPlan PlanLayout(
            IReadOnlyList<XgaNestingPart> parts,
            GrainLayout layout,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            Func<IReadOnlyList<NestingPart>, NestingPlan> planner,
            bool refillUnplacedMembers)
        {
            // The planner must return a plan that uses the exact composite instances from
            // layout.Parts.
            NestingPlan condensed = planner(layout.Parts);
            if (condensed == null) throw new InvalidOperationException("Planner returned no plan.");
            ValidateCompositePartition(layout.Parts, condensed);
            // Expansion relies on member offsets inside an unrotated composite, so any rotated
            // composite is rejected.
            if (condensed.Placements.Any(
                placement => placement.Rotated)) throw new InvalidOperationException(
                "A preserved component must not be rotated.");

            NestingPlan expanded = layout.Expand(condensed);
            // When refilling, unplaced members drop their spacing group so they can be placed
            // independently.
            List<NestingPart> unplaced = expanded.UnplacedParts.Select(
                part => refillUnplacedMembers
                    ? new NestingPart(
                        part.SourceId,
                        part.SourceIndex,
                        part.Width,
                        part.Height,
                        part.CanRotate,
                        null,
                        part.Identifier)
                    : part).ToList();
            NestingPlan exactRepair = new NestingPlan(
                expanded.Placements.ToList(),
                unplaced);

            // Only members without a spacing group are passed to the rect engine in the non-refill
            // path.
            IReadOnlyList<NestingPart> independentFillers = unplaced.Where(
                part => part.SpacingGroupId == null)
                .ToList();
            // The refill path hands everything to GrainSubsetRefill with all parts as sources;
            // otherwise only ungrouped members are filled with LinkRectNestEngine.
            NestingPlan filled = refillUnplacedMembers
                ? GrainSubsetRefill.Improve(
                    exactRepair,
                    parts.Select(ToSource).ToArray(),
                    boards,
                    options)
                : independentFillers.Count == 0 ? exactRepair
                : new LinkRectNestEngine().Fill(
                    exactRepair,
                    independentFillers,
                    boards,
                    options,
                    false);
            // Maps each Id to its input positions. Only Peek is used, so parts sharing an Id all
            // sort by the first position.
            Dictionary<string, Queue<int>> sourceOrder = parts
                .Select((part, index) => new { part.Id, Index = index })
                .GroupBy(item => item.Id, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => new Queue<int>(group.Select(
                        item => item.Index)),
                    StringComparer.Ordinal);
            // Every unplaced SourceId must be an Id from parts, or the dictionary lookup throws.
            List<NestingPart> installationOrdered = filled.UnplacedParts
                .OrderBy(part => sourceOrder[part.SourceId].Peek())
                .ToList();
            return new NestingPlan(filled.Placements.ToList(), installationOrdered);
        }

        /// <summary>
        /// Repeatedly tries to move every part on the highest-numbered used board onto the boards
        /// before it. It stops at the first attempt that does not place them all, that would break
        /// toolpath validity, or when only board 0 is used.
        /// </summary>
        private static NestingPlan CompactTail(
            NestingPlan plan,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            for (int attempt = 0; attempt < boards.Count && plan.Placements.Count > 0; attempt++)
            {
                NestingSearchScope.Checkpoint("XgaGrainPlanner");
                int last = plan.Placements.Max(placed => placed.BoardIndex);
                if (last == 0) break;

                // Tail parts are copied without spacing groups so the fill can place them one by
                // one.
                NestingPart[] tailParts = plan.Placements
                    .Where(placed => placed.BoardIndex == last)
                    .ToArray()
                    .Select(placed => new NestingPart(
                        placed.Part.SourceId,
                        placed.Part.SourceIndex,
                        placed.Part.Width,
                        placed.Part.Height,
                        placed.Part.CanRotate,
                        null,
                        placed.Part.Identifier))
                    .ToArray();
                NestingPlan prefix = new NestingPlan(
                    plan.Placements.Where(
                        placed => placed.BoardIndex != last).ToList(),
                    plan.UnplacedParts.Concat(tailParts).ToList());
                // The fill sees only boards 0 to last−1, so accepted placements can never land on
                // the board being emptied.
                NestingPlan candidate = new LinkRectNestEngine().Fill(
                    prefix, tailParts, boards.Take(last).ToList(), options, false);
                // An equal placement count means every tail part found room; otherwise the earlier
                // plan is kept.
                if (candidate.Placements.Count != plan.Placements.Count ||
                    options.HasToolpathRestriction &&
                    !DirectionalToolpathPlanner.IsValidWithGrainGroups(
                        candidate, boards, options))
                    break;
                plan = candidate;
            }

            return plan;
        }

        /// <summary>
        /// Orders from the highest top edge downward, then left to right, then by SourceIndex and
        /// Id.
        /// </summary>
        private static IEnumerable<XgaNestingPart> InstallationOrder(
            IEnumerable<XgaNestingPart> parts)
        {
            return parts.OrderByDescending(part => part.SourceMinY + part.Height)
                .ThenBy(part => part.SourceMinX)
                .ThenBy(part => part.SourceIndex)
                .ThenBy(part => part.Id, StringComparer.Ordinal);
        }

        /// <summary>
        /// Wraps GroupBoardFit's greedy groups as preserved composites.
        /// </summary>
        private static GrainLayout CreateBoardFitPreservedLayout(
            IReadOnlyList<XgaNestingPart> parts,
            NestingBoard board,
            double spacing)
        {
            return GrainLayout.CreatePreserved(GroupBoardFit(
                parts, board, spacing)
                .Select(group => group.Select(ToSource).ToList()).ToList());
        }

        /// <summary>
        /// Greedily grows groups in installation order. Each seed absorbs, one at a time, the first
        /// remaining part that touches any member under LegacyAdjacent and keeps the group's
        /// bounding box within the board. Scanning restarts after every addition.
        /// </summary>
        private static List<List<XgaNestingPart>> GroupBoardFit(
            IReadOnlyList<XgaNestingPart> parts,
            NestingBoard board,
            double spacing)
        {
            List<XgaNestingPart> remaining = new List<XgaNestingPart>(InstallationOrder(parts));
            double tolerance = GrainLayout.AdjacencyGap(spacing);
            List<List<XgaNestingPart>> groups = new List<List<XgaNestingPart>>();
            while (remaining.Count > 0)
            {
                // The seed is never checked against the board, so a part too large for the board
                // still forms its own group.
                List<XgaNestingPart> group = new List<XgaNestingPart> { remaining[0] };
                remaining.RemoveAt(0);
                bool added = true;
                while (added)
                {
                    added = false;
                    for (int index = 0; index < remaining.Count; index++)
                    {
                        XgaNestingPart candidate = remaining[index];
                        if (!group.Any(member => LegacyAdjacent(member, candidate, tolerance))) continue;
                        // Skipping a part that would overflow the board leaves it for a later
                        // group.
                        if (!FitsBoard(group.Concat(new[] { candidate }), board, spacing)) continue;

                        group.Add(candidate);
                        remaining.RemoveAt(index);
                        added = true;
                        break;
                    }
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Tests whether the source bounding box of the parts, plus one spacing in each direction,
        /// fits the board within a tiny relative tolerance.
        /// </summary>
        private static bool FitsBoard(
            IEnumerable<XgaNestingPart> parts,
            NestingBoard board,
            double spacing)
        {
            XgaNestingPart[] values = parts.ToArray();
            double left = values.Min(part => part.SourceMinX);
            double bottom = values.Min(part => part.SourceMinY);
            // Example: parts spanning x 0..40 and 42..80 with spacing 2 give width 80 + 2 = 82,
            // which fits an 82-wide board.
            double width = values.Max(part => part.SourceMinX + part.Width) -
                left + spacing;
            double height = values.Max(part => part.SourceMinY + part.Height) -
                bottom + spacing;
            return width <= board.Width + MachineEpsilon * Math.Max(1d, board.Width) &&
                height <= board.Height +
                    MachineEpsilon * Math.Max(1d, board.Height);
        }

        /// <summary>
        /// Copies a placement onto the given board, prefixing its spacing group with the board
        /// index so equal group ids from different phases stay distinct.
        /// </summary>
        private static Placement ToBoardPlacement(Placement placement, int boardIndex)
        {
            string spacingGroup = placement.Part.SpacingGroupId == null
                ? null
                : "$XGA-BOARD-" + boardIndex + "-" + placement.Part.SpacingGroupId;
            return new Placement(
                    new NestingPart(
                        placement.Part.SourceId,
                        placement.Part.SourceIndex,
                        placement.Part.Width,
                        placement.Part.Height,
                        placement.Part.CanRotate,
                        spacingGroup,
                        placement.Part.Identifier),
                    boardIndex,
                    placement.X,
                    placement.Y,
                    placement.Width,
                    placement.Height,
                    placement.Rotated);
        }

        /// <summary>
        /// Checks by reference identity that every expected composite appears exactly once across
        /// placements and unplaced parts. It rejects null, foreign and repeated entries, and the
        /// final count check catches composites that are missing.
        /// </summary>
        private static void ValidateCompositePartition(
            IReadOnlyList<NestingPart> expected,
            NestingPlan plan)
        {
            ReferenceComparer<NestingPart> references = ReferenceComparer<NestingPart>.Instance;
            HashSet<NestingPart> allowed = new HashSet<NestingPart>(expected, references);
            HashSet<NestingPart> seen = new HashSet<NestingPart>(references);
            foreach (Placement placement in plan.Placements)
            {
                if (placement == null || !allowed.Contains(placement.Part) ||
                    !seen.Add(placement.Part)) throw new InvalidOperationException(
                    "Planner result must partition the preserved components exactly once.");
            }
            foreach (NestingPart part in plan.UnplacedParts)
            {
                if (part == null || !allowed.Contains(part) || !seen.Add(part))
                    throw new InvalidOperationException(
                        "Planner result must partition the preserved components exactly once.");
            }
            if (seen.Count != expected.Count) throw new InvalidOperationException(
                "Planner result must partition the preserved components exactly once.");
        }

        /// <summary>
        /// Wraps a part as a grain source whose rectangle is its original source position and size;
        /// the part's Id becomes its SourceId and the spacing group is cleared.
        /// </summary>
        private static GrainSource ToSource(XgaNestingPart part)
        {
            return new GrainSource(
                new NestingPart(
                    part.Id,
                    part.SourceIndex,
                    part.Width,
                    part.Height,
                    part.CanRotate,
                    null,
                    part.Identifier),
                new TortaRia.RecNest.Geometry.Rect2(
                    part.SourceMinX,
                    part.SourceMinY,
                    part.Width,
                    part.Height),
                1);
        }

        /// <summary>
        /// Strict adjacency: overlapping interiors never count. Two parts are adjacent only if they
        /// are within tolerance along one axis and share a positive stretch along the other.
        /// Example: A at x 0..10, y 0..10 and B at x 12..20, y 5..15 with tolerance 2 have a gap of
        /// 2 and overlap 5, so they are adjacent. Moving B to y 10..20 leaves only corner
        /// proximity, which is rejected.
        /// </summary>
        private static bool Adjacent(
            XgaNestingPart first,
            XgaNestingPart second,
            double tolerance)
        {
            double firstRight = first.SourceMinX + first.Width;
            double secondRight = second.SourceMinX + second.Width;
            double firstTop = first.SourceMinY + first.Height;
            double secondTop = second.SourceMinY + second.Height;
            double scale = Math.Max(1d, new[] {
                Math.Abs(first.SourceMinX), Math.Abs(second.SourceMinX),
                Math.Abs(first.SourceMinY), Math.Abs(second.SourceMinY),
                Math.Abs(firstRight), Math.Abs(secondRight),
                Math.Abs(firstTop), Math.Abs(secondTop), tolerance
            }.Max());
            // Epsilon is the smaller of 1e-6 relative to the tolerance and four units of rounding
            // at the coordinate scale, absorbing float error without widening the gap much.
            double epsilon = Math.Min(1e-6 * Math.Max(1d, tolerance), 4d * MachineEpsilon * scale);
            double horizontalGap = Math.Max(0d, Math.Max(first.SourceMinX, second.SourceMinX) -
                Math.Min(firstRight, secondRight));
            double verticalGap = Math.Max(0d, Math.Max(first.SourceMinY, second.SourceMinY) -
                Math.Min(firstTop, secondTop));
            double overlapX = Math.Min(firstRight, secondRight) - Math.Max(
                first.SourceMinX, second.SourceMinX);
            double overlapY = Math.Min(firstTop, secondTop) - Math.Max(
                first.SourceMinY, second.SourceMinY);
            if (overlapX > epsilon && overlapY > epsilon) return false;

            return horizontalGap <= tolerance + epsilon && overlapY > epsilon ||
                verticalGap <= tolerance + epsilon && overlapX > epsilon;
        }

        /// <summary>
        /// Looser test: overlapping parts count, and the other-axis overlap may be as low as
        /// −tolerance. In the example above, B at y 10..20 is adjacent here because its gap is 2
        /// and its overlap is 0.
        /// </summary>
        private static bool LegacyAdjacent(XgaNestingPart first, XgaNestingPart second, double tolerance)
        {
            double firstRight = first.SourceMinX + first.Width;
            double secondRight = second.SourceMinX + second.Width;
            double firstTop = first.SourceMinY + first.Height;
            double secondTop = second.SourceMinY + second.Height;
            double horizontalGap = firstRight < second.SourceMinX ? second.SourceMinX - firstRight :
                secondRight < first.SourceMinX ? first.SourceMinX - secondRight : 0d;
            double verticalGap = firstTop < second.SourceMinY ? second.SourceMinY - firstTop :
                secondTop < first.SourceMinY ? first.SourceMinY - secondTop : 0d;
            double overlapX = Math.Min(firstRight, secondRight) - Math.Max(first.SourceMinX, second.SourceMinX);
            double overlapY = Math.Min(firstTop, secondTop) - Math.Max(first.SourceMinY, second.SourceMinY);
            return horizontalGap <= tolerance && overlapY >= -tolerance ||
                verticalGap <= tolerance && overlapX >= -tolerance;
        }

        /// <summary>
        /// Rejects a null list or any null element.
        /// </summary>
        private static void ValidateParts(IReadOnlyList<XgaNestingPart> parts)
        {
            if (parts == null) throw new ArgumentNullException("parts");
            if (parts.Any(part => part == null)) throw new ArgumentException(
                "Parts cannot contain null.", "parts");
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Carries the input position for the final tie-break in CreatePreservedLayout's ordering.
        /// </summary>
        private sealed class IndexedPart
        {
            public IndexedPart(XgaNestingPart part, int inputIndex)
            {
                Part = part;
                InputIndex = inputIndex;
            }

            public XgaNestingPart Part { get; }
            public int InputIndex { get; }
        }

        /// <summary>
        /// Compares by object identity, so overridden Equals or GetHashCode on the element type is
        /// ignored.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

            public bool Equals(T left, T right)
            {
                return ReferenceEquals(left, right);
            }

            public int GetHashCode(T value)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
            }
        }
    }
}
