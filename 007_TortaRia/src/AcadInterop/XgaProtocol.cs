/*
 * Converts between a flat stream of TaggedValue tokens and nested object lists, in both
 * directions, with caps on token count, nesting depth and items per list. The token-to-list
 * Flatten rebuilds lists on a stack of builders, pushing on list-open grades and popping on
 * list-close grades. The list-to-token Flatten walks the values depth-first on an explicit frame
 * stack and emits open, scalar and close tokens. Bad structure, unsupported types and exceeded
 * caps are all raised as ListException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Strings;

namespace AcadInterop
{
    /// <summary>
    /// Immutable pair of a grade and an optional payload; only the scalar grades carry a value.
    /// </summary>
    internal sealed class TaggedValue
    {
        private readonly Grade _type;
        private readonly object _value;

        internal TaggedValue(Grade type, object value = null)
        {
            _type = type;
            _value = value;
        }

        internal Grade Type => _type;
        internal object Value => _value;
    }

    internal sealed class ListException : Exception
    {
        internal ListException(string message) : base(message)
        {
        }
    }

    internal static class NestedListConverter
    {
        internal const int MaxNodes = 1000000;
        internal const int MaxNestingDepth = 128;
        internal const int MaxTotalItems = 200000;

        internal static IReadOnlyList<object> Flatten(IReadOnlyList<TaggedValue> tokens)
        {
            return FlattenWithLimits(tokens, MaxNodes, MaxNestingDepth, MaxTotalItems);
        }

        /// <summary>
        /// Rebuilds lists from tokens, with a hidden root list at the bottom of the builder stack.
        /// When the first token opens a list, that outer list is unwrapped and its contents are
        /// returned, so open, 1, 2, close yields [1, 2], and any token after that outer list closes
        /// fails. Otherwise the root's items are returned directly, so a single int token 5 yields
        /// [5].
        /// </summary>
        internal static IReadOnlyList<object> FlattenWithLimits(
            IReadOnlyList<TaggedValue> tokens,
            int tokenLimit,
            int depthLimit,
            int itemLimit)
        {
            ValidateProtocolLimits(tokens, tokenLimit, depthLimit, itemLimit);
            bool unwrapsOuterList = tokens[0].Type == Grade.First;
            var root = new List<object>();
            var builders = new Stack<List<object>>();
            builders.Push(root);
            bool outerListClosed = false;

            for (int index = 0; index < tokens.Count; index++)
            {
                TaggedValue token = tokens[index] ?? throw Protocol(StringTable.GetString305());
                if (unwrapsOuterList && outerListClosed)
                {
                    throw Protocol(StringTable.GetString306());
                }
                if (token.Type == Grade.First)
                {
                    // The builder count includes the hidden root, so with depthLimit 1 one list
                    // may open and a list nested inside it fails.
                    if (builders.Count > depthLimit)
                    {
                        throw Protocol(StringTable.GetString307());
                    }
                    var child = new List<object>();
                    Add(builders.Peek(), child, itemLimit);
                    builders.Push(child);
                }
                else if (token.Type == Grade.Second)
                {
                    // A close token with only the hidden root left has no list to end.
                    if (builders.Count == 1)
                    {
                        throw Protocol(StringTable.GetString308());
                    }
                    builders.Pop();
                    if (unwrapsOuterList && builders.Count == 1)
                    {
                        outerListClosed = true;
                    }
                }
                else
                {
                    Add(builders.Peek(), DecodeScalar(token), itemLimit);
                }
            }

            if (builders.Count != 1)
            {
                throw Protocol(StringTable.GetString309());
            }
            if (unwrapsOuterList)
            {
                if (!outerListClosed || root.Count != 1)
                {
                    throw Protocol(StringTable.GetString310());
                }
                // The unwrapped list must be non-empty, so an open token directly followed by a
                // close token fails.
                if (!(root[0] is List<object> omittedValues) || omittedValues.Count == 0)
                {
                    throw Protocol(StringTable.GetString311());
                }
                return omittedValues.AsReadOnly();
            }
            if (root.Count == 0) throw Protocol(StringTable.GetString311());
            return root.AsReadOnly();
        }

        internal static IReadOnlyList<TaggedValue> Flatten(IReadOnlyList<object> values)
        {
            return FlattenWithLimits(values, MaxNodes, MaxNestingDepth, MaxTotalItems);
        }

        /// <summary>
        /// Emits tokens from nested values depth-first. A list frame emits an open token, pushes an
        /// end marker, then pushes its items in reverse, so they pop in order before the marker
        /// closes the list; [1, [2]] gives open, 1, open, 2, close, close. Top-level values sit at
        /// depth 1 and each nested sequence one level deeper, and the walk fails once depth passes
        /// depthLimit.
        /// </summary>
        internal static IReadOnlyList<TaggedValue> FlattenWithLimits(
            IReadOnlyList<object> values,
            int tokenLimit,
            int depthLimit,
            int itemLimit)
        {
            if (values == null || values.Count == 0) throw Protocol(StringTable.GetString312());
            var tokens = new List<TaggedValue>();
            var frames = new Stack<Frame>();
            frames.Push(new Frame(values, true, 1));

            while (frames.Count > 0)
            {
                Frame frame = frames.Pop();
                if (frame.isEndMarker)
                {
                    AddToken(tokens, new TaggedValue(Grade.Second, null), tokenLimit);
                    continue;
                }
                if (frame.childItems != null)
                {
                    if (frame.depth > depthLimit) throw Protocol(StringTable.GetString307());
                    // itemLimit caps each list separately, while tokenLimit in AddToken caps the
                    // whole output.
                    if (frame.childItems.Count > itemLimit) throw Protocol(StringTable.GetString313());
                    AddToken(tokens, new TaggedValue(Grade.First, null), tokenLimit);
                    frames.Push(Frame.EndMarker());
                    for (int index = frame.childItems.Count - 1; index >= 0; index--)
                    {
                        frames.Push(new Frame(frame.childItems[index], frame.depth));
                    }
                    continue;
                }

                // Any non-string enumerable is treated as a nested list, and strings stay scalars.
                IReadOnlyList<object> collection = AsSequence(frame.leafValue);
                if (collection != null)
                {
                    frames.Push(new Frame(collection, true, frame.depth + 1));
                }
                else
                {
                    AddToken(tokens, EncodeScalar(frame.leafValue), tokenLimit);
                }
            }

            return tokens.AsReadOnly();
        }

        private static void ValidateProtocolLimits(
            IReadOnlyList<TaggedValue> tokens,
            int tokenLimit,
            int depthLimit,
            int itemLimit)
        {
            if (tokens == null || tokens.Count == 0)
            {
                throw Protocol(StringTable.GetString314());
            }
            // Limits below 1, and inputs with more tokens than tokenLimit, are rejected before any
            // token is read.
            if (tokenLimit < 1 || depthLimit < 1 || itemLimit < 1 || tokens.Count > tokenLimit)
            {
                throw Protocol(StringTable.GetString315());
            }
        }

        /// <summary>
        /// Accepts a payload only if its runtime type matches the grade: Third needs a short,
        /// Fourth an int, Fifth a double, Sixth a string. Seventh decodes to true and Eighth to
        /// null whatever payload they hold, and any other grade or mismatch fails.
        /// </summary>
        private static object DecodeScalar(TaggedValue token)
        {
            switch (token.Type)
            {
                case Grade.Third:
                    if (token.Value is short) return token.Value;
                    break;
                case Grade.Fourth:
                    if (token.Value is int) return token.Value;
                    break;
                case Grade.Fifth:
                    if (token.Value is double) return token.Value;
                    break;
                case Grade.Sixth:
                    if (token.Value is string) return token.Value;
                    break;
                case Grade.Seventh:
                    return true;
                case Grade.Eighth:
                    return null;
            }
            throw Protocol(StringTable.GetString316());
        }

        /// <summary>
        /// False and null both encode to the Eighth grade, so false decodes back as null, while
        /// true encodes as Seventh with no payload. Other numeric types, such as long or float, are
        /// rejected rather than converted.
        /// </summary>
        private static TaggedValue EncodeScalar(object value)
        {
            if (value == null || (value is bool && !(bool)value)) return new TaggedValue(Grade.Eighth, null);
            if (value is bool) return new TaggedValue(Grade.Seventh, null);
            if (value is short) return new TaggedValue(Grade.Third, value);
            if (value is int) return new TaggedValue(Grade.Fourth, value);
            if (value is double) return new TaggedValue(Grade.Fifth, value);
            if (value is string) return new TaggedValue(Grade.Sixth, value);
            throw Protocol(StringTable.GetString317());
        }

        private static IReadOnlyList<object> AsSequence(object value)
        {
            // Sequences already readable by index are used as they are; any other enumerable is
            // copied once into a new list.
            if (value is IReadOnlyList<object> sequence) return sequence;
            if (!(value is IEnumerable enumerable) || value is string) return null;
            var copy = new List<object>();
            foreach (object item in enumerable) copy.Add(item);
            return copy;
        }

        private static void Add(List<object> values, object value, int itemLimit)
        {
            if (values.Count >= itemLimit) throw Protocol(StringTable.GetString313());
            values.Add(value);
        }

        private static void AddToken(List<TaggedValue> tokens, TaggedValue token, int tokenLimit)
        {
            if (tokens.Count >= tokenLimit) throw Protocol(StringTable.GetString318());
            tokens.Add(token);
        }

        private static ListException Protocol(string code)
        {
            return new ListException(code);
        }

        /// <summary>
        /// Work item for the value walk: it holds a child list or a scalar, or it serves as the end
        /// marker that closes the list being emitted.
        /// </summary>
        private sealed class Frame
        {
            internal IReadOnlyList<object> childItems;
            internal object leafValue;
            internal int depth;
            internal bool isEndMarker;

            internal Frame(IReadOnlyList<object> nested, bool isList, int depth)
            {
                childItems = nested;
                this.depth = depth;
            }

            internal Frame(object scalar, int depth)
            {
                leafValue = scalar;
                this.depth = depth;
            }

            private Frame()
            {
                isEndMarker = true;
            }

            internal static Frame EndMarker()
            {
                return new Frame();
            }
        }
    }
}
