/*
 * Turns a flat token stream into rectangle footprints, each tied to a set of source ids. Token is
 * the input unit, made only through its four factories: group open, group close, a number, or a
 * list of ids. LayoutBuilder.Build copies and counts the tokens, then nests them into a LayoutNode
 * tree on an explicit stack. It reads each item of the single top group as a triple of two points
 * plus ids and returns one PlacedPart per triple. All bad input is reported as InputException,
 * including ids that repeat, are not expected or are never placed.
 */
using App.Strings;

namespace AcadInterop
{
    /// <summary>
    /// Immutable input unit built only through the factories, so Kind decides which other property
    /// matters: NumberValue only for FromNumber tokens and SourceIds only for FromIds tokens, with
    /// zero and null filled in otherwise.
    /// </summary>
    internal sealed class Token
    {
        private Token(Stage kind,
            double numberValue,
            System.Collections.Generic.IReadOnlyList<string> sourceIds)
        {
            Kind = kind;
            NumberValue = numberValue;
            SourceIds = sourceIds;
        }

        public Stage Kind { get; private set; }
        public double NumberValue { get; private set; }
        public System.Collections.Generic.IReadOnlyList<string> SourceIds { get; private set; }

        public static Token OpenGroup()
        {
            return new Token(Stage.First, 0.0, null);
        }

        public static Token CloseGroup()
        {
            return new Token(Stage.Second, 0.0, null);
        }

        public static Token FromNumber(double value)
        {
            return new Token(Stage.Third, value, null);
        }

        /// <summary>
        /// Clones the params array before wrapping it, so later writes to the caller's array do not
        /// change the token; a null array leaves SourceIds null, which RectangleDefinition later
        /// rejects.
        /// </summary>
        public static Token FromIds(params string[] sourceIds)
        {
            System.Collections.Generic.IReadOnlyList<string> ids = sourceIds == null
                ? null
                : System.Array.AsReadOnly((string[])sourceIds.Clone());
            return new Token(Stage.Fourth, 0.0, ids);
        }
    }

    /// <summary>
    /// Result footprint holding the rectangle and the ids it covers; the constructor copies
    /// sourceIds into a new list, so the caller may change its own list afterwards.
    /// </summary>
    internal sealed class PlacedPart
    {
        internal PlacedPart(TortaRia.RecNest.Geometry.Rect2 bounds,
            System.Collections.Generic.IList<string> sourceIds)
        {
            Bounds = bounds;
            SourceIds = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(sourceIds));
        }

        public TortaRia.RecNest.Geometry.Rect2 Bounds { get; private set; }

