/*
 * Packs parts onto rectangular boards as single left-to-right rows, where each part's x position
 * comes from cached slide distances between one part's spacing-inflated outline and the next
 * part's plain outline. Plan filters boards and parts, then builds two greedy starting solutions:
 * one grows each board from its largest item, the other sends each item to the board it fills
 * best. It improves each start within its share of the time budget using board-emptying,
 * pair-splitting, swap and move steps, keeps the better start and emits placements. One Context
 * serves every phase; it shares Shape objects between parts with matching rounded geometry, and it
 * caches slide distances and per-group arrangements, failures included. Every Bin mutation must
 * also reassign its Arrangement to one computed for the new item set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// Rack-first constructive and local-search planner. Candidate generation and final geometry are provided
    /// by the Clipper-backed SharedEdgeGeometry adapter; this engine owns packing strategy and arrangement reuse.
    /// </summary>
    public sealed class SharedEdgeNestEngine
    {
        /// <summary>
        /// Tolerance for comparing areas, lengths, fills and board sizes.
        /// </summary>
        private const double Epsilon = 1e-6;
        /// <summary>
        /// Total budget measured from the stopwatch in Plan; start i of n may improve until (i + 1)
        /// / n of it has elapsed.
        /// </summary>
        private readonly TimeSpan searchLimit;

        public SharedEdgeNestEngine()
            : this(TimeSpan.FromSeconds(10))
        {
        }

        internal SharedEdgeNestEngine(TimeSpan searchLimit)
        {
            this.searchLimit = searchLimit;
        }

        /// <summary>
        /// Returns placements for the chosen solution plus every part left unplaced, ordered by
        /// SourceIndex; spacing, rotation and board-only mode come from options.
        /// </summary>
        public NestingPlan Plan(IReadOnlyList<NestingPart> parts, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            if (parts == null) throw new ArgumentNullException("parts");
            if (boards == null) throw new ArgumentNullException("boards");
            if (options == null) throw new ArgumentNullException("options");

            // The context and its caches live only for this call, so geometry and arrangements are
            // shared across both starting solutions.
            var context = new Context(options.Spacing, options.AllowRotation, options.SharedEdgeBoardOnly);
            // Each slot keeps the board's position in the input list, and that position becomes
            // the board index in emitted placements.
            List<BoardSlot> slots = new List<BoardSlot>();
            for (int i = 0; i < boards.Count; i++)
            {
                // Only rectangular usable surfaces are accepted; irregular sheets are skipped.
                if (IsRectangularBoard(boards[i])) slots.Add(new BoardSlot(i, boards[i]));
            }

            List<Item> items = new List<Item>();
            List<NestingPart> unplaced = new List<NestingPart>();
            for (int i = 0; i < parts.Count; i++)
            {
                // Index keeps the source position for tie-breaking; parts whose rounded geometry
                // matches receive the same Shape instance.
                Item item = new Item(i, parts[i], context.ShapeOf(parts[i]));
                // A part enters the search only if it alone arranges on some accepted board. With
                // no accepted boards every part goes straight to unplaced.
                bool fits = slots.Any(slot => context.Arrange(new[] { item.Shape }, slot.Board) != null);
                if (fits) items.Add(item);
                else unplaced.Add(parts[i]);
            }

            // The watch starts before both constructions, so construction time counts against the
            // improvement deadlines.
            Stopwatch watch = Stopwatch.StartNew();
            Solution best = null;
            Solution[] starts = { BuildBestPartner(items, slots, context), BuildBestFit(items, slots, context) };
            for (int i = 0; i < starts.Length; i++)
            {
                Solution solution = starts[i];
                // With the default 10 seconds and two starts, the first is improved until 5 s have
                // elapsed and the second until 10 s; a slow construction can leave a start no
                // rounds at all.
                Improve(solution, context, watch, TimeSpan.FromTicks(searchLimit.Ticks * (i + 1) / starts.Length));
                // IsBetterThan is strict, so on a tie the earlier start, the partner-based one, is
                // kept.
                if (best == null || solution.IsBetterThan(best)) best = solution;
            }
            if (best == null) best = new Solution(slots);
            // Items the search could not place join the parts rejected during filtering.
            for (int i = 0; i < best.Unplaced.Count; i++) unplaced.Add(best.Unplaced[i].Part);

            return new NestingPlan(Emit(best, context), unplaced.OrderBy(p => p.SourceIndex).ToList());
        }

        /// <summary>
        /// Accepts a board with no usable polygon, or one whose polygon area equals width times
        /// height within a relative tolerance. Only area is compared: a 1000 x 500 board allows a
        /// difference of up to 0.5.
        /// </summary>
        private static bool IsRectangularBoard(NestingBoard board)
        {
            if (board.UsablePolygon == null) return true;
            double rectangleArea = board.Width * board.Height;
            return Math.Abs(board.UsablePolygon.Area - rectangleArea) <= Math.Max(Epsilon, rectangleArea * Epsilon);
        }

        /// <summary>Open rack-sized groups first, filling partners without reopening them later.</summary>
        private static Solution BuildBestPartner(List<Item> items, List<BoardSlot> slots, Context context)
        {
            // Openers are taken largest area first, then widest, then earliest source index.
            Solution solution = new Solution(slots);
            List<Item> remaining = items.OrderByDescending(i => i.Shape.Area)
                .ThenByDescending(i => i.Shape.Width)
                .ThenBy(i => i.Index)
                .ToList();
            // Each pass opens a bin for the largest remaining item, then fills that bin until
            // nothing else fits. A closed bin is never revisited.
            while (remaining.Count > 0)
            {
                NestingSearchScope.Checkpoint("SharedEdge");
                Item opener = remaining[0];
                remaining.RemoveAt(0);
                // Open takes the first unused slot that holds the item alone; if none does, the
                // opener is unplaced and is not retried.
                Bin bin = solution.Open(opener, context);
                if (bin == null)
                {
                    solution.Unplaced.Add(opener);
                    continue;
                }
                while (true)
                {
                    int chosenIndex = -1;
                    Arrangement chosen = null;
                    // Items sharing a Shape give identical arrangements, so only the first item
                    // with each shape id is tried per pass.
                    HashSet<int> evaluated = new HashSet<int>();
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        if (!evaluated.Add(remaining[i].Shape.Id)) continue;
                        Arrangement arrangement = context.Arrange(bin.ShapesWith(remaining[i]), bin.Slot.Board);
                        if (arrangement == null) continue;
                        // Every candidate shares the bin's existing area, so the largest
                        // arrangement area means the largest added part. Ties keep the earlier,
                        // larger-sorted item.
                        if (chosen == null || arrangement.Area > chosen.Area + Epsilon)
                        {
                            chosenIndex = i;
                            chosen = arrangement;
                        }
                    }
                    if (chosenIndex < 0) break;
                    bin.Items.Add(remaining[chosenIndex]);
                    bin.Arrangement = chosen;
                    remaining.RemoveAt(chosenIndex);
                }
            }
            return solution;
        }

        /// <summary>Insert one item into the existing rack with the best resulting fill.</summary>
        private static Solution BuildBestFit(List<Item> items, List<BoardSlot> slots, Context context)
        {
            Solution solution = new Solution(slots);
            // Items go widest first, then by area, then by source index.
            foreach (Item item in items.OrderByDescending(i => i.Shape.Width).ThenByDescending(i => i.Shape.Area).ThenBy(i => i.Index))
            {
                NestingSearchScope.Checkpoint("SharedEdge");
                Bin best = null;
                Arrangement bestArrangement = null;
                // Every open bin is tried, and the item goes where the resulting fill is highest.
                // A new bin is opened only when no open bin accepts it.
                foreach (Bin bin in solution.Bins)
                {
                    Arrangement arrangement = context.Arrange(bin.ShapesWith(item), bin.Slot.Board);
                    if (arrangement == null) continue;
                    // Fill is area divided by board area, so with mixed board sizes the item goes
                    // to whichever board ends up fullest, not to the one with the most free space.
                    if (bestArrangement == null || arrangement.Fill > bestArrangement.Fill + Epsilon)
                    {
                        best = bin;
                        bestArrangement = arrangement;
                    }
                }
                if (best != null)
                {
                    best.Items.Add(item);
                    best.Arrangement = bestArrangement;
                }
                else if (solution.Open(item, context) == null)
                {
                    // Reached only when no open bin accepts the item and no unused slot holds it
                    // alone.
                    solution.Unplaced.Add(item);
                }
            }
            return solution;
        }

        /// <summary>Small bounded neighborhood over counts, exchanges, and emptying moves.</summary>
        private static void Improve(Solution solution, Context context, Stopwatch watch, TimeSpan deadline)
        {
            // Runs at most 200 rounds. A board removal or merge restarts the round; otherwise swap
            // and move both run, and the loop stops once a round changes nothing.
            for (int round = 0; round < 200 && watch.Elapsed < deadline; round++)
            {
                NestingSearchScope.Checkpoint("SharedEdge");
                if (EliminateBoard(solution, context)) continue;
                if (MergeSinglesThroughPair(solution, context)) continue;
                bool swapped = SwapForFill(solution, context, watch, deadline);
                bool moved = MoveForFill(solution, context, watch, deadline);
                if (!swapped && !moved) break;
            }
        }

        private static bool EliminateBoard(Solution solution, Context context)
        {
            // Tries the emptiest bins first and removes the first one whose items can all be
            // rehomed. The list is a snapshot because solution.Bins changes on success.
            foreach (Bin victim in solution.Bins.OrderBy(b => b.Arrangement.Fill).ToList())
            {
                // Tentative assignments, applied only if every item of the victim finds a target.
                Dictionary<Bin, List<Item>> additions = new Dictionary<Bin, List<Item>>();
                bool complete = true;
                // Place the largest board-limiting parts before small filler. Treating each item
                // independently lets short parts consume narrow holes that box-shaped partners
                // needed, resulting in a false negative despite a valid complete assignment.
                foreach (Item item in victim.Items.OrderByDescending(i => i.Shape.Area))
                {
                    Bin target = null;
                    double targetGain = double.NegativeInfinity;
                    // Each candidate is tested with its current items, items already assigned to
                    // it in this attempt, and the new item, so later items see earlier choices.
                    foreach (Bin candidate in solution.Bins)
                    {
                        if (candidate == victim) continue;
                        List<Item> pending;
                        additions.TryGetValue(candidate, out pending);
                        var shapes = candidate.Shapes().Concat((pending ?? new List<Item>()).Select(i => i.Shape)).Concat(new[] { item.Shape }).ToList();
                        Arrangement arrangement = context.Arrange(shapes, candidate.Slot.Board);
                        // Because the test is <=, the first bin reaching a given fill keeps the
                        // item over later equal ones.
                        if (arrangement == null || arrangement.Fill <= targetGain) continue;
                        targetGain = arrangement.Fill;
                        target = candidate;
                    }
                    if (target == null) { complete = false; break; }
                    List<Item> bucket;
                    if (!additions.TryGetValue(target, out bucket)) additions[target] = bucket = new List<Item>();
                    bucket.Add(item);
                }
                // A failed attempt leaves every bin untouched, since nothing was applied yet.
                if (!complete) continue;
                foreach (KeyValuePair<Bin, List<Item>> pair in additions)
                {
                    pair.Key.Items.AddRange(pair.Value);
                    // Arrange sorts by shape id, so this exact set was already evaluated when its
                    // last item was assigned, and the cached non-null result comes back.
                    pair.Key.Arrangement = context.Arrange(pair.Key.Shapes(), pair.Key.Slot.Board);
                }
                solution.Remove(victim);
                return true;
            }
            return false;
        }

        // A two-item bin can be emptied by moving each of its items into a different
        // single-item bin, when both resulting pairs still fit their boards.
        private static bool MergeSinglesThroughPair(Solution solution, Context context)
        {
            // Needs at least two single-item bins and one two-item bin; success turns three bins
            // into two.
            List<Bin> singles = solution.Bins.Where(b => b.Items.Count == 1).ToList();
            if (singles.Count < 2) return false;
            List<Bin> pairs = solution.Bins.Where(b => b.Items.Count == 2).ToList();
            for (int near = 0; near < singles.Count; near++)
            {
                for (int partner = near + 1; partner < singles.Count; partner++)
                {
                    foreach (Bin pairBin in pairs)
                    {
                        // For singles A and B and pair {C, D}, tries A+C with B+D, then A+D with
                        // B+C.
                        for (int moving = 0; moving < 2; moving++)
                        {
                            Item host = pairBin.Items[moving];
                            Item stay = pairBin.Items[1 - moving];
                            Arrangement hostArrangement = context.Arrange(new[] { singles[near].Items[0].Shape, host.Shape }, singles[near].Slot.Board);
                            if (hostArrangement == null) continue;
                            Arrangement stayArrangement = context.Arrange(new[] { singles[partner].Items[0].Shape, stay.Shape }, singles[partner].Slot.Board);
                            if (stayArrangement == null) continue;
                            singles[near].Items.Add(host);
                            singles[near].Arrangement = hostArrangement;
                            singles[partner].Items.Add(stay);
                            singles[partner].Arrangement = stayArrangement;
                            // The pair bin's items now belong to the singles, so the bin is
                            // emptied before its slot is released.
                            pairBin.Items.Clear();
                            solution.Remove(pairBin);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static bool SwapForFill(Solution solution, Context context, Stopwatch watch, TimeSpan deadline)
        {
            // The live bin list; swaps change item positions in place while the loops continue
            // over the swapped items.
            List<Bin> bins = solution.Bins;
            bool changed = false;
            for (int bi = 0; bi < bins.Count; bi++)
            {
                // Checks the checkpoint and deadline on every sixteenth outer bin to keep the
                // inner loops cheap.
                if ((bi & 15) == 0)
                {
                    NestingSearchScope.Checkpoint("SharedEdge");
                    if (watch.Elapsed >= deadline) return changed;
                }
                for (int bj = bi + 1; bj < bins.Count; bj++)
                    for (int ii = 0; ii < bins[bi].Items.Count; ii++)
                        for (int jj = 0; jj < bins[bj].Items.Count; jj++)
                        {
                            // The objective is the sum of squared fills, recomputed here because
                            // an earlier swap may have changed either bin. Squaring rewards uneven
                            // fills: 0.5 and 0.5 score 0.5, while 0.9 and 0.1 score 0.82.
                            double old = bins[bi].Arrangement.Fill * bins[bi].Arrangement.Fill
                                + bins[bj].Arrangement.Fill * bins[bj].Arrangement.Fill;
                            // Exchanging two items of the same shape leaves both arrangements
                            // unchanged.
                            if (bins[bi].Items[ii].Shape.Id == bins[bj].Items[jj].Shape.Id) continue;
                            var left = bins[bi].Shapes();
                            // Shapes returns a fresh list, so replacing an entry here does not
                            // touch the bin.
                            left[ii] = bins[bj].Items[jj].Shape;
                            var right = bins[bj].Shapes();
                            right[jj] = bins[bi].Items[ii].Shape;
                            Arrangement leftArr = context.Arrange(left, bins[bi].Slot.Board);
                            if (leftArr == null) continue;
                            Arrangement rightArr = context.Arrange(right, bins[bj].Slot.Board);
                            if (rightArr == null) continue;
                            double replacement = leftArr.Fill * leftArr.Fill + rightArr.Fill * rightArr.Fill;
                            // Only strict gains beyond 1e-9 are accepted, which stops equal-score
                            // swaps from repeating.
                            if (replacement <= old + 1e-9) continue;
                            Item tmp = bins[bi].Items[ii];
                            bins[bi].Items[ii] = bins[bj].Items[jj];
                            bins[bj].Items[jj] = tmp;
                            bins[bi].Arrangement = leftArr;
                            bins[bj].Arrangement = rightArr;
                            changed = true;
                        }
            }
            return changed;
        }

        private static bool MoveForFill(Solution solution, Context context, Stopwatch watch, TimeSpan deadline)
        {
            List<Bin> bins = solution.Bins;
            bool changed = false;
            // Sources are bins with two or more items, least full first, taken as a snapshot.
            foreach (Bin from in bins.Where(b => b.Items.Count > 1).OrderBy(b => b.Arrangement.Fill).ToList())
            {
                NestingSearchScope.Checkpoint("SharedEdge");
                if (watch.Elapsed >= deadline) return changed;
                foreach (Bin to in bins)
                {
                    // Items only move to bins at least as full as the source, and the source must
                    // still keep an item. The count is rechecked because earlier moves shrink it.
                    if (to == from || from.Items.Count < 2 || to.Arrangement.Fill < from.Arrangement.Fill) continue;
                    // Computed per target because a move into an earlier target changes the
                    // source's fill.
                    double old = from.Arrangement.Fill * from.Arrangement.Fill + to.Arrangement.Fill * to.Arrangement.Fill;
                    for (int i = 0; i < from.Items.Count; i++)
                    {
                        Arrangement moved = context.Arrange(to.ShapesWith(from.Items[i]), to.Slot.Board);
                        if (moved == null) continue;
                        var remaining = from.Shapes();
                        // Shapes returns a copy, so removing the moving item leaves the source bin
                        // intact until the move is accepted.
                        remaining.RemoveAt(i);
                        Arrangement rest = context.Arrange(remaining, from.Slot.Board);
                        if (rest == null) continue;
                        double replacement = moved.Fill * moved.Fill + rest.Fill * rest.Fill;
                        if (replacement <= old + 1e-9) continue;
                        to.Items.Add(from.Items[i]);
                        to.Arrangement = moved;
                        from.Items.RemoveAt(i);
                        from.Arrangement = rest;
                        changed = true;
                        // Item indexes shift after a removal, so the scan stops here and continues
                        // with the next target.
                        break;
                    }
                }
            }
            return changed;
        }

        private static List<Placement> Emit(Solution solution, Context context)
        {
            List<Placement> placements = new List<Placement>();
            // Fullest bins are emitted first, ties ordered by their smallest source index.
            List<Bin> ordered = solution.Bins.OrderByDescending(b => b.Arrangement.Fill)
                .ThenBy(b => b.Items.Min(i => i.Index)).ToList();
            // Native Nesting2 racks carry the same gap basis. When materialization proves every
            // remaining board identical, shared-edge groups may keep multi-bin racks together
            // instead of being forced into one rack per source board.
            List<BoardSlot> freeSlots = solution.Slots.ToList();
            // True when every accepted board has the same width and height within Epsilon.
            bool uniformBoards = freeSlots.Count > 0 && freeSlots.All(s =>
                Math.Abs(s.Board.Width - freeSlots[0].Board.Width) <= Epsilon
                && Math.Abs(s.Board.Height - freeSlots[0].Board.Height) <= Epsilon);
            for (int i = 0; i < ordered.Count; i++)
            {
                Bin bin = ordered[i];
                // On uniform boards the i-th emitted bin goes to the i-th accepted board in input
                // order. Each bin holds a distinct slot, so there are never more bins than slots
                // and i stays in range.
                int slotIndex = uniformBoards ? freeSlots[i].Index : bin.Slot.Index;
                NestingBoard board = uniformBoards ? freeSlots[i].Board : bin.Slot.Board;
                // Arranges again for the target board; the cache key uses the board's exact width
                // and height, so an identical board reuses the stored arrangement.
                var arrangement = context.Arrange(bin.Shapes(), board);
                List<Item> remaining = bin.Items.ToList();
                foreach (Step step in arrangement.Steps)
                {
                    // Steps refer to orientations, which point back to their Shape. Items sharing
                    // a Shape are matched in bin order, and each is used once.
                    int itemIndex = remaining.FindIndex(candidate => ReferenceEquals(candidate.Shape, step.Orientation.Shape));
                    Item item = remaining[itemIndex];
                    remaining.RemoveAt(itemIndex);
                    Orientation o = step.Orientation;
                    // Every part sits at y = 0 at its step's x. The flags record whether the turn
                    // count is odd and whether it is two or more, so 1 turn gives (true, false), 2
                    // gives (false, true) and 3 gives (true, true).
                    placements.Add(new Placement(item.Part, slotIndex, step.X, 0,
                        o.Width, o.Height, (o.Turns & 1) == 1, o.Turns >= 2));
                }
            }
            return placements;
        }

        /// <summary>
        /// Ties a part to its source position and its shared Shape.
        /// </summary>
        private sealed class Item
        {
            internal Item(int index, NestingPart part, Shape shape)
            {
                Index = index; Part = part; Shape = shape;
            }
            internal int Index { get; }
            internal NestingPart Part { get; }
            internal Shape Shape { get; }
        }

        /// <summary>
        /// An accepted board together with its position in the input board list.
        /// </summary>
        private sealed class BoardSlot
        {
            internal BoardSlot(int index, NestingBoard board) { Index = index; Board = board; }
            internal int Index { get; }
            internal NestingBoard Board { get; }
        }

        /// <summary>
        /// One board in a solution. Arrangement must always describe exactly the current Items.
        /// </summary>
        private sealed class Bin
        {
            internal Bin(BoardSlot slot) { Slot = slot; }
            internal BoardSlot Slot { get; }
            internal List<Item> Items { get; } = new List<Item>();
            internal Arrangement Arrangement { get; set; }
            /// <summary>
            /// Returns a new list in item order, which callers modify freely.
            /// </summary>
            internal List<Shape> Shapes() { return Items.Select(i => i.Shape).ToList(); }
            internal List<Shape> ShapesWith(Item item) { var list = Shapes(); list.Add(item.Shape); return list; }
        }

        private sealed class Solution
        {
            internal Solution(List<BoardSlot> slots) { Slots = slots; }
            internal List<BoardSlot> Slots { get; }
            internal List<Bin> Bins { get; } = new List<Bin>();
            internal List<Item> Unplaced { get; } = new List<Item>();
            /// <summary>
            /// Indexes of slots currently holding a bin; Open skips them and Remove frees them.
            /// </summary>
            private readonly HashSet<int> used = new HashSet<int>();

            /// <summary>
            /// Takes the first unused slot, in input order, that holds the item alone, and
            /// registers the new bin on it.
            /// </summary>
            internal Bin Open(Item item, Context context)
            {
                foreach (BoardSlot slot in Slots)
                {
                    if (used.Contains(slot.Index)) continue;
                    Arrangement arrangement = context.Arrange(new[] { item.Shape }, slot.Board);
                    if (arrangement == null) continue;
                    Bin bin = new Bin(slot) { Arrangement = arrangement };
                    bin.Items.Add(item);
                    used.Add(slot.Index);
                    Bins.Add(bin);
                    return bin;
                }
                return null;
            }

            internal void Remove(Bin bin) { Bins.Remove(bin); used.Remove(bin.Slot.Index); }
            /// <summary>
            /// Sum of squared fills, the same objective used by the swap and move steps.
            /// </summary>
            internal double FillScore { get { return Bins.Sum(b => b.Arrangement.Fill * b.Arrangement.Fill); } }
            /// <summary>
            /// Compares fewer unplaced items first, then fewer bins, then the higher fill score
            /// beyond 1e-9.
            /// </summary>
            internal bool IsBetterThan(Solution other)
            {
                if (Unplaced.Count != other.Unplaced.Count) return Unplaced.Count < other.Unplaced.Count;
                if (Bins.Count != other.Bins.Count) return Bins.Count < other.Bins.Count;
                return FillScore > other.FillScore + 1e-9;
            }
        }

        /// <summary>
        /// Geometry shared by all parts with the same key. Id counts up from 0 in creation order
        /// and drives cache keys and duplicate skipping; the best contacts are the maxima over its
        /// orientations.
        /// </summary>
        internal sealed class Shape
        {
            internal int Id { get; set; }
            internal double Width { get; set; }
            internal double Height { get; set; }
            internal double Area { get; set; }
            internal Orientation[] Orientations { get; set; }
            internal double BestLeftContact { get; set; }
            internal double BestRightContact { get; set; }
        }

        /// <summary>
        /// One allowed rotation of a shape. Slot is a context-wide unique number used in slide
        /// cache keys; Inflated is the outline grown by the spacing, and the contacts measure
        /// outline length touching x = 0 and x = Width.
        /// </summary>
        internal sealed class Orientation
        {
            internal Shape Shape { get; set; }
            internal int Turns { get; set; }
            internal int Slot { get; set; }
            internal double Width { get; set; }
            internal double Height { get; set; }
            internal Point2[] Outline { get; set; }
            internal Point2[] Inflated { get; set; }
            internal double LeftContact { get; set; }
            internal double RightContact { get; set; }
        }

        /// <summary>
        /// An orientation together with its left position along the board width.
        /// </summary>
        internal sealed class Step
        {
            internal Step(Orientation orientation, double x) { Orientation = orientation; X = x; }
            internal Orientation Orientation { get; }
            internal double X { get; }
        }

        /// <summary>
        /// Length is the occupied run before the last part is pushed to the right edge; Area and
        /// Fill are set by Arrange.
        /// </summary>
        internal sealed class Arrangement
        {
            internal IReadOnlyList<Step> Steps { get; set; }
            internal double Length { get; set; }
            internal double Contact { get; set; }
            internal double Area { get; set; }
            internal double Fill { get; set; }
        }

        /// <summary>
        /// Builds and caches shapes, slide distances and arrangements for one planning call.
        /// </summary>
        internal sealed class Context
        {
            private readonly double gap;
            private readonly bool allowQuarterTurns;
            private readonly bool boardOnly;
            /// <summary>
            /// Next free orientation number, so every Orientation across all shapes gets a distinct
            /// Slot.
            /// </summary>
            private int orientationCount;
            private readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>(StringComparer.Ordinal);
            /// <summary>
            /// Keyed by an ordered pair of orientation slots.
            /// </summary>
            private readonly Dictionary<long, double> slides = new Dictionary<long, double>();
            /// <summary>
            /// Keyed by exact board size and sorted shape ids. Null results are stored too, so a
            /// failed group is not retried.
            /// </summary>
            private readonly Dictionary<string, Arrangement> arrangements = new Dictionary<string, Arrangement>(StringComparer.Ordinal);

            internal Context(double spacing, bool allowQuarterTurns, bool boardOnly = false)
            {
                gap = spacing;
                this.allowQuarterTurns = allowQuarterTurns;
                this.boardOnly = boardOnly;
            }

            /// <summary>
            /// A part without an outline is treated as its width-by-height rectangle.
            /// </summary>
            internal Shape ShapeOf(NestingPart part)
            {
                IReadOnlyList<Point2> outline = part.Outline ?? new[]
                {
                    new Point2(0, 0), new Point2(part.Width, 0), new Point2(part.Width, part.Height), new Point2(0, part.Height)
                };
                bool quarter = allowQuarterTurns && part.CanRotate;
                // The key includes the rotation flag, so the same outline with and without quarter
                // turns produces two distinct shapes.
                string key = Key(part.Width, part.Height, outline, quarter);
                Shape shape;
                if (shapes.TryGetValue(key, out shape)) return shape;
                // Id equals the count before insertion, giving 0, 1, 2 and so on. Area comes from
                // the part, not from the outline.
                shape = new Shape { Id = shapes.Count, Width = part.Width, Height = part.Height, Area = part.Area };
                List<Orientation> variants = new List<Orientation>();
                for (int turns = 0; turns < 4; turns++)
                {
                    // Without quarter turns only 0 and 2 turns remain, that is the original and
                    // the half turn.
                    if ((turns & 1) == 1 && !quarter) continue;
                    Point2[] rotated = SharedEdgeGeometry.Orient(outline, part.Width, part.Height, turns);
                    double width = (turns & 1) == 1 ? part.Height : part.Width;
                    double height = (turns & 1) == 1 ? part.Width : part.Height;
                    // At least 0.01, or 1e-5 of the longer side; a 2000-long part gets 0.02.
                    double tolerance = Math.Max(0.01, Math.Max(width, height) * 1e-5);
                    variants.Add(new Orientation
                    {
                        Shape = shape, Turns = turns, Slot = orientationCount++, Width = width, Height = height,
                        Outline = rotated,
                        Inflated = SharedEdgeGeometry.Inflate(rotated, gap),
                        LeftContact = SharedEdgeGeometry.ContactLength(rotated, 0, tolerance),
                        RightContact = SharedEdgeGeometry.ContactLength(rotated, width, tolerance)
                    });
                }
                shape.Orientations = variants.ToArray();
                shape.BestLeftContact = variants.Max(o => o.LeftContact);
                shape.BestRightContact = variants.Max(o => o.RightContact);
                shapes.Add(key, shape);
                return shape;
            }

            /// <summary>
            /// Rounding to three decimals lets outlines differing by less than about 0.0005 share
            /// one shape; for example 10.0004 and 10.0001 both become 10.
            /// </summary>
            private static string Key(double width, double height, IReadOnlyList<Point2> outline, bool quarter)
            {
                StringBuilder text = new StringBuilder();
                text.Append(quarter ? 'R' : 'F').Append(Math.Round(width, 3)).Append('x').Append(Math.Round(height, 3));
                for (int i = 0; i < outline.Count; i++) text.Append(';').Append(Math.Round(outline[i].X, 3)).Append(',').Append(Math.Round(outline[i].Y, 3));
                return text.ToString();
            }

            private double Slide(Orientation left, Orientation right)
            {
                // The left slot fills the high 32 bits and the right slot the low ones, so left 3
                // and right 5 gives 3 << 32 | 5, and (3, 5) is cached apart from (5, 3).
                long key = ((long)left.Slot << 32) | (uint)right.Slot;
                double value;
                if (!slides.TryGetValue(key, out value))
                {
                    // The result is the minimum offset from the left part's x to the right part's
                    // x; Evaluate ignores negative infinity as no constraint.
                    value = SharedEdgeGeometry.SlideDistance(left.Inflated, right.Outline, 1e-9);
                    slides.Add(key, value);
                }
                return value;
            }

            internal Arrangement Arrange(IReadOnlyList<Shape> group, NestingBoard board)
            {
                // An empty group has no arrangement.
                if (group.Count == 0) return null;
                // Sorting by id makes the cache key independent of the caller's order and gives
                // Exhaustive a fixed input order.
                var ordered = group.OrderBy(s => s.Id).ToList();
                string key = board.Width.ToString("R") + "x" + board.Height.ToString("R") + ":" + string.Join(",", ordered.Select(s => s.Id).ToArray());
                Arrangement cached;
                if (arrangements.TryGetValue(key, out cached)) return cached;

                // Groups whose area exceeds the board are rejected without any geometry, and
                // board-only mode also rejects more than two parts.
                double neededArea = ordered.Sum(s => s.Area);
                Arrangement result;
                // The transitional profile is deliberately smaller than native Nesting2,
                // whose boards may carry hundreds of rectangles through many rows. Large
                // or partner-bearing racks below retain the exhaustive path evaluated in the
                // compatibility harness; larger hard classes remain a later expansion target.
                if (neededArea > board.Width * board.Height + Epsilon
                    || (boardOnly && ordered.Count > 2)) result = null;
                else if (ordered.Count <= 3) result = Exhaustive(ordered, board);
                else result = Incremental(ordered, board);
                // Example: parts totalling 300000 on a 1000 x 500 board give Fill 0.6. The cached
                // object is shared, so these values are set once here.
                if (result != null) { result.Area = neededArea; result.Fill = neededArea / (board.Width * board.Height); }
                arrangements.Add(key, result);
                return result;
            }

            /// <summary>
            /// Tries every distinct ordering with every orientation combination: three shapes with
            /// four orientations each give 6 orders times 64, or 384 evaluations.
            /// </summary>
            private Arrangement Exhaustive(List<Shape> shapes, NestingBoard board)
            {
                Arrangement best = null;
                foreach (List<Shape> order in Permutations(shapes))
                {
                    Orientation[] chosen = new Orientation[order.Count];
                    Enumerate(order, 0, chosen, board, ref best);
                }
                return best;
            }

            /// <summary>
            /// Depth-first choice of one orientation per position, skipping any taller than the
            /// board.
            /// </summary>
            private void Enumerate(List<Shape> order, int index, Orientation[] chosen, NestingBoard board, ref Arrangement best)
            {
                if (index == order.Count)
                {
                    Arrangement candidate = Evaluate(chosen, board);
                    if (candidate != null && IsBetter(candidate, best)) best = candidate;
                    return;
                }
                foreach (Orientation orientation in order[index].Orientations)
                {
                    if (orientation.Height > board.Height + Epsilon) continue;
                    chosen[index] = orientation;
                    Enumerate(order, index + 1, chosen, board, ref best);
                }
            }

            /// <summary>
            /// Removes one shape, arranges the rest through Arrange, which recurses down to the
            /// three-shape exhaustive case through the cache. It then inserts the removed shape at
            /// every position in every orientation, keeping the others as they were.
            /// </summary>
            private Arrangement Incremental(List<Shape> shapes, NestingBoard board)
            {
                Arrangement best = null;
                HashSet<int> consideredRemovals = new HashSet<int>();
                // Up to eight shapes, every distinct removed shape is tried; above that only the
                // first, because the second distinct id hits the break below.
                int maximumRemovals = shapes.Count <= 8 ? int.MaxValue : 1;
                for (int removedIndex = 0; removedIndex < shapes.Count; removedIndex++)
                {
                    if (!consideredRemovals.Add(shapes[removedIndex].Id)) continue;
                    if (consideredRemovals.Count > maximumRemovals) break;
                    var rest = shapes.ToList();
                    rest.RemoveAt(removedIndex);
                    Arrangement restArrangement = Arrange(rest, board);
                    // When the remainder has no arrangement, the full group cannot be built from
                    // it.
                    if (restArrangement == null) continue;
                    var baseOrientations = restArrangement.Steps.Select(s => s.Orientation).ToList();
                    for (int position = 0; position <= baseOrientations.Count; position++)
                        foreach (Orientation orientation in shapes[removedIndex].Orientations)
                        {
                            if (orientation.Height > board.Height + Epsilon) continue;
                            var trial = baseOrientations.ToList(); trial.Insert(position, orientation);
                            Arrangement candidate = Evaluate(trial.ToArray(), board);
                            if (candidate != null && IsBetter(candidate, best)) best = candidate;
                        }
                }
                return best;
            }

            /// <summary>
            /// Places parts left to right, each at the largest x_j + slide over earlier parts. For
            /// example, A at 0 with slide(A, B) = 120 puts B at 120 and makes length 120 plus B's
            /// width. Returns null if a part is too tall or the run exceeds the board width.
            /// </summary>
            private Arrangement Evaluate(Orientation[] sequence, NestingBoard board)
            {
                double[] x = new double[sequence.Length];
                double length = 0;
                for (int i = 0; i < sequence.Length; i++)
                {
                    if (sequence[i].Height > board.Height + Epsilon) return null;
                    double location = 0;
                    for (int j = 0; j < i; j++)
                    {
                        double slide = Slide(sequence[j], sequence[i]);
                        if (!double.IsNegativeInfinity(slide)) location = Math.Max(location, x[j] + slide);
                    }
                    x[i] = location;
                    length = Math.Max(length, location + sequence[i].Width);
                    if (length > board.Width + Epsilon) return null;
                }
                int last = sequence.Length - 1;
                // With two or more parts the last one is pushed to the right edge: on a 1000-wide
                // board, a 200-wide last part moves from 700 to 800. Length keeps the unpushed
                // run.
                if (last > 0) x[last] = Math.Max(x[last], board.Width - sequence[last].Width);
                Step[] steps = new Step[sequence.Length];
                for (int i = 0; i < sequence.Length; i++) steps[i] = new Step(sequence[i], x[i]);
                // Contact scores the first part's left edge against x = 0 plus the last part's
                // right edge against the board end.
                double contact = sequence[0].LeftContact;
                if (last > 0) contact += sequence[last].RightContact;
                if (boardOnly)
                {
                    // Compatibility harness mode: require the same full left lane and full right
                    // tile/table run that Nesting2 reports for its optimal rack arrangements.
                    if (sequence[0].LeftContact < sequence[0].Shape.BestLeftContact - 0.5) return null;
                    if (last > 0 && sequence[last].RightContact < sequence[last].Shape.BestRightContact - 0.5) return null;
                }
                // The terminal slide is a cheap container-end anchor; it may flatten a real
                // shared edge between two inserted parts and must not pay into selection.
                return new Arrangement { Steps = steps, Length = length, Contact = contact };
            }

            /// <summary>
            /// More contact wins when the two differ by over 0.5; otherwise the shorter run wins by
            /// more than Epsilon, and ties keep the current best.
            /// </summary>
            private static bool IsBetter(Arrangement candidate, Arrangement best)
            {
                if (best == null) return true;
                double contactDifference = candidate.Contact - best.Contact;
                if (Math.Abs(contactDifference) > 0.5) return contactDifference > 0;
                return candidate.Length < best.Length - Epsilon;
            }

            /// <summary>
            /// Yields a new list for each ordering, so inserting into the yielded list is safe.
            /// </summary>
            private static IEnumerable<List<Shape>> Permutations(List<Shape> shapes)
            {
                if (shapes.Count <= 1) { yield return shapes.ToList(); yield break; }
                HashSet<int> consideredFirstShapes = new HashSet<int>();
                for (int i = 0; i < shapes.Count; i++)
                {
                    // Drawings may contain duplicate numerous shapes. Their orderings expand to
                    // exactly the same orientation-indexed evaluations, so start each equivalence
                    // class once while retaining the original exhaustive search space.
                    if (!consideredFirstShapes.Add(shapes[i].Id)) continue;
                    // For ids [1, 1, 2], skipping repeated first ids yields [1, 1, 2], [1, 2, 1]
                    // and [2, 1, 1], three orders instead of six.
                    var rest = shapes.ToList(); rest.RemoveAt(i);
                    foreach (List<Shape> item in Permutations(rest)) { item.Insert(0, shapes[i]); yield return item; }
                }
            }
        }
    }
}
