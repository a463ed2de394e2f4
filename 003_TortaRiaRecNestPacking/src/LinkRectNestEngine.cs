/*
 * Places rectangular parts onto boards (sheets) and returns a NestingPlan of placements plus the
 * parts that did not fit. Plan runs greedy single passes (PlanOnce) that try each part on the
 * boards in index order at positions derived from the board corner and the edges of parts already
 * placed. Several passes use different part orderings and corner policies, and IsBetterPlan keeps
 * the best result before it goes to the external optimizers. Fits and ContainedByBoard are the
 * shared legality test, and the thread-static searchDepth ensures only the outermost Plan call on
 * a thread runs the final CommonCutRetreat pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// Has no instance state: every helper is static, so one instance can serve any number of Plan
    /// calls, and concurrent calls share only the static CandidateScored hook.
    /// </summary>
    public sealed class LinkRectNestEngine
    {
        /// <summary>
        /// Tolerance used by every containment, duplicate-candidate and square-part test here. A
        /// value within 0.001 of a limit counts as inside it, and parts whose sides differ by at
        /// most 0.001 are treated as square and never rotated.
        /// </summary>
        private const double Epsilon = 0.001;
        /// <summary>
        /// Counts how deeply Plan calls are nested on the current thread. It starts at zero on each
        /// thread, so a nested Plan call made while an outer one is running sees a non-zero value.
        /// </summary>
        [System.ThreadStatic] private static int searchDepth;

        /// <summary>
        /// Static and shared by all instances. OrderCandidates raises it for each candidate on
        /// boards without a polygon. On polygon boards TryOrientation raises it only for candidates
        /// that pass ContainedByBoard.
        /// </summary>
        internal static Action<Rect2>? CandidateScored;

        /// <summary>
        /// Public entry point. The depth counter is raised before planning and lowered in the
        /// finally block, so an exception from PlanCore or from a search checkpoint still leaves
        /// the counter balanced for the next call on this thread.
        /// </summary>
        public NestingPlan Plan(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Post-increment compares the value before the increment. The outermost call sees 0
            // and becomes top level, while the nested Plan call from the toolpath branch of
            // PlanCore sees 1 and skips the CommonCutRetreat pass on return.
            var isTopLevel = searchDepth++ == 0;
            try
            {
                var plan = PlanCore(parts, boards, options);
                return isTopLevel ? CommonCutRetreat.Improve(boards, options, plan) : plan;
            }
            finally
            {
                searchDepth--;
            }
        }

        /// <summary>
        /// Validates the arguments and then picks one route. A toolpath restriction wins over
        /// everything else, then toolpath optimization, then quick mode. Otherwise the code runs
        /// the multi-strategy search followed by the size- and shape-dependent improvers.
        /// </summary>
        private NestingPlan PlanCore(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            if (boards == null) throw new ArgumentNullException(nameof(boards));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (parts.Any(p => p == null)) throw new ArgumentException("Parts cannot contain null.", nameof(parts));
            if (boards.Any(b => b == null)) throw new ArgumentException("Boards cannot contain null.", nameof(boards));

            // Checked before OptimizeToolpath and Mode, so a restricted plan never reaches any of
            // the searches below.
            if (options.HasToolpathRestriction)
                return DirectionalToolpathPlanner.Plan(parts, boards, options);

            // Plans freely first and then lets a toolpath improver rework that plan. The nested
            // Plan call relies on freeOptions not requesting toolpath optimization; otherwise it
            // would re-enter this branch.
            if (options.OptimizeToolpath)
            {
                var freeOptions = new PackingOptions(
                    options.ProcessEdge,
                    options.Spacing,
                    options.Ordering,
                    options.Mode,
                    options.AllowRotation,
                    options.MinimumReusableRemnantAreaSquareMeters);
                // The nested Plan runs at depth 1, so it returns without CommonCutRetreat and the
                // pass is applied here explicitly with freeOptions. The outer Plan later applies
                // it once more to the toolpath result with the original options.
                var free = CommonCutRetreat.Improve(boards, freeOptions, Plan(parts, boards, freeOptions));
                return options.Mode == PackingMode.Quick
                    ? QuickToolpathPlanner.Improve(boards, options, free)
                    : ThroughCutOptimizer.Improve(parts, boards, options, free);
            }

            // Quick mode skips the strategy search. The batch optimizer is used only from 24 parts
            // upward; with 23 or fewer parts the PlanQuick result is returned as it is.
            if (options.Mode == PackingMode.Quick)
            {
                var quick = PlanQuick(parts, boards, options);
                if (parts.Count < 24)
                    return quick;
                return RectangularBatchOptimizer.ImproveQuick(parts, boards, options, quick);
            }

            // Any sheet that has a usable outline polygon switches the corner policies to
            // right-hand contact and disables the quick seed and the unrotated pass.
            var anyPolygonSheet = boards.Any(board => board.UsablePolygon != null);
            // Five strategies are built in all. The first two always use the Axis policy, the
            // corner pair depends on the board shape, and Compact always comes last. When the part
            // count is large, strategyLimit below means only a prefix of this list runs.
            var strategies = new List<SearchStrategy>
            {
                new SearchStrategy(SearchOrdering.Area, CandidatePolicy.Axis),
                new SearchStrategy(SearchOrdering.LongestSide, CandidatePolicy.Axis)
            };
            if (anyPolygonSheet)
            {
                strategies.Add(new SearchStrategy(SearchOrdering.Width, CandidatePolicy.BottomRight));
                strategies.Add(new SearchStrategy(SearchOrdering.Height, CandidatePolicy.RightBottom));
            }
            else
            {
                strategies.AddRange(new[]
                {
                    new SearchStrategy(SearchOrdering.Width, CandidatePolicy.BottomLeft),
                    new SearchStrategy(SearchOrdering.Height, CandidatePolicy.LeftBottom)
                });
            }
            strategies.Add(new SearchStrategy(SearchOrdering.Perimeter, CandidatePolicy.Compact));

            // On rectangular-only boards, a quick-mode plan seeds the best result, and each
            // strategy replaces it only when IsBetterPlan prefers the strategy's plan. With any
            // polygon board there is no seed, and the first strategy's plan becomes the starting
            // best.
            var fastSecondChance = anyPolygonSheet ? null : PlanQuick(parts, boards,
                new PackingOptions(options.ProcessEdge, options.Spacing, options.Ordering,
                    PackingMode.Quick, options.AllowRotation, options.MinimumReusableRemnantAreaSquareMeters));

            // Caps the work on large inputs. For 200 parts on plain boards the seed exists, so
            // only Area/Axis runs. For 200 parts with a polygon board, Area/Axis and
            // LongestSide/Axis run. Under 150 parts, all five strategies run.
            var strategyLimit = parts.Count >= 150 ? (fastSecondChance == null ? 2 : 1) : strategies.Count;
            string? lastEffectiveOrder = null;
            for (var strategyIndex = 0; strategyIndex < strategyLimit; strategyIndex++)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                var strategy = strategies[strategyIndex];
                NestingSearchScope.Report(
                    "LinkRectNestEngine · " + strategy.Ordering + "/" + strategy.Policy,
                    strategyIndex, strategyLimit);

                var ordered = Order(parts, strategy.Ordering).ToList();

                // Key of the policy plus the exact part sequence. Because PlanOnce is
                // deterministic, an equal key would reproduce the previous plan. Only strategies 0
                // and 1 share a policy, so in practice only LongestSide/Axis is skipped, when it
                // orders the parts exactly as Area does.
                var effectiveOrder = strategy.Policy + ":" + string.Join(",", ordered.Select(
                    p => p.SourceIndex + ":" + p.SourceId));
                if (effectiveOrder == lastEffectiveOrder)
                    continue;

                lastEffectiveOrder = effectiveOrder;
                var plan = PlanOnce(ordered, boards, options, strategy.Policy, preferUnrotated: false);
                if (options.Mode == PackingMode.Optimal)
                    plan = RefineWithProtectedFill(plan, boards, options, strategy.Policy);
                // When fastSecondChance is null (no seed), the first plan is taken without
                // comparison. Later plans replace the best only if strictly better under the
                // five-argument comparison.
                if (fastSecondChance == null || IsBetterPlan(plan, fastSecondChance, boards, options))
                    fastSecondChance = plan;
            }

            // Never null here: lastEffectiveOrder starts as null, so the first strategy can't be
            // skipped and always assigns fastSecondChance.
            var result = fastSecondChance;

            // This extra pass keeps parts in their original orientation whenever an unrotated fit
            // exists. It runs only below 150 parts and only when every board is a plain rectangle.
            if (parts.Count < 150 && boards.All(board => board.UsablePolygon == null))
            {
                var unrotated = PlanOnce(Order(parts, SearchOrdering.Area), boards, options,
                    CandidatePolicy.Axis, preferUnrotated: true);
                if (options.Mode == PackingMode.Optimal)
                    unrotated = RefineWithProtectedFill(unrotated, boards, options, CandidatePolicy.Axis);
                if (IsBetterPlan(unrotated, result, boards, options))
                    result = unrotated;
            }

            // The rectangular batch optimizer runs only from 24 parts upward, on plain boards, and
            // when no part carries ToolpathMembers.
            if (parts.Count >= 24 && !anyPolygonSheet &&
                parts.All(part => part.ToolpathMembers == null))
                result = RectangularBatchOptimizer.Improve(parts, boards, options, result);

            // On polygon boards, the Optimized and Optimal modes get a column fill pass in place
            // of the rectangular batch optimizer.
            if (anyPolygonSheet && options.Mode is PackingMode.Optimized or PackingMode.Optimal)
                result = ColumnFrontFill.Improve(parts, boards, options, result);

            return result;
        }

        /// <summary>
        /// Adds some of a plan's unplaced parts to it without moving any existing placement.
        /// Fillers are tried largest area first, and each goes on the first board (lowest index)
        /// that accepts it. Fillers that fit nowhere stay unplaced, in their source order.
        /// </summary>
        internal NestingPlan Fill(
            NestingPlan source,
            IReadOnlyList<NestingPart> fillers,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            bool fillInteriorGaps = false)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (fillers == null) throw new ArgumentNullException(nameof(fillers));
            if (boards == null) throw new ArgumentNullException(nameof(boards));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (fillers.Any(part => part == null)) throw new ArgumentException("Fillers cannot contain null.", nameof(fillers));
            if (boards.Any(board => board == null)) throw new ArgumentException("Boards cannot contain null.", nameof(boards));

            // Every filler must be one of the source plan's unplaced parts; otherwise the returned
            // plan could list a part twice.
            var unplacedSet = new HashSet<NestingPart>(source.UnplacedParts);
            if (fillers.Any(part => !unplacedSet.Contains(part)))
                throw new ArgumentException("Fillers must be unplaced parts from the source plan.", nameof(fillers));

            var placements = source.Placements.ToList();
            // Per-board lists are seeded with the existing placements so that Fits checks fillers
            // against them. Each accepted filler is appended to its board's list so later fillers
            // also avoid it.
            var placed = new List<Placement>[boards.Count];
            for (var i = 0; i < boards.Count; i++)
                placed[i] = placements.Where(p => p.BoardIndex == i).ToList();

            var placedFillers = new HashSet<NestingPart>();
            // One probe budget shared by every filler in this call. Once 65,536 interior-gap
            // probes are spent, the remaining fillers get only the ordinary Place search.
            var remainingProbes = 65_536;
            foreach (var filler in Order(fillers, SearchOrdering.Area))
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                Placement? chosen = null;
                for (var boardIndex = 0; boardIndex < boards.Count && chosen == null; boardIndex++)
                {
                    NestingSearchScope.Checkpoint("LinkRectNestEngine");
                    chosen = Place(filler, boardIndex, boards[boardIndex],
                        placed[boardIndex], options, CandidatePolicy.Axis, preferUnrotated: false);
                    // The exhaustive gap scan runs only when the caller asks for it, after the
                    // regular candidate search fails, and only on a board that already holds
                    // parts.
                    if (chosen == null && fillInteriorGaps && placed[boardIndex].Count > 0)
                        chosen = PlaceInInteriorGap(filler, boardIndex, boards[boardIndex],
                            placed[boardIndex], options, ref remainingProbes);
                }
                if (chosen == null)
                    continue;

                placements.Add(chosen);
                placed[chosen.BoardIndex].Add(chosen);
                placedFillers.Add(filler);
            }

            return new NestingPlan(placements, source.UnplacedParts.Where(part => !placedFillers.Contains(part)).ToList());
        }

        /// <summary>
        /// Brute-force search over a grid of positions. It combines the board's inset edges with
        /// every left, right, top and bottom contact line of the placed parts, and returns the
        /// first fitting position. The scan goes lowest y first, then lowest x, trying the
        /// unrotated orientation before the rotated one.
        /// </summary>
        private static Placement? PlaceInInteriorGap(
            NestingPart part,
            int boardIndex,
            NestingBoard board,
            List<Placement> placed,
            PackingOptions options,
            ref int remainingProbes)
        {
            // At most 8,192 probes per call, and never more than the shared remainder. The two
            // orientations draw from the same per-call budget, so a long unrotated scan can leave
            // nothing for the rotated one.
            var budget = Math.Min(8_192, remainingProbes);
            foreach (var rotated in new[] { false, true })
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                // The rotated orientation is skipped unless rotation is allowed, the part can
                // rotate, and its sides differ by more than Epsilon.
                if (rotated && (!options.AllowRotation || !part.CanRotate || Math.Abs(part.Width - part.Height) <= Epsilon))
                    continue;
                var width = rotated ? part.Height : part.Width;
                var height = rotated ? part.Width : part.Height;
                var edge = options.ProcessEdge;
                var gap = EffectiveSpacing(options.Spacing);
                // An orientation larger than the board minus the process edge on both sides can't
                // fit anywhere, so no probes are spent on it.
                if (width > board.Width - 2 * edge + Epsilon || height > board.Height - 2 * edge + Epsilon)
                    continue;

                // The sets drop exact duplicates and iterate in ascending order. With 10 placed
                // parts there are at most 22 x values and 22 y values, so at most 484 probes per
                // orientation.
                var xValues = new SortedSet<double> { edge, board.Width - edge - width };
                var yValues = new SortedSet<double> { edge, board.Height - edge - height };
                foreach (var item in placed)
                {
                    NestingSearchScope.Checkpoint("LinkRectNestEngine");
                    xValues.Add(item.X + item.Width + gap);
                    xValues.Add(item.X - width - gap);
                    yValues.Add(item.Y + item.Height + gap);
                    yValues.Add(item.Y - height - gap);
                }
                // Positions outside the inset board area (beyond the Epsilon tolerance) are
                // dropped before any probe is counted.
                foreach (var y in yValues.Where(value => value >= edge - Epsilon && value <= board.Height - edge - height + Epsilon))
                    foreach (var x in xValues.Where(value => value >= edge - Epsilon && value <= board.Width - edge - width + Epsilon))
                    {
                        NestingSearchScope.Checkpoint("LinkRectNestEngine");
                        // The check runs before the decrement, so exactly `budget` probes are
                        // allowed. Running out of either budget ends the whole call with null,
                        // even if an orientation has not been tried.
                        if (budget-- <= 0 || remainingProbes <= 0)
                            return null;
                        remainingProbes--;
                        // Fits checks spacing against every placed part and containment in the
                        // board and its polygon, so the first position that passes is a legal
                        // placement.
                        if (Fits(x, y, width, height, board, placed, options))
                            return new Placement(part, boardIndex, x, y, width, height, rotated);
                    }
            }
            return null;
        }

        internal static bool RectanglesOverlap(
            Geometry.Rect2 first,
            Geometry.Rect2 second,
            double spacing)
        {
            if (first == null) throw new ArgumentNullException(nameof(first));
            if (second == null) throw new ArgumentNullException(nameof(second));

            var gap = EffectiveSpacing(spacing);
            // Strict comparisons, with each rectangle inflated by the effective gap. With spacing
            // 5 the gap is 4.99, so a part at X 0 with width 100 and another at X 104.99 do not
            // overlap (0 + 100 + 4.99 is not greater than 104.99). Fits applies the same test.
            return first.X < second.X + second.Width + gap && first.X + first.Width + gap > second.X &&
                first.Y < second.Y + second.Height + gap && first.Y + first.Height + gap > second.Y;
        }

        /// <summary>
        /// Every spacing test here uses this value, which is the nominal spacing less 0.01 and
        /// never below zero. Spacing 3 gives 2.99, and spacing 0.005 gives 0.
        /// </summary>
        internal static double EffectiveSpacing(double spacing) =>
            Math.Max(0, spacing - 0.01);

        /// <summary>
        /// Quick plan: one ordering taken from options, and two or three Axis/BottomRight passes
        /// compared by the short IsBetterPlan. The short form has no remnant criteria, so the
        /// boards list is not needed for the comparison.
        /// </summary>
        private static NestingPlan PlanQuick(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Only the LongestSide setting changes the ordering; every other PartOrdering value
            // falls back to area.
            var ordered = Order(parts, options.Ordering == PartOrdering.LongestSide
                ? SearchOrdering.LongestSide : SearchOrdering.Area).ToList();
            // The first pass may rotate parts. The second keeps the unrotated fit whenever one
            // exists and is adopted only if strictly better, so a tie keeps the first pass.
            var result = PlanOnce(ordered, boards, options, CandidatePolicy.Axis, preferUnrotated: false);
            var unrotatedResult = PlanOnce(ordered, boards, options, CandidatePolicy.Axis, preferUnrotated: true);
            if (IsBetterPlan(unrotatedResult, result))
                result = unrotatedResult;
            // Polygon boards also get a BottomRight pass, matching the right-hand contact that the
            // full search uses for such sheets.
            if (boards.Any(board => board.UsablePolygon != null))
            {
                var bottomRight = PlanOnce(ordered, boards, options, CandidatePolicy.BottomRight, preferUnrotated: false);
                if (IsBetterPlan(bottomRight, result))
                    result = bottomRight;
            }
            return result;
        }

        /// <summary>
        /// One greedy pass. Parts go in the given order, each to the lowest-index board that yields
        /// a placement, and each placement is final. A later part can't displace it, and a part
        /// that fits no board is recorded as unplaced.
        /// </summary>
        private static NestingPlan PlanOnce(
            IEnumerable<NestingPart> ordered,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            CandidatePolicy policy,
            bool preferUnrotated)
        {
            var placements = new List<Placement>();
            var placed = new List<Placement>[boards.Count];
            for (var i = 0; i < placed.Length; i++)
                placed[i] = new List<Placement>();
            var unplaced = new List<NestingPart>();
            // A fresh memo per pass, because its keys are valid only while policy, preferUnrotated
            // and the growing placed lists stay the same.
            var memo = new MissMemo();

            foreach (var part in ordered)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                Placement? chosen = null;
                // The loop stops at the first board that accepts the part; later boards are not
                // compared against it.
                for (var boardIndex = 0; boardIndex < boards.Count && chosen == null; boardIndex++)
                    chosen = memo.Place(part, boardIndex, boards[boardIndex],
                        placed[boardIndex], options, policy, preferUnrotated);

                if (chosen == null)
                {
                    unplaced.Add(part);
                    continue;
                }

                placements.Add(chosen);
                placed[chosen.BoardIndex].Add(chosen);
            }

            return new NestingPlan(placements, unplaced);
        }

        /// <summary>
        /// Keeps the larger half of the placements fixed and places the remaining
        /// parts, together with the unplaced ones, again around them. The refilled
        /// plan is returned only when it is better than the source plan.
        /// </summary>
        private static NestingPlan RefineWithProtectedFill(
            NestingPlan source,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            CandidatePolicy policy)
        {
            if (source.Placements.Count < 2)
                return source;

            // Rounds up: 5 placements protect 3, and 2 placements protect 1.
            var protectedCount = (source.Placements.Count + 1) / 2;
            // The protected half is chosen by descending part area, then by the longer placed
            // side, then by ascending SourceIndex, so ties are resolved the same way on every run.
            var protectedSet = new HashSet<Placement>(source.Placements
                .OrderByDescendingScoped(p => p.Part.Area)
                .ThenByDescendingScoped(p => Math.Max(p.Width, p.Height))
                .ThenByScoped(p => p.Part.SourceIndex)
                .Take(protectedCount));
            // Protected placements keep their source order and exact positions. Only the
            // unprotected half and the previously unplaced parts are placed again around them.
            var core = source.Placements.Where(protectedSet.Contains).ToList();
            var placedByBoard = new List<Placement>[boards.Count];
            for (var i = 0; i < placedByBoard.Length; i++)
                placedByBoard[i] = core.Where(p => p.BoardIndex == i).ToList();

            // Unprotected parts come first, then the source's unplaced parts. Distinct keeps a
            // part from being retried twice when it appears in both lists.
            var retry = source.Placements.Where(p => !protectedSet.Contains(p)).Select(p => p.Part)
                .Concat(source.UnplacedParts)
                .Distinct()
                .ToList();
            var unplaced = new List<NestingPart>();
            var memo = new MissMemo();

            foreach (var part in Order(retry, SearchOrdering.Area))
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                Placement? chosen = null;
                for (var boardIndex = 0; boardIndex < boards.Count && chosen == null; boardIndex++)
                    chosen = memo.Place(part, boardIndex, boards[boardIndex],
                        placedByBoard[boardIndex], options, policy, preferUnrotated: false);
                if (chosen == null)
                {
                    unplaced.Add(part);
                    continue;
                }
                core.Add(chosen);
                placedByBoard[chosen.BoardIndex].Add(chosen);
            }

            var result = new NestingPlan(core, unplaced);
            // The five-argument comparison decides, so the Optimal-mode remnant criteria also
            // apply on plain boards. Unless the refill is strictly better, the source plan is
            // returned unchanged.
            return IsBetterPlan(result, source, boards, options) ? result : source;
        }

        private static IEnumerable<NestingPart> Order(
            IEnumerable<NestingPart> parts,
            SearchOrdering ordering)
        {
            // Primary keys use the part's own unrotated dimensions. Width and Height therefore
            // sort by the stored sides, not by how the part might later be placed.
            Func<NestingPart, double> primary = ordering switch
            {
                SearchOrdering.LongestSide => p => Math.Max(p.Width, p.Height),
                SearchOrdering.Width => p => p.Width,
                SearchOrdering.Height => p => p.Height,
                SearchOrdering.Perimeter => p => p.Width + p.Height,
                _ => p => p.Area
            };
            // The primary key is descending, then area and longer side descending, then identifier
            // in natural order. SourceIndex and SourceId break any remaining tie, so equal-sized
            // parts always come out in the same sequence.
            return parts
                .OrderByDescendingScoped(primary)
                .ThenByDescendingScoped(p => p.Area)
                .ThenByDescendingScoped(p => Math.Max(p.Width, p.Height))
                .ThenByScoped(p => p.Identifier, NaturalIdentifierComparer.Instance)
                .ThenByScoped(p => p.SourceIndex)
                .ThenByScoped(p => p.SourceId, StringComparer.Ordinal);
        }

        /// <summary>
        /// Natural-order comparer. Digit runs compare by numeric value and other characters compare
        /// case-insensitively, so "P9" sorts before "P10", and "a2" equals "A2".
        /// </summary>
        private sealed class NaturalIdentifierComparer : IComparer<string>
        {
            public static readonly NaturalIdentifierComparer Instance = new NaturalIdentifierComparer();

            public int Compare(string? left, string? right)
            {
                left ??= string.Empty;
                right ??= string.Empty;
                // An empty or null identifier compares equal to everything, which leaves the order
                // of such parts to the later SourceIndex and SourceId keys.
                if (left.Length == 0 || right.Length == 0)
                    return 0;

                var leftIndex = 0;
                var rightIndex = 0;
                while (leftIndex < left.Length && rightIndex < right.Length)
                {
                    NestingSearchScope.Checkpoint("LinkRectNestEngine");
                    var leftDigit = char.IsDigit(left[leftIndex]);
                    var rightDigit = char.IsDigit(right[rightIndex]);
                    // Both sides start a digit run, so each whole run is consumed and compared as
                    // a number, not character by character.
                    if (leftDigit && rightDigit)
                    {
                        var leftStart = leftIndex;
                        var rightStart = rightIndex;
                        while (leftIndex < left.Length && char.IsDigit(left[leftIndex]))
                            leftIndex++;
                        while (rightIndex < right.Length && char.IsDigit(right[rightIndex]))
                            rightIndex++;
                        // Leading zeros are stripped, so "007" and "7" compare equal here. An
                        // all-zero run becomes "0" so that it still has a length.
                        var leftNumber = left.Substring(leftStart, leftIndex - leftStart).TrimStart('0');
                        var rightNumber = right.Substring(rightStart, rightIndex - rightStart).TrimStart('0');
                        if (leftNumber.Length == 0) leftNumber = "0";
                        if (rightNumber.Length == 0) rightNumber = "0";
                        // Without leading zeros, a longer digit run is a larger number: "10"
                        // (length 2) is greater than "9" (length 1). Equal lengths fall back to
                        // ordinal comparison, which orders ASCII digits numerically.
                        var lengthComparison = leftNumber.Length.CompareTo(rightNumber.Length);
                        if (lengthComparison != 0)
                            return lengthComparison;
                        var numberComparison = string.CompareOrdinal(leftNumber, rightNumber);
                        if (numberComparison != 0)
                            return numberComparison;
                        continue;
                    }

                    // Non-digit characters, or a digit against a non-digit, compare by their
                    // upper-invariant form, which makes letters case-insensitive.
                    var comparison = char.ToUpperInvariant(left[leftIndex])
                        .CompareTo(char.ToUpperInvariant(right[rightIndex]));
                    if (comparison != 0)
                        return comparison;
                    leftIndex++;
                    rightIndex++;
                }
                // When one string is a prefix of the other in this sense, the shorter one sorts
                // first. "A7" sorts before "A007" because every run matched and 2 is less than 4.
                return left.Length.CompareTo(right.Length);
            }
        }

        /// <summary>
        /// Finds at most one position per orientation with TryOrientation and then picks between
        /// them. preferUnrotated takes the unrotated choice outright; otherwise the policy order
        /// decides.
        /// </summary>
        private static Placement? Place(
            NestingPart part,
            int boardIndex,
            NestingBoard board,
            List<Placement> onBoard,
            PackingOptions options,
            CandidatePolicy policy,
            bool preferUnrotated)
        {
            var choices = new List<Placement>();
            TryOrientation(part, boardIndex, board, onBoard, options, policy,
                rotated: false, choices);

            // Square parts (sides within Epsilon) are tried only once, since rotating them gives
            // the same rectangle.
            if (options.AllowRotation && part.CanRotate &&
                Math.Abs(part.Width - part.Height) > Epsilon)
                TryOrientation(part, boardIndex, board, onBoard, options, policy,
                    rotated: true, choices);

            if (choices.Count == 0)
                return null;

            if (preferUnrotated)
            {
                var unrotated = choices.FirstOrDefault(choice => !choice.Rotated);
                if (unrotated != null)
                    return unrotated;
            }

            // Never empty at this point. Every policy ends on Rotated ascending, so when both
            // orientations tie on the policy keys the unrotated one (false) wins.
            return OrderPlacements(choices, board, policy).First();
        }

        private sealed class MissMemo
        {
            // The cache is deliberately scoped to one sequential pass. Its
            // key object is unambiguous: occupied count identifies the exact
            // deterministic placed-list prefix, while dimensions/rotation
            // determine the candidate set and the target board determines
            // the container. A failed probe remains unavailable after
            // rotations, frames and compaction calculations; that work is
            // strictly derived from the placement list and therefore cannot
            // change before the length changes.
            private readonly HashSet<Tuple<int, int, double, double, bool>> misses =
                new HashSet<Tuple<int, int, double, double, bool>>();

            /// <summary>
            /// The key omits policy and preferUnrotated because both stay fixed for the pass that
            /// owns this memo. Identical-sized parts that already failed on a board skip it until
            /// that board gains a placement. For example, once board 0 holds 4 parts and rejects a
            /// 500×300 part, every later 500×300 part moves straight to board 1.
            /// </summary>
            internal Placement? Place(NestingPart part, int boardIndex, NestingBoard board,
                List<Placement> onBoard, PackingOptions options, CandidatePolicy policy,
                bool preferUnrotated)
            {
                var key = Tuple.Create(boardIndex, onBoard.Count, part.Width, part.Height, part.CanRotate);
                if (misses.Contains(key))
                    return null;

                var result = LinkRectNestEngine.Place(part, boardIndex, board, onBoard, options, policy, preferUnrotated);
                if (result == null)
                    misses.Add(key);
                return result;
            }
        }

        /// <summary>
        /// Deduplicates candidate positions within Epsilon on both axes. Positions are bucketed by
        /// cells twice as wide as Epsilon, so a checked match can only lie in the same or an
        /// adjacent cell, and AddDistinct scans just the 3×3 neighbourhood.
        /// </summary>
        private sealed class CandidateIndex
        {
            // Bucket size in millimetres for the near-duplicate lookup.
            private const double Cell = 0.002;

            /// <summary>
            /// This is the caller's own list, not a copy. AddDistinct appends to it, so the caller
            /// sees the new positions directly.
            /// </summary>
            private readonly List<Candidate> candidates;
            private readonly Dictionary<long, List<Candidate>> cells = new Dictionary<long, List<Candidate>>();

            /// <summary>
            /// Existing entries are indexed as given and not deduplicated among themselves; only
            /// later AddDistinct calls are filtered.
            /// </summary>
            public CandidateIndex(List<Candidate> candidates)
            {
                this.candidates = candidates;
                foreach (var item in candidates)
                    Insert(item);
            }

            /// <summary>
            /// Floor keeps negative coordinates in their own cells. For example, -0.001 falls in
            /// cell -1 and 0.001 in cell 0.
            /// </summary>
            private static long CellOf(double value) => (long)Math.Floor(value / Cell);

            // Hash of the cell coordinates; collisions are resolved by the
            // distance check in AddDistinct.
            private static long Key(long column, long row) => column * 8_354_132_465L ^ row;

            /// <summary>
            /// The hash key can collide, so a bucket may hold points from distant cells. This is
            /// harmless because AddDistinct compares actual coordinates.
            /// </summary>
            private void Insert(Candidate candidate)
            {
                var key = Key(CellOf(candidate.X), CellOf(candidate.Y));
                if (!cells.TryGetValue(key, out var bucket))
                    cells[key] = bucket = new List<Candidate>();
                bucket.Add(candidate);
            }

            /// <summary>
            /// A point within Epsilon of an existing candidate on both axes is dropped. Otherwise
            /// it is appended to the shared list and indexed so that later additions see it.
            /// </summary>
            public void AddDistinct(double x, double y)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine · polygon contacts");
                var column = CellOf(x);
                var row = CellOf(y);
                for (var dx = -1L; dx <= 1L; dx++)
                    for (var dy = -1L; dy <= 1L; dy++)
                        if (cells.TryGetValue(Key(column + dx, row + dy), out var bucket))
                            foreach (var item in bucket)
                                if (Math.Abs(item.X - x) <= Epsilon && Math.Abs(item.Y - y) <= Epsilon)
                                    return;

                var candidate = new Candidate(x, y);
                candidates.Add(candidate);
                Insert(candidate);
            }
        }

        /// <summary>
        /// Treats the point list as a closed ring (the last point joins the first). For each edge,
        /// it adds where the vertical line through contact.X and the horizontal line through
        /// contact.Y cross that edge.
        /// </summary>
        private static void AddPolygonIntersections(
            CandidateIndex candidates,
            Candidate contact,
            IReadOnlyList<Point2> polygon)
        {
            for (var index = 0; index < polygon.Count; index++)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                var first = polygon[index];
                // The modulo wraps the final index to 0, closing the ring.
                var second = polygon[(index + 1) % polygon.Count];
                // Skips edges that are vertical within Epsilon, since a vertical line crosses them
                // in a segment rather than at a point. Example: edge (0,0)–(10,20) with contact.X
                // 5 gives ratio 0.5 and adds (5,10).
                if (contact.X >= Math.Min(first.X, second.X) - Epsilon &&
                    contact.X <= Math.Max(first.X, second.X) + Epsilon &&
                    Math.Abs(second.X - first.X) > Epsilon)
                {
                    var ratio = (contact.X - first.X) / (second.X - first.X);
                    if (ratio >= -0.001 && ratio <= 1.001)
                        candidates.AddDistinct(contact.X, first.Y + ratio * (second.Y - first.Y));
                }
                // Mirror of the case above for the horizontal line through contact.Y; edges that
                // are horizontal within Epsilon are skipped.
                if (contact.Y >= Math.Min(first.Y, second.Y) - Epsilon &&
                    contact.Y <= Math.Max(first.Y, second.Y) + Epsilon &&
                    Math.Abs(second.Y - first.Y) > Epsilon)
                {
                    var ratio = (contact.Y - first.Y) / (second.Y - first.Y);
                    if (ratio >= -0.001 && ratio <= 1.001)
                        candidates.AddDistinct(first.X + ratio * (second.X - first.X), contact.Y);
                }
            }
        }

        /// <summary>
        /// Returns the leftmost x the rectangle can move to without crossing a part on its row.
        /// That is the process edge, or the right edge plus gap of the nearest part that lies
        /// wholly to its left. With an item at X 0, width 100 and spacing 5, the result is 104.99.
        /// Polygon shape is not considered; the caller validates the result with Fits.
        /// </summary>
        private static double SlideLeft(double x, double y, double width, double height, List<Placement> placed, PackingOptions options)
        {
            var target = options.ProcessEdge;
            foreach (var item in placed)
                if (IntervalsOverlap(y, y + height, item.Y, item.Y + item.Height, options.Spacing) &&
                    item.X + item.Width <= x + Epsilon)
                    target = Math.Max(target, item.X + item.Width + EffectiveSpacing(options.Spacing));
            return target;
        }

        /// <summary>
        /// Mirror of SlideLeft. It starts from the board's right inset limit and stops at the
        /// nearest part wholly to the right, leaving the effective gap.
        /// </summary>
        private static double SlideRight(double x, double y, double width, double height, NestingBoard board, List<Placement> placed, PackingOptions options)
        {
            var target = board.Width - options.ProcessEdge - width;
            foreach (var item in placed)
                if (IntervalsOverlap(y, y + height, item.Y, item.Y + item.Height, options.Spacing) &&
                    item.X >= x + width - Epsilon)
                    target = Math.Min(target, item.X - EffectiveSpacing(options.Spacing) - width);
            return target;
        }

        /// <summary>
        /// Same rule as SlideLeft on the vertical axis. It drops the rectangle to the process edge
        /// or onto the nearest part below whose x-range overlaps it.
        /// </summary>
        private static double SlideDown(double x, double y, double width, double height, List<Placement> placed, PackingOptions options)
        {
            var target = options.ProcessEdge;
            foreach (var item in placed)
                if (IntervalsOverlap(x, x + width, item.X, item.X + item.Width, options.Spacing) &&
                    item.Y + item.Height <= y + Epsilon)
                    target = Math.Max(target, item.Y + item.Height + EffectiveSpacing(options.Spacing));
            return target;
        }

        /// <summary>
        /// Builds candidate origins for one orientation, orders them by the policy, and adds the
        /// first position that fits, after optional compaction, to choices. An orientation with no
        /// fitting candidate adds nothing.
        /// </summary>
        private static void TryOrientation(
            NestingPart part,
            int boardIndex,
            NestingBoard board,
            List<Placement> onBoard,
            PackingOptions options,
            CandidatePolicy policy,
            bool rotated,
            List<Placement> choices)
        {
            var width = rotated ? part.Height : part.Width;
            var height = rotated ? part.Width : part.Height;
            var gap = EffectiveSpacing(options.Spacing);

            // The inset board corner is always a candidate, so an empty board still has a position
            // to try.
            var candidates = new List<Candidate> { new Candidate(options.ProcessEdge, options.ProcessEdge) };
            foreach (var item in onBoard)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                // Eight positions per placed item: beside it on the right and the left, each
                // aligned to its bottom and its top; and above and below it, each aligned to its
                // left and its right edge. The gap is included in each offset.
                candidates.Add(new Candidate(item.X + item.Width + gap, item.Y));
                candidates.Add(new Candidate(item.X, item.Y + item.Height + gap));
                candidates.Add(new Candidate(item.X + item.Width + gap, item.Y + item.Height - height));
                candidates.Add(new Candidate(item.X - width - gap, item.Y));
                candidates.Add(new Candidate(item.X - width - gap, item.Y + item.Height - height));
                candidates.Add(new Candidate(item.X + item.Width - width, item.Y + item.Height + gap));
                candidates.Add(new Candidate(item.X, item.Y - height - gap));
                candidates.Add(new Candidate(item.X + item.Width - width, item.Y - height - gap));
            }
            // Polygon boards add the polygon's feasible origins plus the intersections of those
            // points with the axis lines through existing candidates. This way, contact positions
            // along slanted outline edges are also tried.
            if (board.UsablePolygon != null)
            {
                var edge = options.ProcessEdge;
                var contacts = board.UsablePolygon.FeasibleRectangleOrigins(width, height,
                    edge, edge, board.Width - edge - width, board.Height - edge - height, Epsilon);
                var candidateIndex = new CandidateIndex(candidates);
                foreach (var contact in contacts)
                    candidateIndex.AddDistinct(contact.X, contact.Y);
                // Captured before the loop because AddDistinct appends to this same list.
                // Iterating only the original entries keeps newly added intersections from
                // spawning further intersections.
                var axisCandidateCount = candidates.Count;
                for (var index = 0; index < axisCandidateCount; index++)
                    AddPolygonIntersections(candidateIndex, candidates[index], contacts);
            }

            IEnumerable<Candidate> orderedCandidates;
            if (board.UsablePolygon == null)
            {
                // Distinct uses Candidate's exact coordinate equality. Here observe stays true, so
                // CandidateScored sees every distinct candidate before sorting.
                orderedCandidates = OrderCandidates(candidates.Distinct(), width, height, board, policy);
            }
            else
            {
                // The polygon path materializes the list and turns observation off. Its callback
                // fires only after ContainedByBoard passes, so rejected outline positions are
                // never reported.
                orderedCandidates = OrderCandidates(candidates.Distinct().ToList(),
                    width, height, board, policy, observe: false);
            }

            Candidate? selected = null;
            foreach (var item in orderedCandidates)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                var x = item.X;
                var y = item.Y;
                if (board.UsablePolygon != null)
                {
                    if (!ContainedByBoard(x, y, width, height, board, options))
                        continue;
                    CandidateScored?.Invoke(new Rect2(x, y, width, height));
                }

                // Compaction runs only in the Optimized and Optimal modes. Quick mode uses
                // candidate positions exactly as generated.
                if (options.Mode is PackingMode.Optimized or PackingMode.Optimal)
                {
                    // Slide toward the contact side, then down, then toward the
                    // contact side again; the compacted position is kept only
                    // when it still fits.
                    var contactRight = policy is CandidatePolicy.BottomRight or CandidatePolicy.RightBottom;
                    var newX = contactRight
                        ? SlideRight(x, y, width, height, board, onBoard, options)
                        : SlideLeft(x, y, width, height, onBoard, options);
                    var newY = SlideDown(newX, y, width, height, onBoard, options);
                    newX = contactRight
                        ? SlideRight(newX, newY, width, height, board, onBoard, options)
                        : SlideLeft(newX, newY, width, height, onBoard, options);
                    // When the compacted position fails Fits, x and y keep the original candidate,
                    // which is tested next. A failed compaction therefore does not discard a
                    // usable candidate.
                    if (Fits(newX, newY, width, height, board, onBoard, options))
                    {
                        x = newX;
                        y = newY;
                    }
                }

                // The first fitting candidate in policy order ends the search, so each orientation
                // contributes at most one choice.
                if (Fits(x, y, width, height, board, onBoard, options))
                {
                    selected = new Candidate(x, y);
                    break;
                }
            }

            if (selected != null)
                choices.Add(new Placement(part, boardIndex, selected.X, selected.Y, width, height, rotated));
        }

        /// <summary>
        /// Sorts candidates by the policy's preference for the far corner (X + width, Y + height).
        /// When observe is true, the candidates are enumerated once extra to raise CandidateScored
        /// before ordering.
        /// </summary>
        private static IOrderedEnumerable<Candidate> OrderCandidates(
            IEnumerable<Candidate> candidates,
            double width,
            double height,
            NestingBoard board,
            CandidatePolicy policy,
            bool observe = true)
        {
            if (observe)
            foreach (var item in candidates)
            {
                NestingSearchScope.Checkpoint("LinkRectNestEngine");
                // This is the dedicated test/probe channel. Leave it unset
                // during normal searches so production paths do not allocate.
                CandidateScored?.Invoke(new Rect2(item.X, item.Y, width, height));
            }

            // Axis depends on board shape: wide or square boards (Width >= Height) minimize the
            // right edge first, and tall boards minimize the top edge first. Compact minimizes the
            // far-corner product: a 50×200 part at (100,0) scores 150 × 200 = 30000.
            return policy switch
            {
                CandidatePolicy.BottomLeft => candidates
                    .OrderByScoped(c => c.Y + height).ThenByScoped(c => c.X + width).ThenByScoped(c => c.X).ThenByScoped(c => c.Y),
                CandidatePolicy.LeftBottom => candidates
                    .OrderByScoped(c => c.X + width).ThenByScoped(c => c.Y + height).ThenByScoped(c => c.Y).ThenByScoped(c => c.X),
                CandidatePolicy.BottomRight => candidates
                    .OrderByScoped(c => c.Y + height).ThenByDescendingScoped(c => c.X).ThenByScoped(c => c.Y),
                CandidatePolicy.RightBottom => candidates
                    .OrderByDescendingScoped(c => c.X).ThenByScoped(c => c.Y + height).ThenByScoped(c => c.Y),
                CandidatePolicy.Compact => candidates
                    .OrderByScoped(c => (c.X + width) * (c.Y + height)).ThenByScoped(c => Math.Max(c.X + width, c.Y + height)).ThenByScoped(c => c.Y).ThenByScoped(c => c.X),
                _ => board.Width >= board.Height
                    ? candidates.OrderByScoped(c => c.X + width).ThenByScoped(c => c.Y + height).ThenByScoped(c => c.X).ThenByScoped(c => c.Y)
                    : candidates.OrderByScoped(c => c.Y + height).ThenByScoped(c => c.X + width).ThenByScoped(c => c.Y).ThenByScoped(c => c.X)
            };
        }

        /// <summary>
        /// Chooses between the rotated and unrotated choice with the same corner keys as
        /// OrderCandidates, ending on Rotated so the unrotated choice wins ties.
        /// </summary>
        private static IOrderedEnumerable<Placement> OrderPlacements(
            IEnumerable<Placement> placements,
            NestingBoard board,
            CandidatePolicy policy)
        {
            return policy switch
            {
                CandidatePolicy.BottomLeft => placements
                    .OrderByScoped(p => p.Y + p.Height).ThenByScoped(p => p.X + p.Width).ThenByScoped(p => p.Rotated),
                CandidatePolicy.LeftBottom => placements
                    .OrderByScoped(p => p.X + p.Width).ThenByScoped(p => p.Y + p.Height).ThenByScoped(p => p.Rotated),
                CandidatePolicy.BottomRight => placements
                    .OrderByScoped(p => p.Y + p.Height).ThenByDescendingScoped(p => p.X).ThenByScoped(p => p.Rotated),
                CandidatePolicy.RightBottom => placements
                    .OrderByDescendingScoped(p => p.X).ThenByScoped(p => p.Y + p.Height).ThenByScoped(p => p.Rotated),
                CandidatePolicy.Compact => placements
                    .OrderByScoped(p => (p.X + p.Width) * (p.Y + p.Height)).ThenByScoped(p => p.Rotated),
                _ => board.Width >= board.Height
                    ? placements.OrderByScoped(p => p.X + p.Width).ThenByScoped(p => p.Y + p.Height).ThenByScoped(p => p.Rotated)
                    : placements.OrderByScoped(p => p.Y + p.Height).ThenByScoped(p => p.X + p.Width).ThenByScoped(p => p.Rotated)
            };
        }

        /// <summary>
        /// Strict lexicographic comparison, where true means the candidate is better. First come
        /// smaller largest-unplaced area, smaller total unplaced area, fewer unplaced parts and
        /// fewer used boards. On plain boards in Optimized or Optimal mode, larger reusable
        /// remnants follow. Then come a smaller footprint, fewer rotations and the smaller PlanKey,
        /// so equal plans return false.
        /// </summary>
        internal static bool IsBetterPlan(
            NestingPlan candidate,
            NestingPlan current,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // The biggest unplaced part is weighed first. A plan that leaves one 0.5 part out
            // loses to one that leaves two 0.2 parts out, even though the latter leaves more parts
            // unplaced.
            var comparison = LargestUnplacedArea(candidate).CompareTo(LargestUnplacedArea(current));
            if (comparison != 0)
                return comparison < 0;
            comparison = candidate.UnplacedParts.Sum(part => part.Area).CompareTo(current.UnplacedParts.Sum(part => part.Area));
            if (comparison != 0)
                return comparison < 0;
            comparison = candidate.UnplacedParts.Count.CompareTo(current.UnplacedParts.Count);
            if (comparison != 0)
                return comparison < 0;
            var candidateBoards = UsedBoardCount(candidate);
            var currentBoards = UsedBoardCount(current);
            comparison = candidateBoards.CompareTo(currentBoards);
            if (comparison != 0)
                return comparison < 0;

            // The candidateBoards > 0 test guards Max against an empty placement list. Used-board
            // counts are equal at this point, so current has placements as well.
            if ((options.Mode == PackingMode.Optimized || options.Mode == PackingMode.Optimal) &&
                candidateBoards > 0 &&
                boards.All(board => board.UsablePolygon == null))
            {
                // Remnant on the highest-index used board is compared first; more reusable area
                // there is better.
                var candidateLast = ReusableRemnantArea(candidate, boards, options,
                    candidate.Placements.Max(placed => placed.BoardIndex), lastBoardOnly: true);
                var currentLast = ReusableRemnantArea(current, boards, options,
                    current.Placements.Max(placed => placed.BoardIndex), lastBoardOnly: true);
                comparison = candidateLast.CompareTo(currentLast);
                if (comparison != 0)
                    return comparison > 0;
                // Passing -1 is harmless: with lastBoardOnly false the index is ignored and
                // remnants on every board are summed.
                var candidateReusable = ReusableRemnantArea(candidate, boards, options,
                    -1, lastBoardOnly: false);
                var currentReusable = ReusableRemnantArea(current, boards, options,
                    -1, lastBoardOnly: false);
                comparison = candidateReusable.CompareTo(currentReusable);
                if (comparison != 0)
                    return comparison > 0;
            }

            // The sum of per-board placement bounding boxes; a tighter cluster wins.
            comparison = CompactFootprint(candidate).CompareTo(CompactFootprint(current));
            if (comparison != 0)
                return comparison < 0;
            comparison = candidate.Placements.Count(p => p.Rotated).CompareTo(current.Placements.Count(p => p.Rotated));
            if (comparison != 0)
                return comparison < 0;
            // Ordinal key comparison makes the choice deterministic when every measure ties;
            // identical keys return false, so the current plan is kept.
            return StringComparer.Ordinal.Compare(PlanKey(candidate), PlanKey(current)) < 0;
        }

        /// <summary>
        /// Same order as the five-argument overload minus the remnant criteria. PlanQuick uses it,
        /// so quick plans never compare remnant areas.
        /// </summary>
        private static bool IsBetterPlan(NestingPlan candidate, NestingPlan current)
        {
            var candidateLargest = LargestUnplacedArea(candidate);
            var currentLargest = LargestUnplacedArea(current);
            var comparison = candidateLargest.CompareTo(currentLargest);
            if (comparison != 0)
                return comparison < 0;

            comparison = candidate.UnplacedParts.Sum(part => part.Area)
                .CompareTo(current.UnplacedParts.Sum(part => part.Area));
            if (comparison != 0)
                return comparison < 0;

            comparison = candidate.UnplacedParts.Count.CompareTo(current.UnplacedParts.Count);
            if (comparison != 0)
                return comparison < 0;

            var candidateBoards = candidate.Placements.Select(p => p.BoardIndex).Distinct().Count();
            var currentBoards = current.Placements.Select(p => p.BoardIndex).Distinct().Count();
            comparison = candidateBoards.CompareTo(currentBoards);
            if (comparison != 0)
                return comparison < 0;

            comparison = CompactFootprint(candidate).CompareTo(CompactFootprint(current));
            if (comparison != 0)
                return comparison < 0;

            comparison = candidate.Placements.Count(p => p.Rotated)
                .CompareTo(current.Placements.Count(p => p.Rotated));
            if (comparison != 0)
                return comparison < 0;

            return StringComparer.Ordinal.Compare(PlanKey(candidate), PlanKey(current)) < 0;
        }

        /// <summary>
        /// Counts distinct board indices that hold at least one placement, not the number of boards
        /// supplied.
        /// </summary>
        private static int UsedBoardCount(NestingPlan plan) =>
            plan.Placements.Select(placed => placed.BoardIndex).Distinct().Count();

        /// <summary>
        /// Builds one result region per board, placed at the origin with the full board size, its
        /// polygon, and the polygon area (or width × height when there is none). It passes them
        /// with the minimum remnant area to RemnantCalculator and sums the bounds areas of the
        /// returned pieces.
        /// </summary>
        private static double ReusableRemnantArea(
            NestingPlan plan,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options,
            int boardIndex,
            bool lastBoardOnly)
        {
            var regions = boards.Select(board => new Cad.ResultBoardRegion(
                0, 0, board.Width, board.Height, board.UsablePolygon,
                board.UsablePolygon?.Area ?? board.Width * board.Height)).ToList();
            IEnumerable<RemnantPiece> pieces = RemnantCalculator.Calculate(plan, regions,
                options.MinimumReusableRemnantAreaSquareMeters, Epsilon);
            // With lastBoardOnly, only pieces on the given board count; otherwise boardIndex is
            // not used.
            if (lastBoardOnly)
                pieces = pieces.Where(piece => piece.BoardIndex == boardIndex);
            return pieces.Sum(piece => piece.Bounds.Width * piece.Bounds.Height);
        }

        /// <summary>
        /// Zero when nothing is unplaced, so a fully placed plan always wins the first criterion
        /// against one that leaves any part of positive area out.
        /// </summary>
        private static double LargestUnplacedArea(NestingPlan plan) =>
            plan.UnplacedParts.Count == 0 ? 0 : plan.UnplacedParts.Max(p => p.Area);

        /// <summary>
        /// Sums each used board's bounding box of placements, measured from the lowest placed
        /// corner, not from the board origin. Parts spanning x 10..110 and y 10..60 on one board
        /// contribute 100 × 50 = 5000.
        /// </summary>
        private static double CompactFootprint(NestingPlan plan)
        {
            return plan.Placements.GroupBy(p => p.BoardIndex).Sum(g =>
            {
                var x0 = g.Min(p => p.X);
                var y0 = g.Min(p => p.Y);
                var x1 = g.Max(p => p.X + p.Width);
                var y1 = g.Max(p => p.Y + p.Height);
                return (x1 - x0) * (y1 - y0);
            });
        }

        private static string PlanKey(NestingPlan plan)
        {
            // Placements are sorted by source identity first, so the key does not depend on
            // placement order. The "R" format gives distinct doubles distinct text, so positions
            // that differ slightly still produce different keys.
            return string.Join("|", plan.Placements
                .OrderByScoped(p => p.Part.SourceIndex).ThenByScoped(p => p.Part.SourceId, StringComparer.Ordinal)
                .Select(p => p.Part.SourceIndex + ":" + p.Part.SourceId + ":" + p.BoardIndex + ":" +
                    p.X.ToString("R") + ":" + p.Y.ToString("R") + ":" + (p.Rotated ? "1" : "0")));
        }

        /// <summary>
        /// Legality test shared by every search here. It rejects any gap-inflated overlap with a
        /// placed item (strict, as in RectanglesOverlap) and then requires containment in the
        /// board. The cost grows linearly with the number of placed items.
        /// </summary>
        private static bool Fits(double x, double y, double width, double height, NestingBoard board, List<Placement> placed, PackingOptions options)
        {
            var gap = EffectiveSpacing(options.Spacing);
            foreach (var item in placed)
                if (x < item.X + item.Width + gap && x + width + gap > item.X &&
                    y < item.Y + item.Height + gap && y + height + gap > item.Y)
                    return false;

            return ContainedByBoard(x, y, width, height, board, options);
        }

        private static bool ContainedByBoard(double x, double y, double width, double height, NestingBoard board, PackingOptions options)
        {
            var edge = options.ProcessEdge;
            // The inset rectangle allows Epsilon overshoot on each side, so a position that lands
            // 0.0005 past the process edge from rounding is still accepted.
            if (x < edge - Epsilon || y < edge - Epsilon ||
                x + width > board.Width - edge + Epsilon || y + height > board.Height - edge + Epsilon)
                return false;
            // The polygon test runs only after the cheaper rectangle bounds pass.
            if (board.UsablePolygon != null && !board.UsablePolygon.ContainsRectangle(x, y, width, height, Epsilon))
                return false;
            return true;
        }

        /// <summary>
        /// The same spacing rule as EffectiveSpacing, written inline, applied on one axis. Ranges
        /// whose ends are exactly the effective gap apart do not overlap.
        /// </summary>
        private static bool IntervalsOverlap(double a0, double a1, double b0, double b1, double spacing)
        {
            var gap = Math.Max(0, spacing - 0.01);
            return a0 < b1 + gap && a1 + gap > b0;
        }

        /// <summary>
        /// Candidate position with exact value equality, which Distinct and the earlier-key
        /// comparison rely on. Near-equal positions are merged only through CandidateIndex.
        /// </summary>
        private sealed class Candidate : IEquatable<Candidate>
        {
            public Candidate(double x, double y) { X = x; Y = y; }
            public double X{get;}
            public double Y{get;}
            public bool Equals(Candidate? other)=>other!=null&&X.Equals(other.X)&&Y.Equals(other.Y);
            public override bool Equals(object? obj)=>Equals(obj as Candidate);
            /// <summary>
            /// Equal X and Y give equal hashes, as Distinct requires.
            /// </summary>
            public override int GetHashCode()=>X.GetHashCode()*397^Y.GetHashCode();
        }

        /// <summary>
        /// Corner preference used to order candidates and orientations; BottomRight and RightBottom
        /// also make compaction slide right instead of left.
        /// </summary>
        private enum CandidatePolicy { Axis, BottomLeft, LeftBottom, BottomRight, RightBottom, Compact }

        private enum SearchOrdering { Area, LongestSide, Width, Height, Perimeter }

        /// <summary>
        /// Pairs a part ordering with a candidate policy; Plan reports both in its progress text
        /// and runs each strategy as one pass.
        /// </summary>
        private sealed class SearchStrategy
        {
            public SearchStrategy(SearchOrdering ordering, CandidatePolicy policy)
            {
                Ordering = ordering;
                Policy = policy;
            }

            public SearchOrdering Ordering { get; }
            public CandidatePolicy Policy { get; }
        }
    }
}
