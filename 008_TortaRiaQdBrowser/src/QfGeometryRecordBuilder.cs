/*
 * Builds one quantity record per selected number text by tracing the closed boundary around the
 * text, then reading the size, count and nearby processing lines and blocks inside that boundary.
 * Build drives the flow: TryText reads the text and anchor, TryBoundaryInfo traces the outline,
 * QfNumberParser turns the text into a display number and quantity, and ScanProcessing collects
 * direction-tagged line hits and block names from model space. All work for a call shares one
 * transaction, and each record is also written back to its text entity as XData before that
 * transaction commits. The smaller classes at the end carry parsed numbers, line hits and
 * processing rules between these steps and the calculator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace TortaRia.QdBrowser
{
    public static partial class QfGeometryRecordBuilder
    {
        /// <summary>
        /// The boundary sizes are in millimetres, so multiplying mm² by this factor gives m², e.g.
        /// 1200 × 600 mm = 720000 mm² → 0.72. Contains also adds this value as a tiny fixed edge
        /// tolerance.
        /// </summary>
        private const double SquareMillimetersToMeters = 0.000001;

        /// <summary>
        /// Each text id either yields exactly one record or adds one to the skipped count. Skipped
        /// cases are: not DBText/MText or blank, a layer that is not a number layer, or no
        /// traceable boundary. The returned list keeps the order of textIds.
        /// </summary>
        public static QfBuildResult Build(Database database, Editor editor, IReadOnlyList<ObjectId> textIds, QfSettings settings)
        {
            var records = new List<QdRecord>();
            int skipped = 0;
            // Rules are loaded once per call and shared by every text's block statistics.
            IReadOnlyList<QfProcessingRule> processingRules = QfProcessingCalculator.LoadRules();
            using Transaction transaction = database.TransactionManager.StartTransaction();
            // Setting A120 equal to "0" turns scheme lookup off; any other value, including the
            // default "1", reads the drawing's stored schemes, and a missing store also gives
            // null.
            var schemes = settings.Get("A120", "1") == "0" ? null : JgManager.JgDrawingStore.Read(database, transaction)?.Schemes;
            foreach (ObjectId textId in textIds)
            {
                var textEntity = transaction.GetObject(textId, OpenMode.ForRead) as Entity;
                if (!TryText(textEntity, out string rawText, out Point3d anchor)) { skipped++; continue; }
                if (!IsQdNumberTextLayer(textEntity?.Layer ?? string.Empty, settings)) { skipped++; continue; }
                if (!TryBoundaryInfo(editor, anchor, out BoundaryInfo boundary)) { skipped++; continue; }
                var number = QfNumberParser.Parse(rawText);
                // With A10 set to "1", a portrait boundary (e.g. 600 wide, 1200 tall) is stored as
                // length 1200, height 600, and processing directions are rotated to match.
                bool swapLengthHeight = settings.Get("A10", "") == "1";
                bool rotateProcessing = swapLengthHeight && boundary.Length < boundary.Height;
                QfQdSize normalized = NormalizeQdLengthHeight(boundary.Length, boundary.Height, swapLengthHeight);
                double qdLength = normalized.Length;
                double qdHeight = normalized.Height;
                ProcessingScan processing = ScanProcessing(
                    transaction,
                    database,
                    textId,
                    boundary,
                    qdLength,
                    qdHeight,
                    number.Quantity,
                    settings,
                    processingRules,
                    rotateProcessing,
                    schemes);
                // The quantity multiplies the area, so a text "A1=3" on a 1000 × 500 boundary
                // gives 1000 × 500 × 3 × 0.000001 = 1.5.
                double area = qdLength * qdHeight * number.Quantity * SquareMillimetersToMeters;
                // The sticky strip area depends on the line statistics from the scan, so it must
                // be computed after ScanProcessing.
                string stickyStripArea = QfProcessingCalculator.CalculateStickyStripArea(
                    qdLength,
                    qdHeight,
                    number.Quantity,
                    settings.Get("A6", ""),
                    settings.Get("A75", "") == "1",
                    processing.LineStats);
                string stickyStripMaterialArea = QfProcessingCalculator.CalculateStickyStripMaterialArea(settings.Get("A04", ""), stickyStripArea);
                var record = new QdRecord(
                    textEntity?.Handle.ToString() ?? string.Empty,
                    anchor.X,
                    anchor.Y,
                    anchor.Z,
                    string.Empty,
                    settings.Get("A4", ""),
                    settings.Get("A04", ""),
                    number.DisplayNumber,
                    FormatSize(qdLength),
                    FormatSize(qdHeight),
                    settings.Get("A05", ""),
                    number.Quantity.ToString(CultureInfo.InvariantCulture),
                    FormatArea(area),
                    processing.Notes,
                    FormatArea(area),
                    processing.TotalStats,
                    false,
                    stickyStripArea,
                    stickyStripMaterialArea,
                    settings.Get("A6", ""),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    processing.LineStats,
                    processing.BlockStats,
                    processing.LineLengthXData,
                    new[] { textEntity?.Handle.ToString() ?? string.Empty },
                    null,
                    null,
                    null,
                    "",
                    false,
                    -1);
                // The entity is opened for read above and must be upgraded before XData can be
                // written to it.
                if (textEntity != null)
                {
                    textEntity.UpgradeOpen();
                    QfXDataWriter.WriteBasicRecord(transaction, database, textEntity, record);
                }
                records.Add(record);
            }
            transaction.Commit();
            return new QfBuildResult(records, skipped);
        }

        public static bool IsQdNumberTextLayer(string layerName, QfSettings settings)
        {
            // A72 equal to "1" accepts text on any layer; otherwise the layer name must contain
            // either marker, the Latin one matched without regard to case.
            if (settings.Get("A72", "") == "1") return true;
            string name = layerName ?? string.Empty;
            return name.IndexOf("编号", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("bh", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Gives the extra distance by which processing lines may lie outside the boundary and
        /// still count. It is zero unless A44 is "1" and A45 parses as a positive invariant-culture
        /// number, so "5" gives 5.0 while "-2", "abc" or an empty value give 0.
        /// </summary>
        public static double ProcessingSearchMargin(QfSettings settings)
        {
            if (settings.Get("A44", "") != "1") return 0.0;
            return double.TryParse(settings.Get("A45", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0.0
                ? value
                : 0.0;
        }

        /// <summary>
        /// Swaps only when swapping is enabled and the shape is portrait, so the result's length is
        /// never below its height in that mode; a square stays unchanged.
        /// </summary>
        public static QfQdSize NormalizeQdLengthHeight(double length, double height, bool swapLengthHeight)
        {
            return swapLengthHeight && length < height
                ? new QfQdSize(height, length)
                : new QfQdSize(length, height);
        }

        /// <summary>
        /// Turns a side measured on the unswapped boundary into the side it becomes after length
        /// and height are swapped. Left becomes top, right becomes bottom, bottom becomes left and
        /// top becomes right; without rotation, or for any other value, the direction passes
        /// through.
        /// </summary>
        public static QfProcessingDirection NormalizeProcessingDirection(
            QfProcessingDirection direction,
            bool rotateForLengthHeightSwap)
        {
            if (!rotateForLengthHeightSwap) return direction;
            return direction switch
            {
                QfProcessingDirection.LeftHeight => QfProcessingDirection.TopLength,
                QfProcessingDirection.RightHeight => QfProcessingDirection.BottomLength,
                QfProcessingDirection.BottomLength => QfProcessingDirection.LeftHeight,
                QfProcessingDirection.TopLength => QfProcessingDirection.RightHeight,
                _ => direction,
            };
        }

        /// <summary>
        /// Returns the text string and an anchor point used as the seed for boundary tracing. For
        /// DBText the alignment point is used unless it lies at the origin (within 1e-9), in which
        /// case Position is used. MText contents have their line breaks normalised and joined with
        /// spaces. Other entity types and blank text return false.
        /// </summary>
        private static bool TryText(Entity entity, out string text, out Point3d point)
        {
            if (entity is DBText dbText)
            {
                text = dbText.TextString ?? string.Empty;
                point = dbText.AlignmentPoint.DistanceTo(Point3d.Origin) > 1e-9 ? dbText.AlignmentPoint : dbText.Position;
                return !string.IsNullOrWhiteSpace(text);
            }
            if (entity is MText mText)
            {
                text = QdTableSnapshot.NormalizeLineBreaks(mText.Contents ?? string.Empty).Replace("\n", " ").Trim();
                point = mText.Location;
                return !string.IsNullOrWhiteSpace(text);
            }
            text = string.Empty;
            point = Point3d.Origin;
            return false;
        }

        /// <summary>
        /// Traces every loop around the seed point without island detection and keeps one loop's
        /// extents. A later loop replaces the current choice when it is wider or taller than it,
        /// and the pair is taken together. Every traced object and the collection are disposed. Any
        /// exception, or a zero width or height, gives false. The perimeter is the curve length
        /// when known, else 2 × (length + height), e.g. 2 × (1000 + 500) = 3000.
        /// </summary>
        private static bool TryBoundaryInfo(Editor editor, Point3d seedPoint, out BoundaryInfo boundary)
        {
            boundary = BoundaryInfo.Empty;
            double bestLength = 0.0, bestHeight = 0.0, perimeter = 0.0;
            Extents3d? bestExtents = null;
            DBObjectCollection? loops = null;
            try
            {
                loops = editor.TraceBoundary(seedPoint, false);
                foreach (DBObject entity in loops)
                {
                    using (entity)
                    {
                        if (entity is not Entity geometry) continue;
                        Extents3d extents = geometry.GeometricExtents;
                        double length = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
                        double height = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                        if (length > bestLength || height > bestHeight)
                        {
                            bestLength = length;
                            bestHeight = height;
                            bestExtents = extents;
                            perimeter = CurveLength(geometry);
                        }
                    }
                }
            }
            catch { return false; }
            finally { loops?.Dispose(); }
            if (bestLength <= 0 || bestHeight <= 0 || bestExtents == null) return false;
            boundary = new BoundaryInfo(bestExtents.Value, bestLength, bestHeight, perimeter > 0 ? perimeter : 2.0 * (bestLength + bestHeight));
            return true;
        }

        /// <summary>
        /// Holds the chosen loop's extents and sizes, so later containment and edge-distance checks
        /// work against an axis-aligned box rather than the traced curve itself.
        /// </summary>
        private readonly struct BoundaryInfo
        {
            public BoundaryInfo(Extents3d extents, double length, double height, double perimeter)
            {
                Extents = extents;
                Length = length;
                Height = height;
                Perimeter = perimeter;
            }

            public Extents3d Extents { get; }
            public double Length { get; }
            public double Height { get; }
            public double Perimeter { get; }

            /// <summary>
            /// Checks against the box widened on every side by the fixed tolerance plus a
            /// non-negative margin; a negative margin is treated as zero. Z is ignored.
            /// </summary>
            public bool Contains(Point3d point, double margin = 0)
            {
                double tolerance = SquareMillimetersToMeters + Math.Max(margin, 0.0);
                return point.X >= Extents.MinPoint.X - tolerance && point.X <= Extents.MaxPoint.X + tolerance &&
                       point.Y >= Extents.MinPoint.Y - tolerance && point.Y <= Extents.MaxPoint.Y + tolerance;
            }

            public static readonly BoundaryInfo Empty = new BoundaryInfo(new Extents3d(), 0, 0, 0);
        }

        /// <summary>
        /// Walks every entity in model space once for each text, so the cost grows with texts ×
        /// entities. An entity belongs to the boundary when the centre of its extents falls inside
        /// the box, and processing lines may use the extra search margin. Blocks add their names to
        /// the block list. Processing lines that resolve to a scheme name add a direction-tagged
        /// note and a length hit. Line and block statistics are then joined into the total.
        /// </summary>
        private static ProcessingScan ScanProcessing(
            Transaction transaction,
            Database database,
            ObjectId textId,
            BoundaryInfo boundary,
            double length,
            double height,
            double quantity,
            QfSettings settings,
            IReadOnlyList<QfProcessingRule> processingRules,
            bool rotateProcessing,
            IReadOnlyList<JgManager.JgScheme>? jgSchemes)
        {
            var directionedHits = new List<string>();
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            var order = new List<string>();
            var lineHits = new List<QfProcessingLineHit>();
            var blocks = new List<string>();
            double processingMargin = ProcessingSearchMargin(settings);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                // The number text itself and erased or invalid ids are skipped; entities with no
                // computable extents are dropped by TryEntityCenter.
                if (id == textId || !id.IsValid || id.IsErased) continue;
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity) continue;
                if (!TryEntityCenter(entity, out Point3d center)) continue;
                // The line check happens before the containment test because it decides which
                // margin the test uses.
                bool isLine = entity is Curve && IsQdProcessingLine(transaction, entity);
                if (!boundary.Contains(center, isLine ? processingMargin : 0.0)) continue;

                if (entity is BlockReference blockReference)
                {
                    string blockName = BlockName(transaction, blockReference);
                    if (!string.IsNullOrWhiteSpace(blockName)) blocks.Add(blockName);
                    continue;
                }
                if (entity is Curve { } lineCurve && isLine)
                {
                    string lineType = LineTypeOf(transaction, entity);
                    // A line counts only when the resolver maps its linetype, layer and position
                    // to a non-blank name; other dashed lines inside the boundary are ignored.
                    string? name = JgManager.JgResolver.Resolve(jgSchemes,
                        lineType, entity.Layer, center.X, center.Y, entity.Layer ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The side is found on the raw boundary and then rotated, so the label matches
                    // the stored length and height.
                    QfProcessingDirection rawDirection = DirectionForLabel(DirectionLabel(boundary, center));
                    QfProcessingDirection resolvedDirection = NormalizeProcessingDirection(rawDirection, rotateProcessing);
                    string direction = LabelForDirection(resolvedDirection);
                    directionedHits.Add(direction + name);
                    double lineLength = CurveLength(lineCurve);
                    lineHits.Add(new QfProcessingLineHit(resolvedDirection, name, lineLength));
                    // Line lengths are treated as millimetres and scaled by the quantity with a
                    // floor of 1, e.g. a 2500 mm line with quantity 3 adds 7.5.
                    double lengthMeters = lineLength * 0.001 * Math.Max(quantity, 1.0);
                    if (!totals.ContainsKey(name)) { totals[name] = 0.0; order.Add(name); }
                    totals[name] += lengthMeters;
                }
            }
            string notes = string.Join("\n", directionedHits);
            // The record keeps only distinct notes, but the notes-based statistics below receive
            // the full list with repeats.
            string directionalNotes = string.Join("\n", directionedHits.Distinct(StringComparer.Ordinal));
            // A74 set to "1" computes line statistics from the measured hits; otherwise they are
            // derived from the note text.
            string lineStats = settings.Get("A74", "") == "1"
                ? QfProcessingCalculator.CalculateDirectionalStatsFromLineHits(lineHits, length, height, quantity)
                : QfProcessingCalculator.CalculateDirectionalStats(notes, length, height, quantity);
            string blockStats = QfProcessingCalculator.CalculateBlockStats(
                blocks,
                length,
                height,
                quantity,
                boundary.Perimeter,
                processingRules);
            string totalStats = JoinNonEmpty(";", lineStats, blockStats);
            return new ProcessingScan(directionalNotes, lineStats, blockStats, totalStats, QfProcessingCalculator.BuildLineLengthXData(lineHits));
        }

        /// <summary>
        /// Resolves only ByLayer through the layer; ByBlock and explicit names are returned as they
        /// are.
        /// </summary>
        private static string LineTypeOf(
            Transaction transaction,
            Entity entity)
        {
            string lineType = entity.Linetype;
            if (!StringComparer.OrdinalIgnoreCase.Equals(lineType, "ByLayer")) return lineType;
            return LayerLineType(transaction, entity);
        }

        /// <summary>
        /// A curve counts as a processing line only when it is off the helper layers (exact,
        /// case-sensitive layer match) and its effective linetype is neither ByBlock nor
        /// Continuous, so only patterned linetypes qualify.
        /// </summary>
        private static bool IsQdProcessingLine(
            Transaction transaction,
            Entity entity)
        {
            if (HelperLayers.Any(layer => StringComparer.Ordinal.Equals(layer, entity.Layer)))
                return false;
            string lineType = entity.Linetype;
            if (StringComparer.OrdinalIgnoreCase.Equals(lineType, "ByLayer")) lineType = LayerLineType(transaction, entity);
            if (StringComparer.OrdinalIgnoreCase.Equals(lineType, "ByBlock")) return false;
            return !StringComparer.OrdinalIgnoreCase.Equals(lineType, "Continuous");
        }

        /// <summary>
        /// Uses the midpoint of the geometric extents, which is not always on the entity. Entities
        /// whose extents cannot be computed throw and return false.
        /// </summary>
        private static bool TryEntityCenter(Entity entity, out Point3d center)
        {
            try
            {
                Extents3d extents = entity.GeometricExtents;
                center = new Point3d((extents.MinPoint.X + extents.MaxPoint.X) / 2.0, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0, (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
                return true;
            }
            catch { center = Point3d.Origin; return false; }
        }

        /// <summary>
        /// Dynamic block references report their dynamic definition's name rather than an anonymous
        /// variant's; if the lookup throws, the reference's own Name is used.
        /// </summary>
        private static string BlockName(Transaction transaction, BlockReference blockReference)
        {
            try
            {
                ObjectId id = blockReference.IsDynamicBlock ? blockReference.DynamicBlockTableRecord : blockReference.BlockTableRecord;
                return ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name ?? string.Empty;
            }
            catch { return blockReference.Name ?? string.Empty; }
        }

        /// <summary>
        /// Picks the boundary edge nearest to the entity centre. OrderBy keeps ties in array order,
        /// so top wins over bottom, then left, then right. For X 0..1000, Y 0..500 and centre (100,
        /// 250) the distances are 250, 250, 100 and 900, giving the left label.
        /// </summary>
        private static string DirectionLabel(BoundaryInfo boundary, Point3d center)
        {
            var distances = new[]
            {
                new DirectionDistance("(上长)", Math.Abs(boundary.Extents.MaxPoint.Y - center.Y)),
                new DirectionDistance("(下长)", Math.Abs(center.Y - boundary.Extents.MinPoint.Y)),
                new DirectionDistance("(左高)", Math.Abs(center.X - boundary.Extents.MinPoint.X)),
                new DirectionDistance("(右高)", Math.Abs(boundary.Extents.MaxPoint.X - center.X)),
            };
            return distances.OrderBy(item => item.Distance).First().Label;
        }

        /// <summary>
        /// Unknown labels fall back to TopLength; LabelForDirection is its inverse for the four
        /// defined values.
        /// </summary>
        private static QfProcessingDirection DirectionForLabel(string label) =>
            label switch
            {
                "(上长)" => QfProcessingDirection.TopLength,
                "(下长)" => QfProcessingDirection.BottomLength,
                "(左高)" => QfProcessingDirection.LeftHeight,
                "(右高)" => QfProcessingDirection.RightHeight,
                _ => QfProcessingDirection.TopLength
            };

        private static string LabelForDirection(QfProcessingDirection direction) =>
            direction switch
            {
                QfProcessingDirection.TopLength => "(上长)",
                QfProcessingDirection.BottomLength => "(下长)",
                QfProcessingDirection.LeftHeight => "(左高)",
                QfProcessingDirection.RightHeight => "(右高)",
                _ => "(上长)",
            };

        /// <summary>
        /// Carries the scan's outputs back to Build, which stores the distinct notes, line, block
        /// and total statistics and the line-length XData text on the record.
        /// </summary>
        private readonly struct ProcessingScan
        {
            public ProcessingScan(string notes, string lineStats, string blockStats, string totalStats, string lineLengthXData)
            {
                Notes = notes;
                LineStats = lineStats;
                BlockStats = blockStats;
                TotalStats = totalStats;
                LineLengthXData = lineLengthXData;
            }

            public string Notes { get; }
            public string LineStats { get; }
            public string BlockStats { get; }
            public string TotalStats { get; }
            public string LineLengthXData { get; }
        }

        private readonly struct DirectionDistance
        {
            public DirectionDistance(string label, double distance)
            {
                Label = label;
                Distance = distance;
            }

            public string Label { get; }
            public double Distance { get; }
        }

        /// <summary>
        /// Non-curve entities, such as traced regions, give 0, which makes TryBoundaryInfo fall
        /// back to the rectangle perimeter.
        /// </summary>
        private static double CurveLength(Entity entity)
        {
            return entity is Curve curve ? CurveLength(curve) : 0.0;
        }

        /// <summary>
        /// Measures along the curve from start to end parameter. If that throws, it falls back to
        /// the diagonal of the extents, e.g. a 3 × 4 box gives 5, and to 0 if extents also fail.
        /// </summary>
        private static double CurveLength(Curve curve)
        {
            try
            {
                return curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
            }
            catch
            {
                try
                {
                    Extents3d extents = curve.GeometricExtents;
                    double dx = extents.MaxPoint.X - extents.MinPoint.X;
                    double dy = extents.MaxPoint.Y - extents.MinPoint.Y;
                    return Math.Sqrt(dx * dx + dy * dy);
                }
                catch { return 0.0; }
            }
        }

        /// <summary>
        /// Lines on these layers never count as processing lines, whatever their linetype.
        /// </summary>
        private static readonly string[] HelperLayers = { "辅助线", "基础", "基层", "YQ_IDEN" };

        /// <summary>
        /// Emits "name=value" pairs in first-seen order, leaving out names whose total is not
        /// positive, with values rounded by FormatArea.
        /// </summary>
        private static string JoinStats(IEnumerable<string> order, IReadOnlyDictionary<string, double> totals)
        {
            return string.Join(";", order.Where(name => totals[name] > 0).Select(name => name + "=" + FormatArea(totals[name])));
        }

        /// <summary>
        /// Blank parts are dropped, so an empty block result adds no stray separator to the total.
        /// </summary>
        private static string JoinNonEmpty(string separator, params string[] values) =>
            string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));

        /// <summary>
        /// Rounds to whole millimetres with halves away from zero, e.g. 1199.5 → "1200".
        /// </summary>
        private static string FormatSize(double value) =>
            Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Keeps up to three decimals with halves away from zero and drops trailing zeros, e.g.
        /// 1.4405 → "1.441", 1.440 → "1.44".
        /// </summary>
        private static string FormatArea(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>解析底层编号文字及重复编号。</summary>
    public sealed class QfNumberInfo
    {
        /// <summary>
        /// A quantity of zero or below becomes 1, and an empty list of numbers becomes the display
        /// number alone, so every instance has at least one number.
        /// </summary>
        public QfNumberInfo(string displayNumber, int quantity, IReadOnlyList<string> numbers)
        {
            DisplayNumber = displayNumber ?? string.Empty;
            Quantity = quantity <= 0 ? 1 : quantity;
            Numbers = numbers.Count == 0 ? new[] { DisplayNumber } : numbers;
        }

        public string DisplayNumber { get; }
        public int Quantity { get; }
        public IReadOnlyList<string> Numbers { get; }
    }

    /// <summary>编号解析：支持“编号=数量”和“A01～A03”范围。</summary>
    public static class QfNumberParser
    {
        /// <summary>
        /// An explicit "=n" (ASCII or full-width sign, ASCII checked first) sets the quantity when
        /// n is a positive integer. Otherwise a range count of two or more is used, and 1 remains
        /// the default. The part before the sign is always the display number, even when n is
        /// invalid. For "A01～A03" this gives quantity 3; for "A1~A3=5" it gives 5.
        /// </summary>
        public static QfNumberInfo Parse(string text)
        {
            string raw = (text ?? string.Empty).Trim();
            string number = raw;
            int? explicitQuantity = null;
            int quantitySeparator = raw.IndexOf('=');
            if (quantitySeparator < 0) quantitySeparator = raw.IndexOf('＝');
            if (quantitySeparator >= 0)
            {
                number = raw.Substring(0, quantitySeparator).Trim();
                if (int.TryParse(raw.Substring(quantitySeparator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity) && quantity > 0)
                    explicitQuantity = quantity;
            }
            IReadOnlyList<string> numbers = ExpandRange(number);
            int qty = explicitQuantity ?? (numbers.Count > 1 ? numbers.Count : 1);
            return new QfNumberInfo(number, qty, numbers);
        }

        private static IReadOnlyList<string> ExpandRange(string value)
        {
            // The full-width tilde is checked first and only the first separator splits, so the
            // second half keeps any further tildes.
            char separator = value.Contains('～') ? '～' : value.Contains('~') ? '~' : '\0';
            if (separator == 0) return string.IsNullOrWhiteSpace(value) ? Array.Empty<string>() : new[] { value.Trim() };
            string[] parts = value.Split(new[] { separator }, 2);
            // A malformed range, differing prefixes or a descending range falls back to the whole
            // text as a single number.
            if (parts.Length != 2 ||
                !TrySplitPrefixNumber(parts[0].Trim(), out string prefixA, out int numberA) ||
                !TrySplitPrefixNumber(parts[1].Trim(), out string prefixB, out int numberB) ||
                !StringComparer.Ordinal.Equals(prefixA, prefixB) || numberB < numberA)
                return new[] { value.Trim() };
            var result = new List<string>();
            // Numbers are rebuilt without padding: "A01～A03" expands to A1, A2, A3.
            for (int n = numberA; n <= numberB; n++) result.Add(prefixA + n.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>
        /// Splits trailing digits from the prefix, e.g. "B12" → "B" and 12, and an all-digit value
        /// gives an empty prefix. A value with no trailing digits, or digits too long for int,
        /// returns false.
        /// </summary>
        private static bool TrySplitPrefixNumber(string value, out string prefix, out int number)
        {
            prefix = string.Empty;
            number = 0;
            int index = value.Length - 1;
            while (index >= 0 && char.IsDigit(value[index])) index--;
            if (index == value.Length - 1) return false;
            prefix = value.Substring(0, index + 1);
            return int.TryParse(value.Substring(index + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }
    }

    public sealed class QfProcessingLineHit
    {
        /// <summary>
        /// A null name becomes empty; the length is the curve length as measured, before quantity
        /// or unit scaling.
        /// </summary>
        public QfProcessingLineHit(QfProcessingDirection direction, string name, double length)
        {
            Direction = direction;
            Name = name ?? string.Empty;
            Length = length;
        }

        public QfProcessingDirection Direction { get; }
        public string Name { get; }
        public double Length { get; }
    }

    public sealed class QfProcessingRule
    {
        /// <summary>
        /// Null name or unit becomes empty; the measure and factor are stored as given and applied
        /// when CalculateBlockStats handles the block list.
        /// </summary>
        public QfProcessingRule(string name, string unit, QfProcessingMeasure measure, double factor)
        {
            Name = name ?? string.Empty;
            Unit = unit ?? string.Empty;
            Measure = measure;
            Factor = factor;
        }

        public string Name { get; }
        public string Unit { get; }
        public QfProcessingMeasure Measure { get; }
        public double Factor { get; }
    }
}
