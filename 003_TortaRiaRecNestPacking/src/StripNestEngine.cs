/*
 * Packs rectangular parts onto boards as one stacked column per board, filling boards in order and
 * carrying unchosen parts on to the next board. Plan checks the inputs. For each board it asks
 * SelectForBoard for a subset that fits the usable height, using a 0/1 knapsack over charged
 * height quantized into 4001 buckets, each holding a few non-dominated State chains. The winning
 * chain is rebuilt by Reconstruct, stacked at the left process edge and removed from the pool.
 * Parts never chosen come back as unplaced in the returned plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    public sealed class StripNestEngine
    {
        /// <summary>
        /// Pairs a part with its position in the caller's list, so repeated parts or equal source
        /// keys stay distinct and leftovers can be mapped back.
        /// </summary>
        private sealed class IndexedPart
        {
            public IndexedPart(NestingPart part, int inputIndex)
            {
                Part = part;
                InputIndex = inputIndex;
            }
            public NestingPart Part { get; private set; }
            public int InputIndex { get; private set; }
        }

        /// <summary>
        /// One orientation of a part; Width and Height are the placed dimensions, swapped when
        /// Rotated is true.
        /// </summary>
        private sealed class Choice
        {
            public Choice(IndexedPart item, double width, double height, bool rotated)
            {
                Item = item;
                Width = width;
                Height = height;
                Rotated = rotated;
            }
            public IndexedPart Item { get; private set; }
            public double Width { get; private set; }
            public double Height { get; private set; }
            public bool Rotated { get; private set; }
        }

        /// <summary>
        /// Node of an immutable linked chain of choices whose Previous links share prefixes. Weight
        /// is the quantized bucket index, ChargedHeight the summed height plus one spacing per
        /// part, LogArea the natural log of the summed part areas, and Count the chain length.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Root of every chain: no choice, zero height, and a LogArea of negative infinity,
            /// which is log of zero area and adds nothing in LogAddExp.
            /// </summary>
            public static readonly State Empty = new State(null, null, 0, 0, double.NegativeInfinity, 0);
            public State(State previous, Choice choice, int weight, double chargedHeight, double logArea, int count)
            {
                Previous = previous;
                Choice = choice;
                Weight = weight;
                ChargedHeight = chargedHeight;
                LogArea = logArea;
                Count = count;
            }
            public State Previous { get; private set; }
            public Choice Choice { get; private set; }
            public int Weight { get; private set; }
            public double ChargedHeight { get; private set; }
            public double LogArea { get; private set; }
            public int Count { get; private set; }
        }

        private const double Epsilon = 0.000000001;
        /// <summary>
        /// Quantization steps across a board's capacity; buckets are indexed 0 to 4000.
        /// </summary>
        private const int MaximumCapacity = 4000;
        /// <summary>
        /// Caps on each bucket's states and on the total across buckets before CompressGlobally
        /// cuts buckets down to two states.
        /// </summary>
        private const int MaximumStatesPerBucket = 8;
        private const int MaximumTotalStates = 10000;

        /// <summary>
        /// States dropped by CompressGlobally, reset by each Plan call and summed over all its
        /// boards.
        /// </summary>
        public int LastPrunedStateCount { get; private set; }

        /// <summary>
        /// True only when at least one board is given and none carries a polygon outline.
        /// </summary>
        public bool CanPlan(IReadOnlyList<NestingBoard> boards)
        {
            ValidateBoards(boards);
            return boards.Count > 0 && boards.All(board => board.UsablePolygon == null);
        }

        public NestingPlan Plan(IReadOnlyList<NestingPart> parts, IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            if (parts == null) throw new ArgumentNullException("parts");
            ValidateBoards(boards);
            if (options == null) throw new ArgumentNullException("options");
            if (parts.Any(part => part == null)) throw new ArgumentException("Parts cannot contain null.", "parts");
            if (boards.Any(board => board.UsablePolygon != null))
                throw new ArgumentException("Strip planning accepts rectangular boards only; polygon boards require Area planning.", "boards");
            // Every board's capacity is checked before any placement, so a non-finite combination
            // throws before any board is planned.
            LastPrunedStateCount = 0;
            for (int i = 0; i < boards.Count; i++)
            {
                NestingSearchScope.Checkpoint("StripNestEngine");
                double boardCapacity = boards[i].Height - 2.0 * options.ProcessEdge + options.Spacing;
                if (double.IsInfinity(boardCapacity) || double.IsNaN(boardCapacity))
                    throw new ArgumentOutOfRangeException("options",
                        "The combined strip capacity must be finite.");
            }
            var remaining = parts.Select((part, index) => new IndexedPart(part, index)).ToList();
            var placements = new List<Placement>();
            for (int boardIndex = 0; boardIndex < boards.Count && remaining.Count > 0; boardIndex++)
            {
                NestingSearchScope.Checkpoint("StripNestEngine");
                var board = boards[boardIndex];
                // Usable size after trimming ProcessEdge from both sides; sizes just below zero
                // (within Epsilon) are clamped to zero, and any larger negative size skips the
                // board.
                double width = board.Width - 2.0 * options.ProcessEdge;
                double height = board.Height - 2.0 * options.ProcessEdge;
                if (width < -Epsilon || height < -Epsilon) continue;
                var state = SelectForBoard(remaining, Math.Max(0, width), Math.Max(0, height), options);
                // Nothing fitted, so the board stays empty and the pool carries over unchanged.
                if (state.Count == 0) continue;
                var choices = Reconstruct(state);
                // Output order: tallest first, ties broken by SourceIndex, ordinal SourceId, then
                // input position, so results are deterministic.
                var ordered = ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.ThenByScoped(
                        ScopedSearchOrdering.ThenByScoped(
                            ScopedSearchOrdering.OrderByDescendingScoped(choices, choice => choice.Height, null),
                            choice => choice.Item.Part.SourceIndex, null),
                        choice => choice.Item.Part.SourceId, StringComparer.Ordinal),
                    choice => choice.Item.InputIndex, null).ToList();
                // Parts stack from the process edge with Spacing between neighbours only; heights
                // 300 and 200 with spacing 10 and edge 5 give y = 5 and y = 315, both at x = 5.
                double y = options.ProcessEdge;
                for (int i = 0; i < ordered.Count; i++)
                {
                    NestingSearchScope.Checkpoint("StripNestEngine");
                    var choice = ordered[i];
                    if (i > 0) y += options.Spacing;
                    placements.Add(new Placement(choice.Item.Part, boardIndex, options.ProcessEdge, y,
                        choice.Width, choice.Height, choice.Rotated));
                    y += choice.Height;
                }
                // Removing by input index rather than by reference stays correct when the same
                // part object appears twice.
                var selectedInputs = new HashSet<int>(choices.Select(choice => choice.Item.InputIndex));
                remaining.RemoveAll(item => selectedInputs.Contains(item.InputIndex));
            }
            // Unplaced parts keep the caller's order because they are read back from parts by
            // index.
            var remainingInputs = new HashSet<int>(remaining.Select(item => item.InputIndex));
            var unplaced = parts.Where((part, index) => remainingInputs.Contains(index)).ToList();
            return new NestingPlan(placements, unplaced);
        }

        private State SelectForBoard(IReadOnlyList<IndexedPart> parts, double usableWidth,
            double usableHeight, PackingOptions options)
        {
            // Each part charges its height plus one Spacing, so one extra Spacing on the capacity
            // admits n parts whose heights plus n-1 gaps fit. With height 1000 and spacing 10,
            // capacity is 1010, and parts of 330, 330 and 320 charge exactly 1010.
            double capacity = usableHeight + options.Spacing;
            if (double.IsInfinity(capacity) || double.IsNaN(capacity))
                throw new ArgumentOutOfRangeException("options", "The combined strip capacity must be finite.");
            if (capacity <= 0) return State.Empty;
            // Bucket index is the quantized charged height; bucket 0 starts with the empty chain,
            // and highestQuantizedHeight bounds the scan.
            int quantizedMaximum = MaximumCapacity;
            Bucket[] buckets = new Bucket[quantizedMaximum + 1];
            buckets[0] = new Bucket(State.Empty);
            int highestQuantizedHeight = 0;
            // Parts are visited in source-key order, so chains and their tie-breaks do not depend
            // on the caller's list order.
            var ordered = ScopedSearchOrdering.ThenByScoped(
                ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.OrderByScoped(parts, item => item.Part.SourceIndex, null),
                    item => item.Part.SourceId, StringComparer.Ordinal),
                item => item.InputIndex, null)
                .ToList();
            for (int itemIndex = 0; itemIndex < ordered.Count; itemIndex++)
            {
                NestingSearchScope.Checkpoint("StripNestEngine");
                var item = ordered[itemIndex];
                var orientations = Orientations(item, usableWidth, options);
                // A part that fits across the width in neither orientation is never chosen and
                // stays in the pool for later boards.
                if (orientations.Count == 0) continue;
                // Extensions read the old layer and write into a copy, so each part appears at
                // most once per chain, and chains that skip the part survive through the copy.
                var nextBuckets = (Bucket[])buckets.Clone();
                int nextHighest = highestQuantizedHeight;
                for (int bucketIndex = 0; bucketIndex <= highestQuantizedHeight; bucketIndex++)
                {
                    NestingSearchScope.Checkpoint("StripNestEngine");
                    var bucket = buckets[bucketIndex];
                    if (bucket == null) continue;
                    foreach (var state in bucket.States())
                    {
                        NestingSearchScope.Checkpoint("StripNestEngine");
                        foreach (var orientation in orientations)
                        {
                        NestingSearchScope.Checkpoint("StripNestEngine");
                            double occupancy = orientation.Height + options.Spacing;
                            // The first test rejects without forming the sum and the second checks
                            // the actual sum, each allowing at most 1e-9 of slack so rounding at
                            // the exact limit still fits.
                            if (double.IsInfinity(occupancy) || double.IsNaN(occupancy) ||
                                state.ChargedHeight > capacity - occupancy + GeometryTolerance(capacity)) continue;
                            double charged = state.ChargedHeight + occupancy;
                            if (double.IsInfinity(charged) || double.IsNaN(charged) ||
                                charged > capacity + GeometryTolerance(capacity)) continue;
                            // With capacity 1010 and charged 505 the position is 2000, giving
                            // bucket 2000; a rounded 2000.0000000001 still maps to 2000 because
                            // the tolerance is subtracted before Ceiling.
                            int heightIndex = QuantizeHeight(charged, capacity);
                            // A charge within tolerance above capacity can round up to 4001, which
                            // has no bucket.
                            if (heightIndex > quantizedMaximum) continue;
                            // Area uses the part's own sides, the same in both orientations; a
                            // zero side gives negative infinity, which LogAddExp treats as adding
                            // nothing.
                            double area = Math.Log(orientation.Item.Part.Width) + Math.Log(orientation.Item.Part.Height);
                            var candidate = new State(state, orientation, heightIndex, charged,
                                LogAddExp(state.LogArea, area), state.Count + 1);
                            nextBuckets[heightIndex] = Bucket.Add(nextBuckets[heightIndex], candidate);
                            if (heightIndex > nextHighest) nextHighest = heightIndex;
                        }
                    }
                }
                buckets = nextBuckets;
                // Compression runs once per part, after the whole new layer is built.
                CompressGlobally(buckets);
                highestQuantizedHeight = nextHighest;
            }
            // The result is the best state in any bucket by Better; if nothing fits it stays
            // State.Empty with Count 0.
            State best = State.Empty;
            for (int i = 0; i < buckets.Length; i++)
            {
                NestingSearchScope.Checkpoint("StripNestEngine");
                if (buckets[i] == null) continue;
                foreach (var state in buckets[i].States())
                {
                    if (Better(state, best)) best = state;
                }
            }
            return best;
        }

        /// <summary>
        /// Gives up to two choices: upright when the width fits, and rotated when options and part
        /// both allow it, the part is not square within Epsilon, and its height fits. A square part
        /// therefore adds no duplicate rotated state.
        /// </summary>
        private static List<Choice> Orientations(IndexedPart item, double usableWidth, PackingOptions options)
        {
            var result = new List<Choice>(2);
            double normalTolerance = GeometryTolerance(Math.Max(item.Part.Width, usableWidth));
            if (item.Part.Width <= usableWidth + normalTolerance)
                result.Add(new Choice(item, item.Part.Width, item.Part.Height, false));
            if (options.AllowRotation && item.Part.CanRotate && Math.Abs(item.Part.Width - item.Part.Height) > Epsilon &&
                item.Part.Height <= usableWidth + GeometryTolerance(Math.Max(item.Part.Height, usableWidth)))
                result.Add(new Choice(item, item.Part.Height, item.Part.Width, true));
            return result;
        }

        /// <summary>
        /// Charged height as a fraction of capacity scaled to 4000, rounded up so a bucket never
        /// understates the height it holds.
        /// </summary>
        private static int QuantizeHeight(double value, double capacity)
        {
            double position = SafeRatio(value, capacity) * MaximumCapacity;
            return (int)Math.Ceiling(position - FloatingPointTolerance(position));
        }

        /// <summary>
        /// Scaling both terms by the larger magnitude keeps extreme values from overflowing, so
        /// 1e308 over 2e308 becomes 0.5 over 1.0. A zero numerator returns 0 directly, which also
        /// avoids 0/0.
        /// </summary>
        private static double SafeRatio(double numerator, double denominator)
        {
            if (numerator == 0) return 0.0;
            double scale = Math.Max(Math.Abs(numerator), Math.Abs(denominator));
            return (numerator / scale) / (denominator / scale);
        }

        /// <summary>
        /// Acts only when the total exceeds 10000 states; each bucket with more than two is cut to
        /// two representatives and the dropped count is added to LastPrunedStateCount.
        /// </summary>
        private void CompressGlobally(Bucket[] buckets)
        {
            int count = 0;
            for (int i = 0; i < buckets.Length; i++)
                if (buckets[i] != null) count += buckets[i].Count;
            if (count <= MaximumTotalStates) return;
            for (int i = 0; i < buckets.Length; i++)
            {
                NestingSearchScope.Checkpoint("StripNestEngine");
                if (buckets[i] == null || buckets[i].Count <= 2) continue;
                int before = buckets[i].Count;
                buckets[i] = buckets[i].Compress(2);
                LastPrunedStateCount += before - buckets[i].Count;
            }
        }

        /// <summary>
        /// Relative slack of 1e-12 with a scale of at least 1, capped at 1e-7; for positions up to
        /// 4000 it is at most 4e-9.
        /// </summary>
        private static double FloatingPointTolerance(double scaled)
        {
            return Math.Min(0.0000001, Math.Max(1.0, Math.Abs(scaled)) * 0.000000000001);
        }

        /// <summary>
        /// Relative slack of 1e-12, with the scale floored at 1e-300 and the result capped at
        /// Epsilon.
        /// </summary>
        private static double GeometryTolerance(double magnitude)
        {
            return Math.Min(Epsilon, Math.Max(1e-300, Math.Abs(magnitude)) * 0.000000000001);
        }

        /// <summary>
        /// Final ranking: larger total area, then more parts, then lower charged height (equal
        /// within Epsilon), then the earlier source sequence.
        /// </summary>
        private static bool Better(State left, State right)
        {
            int area = CompareLogArea(left.LogArea, right.LogArea);
            if (area != 0) return area > 0;
            if (left.Count != right.Count) return left.Count > right.Count;
            int height = CompareDouble(left.ChargedHeight, right.ChargedHeight);
            if (height != 0) return height < 0;
            return CompareSourceSequence(left, right) < 0;
        }

        /// <summary>
        /// Negative infinity (no area) ranks below every finite value; two negative infinities
        /// compare equal through the first test.
        /// </summary>
        private static int CompareLogArea(double left, double right)
        {
            if (left == right) return 0;
            if (double.IsNegativeInfinity(left)) return -1;
            if (double.IsNegativeInfinity(right)) return 1;
            return left < right ? -1 : 1;
        }

        /// <summary>
        /// Computes log(e^left + e^right) by factoring out the larger term, so log 6 and log 2 give
        /// log 6 + log(4/3) = log 8 without overflowing on large areas.
        /// </summary>
        private static double LogAddExp(double left, double right)
        {
            if (double.IsNegativeInfinity(left)) return right;
            if (double.IsNegativeInfinity(right)) return left;
            double maximum = Math.Max(left, right);
            double minimum = Math.Min(left, right);
            return maximum + Math.Log(1.0 + Math.Exp(minimum - maximum));
        }

        /// <summary>
        /// Compares two chains lexicographically in selection order by SourceIndex, ordinal
        /// SourceId and input index; a prefix ranks first. Both chains are rebuilt on every call.
        /// </summary>
        private static int CompareSourceSequence(State left, State right)
        {
            var leftChoices = Reconstruct(left).ToArray();
            var rightChoices = Reconstruct(right).ToArray();
            for (int i = 0; i < Math.Min(leftChoices.Length, rightChoices.Length); i++)
            {
                NestingSearchScope.Checkpoint("StripNestEngine");
                int sourceIndex = leftChoices[i].Item.Part.SourceIndex.CompareTo(rightChoices[i].Item.Part.SourceIndex);
                if (sourceIndex != 0) return sourceIndex;
                int sourceId = StringComparer.Ordinal.Compare(leftChoices[i].Item.Part.SourceId, rightChoices[i].Item.Part.SourceId);
                if (sourceId != 0) return sourceId;
                int input = leftChoices[i].Item.InputIndex.CompareTo(rightChoices[i].Item.InputIndex);
                if (input != 0) return input;
            }
            return leftChoices.Length.CompareTo(rightChoices.Length);
        }

        /// <summary>
        /// Walks Previous links to the root and reverses them, giving choices in the order they
        /// were added.
        /// </summary>
        private static List<Choice> Reconstruct(State state)
        {
            var result = new List<Choice>(state.Count);
            for (var current = state; current != null && current.Choice != null; current = current.Previous)
                result.Add(current.Choice);
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Values within Epsilon compare equal.
        /// </summary>
        private static int CompareDouble(double left, double right)
        {
            if (Math.Abs(left - right) <= Epsilon) return 0;
            return left < right ? -1 : 1;
        }

        private static void ValidateBoards(IReadOnlyList<NestingBoard> boards)
        {
            if (boards == null) throw new ArgumentNullException("boards");
            if (boards.Any(board => board == null)) throw new ArgumentException("Boards cannot contain null.", "boards");
        }

        /// <summary>
        /// Immutable set of states sharing one quantized height; Add and Compress return new
        /// buckets, so the shallow clone in SelectForBoard keeps the old layer intact.
        /// </summary>
        private sealed class Bucket
        {
            private readonly State[] states;
            public Bucket(State state) { states = new[] { state }; }
            private Bucket(State[] values) { states = values; }
            public int Count { get { return states.Length; } }
            public State[] States() { return states; }
            /// <summary>
            /// A candidate is rejected when any kept state dominates it; otherwise the states it
            /// dominates are removed, and the rest are sorted and trimmed to eight.
            /// </summary>
            public static Bucket Add(Bucket bucket, State candidate)
            {
                if (bucket == null) return new Bucket(candidate);
                var values = bucket.states.ToList();
                for (int i = 0; i < values.Count; i++) if (Dominates(values[i], candidate)) return bucket;
                values.RemoveAll(value => Dominates(candidate, value));
                values.Add(candidate);
                values.Sort(HeightThenObjective);
                return new Bucket(SelectRepresentatives(values, MaximumStatesPerBucket));
            }
            public Bucket Compress(int limit)
            {
                return states.Length <= limit ? this : new Bucket(SelectRepresentatives(states.ToList(), limit));
            }
            /// <summary>
            /// Left uses no more height (within tolerance) and scores at least as well on area,
            /// count and source sequence; an identical state therefore dominates its duplicate.
            /// </summary>
            private static bool Dominates(State left, State right)
            {
                return left.ChargedHeight <= right.ChargedHeight + GeometryTolerance(right.ChargedHeight) &&
                    (ObjectiveBetter(left, right) || ObjectiveEquivalent(left, right));
            }
            private static bool ObjectiveBetter(State left, State right)
            {
                int area = CompareLogArea(left.LogArea, right.LogArea);
                if (area != 0) return area > 0;
                if (left.Count != right.Count) return left.Count > right.Count;
                return CompareSourceSequence(left, right) < 0;
            }
            private static bool ObjectiveEquivalent(State left, State right)
            {
                return CompareLogArea(left.LogArea, right.LogArea) == 0 &&
                    left.Count == right.Count && CompareSourceSequence(left, right) == 0;
            }
            /// <summary>
            /// Exact charged height ascending, then the better objective first.
            /// </summary>
            private static int HeightThenObjective(State left, State right)
            {
                int height = left.ChargedHeight.CompareTo(right.ChargedHeight);
                if (height != 0) return height;
                if (ObjectiveBetter(left, right)) return -1;
                return ObjectiveBetter(right, left) ? 1 : 0;
            }
            /// <summary>
            /// Keeps the lowest-height state, the best by Better, evenly spaced picks from the
            /// sorted list, then fillers by area, count and height. With limit 8 and 10 states the
            /// spaced indices are 1, 3, 4, 5, 6 and 8; with limit 2 the spaced loop does not run.
            /// </summary>
            private static State[] SelectRepresentatives(List<State> values, int limit)
            {
                if (values.Count <= limit) return values.ToArray();
                var selected = new List<State>();
                AddDistinct(selected, ScopedSearchOrdering.OrderByScoped(values, state => state.ChargedHeight, null).First());
                AddDistinct(selected, values.Aggregate((best, state) => Better(state, best) ? state : best));
                for (int i = 1; selected.Count < limit && i < limit - 1; i++)
                    AddDistinct(selected, values[(int)Math.Round((values.Count - 1) * (i / (double)(limit - 1)))]);
                foreach (var state in ScopedSearchOrdering.ThenByScoped(
                    ScopedSearchOrdering.ThenByDescendingScoped(
                        ScopedSearchOrdering.OrderByDescendingScoped(values, state => state.LogArea, null),
                        state => state.Count, null),
                    state => state.ChargedHeight, null))
                {
                    NestingSearchScope.Checkpoint("StripNestEngine");
                    if (selected.Count >= limit) break;
                    AddDistinct(selected, state);
                }
                selected.Sort(HeightThenObjective);
                return selected.ToArray();
            }
            /// <summary>
            /// Checks by reference so the same state picked by two rules is kept once.
            /// </summary>
            private static void AddDistinct(List<State> selected, State state)
            {
                if (!selected.Contains(state)) selected.Add(state);
            }
        }
    }
}
