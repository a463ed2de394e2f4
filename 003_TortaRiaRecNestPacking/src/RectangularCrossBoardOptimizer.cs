/*
 * Rectangular parts are repacked across boards in two ways. RectangularCrossBoardOptimizer takes a
 * finished plan and picks a target board. It gathers up to five neighbour boards and tries to
 * place every part from that window onto the neighbours alone, leaving the target empty. The new
 * plan is kept only when LinkRectNestEngine.IsBetterPlan prefers it. RectangularPatternPlanner
 * fills boards in order: it lays a seed block of same-size parts, then has
 * RectangularBatchOptimizer.Pack fill the rest around it. Both return early when toolpath
 * restrictions, usable polygons or toolpath members are present, and both share
 * RectangleSearchBudget counters and call NestingSearchScope.Checkpoint throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    internal static class RectangularCrossBoardOptimizer
    {
        /// <summary>
        /// Runs at most two rounds and twelve repack attempts, and stops at the first round that
        /// finds no improvement. Each accepted repack changes the plan, so board groups are rebuilt
        /// at the start of the next round.
        /// </summary>
        internal static NestingPlan Improve(NestingPlan baseline,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // These cases are returned untouched, because the repack below reasons only about
            // plain rectangles on rectangular boards.
            if (options.HasToolpathRestriction || boards.Any(board => board.UsablePolygon != null)
                || baseline.Placements.Any(placed => placed.Part.ToolpathMembers != null))
            {
                return baseline;
            }

            var current = baseline;
            // The large budget is spent by every packer call across all attempts. The smaller one
            // is handed to Repack and used only for its pattern-planner attempt.
            var packingBudget = new RectangleSearchBudget(600000);
            var fillBudget = new RectangleSearchBudget(150000);
            // Keys of target and window already tried, so the same repack is never paid for twice
            // across rounds or strategies.
            var tried = new HashSet<string>(StringComparer.Ordinal);
            var attempts = 0;
            for (var round = 0; round < 2 && attempts < 12 && !packingBudget.Exhausted; round++)
            {
                NestingSearchScope.Checkpoint("RectangularCrossBoardOptimizer");
                // Only boards that hold at least one placement form a group, so an empty board can
                // never be a target or a neighbour.
                var boardGroups = current.Placements.GroupBy(placed => placed.BoardIndex)
                    .Select(group => new BoardGroup(group.Key, group.ToArray(), boards[group.Key], options)).ToArray();
                if (boardGroups.Length < 2)
                {
                    break;
                }

                // Targets are the three least utilised boards (ties go to the higher index) plus
                // the two highest indices. Distinct drops a group picked by both lists, leaving
                // two to five targets.
                var targets = ScopedSearchOrdering.ThenByDescendingScoped(
                        ScopedSearchOrdering.OrderByScoped(boardGroups, group => group.Utilization),
                        group => group.Index).Take(3)
                    .Concat(ScopedSearchOrdering.OrderByDescendingScoped(boardGroups, group => group.Index).Take(2))
                    .Distinct().ToArray();
                var improved = false;
                foreach (var target in targets)
                {
                    NestingSearchScope.Checkpoint("RectangularCrossBoardOptimizer");
                    for (var strategy = 0; strategy < 2 && attempts < 12 && !packingBudget.Exhausted; strategy++)
                    {
                        NestingSearchScope.Checkpoint("RectangularCrossBoardOptimizer");
                        IEnumerable<BoardGroup> neighbors = boardGroups.Where(group => group.Index != target.Index);
                        // Strategy 0 prefers the emptiest neighbours. Strategy 1 prefers
                        // neighbours whose free shape best suits the target's largest parts, as
                        // scored by Compatibility.
                        neighbors = strategy == 0
                            ? ScopedSearchOrdering.ThenByScoped(
                                ScopedSearchOrdering.OrderByScoped(neighbors, group => group.Utilization),
                                group => group.Index)
                            : ScopedSearchOrdering.ThenByScoped(
                                ScopedSearchOrdering.ThenByScoped(
                                    ScopedSearchOrdering.OrderByDescendingScoped(neighbors,
                                        group => Compatibility(target, group, options)),
                                    group => group.Utilization),
                                group => group.Index);
                        // The window holds at most six boards: the first five neighbours plus the
                        // target, sorted by index so the key below does not depend on ranking
                        // order.
                        var window = ScopedSearchOrdering.OrderByScoped(neighbors.Take(5)
                                .Concat(new[] { target }), group => group.Index)
                            .ToArray();
                        // For example, target 3 with neighbours 1 and 4 gives the key "3:1,3,4".
                        var key = target.Index + ":" + string.Join(",", window.Select(group => group.Index));
                        if (!tried.Add(key))
                        {
                            continue;
                        }

                        attempts++;
                        var repacked = Repack(current, window, target.Index, boards, options,
                            packingBudget, fillBudget);
                        // Repack returns the same instance when no attempt beat the current plan.
                        if (ReferenceEquals(repacked, current))
                        {
                            continue;
                        }

                        current = repacked;
                        improved = true;
                        // After a success the strategy and target loops are left, so the next
                        // round re-ranks boards against the new plan.
                        break;
                    }

                    if (improved)
                    {
                        break;
                    }
                }

                if (!improved)
                {
                    break;
                }
            }

            return current;
        }

        /// <summary>
        /// Holds one board's placements with its usable size, which is the board minus the process
        /// edge on both sides, clamped at zero.
        /// </summary>
        private sealed class BoardGroup
        {
            internal BoardGroup(int index, Placement[] placements, NestingBoard board, PackingOptions options)
            {
                Index = index;
                Placements = placements;
                Width = Math.Max(0, board.Width - 2 * options.ProcessEdge);
                Height = Math.Max(0, board.Height - 2 * options.ProcessEdge);
                // Utilization is part area over usable area. A board of 1000 by 500 with edge 10
                // has 980 by 480 = 470400 usable, so 235200 of parts gives 0.5. A zero-area board
                // counts as full (1) so it does not rank as the emptiest.
                Utilization = Width * Height > 0
                    ? placements.Sum(placed => placed.Part.Area) / (Width * Height)
                    : 1;
            }

            internal int Index { get; }

            internal Placement[] Placements { get; }

            internal double Width { get; }

            internal double Height { get; }

            internal double Utilization { get; }
        }

        /// <summary>
        /// Tries to put all parts of the window onto the window's boards other than removedBoard.
        /// Placements on boards outside the window are kept. Returns baseline itself when no
        /// candidate wins.
        /// </summary>
        private static NestingPlan Repack(NestingPlan baseline, IReadOnlyList<BoardGroup> window,
            int removedBoard, IReadOnlyList<NestingBoard> boards, PackingOptions options,
            RectangleSearchBudget packingBudget, RectangleSearchBudget patternBudget)
        {
            var parts = window.SelectMany(group => group.Placements).Select(placed => placed.Part).ToArray();
            // Windows with more than 80 parts are skipped to bound packer cost.
            if (parts.Length > 80)
            {
                return baseline;
            }

            // Positions in panels match positions in indices. That mapping turns the packer's
            // board numbers back into real board indices further down.
            var indices = window.Where(group => group.Index != removedBoard).Select(group => group.Index).ToArray();
            var panels = indices.Select(index => boards[index]).ToArray();
            var panelArea = panels.Sum(board => Math.Max(0, board.Width - 2 * options.ProcessEdge)
                * Math.Max(0, board.Height - 2 * options.ProcessEdge));
            // A cheap lower bound: if total part area exceeds the remaining usable area, no
            // packing can succeed.
            if (parts.Sum(part => part.Area) > panelArea + 1e-7)
            {
                return baseline;
            }

            var selected = new HashSet<int>(window.Select(group => group.Index));
            var retained = baseline.Placements.Where(placed => !selected.Contains(placed.BoardIndex)).ToArray();
            var best = baseline;
            // Attempts 0 to 2 run the batch packer with its variant set to the attempt number and
            // nothing preplaced. Attempt 3 runs the pattern planner, with the pattern budget as
            // its seed budget and the packing budget as its fill budget.
            for (var attempt = 0; attempt < 4 && !packingBudget.Exhausted; attempt++)
            {
                NestingSearchScope.Checkpoint("RectangularCrossBoardOptimizer");
                var repacked = attempt < 3
                    ? RectangularBatchOptimizer.Pack(parts, panels, options, attempt,
                        new Placement[0], packingBudget)
                    : RectangularPatternPlanner.Plan(parts, panels, options, 0,
                        patternBudget, packingBudget);
                // A candidate must place every part, since the target board's parts have nowhere
                // else to go.
                if (repacked.UnplacedParts.Count > 0 || repacked.Placements.Count != parts.Length)
                {
                    continue;
                }

                // Checks that the placed parts are a multiset of the window's parts, each used no
                // more often than it occurs. A repeated or unknown part rejects the candidate.
                var remaining = parts.GroupBy(part => part).ToDictionary(group => group.Key, group => group.Count());
                var valid = true;
                foreach (var placed in repacked.Placements)
                {
                    NestingSearchScope.Checkpoint("RectangularCrossBoardOptimizer");
                    if (!remaining.TryGetValue(placed.Part, out var remainingCount) || remainingCount == 0)
                    {
                        valid = false;
                        break;
                    }

                    remaining[placed.Part] = remainingCount - 1;
                }

                if (!valid)
                {
                    continue;
                }

                // Board numbers from the packer index into panels and are mapped to real board
                // indices. The baseline's unplaced parts are carried over unchanged.
                var candidate = new NestingPlan(retained.Concat(repacked.Placements.Select(placed =>
                    new Placement(placed.Part, indices[placed.BoardIndex], placed.X, placed.Y,
                        placed.Width, placed.Height, placed.Rotated))).ToArray(), baseline.UnplacedParts.ToArray());
                // Because best starts at baseline, a candidate must beat the original plan and
                // also any earlier candidate from this window.
                if (LinkRectNestEngine.IsBetterPlan(candidate, best, boards, options))
                {
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Scores how well the target's parts could pair up on a neighbour. It tries the eight
        /// largest placements on each board in every allowed orientation, either side by side or
        /// stacked with spacing between. Pairs whose bounding box fits the neighbour's usable size
        /// score part area over box area, and the maximum is returned, or 0 if none fit.
        /// </summary>
        private static double Compatibility(BoardGroup target, BoardGroup neighbor, PackingOptions options)
        {
            double best = 0;
            foreach (var first in ScopedSearchOrdering.OrderByDescendingScoped(target.Placements,
                    placed => placed.Part.Area).Take(8))
            {
                foreach (var second in ScopedSearchOrdering.OrderByDescendingScoped(neighbor.Placements,
                        placed => placed.Part.Area).Take(8))
                {
                    for (var firstOrientation = 0; firstOrientation < (options.AllowRotation && first.Part.CanRotate ? 2 : 1); firstOrientation++)
                    {
                        for (var secondOrientation = 0; secondOrientation < (options.AllowRotation && second.Part.CanRotate ? 2 : 1); secondOrientation++)
                        {
                            NestingSearchScope.Checkpoint("RectangularCrossBoardOptimizer");
                            var firstWidth = firstOrientation == 0 ? first.Part.Width : first.Part.Height;
                            var firstHeight = firstOrientation == 0 ? first.Part.Height : first.Part.Width;
                            var secondWidth = secondOrientation == 0 ? second.Part.Width : second.Part.Height;
                            var secondHeight = secondOrientation == 0 ? second.Part.Height : second.Part.Width;
                            // For example, 400 by 200 beside 300 by 200 with spacing 10 gives a
                            // 710 by 200 box, scoring 140000 / 142000 ≈ 0.986.
                            var width = firstWidth + options.Spacing + secondWidth;
                            var height = Math.Max(firstHeight, secondHeight);
                            var area = first.Part.Area + second.Part.Area;
                            if (width <= neighbor.Width + 1e-7 && height <= neighbor.Height + 1e-7)
                            {
                                best = Math.Max(best, area / (width * height));
                            }

                            width = Math.Max(firstWidth, secondWidth);
                            height = firstHeight + options.Spacing + secondHeight;
                            if (width <= neighbor.Width + 1e-7 && height <= neighbor.Height + 1e-7)
                            {
                                best = Math.Max(best, area / (width * height));
                            }
                        }
                    }
                }
            }

            return best;
        }
    }

    internal static class RectangularPatternPlanner
    {
        /// <summary>
        /// A set of parts that are interchangeable for seeding because they share normalised size
        /// and rotatability. Parts are ordered by SourceIndex and taken in that order by Add.
        /// </summary>
        private sealed class Stock
        {
            internal Stock(double width, double height, bool canRotate, NestingPart[] parts)
            {
                Width = width;
                Height = height;
                CanRotate = canRotate;
                Parts = parts;
            }

            internal double Width { get; }

            internal double Height { get; }

            internal bool CanRotate { get; }

            internal NestingPart[] Parts { get; }
        }

        /// <summary>
        /// One fitting orientation of a stock. Across maps to the X axis and Along to Y, and
        /// transpose swaps the two.
        /// </summary>
        private sealed class Orientation
        {
            internal Orientation(Stock stock, double width, double height)
            {
                Stock = stock;
                Width = width;
                Height = height;
            }

            internal Stock Stock { get; }

            internal double Width { get; }

            internal double Height { get; }

            internal double Area
            {
                get { return Width * Height; }
            }

            internal double Across(bool transpose)
            {
                return transpose ? Height : Width;
            }

            internal double Along(bool transpose)
            {
                return transpose ? Width : Height;
            }
        }

        private const double Epsilon = 1e-7;

        /// <summary>
        /// Boards are filled in list order. For each board a seed block is chosen, then the batch
        /// packer fills around it using variant modulo 4. Filling continues while either budget has
        /// work left and parts remain, and whatever is still unplaced is returned.
        /// </summary>
        internal static NestingPlan Plan(IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards, PackingOptions options, int variant,
            RectangleSearchBudget patternBudget, RectangleSearchBudget fillBudget)
        {
            if (options.HasToolpathRestriction || boards.Any(board => board.UsablePolygon != null)
                || parts.Any(part => part.ToolpathMembers != null))
            {
                // Unsupported input comes back with every part unplaced.
                return new NestingPlan(new Placement[0], parts.ToArray());
            }

            var remaining = parts.ToList();
            var output = new List<Placement>();
            for (var boardIndex = 0; boardIndex < boards.Count && remaining.Count > 0
                && (!patternBudget.Exhausted || !fillBudget.Exhausted); boardIndex++)
            {
                NestingSearchScope.Checkpoint("RectangularPatternPlanner");
                var seed = FindSeed(remaining, boards[boardIndex], options, variant, patternBudget);
                // Seed parts are removed before packing, and the seed is passed as already placed.
                var filled = RectangularBatchOptimizer.Pack(Without(remaining, seed.Select(placed => placed.Part)),
                    new[] { boards[boardIndex] }, options, variant % 4,
                    seed, fillBudget);
                // The packer saw a one-board list, so each placement is rebuilt with the real
                // board index.
                output.AddRange(filled.Placements.Select(placed => new Placement(placed.Part, boardIndex,
                    placed.X, placed.Y, placed.Width, placed.Height, placed.Rotated)));
                remaining = Without(remaining, filled.Placements.Select(placed => placed.Part));
            }

            return new NestingPlan(output, remaining);
        }

        /// <summary>
        /// Multiset difference that keeps source order. For example, source [A, A, B] with removed
        /// [A] gives [A, B].
        /// </summary>
        private static List<NestingPart> Without(IEnumerable<NestingPart> source, IEnumerable<NestingPart> removed)
        {
            var counts = removed.GroupBy(part => part).ToDictionary(group => group.Key, group => group.Count());
            var output = new List<NestingPart>();
            foreach (var part in source)
            {
                NestingSearchScope.Checkpoint("RectangularPatternPlanner");
                if (counts.TryGetValue(part, out var count) && count > 0)
                {
                    counts[part] = count - 1;
                }
                else
                {
                    output.Add(part);
                }
            }

            return output;
        }

        /// <summary>
        /// Chooses a seed block for one board: a primary stock and an optional secondary stacked
        /// along one axis, plus a column of up to 16 side parts beside them across. Returns an
        /// empty seed when the board has no usable area, the budget is spent, or nothing scores.
        /// </summary>
        private static Placement[] FindSeed(IReadOnlyList<NestingPart> parts, NestingBoard board,
            PackingOptions options, int variant, RectangleSearchBudget budget)
        {
            var width = board.Width - 2 * options.ProcessEdge;
            var height = board.Height - 2 * options.ProcessEdge;
            if (width <= 0 || height <= 0 || budget.Exhausted)
            {
                return new Placement[0];
            }

            // Rotatable parts are normalised to width ≥ height, so 200 by 500 and 500 by 200 join
            // one stock. Non-rotatable parts keep their own orientation.
            var stocks = (from part in parts
                group part by new
                {
                    Width = options.AllowRotation && part.CanRotate ? Math.Max(part.Width, part.Height) : part.Width,
                    Height = options.AllowRotation && part.CanRotate ? Math.Min(part.Width, part.Height) : part.Height,
                    CanRotate = options.AllowRotation && part.CanRotate
                }
                into stockGroup select new Stock(stockGroup.Key.Width, stockGroup.Key.Height, stockGroup.Key.CanRotate,
                    ScopedSearchOrdering.OrderByScoped(stockGroup, part => part.SourceIndex).ToArray())).ToArray();
            var orientations = new List<Orientation>();
            foreach (var stock in stocks)
            {
                NestingSearchScope.Checkpoint("RectangularPatternPlanner");
                if (stock.Width <= width + Epsilon && stock.Height <= height + Epsilon)
                {
                    orientations.Add(new Orientation(stock, stock.Width, stock.Height));
                }

                // The rotated orientation is added only for rotatable, non-square stock where it
                // also fits, so a square stock never appears twice.
                if (stock.CanRotate && Math.Abs(stock.Width - stock.Height) > Epsilon
                    && stock.Height <= width + Epsilon && stock.Width <= height + Epsilon)
                {
                    orientations.Add(new Orientation(stock, stock.Height, stock.Width));
                }
            }

            // Candidates are the six largest orientations plus the six from stocks with the most
            // parts (ties by area), merged into at most twelve.
            var candidates = ScopedSearchOrdering.OrderByDescendingScoped(orientations, choice => choice.Area)
                .Take(6).Concat(ScopedSearchOrdering.ThenByDescendingScoped(
                    ScopedSearchOrdering.OrderByDescendingScoped(orientations, choice => choice.Stock.Parts.Length),
                    choice => choice.Area).Take(6)).Distinct().ToArray();

            var best = new Placement[0];
            double bestScore = 0, bestFootprint = double.PositiveInfinity;
            // Both axis assignments are tried, so the stack can run along Y or along X.
            for (var transpose = 0; transpose < 2; transpose++)
            {
                NestingSearchScope.Checkpoint("RectangularPatternPlanner");
                var transposed = transpose != 0;
                var across = transposed ? height : width;
                var along = transposed ? width : height;
                foreach (var primary in candidates)
                {
                    // Index -1 means no secondary. Each base pair and each side option spends one
                    // budget unit, and the best seed so far is returned as soon as the budget
                    // refuses.
                    for (var secondaryIndex = -1; secondaryIndex < candidates.Length; secondaryIndex++)
                    {
                        NestingSearchScope.Checkpoint("RectangularPatternPlanner");
                        if (!budget.TrySpend())
                        {
                            return best;
                        }

                        var secondary = secondaryIndex < 0 ? null : candidates[secondaryIndex];
                        // Using one stock twice needs at least two parts in it.
                        if (secondary != null && primary.Stock == secondary.Stock
                            && primary.Stock.Parts.Length < 2)
                        {
                            continue;
                        }

                        var primaryAcross = primary.Across(transposed);
                        var secondaryAcross = secondary == null ? 0 : secondary.Across(transposed);
                        // Primary and secondary are stacked along with spacing between them. The
                        // block's across extent is the wider of the two.
                        var acrossBase = Math.Max(primaryAcross, secondaryAcross);
                        var alongUsage = primary.Along(transposed)
                            + (secondary == null ? 0 : options.Spacing + secondary.Along(transposed));
                        if (acrossBase > across + Epsilon || alongUsage > along + Epsilon)
                        {
                            continue;
                        }

                        var baseScore = Score(primary, variant) + (secondary == null ? 0 : Score(secondary, variant));
                        if (Better(baseScore, acrossBase * alongUsage, bestScore, bestFootprint))
                        {
                            bestScore = baseScore;
                            bestFootprint = acrossBase * alongUsage;
                            best = Seed(primary, secondary, null, 0, transposed, options);
                        }

                        foreach (var side in orientations)
                        {
                            NestingSearchScope.Checkpoint("RectangularPatternPlanner");
                            if (!budget.TrySpend())
                            {
                                return best;
                            }

                            // Parts already taken by primary or secondary from the same stock are
                            // reserved. This keeps Add's index within the stock's Parts.
                            var reservedSecondary = secondary != null && side.Stock == secondary.Stock ? 1 : 0;
                            var reservedPrimary = side.Stock == primary.Stock ? 1 : 0;
                            var availableSide = side.Stock.Parts.Length - reservedPrimary - reservedSecondary;
                            // For example, along 1000, side along 190 and spacing 10 gives
                            // floor(1010 / 200) = 5, since 5·190 + 4·10 = 990 fits.
                            var alongCapacity = Math.Floor((along + options.Spacing + Epsilon)
                                / (side.Along(transposed) + options.Spacing));
                            var count = (int)Math.Min(Math.Min(16, availableSide), alongCapacity);
                            if (count <= 0 || acrossBase + options.Spacing + side.Across(transposed) > across + Epsilon)
                            {
                                continue;
                            }

                            var totalScore = baseScore + count * Score(side, variant);
                            // The footprint is the column's outer across edge times the longer of
                            // the base stack and the side column.
                            var footprint = (acrossBase + options.Spacing + side.Across(transposed))
                                * Math.Max(alongUsage, count * side.Along(transposed) + (count - 1) * options.Spacing);
                            if (!Better(totalScore, footprint, bestScore, bestFootprint))
                            {
                                continue;
                            }

                            bestScore = totalScore;
                            bestFootprint = footprint;
                            best = Seed(primary, secondary, side, count, transposed, options);
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Variant 0 scores pure area. Other variants add up to a 5% bonus for stocks with more
        /// parts, so 8 or more parts multiply by 1.05 and 4 parts by 1.025.
        /// </summary>
        private static double Score(Orientation choice, int variant)
        {
            return choice.Area * (variant == 0 ? 1 : 1 + 0.05 * Math.Min(8, choice.Stock.Parts.Length) / 8);
        }

        /// <summary>
        /// A higher score wins outright. Scores within Epsilon are broken by the smaller footprint.
        /// </summary>
        private static bool Better(double score, double footprint, double bestScore, double bestFootprint)
        {
            return score > bestScore + Epsilon
                || (Math.Abs(score - bestScore) <= Epsilon && footprint < bestFootprint - Epsilon);
        }

        /// <summary>
        /// The taken map is shared across primary, secondary and side, so a stock used in several
        /// roles hands out distinct parts.
        /// </summary>
        private static Placement[] Seed(Orientation first, Orientation second, Orientation side, int count,
            bool transpose, PackingOptions options)
        {
            var taken = new Dictionary<Stock, int>();
            var result = new List<Placement>();
            Add(result, taken, first, 0, 0, transpose, options.ProcessEdge);
            if (second != null)
            {
                Add(result, taken, second, 0, first.Along(transpose) + options.Spacing,
                    transpose, options.ProcessEdge);
            }

            var acrossOffset = Math.Max(first.Across(transpose), second == null ? 0 : second.Across(transpose));
            for (var index = 0; index < count; index++)
            {
                Add(result, taken, side, acrossOffset + options.Spacing,
                    index * (side.Along(transpose) + options.Spacing), transpose, options.ProcessEdge);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Takes the next unused part of the stock. It is marked rotated when the orientation's
        /// width differs from the part's own width; for example, a 200 by 500 part placed 500 wide
        /// is rotated. Coordinates are offset by the process edge, and the board index is 0.
        /// </summary>
        private static void Add(IList<Placement> result, IDictionary<Stock, int> taken, Orientation orientation,
            double across, double along, bool transpose, double edge)
        {
            taken.TryGetValue(orientation.Stock, out var used);
            var part = orientation.Stock.Parts[used];
            taken[orientation.Stock] = used + 1;
            var rotated = Math.Abs(orientation.Width - part.Width) > Epsilon;
            result.Add(new Placement(part, 0, edge + (transpose ? along : across),
                edge + (transpose ? across : along), orientation.Width, orientation.Height, rotated));
        }
    }
}
