/*
 * Translates between nested object arrays and the nesting request and reply types. ParseRequest
 * walks a root of [version, options, parts, boards], checking each array's length and each value's
 * exact runtime type through small readers. Any reader failure throws the private
 * ProtocolException, which carries an error code. The try block around the whole parse catches
 * that exception, along with argument, invalid-operation and overflow exceptions, and turns them
 * into a failed XgaProtocolResult, so callers get a code and message instead of an exception.
 * CreateSuccess and CreateError build reply arrays in the other direction.
 */
using App.Strings;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TortaRia.RecNest.Interop
{
    /// <summary>XGA 与程序集边界之间的 NULL-safe 值数组协议。</summary>
    public static class XgaProtocol
    {
        /// <summary>校验本地板材多边形区域时使用的容差。</summary>
        private const double RegionTolerance = 1e-9;

        /// <summary>解析 XGA 为本组件生成的不可变请求，并将已知非法记录转换为稳定错误。</summary>
        public static XgaProtocolResult<XgaNestingRequest> ParseRequest(IReadOnlyList<object> root)
        {
            try
            {
                // Root must have exactly four entries: version, options array, parts array and
                // boards array. A null or wrong-length root becomes the generic request error.
                Validate(root, 4);
                var version = ToInt32(root[0]);
                // Only protocol version 1 is accepted. Because the version is read through
                // ToInt32, a double 1.0 also passes.
                if (version != 1) return Error(StringTable.GetString319(), StringTable.GetString320());
                var options = Array(root[1]);
                // Accepted option lengths are 9, 11, 13 and 14. A length other than 11, 13 or 14
                // falls through to Validate, which throws unless there are exactly 9. The longer
                // forms unlock the later settings read below.
                if (options.Count != 11 && options.Count != 13 && options.Count != 14) Validate(options, 9);
                var gap = ReadNonNegativeCoordinate(options[0]);
                var edgeMargin = ReadNonNegativeCoordinate(options[1]);
                var ordering = ToOrdering(ToNonNullString(options[2]));
                var layout = ToLayout(ToNonNullString(options[3]));
                var grain = ToGrain(ToNonNullString(options[4]));
                var quality = ToQuality(ToNonNullString(options[5]));
                var saw = ToBoolean(options[6]);
                // Timeout and restart seed are read as non-negative doubles and share the
                // coordinate reader's error.
                var timeout = ReadNonNegativeCoordinate(options[7]);
                var restartSeed = ReadNonNegativeCoordinate(options[8]);
                // Quality also decides the packing mode: Ultra gives Minimum, Quick gives Design,
                // and Deep, the only other value ToQuality returns, gives Single.
                var mode = quality == SearchQuality.Ultra ? PackingMode.Minimum : quality == SearchQuality.Quick ? PackingMode.Design : PackingMode.Single;
                var partsSource = Array(root[2]);
                var parts = new List<XgaNestingPart>(partsSource.Count);
                // Ordinal set. Add returns false on a repeated id, which ends parsing with the
                // duplicate-id error before any later record is read.
                var partIds = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < partsSource.Count; i++)
                {
                    var record = Array(partsSource[i]);
                    // Part records have 8 fields, or 9 with a trailing integer; when the ninth is
                    // absent, -1 is passed. Fields 2 and 3 must be positive, fields 5 and 6 any
                    // finite number, and field 7 a string.
                    if (record.Count != 9) Validate(record, 8);
                    var id = ToNonNullString(record[0]);
                    if (!partIds.Add(id)) return Error(StringTable.GetString321(), StringTable.GetString322());
                    parts.Add(new XgaNestingPart(id, ToInt32(record[1]), ReadPositiveCoordinate(record[2]), ReadPositiveCoordinate(record[3]), ToBoolean(record[4]), ReadCoordinate(record[5]), ReadCoordinate(record[6]), ToNonNullString(record[7]), record.Count == 9 ? ToInt32(record[8]) : -1));
                }
                var boardsSource = Array(root[3]);
                var boards = new List<XgaNestingBoard>(boardsSource.Count);
                var boardIds = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < boardsSource.Count; i++)
                {
                    var record = Array(boardsSource[i]);
                    // Board records have 7 fields, or 8 with a trailing integer that otherwise
                    // defaults to -1. Field 6 is either null, meaning no local polygon, or a
                    // vertex array.
                    if (record.Count != 8) Validate(record, 7);
                    var id = ToNonNullString(record[0]);
                    if (!boardIds.Add(id)) return Error(StringTable.GetString321(), StringTable.GetString323());
                    var localPolygon = ReadLocalBoardPolygon(record[6]);
                    boards.Add(new XgaNestingBoard(id, ReadCoordinate(record[1]), ReadCoordinate(record[2]), ReadPositiveCoordinate(record[3]), ReadPositiveCoordinate(record[4]), ReadCoordinate(record[5]), localPolygon, record.Count == 8 ? ToInt32(record[7]) : -1));
                }
                // With 11 or more option slots, slot 9 sets polygon boards explicitly. With 9
                // slots it is inferred: true when any board carried a local polygon. Thread count
                // defaults to 0.
                bool polygonBoards = options.Count >= 11 ? ToBoolean(options[9]) : boards.Exists(board => board.LocalPolygon != null);
                int threadCount = options.Count >= 11 ? ToInt32(options[10]) : 0;
                // Slots 11 and 12 each add one flag, so true, true gives AllowHorizontal |
                // AllowVertical. A null slot counts as false through ToBoolean.
                var restriction = (options.Count >= 13 ? (ToBoolean(options[11]) ? ToolpathRestriction.AllowHorizontal : ToolpathRestriction.None) | (ToBoolean(options[12]) ? ToolpathRestriction.AllowVertical : ToolpathRestriction.None) : ToolpathRestriction.None);
                var boardShape = options.Count >= 14 ? ToBoardShape(ToNonNullString(options[13])) : BoardShapePolicy.None;
                var nestingOptions = new NestingJobOptions(new PackingOptions(gap, edgeMargin, ordering, mode, saw, restartSeed, polygonBoards, threadCount, restriction), layout, grain, quality, timeout) { BoardShape = boardShape };
                return XgaProtocolResult<XgaNestingRequest>.Ok(new XgaNestingRequest(version, nestingOptions, parts, boards));
            }
            catch (ProtocolException exception) { return Error(exception.Code, exception.Message); }
            catch (ArgumentOutOfRangeException exception) { return MapError(exception); }
            catch (ArgumentException exception) { return MapError(exception); }
            catch (InvalidOperationException) { return Error(StringTable.GetString324(), StringTable.GetString325()); }
            catch (OverflowException) { return Error(StringTable.GetString324(), StringTable.GetString326()); }
        }

        /// <summary>创建成功结果数组；结果为 NULL 时抛出 ArgumentNullException。</summary>
        public static IReadOnlyList<object> CreateSuccess(XgaNestingResult result)
        {
            if (result == null) throw new ArgumentNullException(StringTable.GetString327());
            // Each placement becomes a 7-entry array: source id, board index, x, y, width, height
            // and rotated flag. A null placement or part throws ArgumentException.
            var placements = new List<object>(result.Placements.Count);
            for (int i = 0; i < result.Placements.Count; i++)
            {
                var placement = result.Placements[i];
                if (placement == null || placement.Part == null) throw new ArgumentException(StringTable.GetString328(), StringTable.GetString327());
                placements.Add(Array(placement.Part.SourceId, placement.BoardIndex, placement.X, placement.Y, placement.Width, placement.Height, placement.Rotated));
            }
            var unplaced = new List<object>(result.Unplaced.Count);
            // Unplaced parts are reduced to their ids only.
            for (int i = 0; i < result.Unplaced.Count; i++) unplaced.Add(result.Unplaced[i].Id);
            var keys = new List<string>(result.Diagnostics.Keys);
            // Ordinal sorting makes the diagnostics order fixed, whatever order the dictionary
            // enumerates its keys in.
            keys.Sort(StringComparer.Ordinal);
            var diagnostics = new List<object>(keys.Count);
            for (int i = 0; i < keys.Count; i++) diagnostics.Add(Array(keys[i], result.Diagnostics[keys[i]]));
            // Reply shape is [status tag, placements, unplaced ids, diagnostic pairs]. The
            // List<object> arguments bind to the wrapping overload of Array, not the validating
            // one.
            return Array(StringTable.GetString329(), Array(placements), Array(unplaced), Array(diagnostics));
        }

        /// <summary>创建稳定的错误结果数组；空协议码或空消息抛出 ArgumentException。</summary>
        public static IReadOnlyList<object> CreateError(string code, string chineseMessage)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException(StringTable.GetString330(), StringTable.GetString331());
            if (string.IsNullOrWhiteSpace(chineseMessage)) throw new ArgumentException(StringTable.GetString332(), StringTable.GetString333());
            // Error replies have three entries: a status tag, the code and the message.
            return Array(StringTable.GetString334(), code, chineseMessage);
        }

        private static IReadOnlyList<Point2> ReadLocalBoardPolygon(object value)
        {
            // A null vertex list means the board has no local polygon, and null is passed on to
            // the board record.
            if (value == null) return null;
            var source = Array(value);
            if (source.Count < 3) throw new ProtocolException(StringTable.GetString335(), StringTable.GetString336());
            var polygon = new List<Point2>(source.Count);
            SimplePolygonRegion region = default;
            string reason;
            for (int i = 0; i < source.Count; i++)
            {
                var pair = Array(source[i]);
                // Each vertex is [x, y] or [x, y, z]. The third value must be a finite number but
                // is otherwise discarded.
                if (pair.Count != 2 && pair.Count != 3) throw new ProtocolException(StringTable.GetString335(), StringTable.GetString337());
                double x = ConvertNumber(pair[0]);
                double y = ConvertNumber(pair[1]);
                if (pair.Count == 3) ReadCoordinate(pair[2]);
                if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) throw new ProtocolException(StringTable.GetString335(), StringTable.GetString338());
                var point = new Point2(x, y);
                // Uses exact equality, so vertices that differ by any amount pass here and are
                // left to the region check. Each vertex is compared with every earlier one.
                if (polygon.Any(existing => existing.X == point.X && existing.Y == point.Y)) throw new ProtocolException(StringTable.GetString335(), StringTable.GetString339());
                polygon.Add(point);
            }
            // The failure reason from TryCreate is not used, so every rejected shape gets the same
            // error. The points returned are the region's, not the list built above.
            if (!SimplePolygonRegion.TryCreate(polygon, RegionTolerance, out region, out reason)) throw new ProtocolException(StringTable.GetString335(), StringTable.GetString340());
            return region.Points;
        }

        private static XgaProtocolResult<XgaNestingRequest> MapError(ArgumentException exception)
        {
            // A null parameter name becomes empty, matches no known name and yields the generic
            // request error. The first two branches return the same code and message pairs as
            // ReadPositiveCoordinate and ReadNonNegativeCoordinate, so a value rejected by a
            // constructor is reported like one rejected by the readers.
            string parameter = exception.ParamName ?? string.Empty;
            if (parameter == StringTable.GetString341() || parameter == StringTable.GetString342()) return Error(StringTable.GetString343(), StringTable.GetString344());
            if (parameter == StringTable.GetString207() || parameter == StringTable.GetString345() || parameter == StringTable.GetString346() || parameter == StringTable.GetString347()) return Error(StringTable.GetString343(), StringTable.GetString348());
            if (parameter == StringTable.GetString349() || parameter == StringTable.GetString350()) return Error(StringTable.GetString324(), StringTable.GetString351());
            return Error(StringTable.GetString324(), StringTable.GetString325());
        }

        private static XgaProtocolResult<XgaNestingRequest> Error(string code, string chineseMessage) => XgaProtocolResult<XgaNestingRequest>.Fail(code, chineseMessage);
        /// <summary>
        /// Calls with a single object-typed argument bind to this overload. It throws the request
        /// error for null or for anything that is not an IReadOnlyList&lt;object&gt;.
        /// </summary>
        private static IReadOnlyList<object> Array(object value)
        {
            var result = value as IReadOnlyList<object>;
            if (!(value is IReadOnlyList<object>)) throw RequestError();
            return result;
        }
        /// <summary>
        /// A null array fails the same way as a wrong length.
        /// </summary>
        private static void Validate(IReadOnlyList<object> value, int length) { if (value == null || value.Count != length) throw RequestError(); }
        private static string ToNonNullString(object value) { if (value == null || value.GetType() != typeof(string)) throw RequestError(); return (string)value; }
        /// <summary>
        /// A null flag reads as false, so optional boolean slots may be null. Any non-bool value is
        /// rejected.
        /// </summary>
        private static bool ToBoolean(object value) { if (value == null) return false; if (value.GetType() != typeof(bool)) throw RequestError(); return (bool)value; }
        /// <summary>
        /// Accepts int, short, or a finite whole double within int range. For example, 3.0 gives 3,
        /// while 3.5 or 2147483648.0 throw the request error. Other types such as long fail because
        /// the type match is exact.
        /// </summary>
        private static int ToInt32(object value)
        {
            if (value != null && value.GetType() == typeof(int)) return (int)value;
            if (value != null && value.GetType() == typeof(short)) return (short)value;
            if (value != null && value.GetType() == typeof(double))
            {
                double raw = (double)value;
                if (!double.IsNaN(raw) && !double.IsInfinity(raw) && Math.Truncate(raw) == raw && raw >= int.MinValue && raw <= int.MaxValue) return (int)raw;
            }
            throw RequestError();
        }
        private static double ReadCoordinate(object value) { double result = ConvertNumber(value); if (double.IsNaN(result) || double.IsInfinity(result)) throw RequestError(); return result; }
        private static double ReadPositiveCoordinate(object value) { double result = ConvertNumber(value); if (double.IsNaN(result) || double.IsInfinity(result) || result <= 0d) throw new ProtocolException(StringTable.GetString343(), StringTable.GetString344()); return result; }
        private static double ReadNonNegativeCoordinate(object value) { double result = ConvertNumber(value); if (double.IsNaN(result) || double.IsInfinity(result) || result < 0d) throw new ProtocolException(StringTable.GetString343(), StringTable.GetString348()); return result; }
        /// <summary>
        /// Only boxed double, int and short are accepted; exact GetType checks reject float, long
        /// and decimal. Checks for finite values are left to the callers.
        /// </summary>
        private static double ConvertNumber(object value)
        {
            if (value != null && value.GetType() == typeof(double)) return (double)value;
            if (value != null && value.GetType() == typeof(int)) return (int)value;
            if (value != null && value.GetType() == typeof(short)) return (short)value;
            throw RequestError();
        }
        /// <summary>
        /// Tokens are compared with ordinal string equality, and the same token can mean different
        /// values in different slots: GetString352 is tested by both ToOrdering and ToLayout. An
        /// unknown value throws the option error code, not the generic request error.
        /// </summary>
        private static PartOrdering ToOrdering(string value) { if (value == StringTable.GetString352()) return PartOrdering.WidthDescThenHeightDesc; if (value == StringTable.GetString353()) return PartOrdering.AreaDesc; throw OptionError(); }
        private static LayoutPolicy ToLayout(string value) { if (value == StringTable.GetString354()) return LayoutPolicy.ShortRowFill; if (value == StringTable.GetString352()) return LayoutPolicy.Fast; if (value == StringTable.GetString355()) return LayoutPolicy.Industrial; throw OptionError(); }
        private static GrainPolicy ToGrain(string value) { if (value == StringTable.GetString356()) return GrainPolicy.None; if (value == StringTable.GetString357()) return GrainPolicy.Height; if (value == StringTable.GetString358()) return GrainPolicy.Width; throw OptionError(); }
        private static BoardShapePolicy ToBoardShape(string value) { if (value == StringTable.GetString359()) return BoardShapePolicy.None; if (value == StringTable.GetString360()) return BoardShapePolicy.Rectangular; if (value == StringTable.GetString354()) return BoardShapePolicy.ShortRowFill; throw OptionError(); }
        private static SearchQuality ToQuality(string value) { if (value == StringTable.GetString171()) return SearchQuality.Quick; if (value == StringTable.GetString173()) return SearchQuality.Deep; if (value == StringTable.GetString177()) return SearchQuality.Ultra; throw OptionError(); }
        /// <summary>
        /// Wraps the argument array in a read-only view without copying it.
        /// </summary>
        private static IReadOnlyList<object> Array(params object[] values) { return System.Array.AsReadOnly(values); }
        private static IReadOnlyList<object> Array(List<object> source) { return new ReadOnlyCollection<object>(source); }
        private static ProtocolException RequestError() { return new ProtocolException(StringTable.GetString324(), StringTable.GetString361()); }
        private static ProtocolException OptionError() { return new ProtocolException(StringTable.GetString362(), StringTable.GetString363()); }
        /// <summary>
        /// Private and nested, so it is only thrown and caught inside this class. Code travels
        /// alongside the message and becomes the failed result's error code.
        /// </summary>
        private sealed class ProtocolException : Exception
        {
            private readonly string code;
            internal ProtocolException(string code, string message) : base(message) { this.code = code; }
            internal string Code { get { return code; } }
        }
    }
}