        public System.Collections.Generic.IReadOnlyList<string> SourceIds { get; private set; }
    }

    internal sealed class InputException : System.Exception
    {
        public InputException(string message) : base(message)
        {
        }
    }

    internal static class NumericReader
    {
        /// <summary>
        /// Returns the value only when its runtime type matches the one the tier selects: First
        /// needs a double, Second a short, Third an int. A null value or a mismatch, such as a
        /// boxed int under First, raises InputException, while a tier outside these three raises
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static double ReadNumber(Tier expectedKind,object value)
        {
            if (value == null)
                throw new InputException(StringTable.GetString258());
            switch (expectedKind)
            {
                case Tier.First:
                    if (value is double)
                        return (double)value;
                    break;
                case Tier.Second:
                    if (value is short)
                        return (short)value;
                    break;
                case Tier.Third:
                    if (value is int)
                        return (int)value;
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(StringTable.GetString259());
            }
            throw new InputException(StringTable.GetString260());
        }
    }

    internal static class LayoutBuilder
    {
        /// <summary>
        /// Default caps used by Build: up to one million tokens and sixteen nested groups.
        /// </summary>
        private const int EntityCount = 1000000;
        private const int DepthLimit = 16;

        internal static System.Collections.Generic.IReadOnlyList<PlacedPart> Build(
            System.Collections.Generic.IReadOnlyList<Token> tokens,
            System.Collections.Generic.IReadOnlyList<string> expectedIds)
        {
            return BuildWithLimits(tokens,
                expectedIds,
                LayoutBuilder.EntityCount,
                LayoutBuilder.DepthLimit);
        }

        /// <summary>
        /// Runs the stages in order: copy the tokens, index the expected ids, build the tree, then
        /// turn each top-level item into a PlacedPart. RectangleDefinition records ids in the
        /// shared seen set, which the final count check compares with expected, so that check must
        /// come last. Both limits must be positive, or ArgumentOutOfRangeException is thrown before
        /// any token is read.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<PlacedPart> BuildWithLimits(
            System.Collections.Generic.IReadOnlyList<Token> tokens,
            System.Collections.Generic.IReadOnlyList<string> expectedIds,
            int entityLimit,
            int depthLimit)
        {
            if (entityLimit <= 0)
                throw new System.ArgumentOutOfRangeException(StringTable.GetString261(),
                    StringTable.GetString262());
            if (depthLimit <= 0)
                throw new System.ArgumentOutOfRangeException(StringTable.GetString263(),
                    StringTable.GetString264());

            Token[] entities = FootprintInput(tokens, entityLimit);
            System.Collections.Generic.HashSet<string> expected = ExpectedIds(expectedIds);
            LayoutNode root = LayoutBuilder.Structure(entities, depthLimit);
            // A root group with no items, such as an open token followed directly by a close
            // token, would yield no rectangles and is rejected.
            if (root.Items.Count == 0)
                throw new InputException(StringTable.GetString265());

            System.Collections.Generic.HashSet<string> seen =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            System.Collections.Generic.List<PlacedPart> rectangles =
                new System.Collections.Generic.List<PlacedPart>(root.Items.Count);
            for (int index = 0; index < root.Items.Count; index++)
            {
                rectangles.Add(LayoutBuilder.RectangleDefinition(root.Items[index],
                    index,
                    expected,
                    seen));
            }

            // Every id in seen was already checked against expected, so equal counts mean each
            // expected id was placed exactly once. Otherwise the missing ids are listed in the
            // caller's order: expected a, b, c with only b placed reports a and c.
            if (seen.Count != expected.Count)
            {
                System.Collections.Generic.List<string> missing =
                    new System.Collections.Generic.List<string>();
                foreach (string expectedId in expectedIds)
                {
                    if (!seen.Contains(expectedId))
                        missing.Add(expectedId);
                }
                throw new InputException(StringTable.GetString266() +
                    string.Join(StringTable.GetString267(), missing) + StringTable.GetString268());
            }

            return rectangles.AsReadOnly();
        }

        /// <summary>
        /// Builds an ordinal, case-sensitive set of the ids that must be placed; the list must be
        /// non-empty, no id may be null or whitespace, and a repeated id is rejected rather than
        /// merged.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> ExpectedIds(
            System.Collections.Generic.IReadOnlyList<string> expectedIds)
        {
            if (expectedIds == null || expectedIds.Count == 0)
                throw new InputException(StringTable.GetString269());
            System.Collections.Generic.HashSet<string> expected =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            for (int index = 0; index < expectedIds.Count; index++)
            {
                string id = expectedIds[index];
                if (string.IsNullOrWhiteSpace(id))
                    throw new InputException(StringTable.GetString270());
                if (!expected.Add(id))
                {
                    throw new InputException(StringTable.GetString271() +
                        id + StringTable.GetString268());
                }
            }
            return expected;
        }

        /// <summary>
        /// Snapshots the tokens into an array after checking the count against entityLimit, so
        /// later stages walk a fixed array; an indexer that throws an index exception for a
        /// position below Count is reported as InputException.
        /// </summary>
        private static Token[] FootprintInput(
            System.Collections.Generic.IReadOnlyList<Token> tokens,
            int entityLimit)
        {
            if (tokens == null)
                throw new InputException(StringTable.GetString272());
            int count = tokens.Count;
            if (count == 0)
                throw new InputException(StringTable.GetString273());
            if (count > entityLimit)
                throw new InputException(StringTable.GetString274() +
                    entityLimit.ToString() + StringTable.GetString268());

            Token[] copy = new Token[count];
            for (int index = 0; index < count; index++)
            {
                try
                {
                    copy[index] = tokens[index];
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    throw new InputException(StringTable.GetString275());
                }
                catch (System.IndexOutOfRangeException)
                {
                    throw new InputException(StringTable.GetString275());
                }
            }
            return copy;
        }

        /// <summary>
        /// Builds the group tree with an explicit stack, so deep input meets depthLimit rather than
        /// the call stack. Each open pushes an empty child list, and each close pops it, freezes it
        /// as a branch and appends it to the enclosing list, or makes it the root when no group is
        /// open. Only one top-level group is allowed, and number and id tokens must sit inside a
        /// group.
        /// </summary>
        private static LayoutNode Structure(Token[] entities, int depthLimit)
        {
            System.Collections.Generic.Stack<System.Collections.Generic.List<LayoutNode>> stack =
                new System.Collections.Generic.Stack<System.Collections.Generic.List<LayoutNode>>();
            LayoutNode root = null;

            for (int index = 0; index < entities.Length; index++)
            {
                Token token = entities[index];
                if (token == null)
                    throw new InputException(StringTable.GetString276());

                if (token.Kind == Stage.First)
                {
                    // A second top-level group after the root has closed is rejected here, at its
                    // opening token.
                    if (root != null && stack.Count == 0)
                        throw new InputException(StringTable.GetString277());
                    // Open groups are counted before pushing, so with depthLimit 16 the sixteenth
                    // nested open succeeds and the seventeenth fails.
                    if (stack.Count >= depthLimit)
                    {
                        throw new InputException(StringTable.GetString278() +
                            depthLimit.ToString() + StringTable.GetString268());
                    }
                    stack.Push(new System.Collections.Generic.List<LayoutNode>());
                    continue;
                }

                if (token.Kind == Stage.Second)
                {
                    if (stack.Count == 0)
                        throw new InputException(StringTable.GetString279());
                    // Branch copies the popped list, so the node no longer shares it with the
                    // stack.
                    LayoutNode tuple =
                        LayoutNode.Branch(stack.Pop());
                    if (stack.Count > 0)
                    {
                        stack.Peek().Add(tuple);
                    }
                    else if (root != null)
                    {
                        throw new InputException(StringTable.GetString280());
                    }
                    else
                    {
                        root = tuple;
                    }
                    continue;
                }

                // Any kind other than the four made by the factories is rejected before it can
                // become a leaf.
                if (token.Kind != Stage.Third && token.Kind != Stage.Fourth)
                    throw new InputException(StringTable.GetString281());
                // A value outside any group fails, with a message part that depends on whether the
                // root has already closed.
                if (stack.Count == 0)
                {
                    string rootStatus = root == null
                        ? StringTable.GetString283()
                        : StringTable.GetString282();
                    throw new InputException(rootStatus + StringTable.GetString284());
                }
                stack.Peek().Add(LayoutNode.Leaf(token));
            }

            // A group still open when the tokens run out is rejected.
            if (stack.Count != 0)
                throw new InputException(StringTable.GetString285());
            if (root == null)
                throw new InputException(StringTable.GetString286());
            return root;
        }

        /// <summary>
        /// Reads one top-level item as a triple: first corner, opposite corner and an id token. The
        /// corners may come in any order, because the origin takes the smaller x and y and the size
        /// takes the absolute differences. For example, (10, 5) and (0, 0) give origin (0, 0),
        /// width 10 and height 5. The ordinal is zero-based and is shown one-based in the count
        /// error.
        /// </summary>
        private static PlacedPart RectangleDefinition(LayoutNode definition,
            int ordinal,
            System.Collections.Generic.HashSet<string> expected,
            System.Collections.Generic.HashSet<string> seen)
        {
            if (!definition.IsList)
                throw new InputException(StringTable.GetString287());
            if (definition.Items.Count != 3)
            {
                throw new InputException(StringTable.GetString288() +
                    (ordinal + 1).ToString() + StringTable.GetString289());
            }

            double[] first = FootprintPoint2(definition.Items[0], StringTable.GetString290());
            double[] opposite = FootprintPoint2(definition.Items[1], StringTable.GetString291());
            LayoutNode box = definition.Items[2];
            if (box.IsList || box.Token.Kind != Stage.Fourth)
                throw new InputException(StringTable.GetString292());
            if (box.Token.SourceIds == null || box.Token.SourceIds.Count == 0)
                throw new InputException(StringTable.GetString293());

            double minimumX = System.Math.Min(first[0], opposite[0]);
            double minimumY = System.Math.Min(first[1], opposite[1]);
            double width = System.Math.Abs(opposite[0] - first[0]);
            double height = System.Math.Abs(opposite[1] - first[1]);
            // The corners are finite, yet their difference can still overflow: x values of 1e308
            // and -1e308 give an infinite width, which is rejected here.
            if (!FootprintFinite(width) || !FootprintFinite(height))
                throw new InputException(StringTable.GetString294());
            // A zero size, as when both corners share an x value, is raised to 1e-9 so width and
            // height stay positive.
            if (width <= 0.0)
                width = 1e-9;
            if (height <= 0.0)
                height = 1e-9;

            System.Collections.Generic.List<string> ids =
                new System.Collections.Generic.List<string>(box.Token.SourceIds.Count);
            // Each id must be non-blank, expected and not already placed; because seen is shared
            // across calls, an id repeated in another rectangle fails just like one repeated
            // within this rectangle.
            for (int index = 0; index < box.Token.SourceIds.Count; index++)
            {
                string id = box.Token.SourceIds[index];
                if (string.IsNullOrWhiteSpace(id))
                    throw new InputException(StringTable.GetString295());
                if (!expected.Contains(id))
                {
                    throw new InputException(StringTable.GetString296() +
                        id + StringTable.GetString268());
                }
                if (!seen.Add(id))
                {
                    throw new InputException(StringTable.GetString297() +
                        id + StringTable.GetString268());
                }
                ids.Add(id);
            }

            return new PlacedPart(
                new TortaRia.RecNest.Geometry.Rect2(minimumX, minimumY, width, height),
                ids);
        }

        /// <summary>
        /// Requires a group of exactly two finite number tokens and returns them as x then y;
        /// pointName only fills the error message.
        /// </summary>
        private static double[] FootprintPoint2(LayoutNode point,string pointName)
        {
            if (!point.IsList || point.Items.Count != 2)
            {
                throw new InputException(StringTable.GetString298() +
                    pointName + StringTable.GetString299());
            }
            double[] values = new double[2];
            for (int index = 0; index < values.Length; index++)
            {
                LayoutNode number = point.Items[index];
                if (number.IsList || number.Token.Kind != Stage.Third ||
                        !FootprintFinite(number.Token.NumberValue))
                {
                    throw new InputException(StringTable.GetString298() +
                        pointName + StringTable.GetString300());
                }
                values[index] = number.Token.NumberValue;
            }
            return values;
        }

        private static bool FootprintFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Tree node: a leaf has a token and null Items, and a branch has a read-only child list
        /// and a null Token, so IsList tells them apart.
        /// </summary>
        private sealed class LayoutNode
        {
            private LayoutNode(Token token,
                System.Collections.Generic.IReadOnlyList<LayoutNode> items)
            {
                Token = token;
                Items = items;
            }

            public bool IsList
            {
                get { return Items != null; }
            }

            public Token Token { get; private set; }
            public System.Collections.Generic.IReadOnlyList<LayoutNode> Items { get; private set; }

            public static LayoutNode Leaf(Token token)
            {
                return new LayoutNode(token, null);
            }

            public static LayoutNode Branch(
                System.Collections.Generic.IList<LayoutNode> items)
            {
                return new LayoutNode(null,
                    new System.Collections.ObjectModel.ReadOnlyCollection<LayoutNode>(
                        new System.Collections.Generic.List<LayoutNode>(items)));
            }
        }
    }
}
