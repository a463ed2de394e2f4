/*
 * Turns a set of AutoCAD entity ids into bounded groups by calling a LISP-side function through
 * Application.Invoke and rebuilding its reply. GetSelectionGroups validates the ids and keys each
 * one by its handle string. It sends them as a selection set together with a padding value.
 * ParseEnvelope, helped by ParsePoint and ParseSelectionSet, flattens the reply into a token list.
 * LayoutBuilder.Build turns those tokens and the input handle order into parts. Each part's
 * handles are mapped back to ObjectIds through the same handle dictionary to form SelectionGroup
 * instances.
 */
using System;
using System.Collections.Generic;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using TortaRia.RecNest.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadInterop
{
    /// <summary>
    /// Pairs a bounding rectangle with the entities inside it. The id array is copied on the way in
    /// and on the way out, and ObjectId is a struct, so callers cannot change the stored ids
    /// through either array.
    /// </summary>
    internal sealed class SelectionGroup
    {
        private readonly ObjectId[] _objectIds;

        internal SelectionGroup(Rect2 bounds, ObjectId[] objectIds)
        {
            if (bounds == null) throw new ArgumentNullException(nameof(bounds));
            if (objectIds == null) throw new ArgumentNullException(nameof(objectIds));
            Bounds = bounds;
            _objectIds = (ObjectId[])objectIds.Clone();
        }

        public Rect2 Bounds { get; private set; }

        public ObjectId[] ObjectIds { get { return (ObjectId[])_objectIds.Clone(); } }
    }

    internal static class SelectionGroupReader
    {
        private const string XDataAppName = "K:RtnBox4SSGroup";
        /// <summary>
        /// These codes match AutoCAD's LISP data type values in result buffers: real, 2D point,
        /// 16-bit integer, text, selection set, 32-bit integer, void, list begin and list end.
        /// </summary>
        private const int RealCode = 5001;
        private const int PointCode = 5002;
        private const int Int16Code = 5003;
        private const int FunctionNameCode = 5005;
        private const int SelectionSetCode = 5007;
        private const int Int32Code = 5010;
        private const int VoidCode = 5014;
        private const int ListBeginCode = 5016;
        private const int ListEndCode = 5017;

        /// <summary>
        /// Returns one group per part built from the closed-region reply. An empty input returns an
        /// empty list without calling AutoCAD. Zero padding is accepted, while NaN, infinite or
        /// negative padding is rejected before any call.
        /// </summary>
        internal static IReadOnlyList<SelectionGroup> GetSelectionGroups(ObjectId[] objectIds, double minEntityPadding)
        {
            if (objectIds == null) throw new ArgumentNullException(nameof(objectIds));
            if (double.IsNaN(minEntityPadding) || double.IsInfinity(minEntityPadding) || minEntityPadding < 0)
                throw new ArgumentOutOfRangeException(nameof(minEntityPadding), "MinEntityPadding must be a non-negative finite value.");

            // Works on a copy so the caller's array is not touched. Duplicates are not removed
            // here; the handle check below rejects them.
            var distinctIds = (ObjectId[])objectIds.Clone();
            if (distinctIds.Length == 0) return Array.AsReadOnly(new SelectionGroup[0]);

            // Handle strings are the shared key. The reply's selection sets are checked against
            // this map, and part source ids are resolved back to ObjectIds through it. sourceIds
            // keeps the caller's order, so inputs A and B give [handle(A), handle(B)].
            var selected = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            var sourceIds = new string[distinctIds.Length];
            for (var i = 0; i < distinctIds.Length; i++)
            {
                var id = distinctIds[i];
                if (id.IsNull || !id.IsValid || id.IsErased)
                    throw new ArgumentException($"ObjectIds[{i}] must reference a valid AutoCAD entity.", nameof(objectIds));
                var handle = id.Handle.ToString();
                if (selected.ContainsKey(handle))
                    throw new ArgumentException($"ObjectIds contains duplicate entity handle {handle}.", nameof(objectIds));
                selected.Add(handle, id);
                sourceIds[i] = handle;
            }

            // Any failure inside, including the reply validation errors, is rethrown as
            // InvalidOperationException with the original as the inner exception. The argument
            // errors above are thrown before this point and are not wrapped.
            try
            {
                // The request holds the function name as text, then the selection set, then the
                // padding as a real. All three disposables are released even when parsing throws.
                using (var selectionSet = SelectionSet.FromObjectIds(distinctIds))
                using (var request = new ResultBuffer(
                    new TypedValue(FunctionNameCode, StringTable.GetString383()),
                    new TypedValue(SelectionSetCode, selectionSet),
                    new TypedValue(RealCode, minEntityPadding)))
                using (var response = Application.Invoke(request))
                {
                    if (response == null)
                        throw new InvalidOperationException("rb.ssplus.closed_regions returned no data.");
                    var parts = LayoutBuilder.Build(ParseEnvelope(response, selected), sourceIds);
                    var groups = new List<SelectionGroup>(parts.Count);
                    for (var i = 0; i < parts.Count; i++)
                    {
                        var part = parts[i];
                        var ids = new ObjectId[part.SourceIds.Count];
                        // The indexer throws KeyNotFoundException if a part names a handle that
                        // was not in the input, and the catch below wraps that exception.
                        for (var j = 0; j < ids.Length; j++)
                            ids[j] = selected[part.SourceIds[j]];
                        groups.Add(new SelectionGroup(part.Bounds, ids));
                    }
                    return groups.AsReadOnly();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Closed-region extraction failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Flattens the reply into tokens inside one extra outer group. A reply of ListBegin, Real
        /// 2.5, Point (1,2), ListEnd becomes Open, Open, 2.5, Open, 1, 2, Close, Close, Close. Only
        /// the listed codes are allowed, and any other code fails the whole reply.
        /// </summary>
        private static IReadOnlyList<Token> ParseEnvelope(
            ResultBuffer response,
            IDictionary<string, ObjectId> selected)
        {
            var tokens = new List<Token>();
            tokens.Add(Token.OpenGroup());
            foreach (TypedValue value in response)
            {
                // Numeric values are checked for null before dispatch, so the numeric reader is
                // never handed a missing value.
                switch (value.TypeCode)
                {
                    case RealCode:
                    case Int16Code:
                    case Int32Code:
                        if (value.Value == null)
                            throw new InvalidOperationException("Closed-region response contained an unreadable typed value.");
                        break;
                }

                switch (value.TypeCode)
                {
                    case ListBeginCode:
                        tokens.Add(Token.OpenGroup());
                        break;
                    case ListEndCode:
                        tokens.Add(Token.CloseGroup());
                        break;
                    case RealCode:
                        tokens.Add(Token.FromNumber(NumericReader.ReadNumber(Tier.First, value.Value)));
                        break;
                    case PointCode:
                        ParsePoint(value, tokens);
                        break;
                    case Int16Code:
                        tokens.Add(Token.FromNumber(NumericReader.ReadNumber(Tier.Second, value.Value)));
                        break;
                    case Int32Code:
                        tokens.Add(Token.FromNumber(NumericReader.ReadNumber(Tier.Third, value.Value)));
                        break;
                    case SelectionSetCode:
                        tokens.Add(ParseSelectionSet(value, selected));
                        break;
                    // Void values are accepted but produce no token.
                    case VoidCode:
                        break;
                    default:
                        throw new InvalidOperationException("Closed-region response contains an unsupported code: " + value.TypeCode + ".");
                }
            }
            tokens.Add(Token.CloseGroup());
            return tokens.AsReadOnly();
        }

        /// <summary>
        /// A point becomes its own group holding X and then Y. Only finite coordinates are
        /// accepted.
        /// </summary>
        private static void ParsePoint(TypedValue value, IList<Token> tokens)
        {
            if (!(value.Value is Point2d))
                throw new InvalidOperationException(StringTable.GetString388());
            var point = (Point2d)value.Value;
            if (double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y))
                throw new InvalidOperationException("Closed-region point code contains a non-finite coordinate.");
            tokens.Add(Token.OpenGroup());
            tokens.Add(Token.FromNumber(point.X));
            tokens.Add(Token.FromNumber(point.Y));
            tokens.Add(Token.CloseGroup());
        }

        /// <summary>
        /// Each id in the returned set must be one of the input entities with the same ObjectId,
        /// not just the same handle. The set is disposed after its handles are copied out in order.
        /// </summary>
        private static Token ParseSelectionSet(TypedValue value, IDictionary<string, ObjectId> selected)
        {
            var selectionSet = value.Value as SelectionSet;
            if (selectionSet == null)
                throw new InvalidOperationException("Closed-region selection set did not contain an AutoCAD result.");

            using (selectionSet)
            {
                var ids = selectionSet.GetObjectIds();
                var handles = new string[ids.Length];
                for (var i = 0; i < ids.Length; i++)
                {
                    var id = ids[i];
                    if (id.IsNull || !id.IsValid || id.IsErased)
                        throw new InvalidOperationException("Closed-region selection set contains an unresolved entity.");
                    var handle = id.Handle.ToString();
                    ObjectId expected;
                    if (!selected.TryGetValue(handle, out expected) || expected != id)
                        throw new InvalidOperationException("Closed-region selection set contains unexpected entity handle " + handle + ".");
                    handles[i] = handle;
                }
                return Token.FromIds(handles);
            }
        }
    }
}
