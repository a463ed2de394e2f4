/*
 * Draws a tabular snapshot into AutoCAD model space, either as a ruled grid with centred cell text
 * or as a free-standing list without grid lines, and returns the id of each entity it adds. Column
 * widths and row heights are worked out from the text before a single transaction opens. Inside
 * that transaction the code makes sure the table layer and text style exist, then draws the
 * optional title, the grid lines and the header and data rows, and commits. Underlined cells get
 * one line per underline segment below the text. Each line takes its style from records stored in
 * the drawing's named-objects dictionary, or falls back to a layer and linetype named after the
 * segment. Text widths are estimated by counting whitespace as half a unit, ASCII characters as
 * one unit and all other characters as two units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TortaRia.QdBrowser
{
    public static partial class QdCadTableExporter
    {
        /// <summary>
        /// Lower bound for the cell height, so a zero or negative textHeight still gives text and
        /// rows 1.0 drawing unit high.
        /// </summary>
        private const double MinimumTextHeight = 1.0;
        /// <summary>
        /// Layer that holds the grid, cell text and title; both insert paths reset an existing
        /// layer of this name to colour index 7.
        /// </summary>
        public const string TableLayerName = "尺寸清单";
        public const short TableLayerColorIndex = 7;
        /// <summary>
        /// Text style applied to all text; it is created with a TrueType font file and a 0.8 width
        /// scale only when the drawing lacks it.
        /// </summary>
        public const string TableTextStyleName = "下料清单";

        /// <summary>
        /// Convenience overload that renders with the default export options.
        /// </summary>
        public static ObjectIdCollection InsertTable(Database database, Point3d topLeft, QdTableSnapshot snapshot, double textHeight)
        {
            return InsertTable(database, topLeft, snapshot, textHeight, QdCadExportOptions.Default);
        }

        /// <summary>
        /// Returns an empty collection without opening a transaction when the snapshot is empty.
        /// Null options fall back to the defaults, and handwrite mode takes the grid-free path.
        /// </summary>
        public static ObjectIdCollection InsertTable(
            Database database,
            Point3d topLeft,
            QdTableSnapshot snapshot,
            double textHeight,
            QdCadExportOptions options)
        {
            var created = new ObjectIdCollection();
            if (snapshot.IsEmpty)
            {
                return created;
            }

            var renderOptions = options ?? QdCadExportOptions.Default;
            if (renderOptions.HandwriteMode)
            {
                return InsertHandwriteList(database, topLeft, snapshot, textHeight, renderOptions);
            }

            // cellHeight is used both as the text height and as the base unit for every width,
            // height and offset below.
            var cellHeight = Math.Max(MinimumTextHeight, textHeight);
            var titleHeight = cellHeight * 1.2;
            var titleText = BuildTitleText(snapshot, renderOptions);
            var titleLineCount = TitleLineCount(titleText);
            // Moves the grid below the title, e.g. cellHeight 2.5 with a two-line title gives 2.5
            // × (1.2 + 2 × 1.45) = 10.25 units; with no title the grid starts at topLeft.Y.
            var tableTop = topLeft.Y - (titleLineCount == 0 ? 0 : (cellHeight * (1.2 + titleLineCount * 1.45)));
            var widths = BuildColumnWidths(snapshot, cellHeight);
            // Index 0 is the header row and index i+1 is data row i; the row loop below depends on
            // that offset.
            var rowHeights = BuildRowHeights(snapshot, cellHeight);
            var tableWidth = widths.Sum();

            var left = topLeft.X;
            var tableHeight = rowHeights.Sum();

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // The layer must exist before any entity is given its name, so it is ensured
                // before anything is drawn.
                EnsureLayer(transaction, database, TableLayerName, TableLayerColorIndex, true);
                var textStyleId = EnsureTextStyle(transaction, database, TableTextStyleName);

                if (!string.IsNullOrWhiteSpace(titleText))
                {
                    // The title is laid out across the full grid width, so it lines up with the
                    // table under it.
                    var titleLayout = QdCadTitleLayout.Build(left, topLeft.Y, topLeft.Z, tableWidth, titleHeight);
                    var titlePoint = titleLayout.Location;
                    created.Add(AppendText(transaction, modelSpace, titleText, new Point3d(titlePoint.X, titlePoint.Y, titlePoint.Z), titleHeight, titleLayout.Width, ToAttachmentPoint(titleLayout.Attachment), true, TableLayerName, textStyleId));
                }

                // Vertical rules: one at the left edge and one after each column, so n columns
                // give n+1 lines, each the full grid height.
                var currentX = left;
                AppendLine(transaction, modelSpace, created, new Point3d(currentX, tableTop, topLeft.Z), new Point3d(currentX, tableTop - tableHeight, topLeft.Z), TableLayerName);
                foreach (var width in widths)
                {
                    currentX += width;
                    AppendLine(transaction, modelSpace, created, new Point3d(currentX, tableTop, topLeft.Z), new Point3d(currentX, tableTop - tableHeight, topLeft.Z), TableLayerName);
                }

                // Horizontal rules: the top edge plus one after each row height, the header row
                // included.
                var currentY = tableTop;
                AppendLine(transaction, modelSpace, created, new Point3d(left, currentY, topLeft.Z), new Point3d(left + tableWidth, currentY, topLeft.Z), TableLayerName);
                foreach (var rowHeight in rowHeights)
                {
                    currentY -= rowHeight;
                    AppendLine(transaction, modelSpace, created, new Point3d(left, currentY, topLeft.Z), new Point3d(left + tableWidth, currentY, topLeft.Z), TableLayerName);
                }

                var rowTop = tableTop;
                // The header row passes the headers as its own values and false for underline, so
                // header cells never get underline segments.
                WriteRow(transaction, modelSpace, created, snapshot.Headers, snapshot.Headers, left, rowTop, topLeft.Z, rowHeights[0], widths, cellHeight, textStyleId, false);
                rowTop -= rowHeights[0];

                for (var rowIndex = 0; rowIndex < snapshot.Rows.Count; rowIndex++)
                {
                    var rowHeight = rowHeights[rowIndex + 1];
                    WriteRow(transaction, modelSpace, created, snapshot.Headers, snapshot.Rows[rowIndex], left, rowTop, topLeft.Z, rowHeight, widths, cellHeight, textStyleId, true);
                    rowTop -= rowHeight;
                }

                transaction.Commit();
                return created;
            }
        }

        /// <summary>
        /// Grid-free variant reached only from InsertTable, after the empty-snapshot check. Rows
        /// and column widths come from the handwrite formatter and layout helpers, not from the
        /// grid sizing methods.
        /// </summary>
        private static ObjectIdCollection InsertHandwriteList(
            Database database,
            Point3d topLeft,
            QdTableSnapshot snapshot,
            double textHeight,
            QdCadExportOptions options)
        {
            var created = new ObjectIdCollection();
            var cellHeight = Math.Max(MinimumTextHeight, textHeight);
            var titleHeight = cellHeight * 1.2;
            var titleText = BuildTitleText(snapshot, options);
            var titleLineCount = TitleLineCount(titleText);
            var listTop = topLeft.Y - (titleLineCount == 0 ? 0 : (cellHeight * (1.2 + titleLineCount * 1.45)));
            var rows = QdHandwriteRowFormatter.FormatCellRows(snapshot, options);
            var columnWidths = QdHandwriteLayout.BuildColumnWidths(rows, cellHeight);

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                EnsureLayer(transaction, database, TableLayerName, TableLayerColorIndex, true);
                var textStyleId = EnsureTextStyle(transaction, database, TableTextStyleName);

                if (!string.IsNullOrWhiteSpace(titleText))
                {
                    // Title width here uses raw character counts, not weighted occupancy; an empty
                    // split result defaults to 1.
                    var widestTitleLine = QdTableSnapshot.NormalizeLineBreaks(titleText).Split('\n').Select(line => line.Length).DefaultIfEmpty(1).Max();
                    // Example: a 20-character title at titleHeight 3 gives 20 × 3 × 0.8 = 48,
                    // which beats a 12-cell minimum of 30 when cellHeight is 2.5.
                    var titleWidth = Math.Max(cellHeight * 12, widestTitleLine * titleHeight * 0.8);
                    var titleLayout = QdCadTitleLayout.Build(topLeft.X, topLeft.Y, topLeft.Z, titleWidth, titleHeight);
                    var titlePoint = new Point3d(titleLayout.Location.X, titleLayout.Location.Y, titleLayout.Location.Z);
                    created.Add(AppendText(transaction, modelSpace, titleText, titlePoint, titleHeight, titleLayout.Width, ToAttachmentPoint(titleLayout.Attachment), true, TableLayerName, textStyleId));
                }

                var y = listTop;
                foreach (var row in rows)
                {
                    // Multi-line text is centred on the row anchor, so the anchor is first lowered
                    // by half the row's extra height to keep the text clear of the previous row.
                    var rowSpacing = HandwriteRowSpacing(row, cellHeight);
                    // Extra height above a single-line row; it is zero when rowSpacing equals the
                    // one-line value of 2.2 × cellHeight.
                    var multiLineExtra = rowSpacing - cellHeight * 1.1 * 2;
                    y -= multiLineExtra / 2;
                    WriteHandwriteRow(transaction, modelSpace, created, row, columnWidths, topLeft.X, y, topLeft.Z, cellHeight, TableLayerName, textStyleId);
                    // Total descent per row equals rowSpacing. Example, cellHeight 2.5 and three
                    // lines: spacing 13.2, extra 7.7, so the anchor drops 3.85 and then 9.35.
                    y -= rowSpacing - multiLineExtra / 2;
                }
                transaction.Commit();
                return created;
            }
        }

        /// <summary>
        /// Walks the cells left to right and advances x even past blank cells, so later cells stay
        /// in their columns. Cells beyond the width list get a fallback width of four text heights.
        /// </summary>
        private static void WriteHandwriteRow(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            QdHandwriteRow row,
            IReadOnlyList<double> columnWidths,
            double left,
            double y,
            double z,
            double textHeight,
            string layerName,
            ObjectId textStyleId)
        {
            var x = left;
            for (var index = 0; index < row.Cells.Count; index++)
            {
                if (!string.IsNullOrWhiteSpace(row.Cells[index].Text))
                {
                    var cell = row.Cells[index];
                    var width = index < columnWidths.Count ? columnWidths[index] : textHeight * 4;
                    // Right-aligned text is anchored a quarter text height inside the column's
                    // right edge; other text starts at the column's left edge.
                    var location = new Point3d(cell.RightAlign ? x + width - textHeight * 0.25 : x, y, z);
                    AppendHandwriteText(transaction, modelSpace, created, cell.Text, location, textHeight, layerName, textStyleId, cell.RightAlign);
                    if (cell.UnderlineSegments.Count > 0)
                    {
                        AppendHandwriteUnderline(transaction, modelSpace, created, cell.Text, location, z, textHeight, cell.RightAlign, cell.UnderlineSegments);
                    }
                }
                x += index < columnWidths.Count ? columnWidths[index] : textHeight * 4;
            }
        }

        /// <summary>
        /// Only cells flagged AffectsRowHeight count; with none, the row counts as one line. One
        /// line gives 2.2 × h, and each extra line adds 1.54 × h, e.g. h 2.5 gives 5.5 for one line
        /// and 9.35 for two.
        /// </summary>
        public static double HandwriteRowSpacing(QdHandwriteRow row, double textHeight)
        {
            var maxCellLines = row.Cells
                .Where(cell => cell.AffectsRowHeight)
                .Select(cell => QdTableSnapshot.NormalizeLineBreaks(cell.Text).Split('\n').Length)
                .DefaultIfEmpty(1)
                .Max();
            return textHeight * 1.1 * (2 + Math.Max(0, maxCellLines - 1) * 1.4);
        }

        private static string BuildTitleText(QdTableSnapshot snapshot, QdCadExportOptions options)
        {
            return QdCadTitleText.Build(snapshot, options);
        }

        /// <summary>
        /// Returns 0 for a null or whitespace title, which tells both insert paths to leave no gap
        /// above the content.
        /// </summary>
        private static int TitleLineCount(string titleText)
        {
            return string.IsNullOrWhiteSpace(titleText)
                ? 0
                : QdTableSnapshot.NormalizeLineBreaks(titleText).Split('\n').Length;
        }

        /// <summary>
        /// For each column takes the widest line, measured in occupancy units, across the header
        /// and all formatted cells; rows shorter than the column index count as empty. Headers must
        /// hold at least ColumnCount entries.
        /// </summary>
        public static IReadOnlyList<double> BuildColumnWidths(QdTableSnapshot snapshot, double textHeight)
        {
            var widths = new List<double>();
            for (var column = 0; column < snapshot.ColumnCount; column++)
            {
                var header = snapshot.Headers[column];
                IEnumerable<string> values = snapshot.Rows
                    .Select(row => column < row.Count ? FormatCellValueForCad(header, row[column]) : string.Empty);
                var maxCharacters = values.Concat(new[] { snapshot.Headers[column] })
                    .Select(value => QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Split('\n').Select(MeasureTextOccupancy).DefaultIfEmpty(0).Max())
                    .DefaultIfEmpty(0)
                    .Max();
                // Scales at 0.72 × h per unit plus 1.6 × h padding and clamps to between 3.2 × h
                // and 30 × h. Example: h 2.5 and 10 units give 18 + 4 = 22.
                widths.Add(Math.Max(textHeight * 3.2, Math.Min(textHeight * 30.0, maxCharacters * textHeight * 0.72 + textHeight * 1.6)));
            }
            return widths;
        }

        /// <summary>
        /// The header row always gets a fixed 1.8 × h, whatever its text. Each data row is sized by
        /// its tallest formatted cell.
        /// </summary>
        public static IReadOnlyList<double> BuildRowHeights(QdTableSnapshot snapshot, double textHeight)
        {
            var heights = new List<double> { textHeight * 1.8 };
            foreach (var row in snapshot.Rows)
            {
                var lineCount = row
                    .Select((value, index) => QdTableSnapshot.NormalizeLineBreaks(FormatCellValueForCad(index < snapshot.Headers.Count ? snapshot.Headers[index] : string.Empty, value)).Split('\n').Length)
                    .DefaultIfEmpty(1)
                    .Max();
                // One line gives 0.8h + 1.45h = 2.25h, above the 1.8h floor; two lines give 3.7h.
                // An empty row counts as one line.
                var height = Math.Max(textHeight * 1.8, textHeight * 0.8 + lineCount * textHeight * 1.45);
                // Single-line rows with a double-side label are made 30% taller; CellCenterYOffset
                // uses the same test, so text is raised only in rows that were enlarged.
                if (NeedsSingleLineDoubleSideBoost(snapshot.Headers, row))
                {
                    height *= 1.3;
                }
                heights.Add(height);
            }
            return heights;
        }

        /// <summary>
        /// Returns a tenth of the row height for boosted rows and 0 otherwise; WriteRow adds it to
        /// the cell's vertical centre.
        /// </summary>
        public static double CellCenterYOffset(
            IReadOnlyList<string> row,
            IReadOnlyList<string> headers,
            double rowHeight)
        {
            return NeedsSingleLineDoubleSideBoost(headers, row)
                ? rowHeight * 0.1
                : 0;
        }

        /// <summary>
        /// Wraps a value only when its header contains "编号" after whitespace is removed, and the
        /// value is a single line over 15 characters that contains a comma. Other values only have
        /// their line breaks normalized; null becomes empty.
        /// </summary>
        public static string FormatCellValueForCad(string header, string value)
        {
            var normalized = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty);
            return IsNumberHeader(header) && normalized.Length > 15 && !normalized.Contains('\n') && normalized.Contains(',')
                ? FormatNumberValueForCad(normalized)
                : normalized;
        }

        /// <summary>
        /// Applies the same length and comma test as above, without the header check, and trims the
        /// value first.
        /// </summary>
        public static string FormatNumberValueForCad(string value)
        {
            var normalized = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Trim();
            return normalized.Length > 15 && !normalized.Contains('\n') && normalized.Contains(',')
                ? WrapCommaSeparatedNumber(normalized)
                : normalized;
        }

        /// <summary>
        /// Loops over the headers, so columnWidths must have at least as many entries as headers,
        /// while missing values are drawn as empty cells. underline is false for the header row.
        /// </summary>
        private static void WriteRow(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            IReadOnlyList<string> headers,
            IReadOnlyList<string> values,
            double gridLeft,
            double rowTop,
            double z,
            double rowHeight,
            IReadOnlyList<double> columnWidths,
            double textHeight,
            ObjectId textStyleId,
            bool underline)
        {
            var left = gridLeft;
            for (var column = 0; column < headers.Count; column++)
            {
                var columnWidth = columnWidths[column];
                var value = column < values.Count ? values[column] : string.Empty;
                var formattedValue = FormatCellValueForCad(headers[column], value);
                var center = new Point3d(left + columnWidth / 2.0, rowTop - rowHeight / 2.0 + CellCenterYOffset(values, headers, rowHeight), z);
                AppendCellText(transaction, modelSpace, created, formattedValue, center, textHeight, TableLayerName, textStyleId);
                if (underline && QdCadCellFormatter.GetUnderlineKind(headers, values, column) != QdCellUnderlineKind.None)
                {
                    // Adds 0.6 × h to the estimated text half-width and caps it at 45% of the
                    // column width, so the underline stays inside its cell even for long text.
                    var estimatedHalfWidth = Math.Min(columnWidth * 0.45, EstimateTextHalfWidth(formattedValue, textHeight) + textHeight * 0.6);
                    var segments = QdCadCellFormatter.GetUnderlineSegments(headers, values, column);
                    AppendUnderline(transaction, modelSpace, created, center, z, estimatedHalfWidth, textHeight, segments);
                }
                left += columnWidth;
            }
        }

        /// <summary>
        /// The first segment sits 0.85 × h below the text centre and each later one 0.35 × h lower.
        /// Line styles are reread from the drawing on each call.
        /// </summary>
        private static void AppendUnderline(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            Point3d center,
            double z,
            double halfWidth,
            double textHeight,
            IReadOnlyList<QdUnderlineSegment> segments)
        {
            var firstY = center.Y - textHeight * 0.85;
            var styles = ReadJgLineStyles(transaction, modelSpace.Database);
            for (var index = 0; index < segments.Count; index++)
            {
                var y = firstY - index * textHeight * 0.35;
                var layerName = segments[index].ProcessingName;
                Point3d start = new Point3d(center.X - halfWidth, y, z);
                Point3d end = new Point3d(center.X + halfWidth, y, z);
                // A segment with no matching style, or whose styled append reports failure, falls
                // back to a plain line.
                if (!styles.TryGetValue(layerName, out var style) || !TryAppendStyledUnderline(transaction, modelSpace, created, start, end, style))
                {
                    // The fallback layer is named after the segment and created with colour 7; an
                    // existing layer keeps its colour because updateExistingColor is false.
                    EnsureLayer(transaction, modelSpace.Database, layerName, 7, false);
                    // The linetype is applied only if one with the segment's name exists; its
                    // scale follows the text height, e.g. h 3 gives 0.02.
                    AppendLine(transaction, modelSpace, created, new Point3d(center.X - halfWidth, y, z), new Point3d(center.X + halfWidth, y, z), layerName, layerName, textHeight / 150.0);
                }
            }
        }

        /// <summary>
        /// Reads text entries from an Xrecord stored under a fixed key in the named-objects
        /// dictionary. A missing key, a non-Xrecord entry, null data or an AutoCAD runtime
        /// exception gives an empty map, so every segment falls back.
        /// </summary>
        private static IReadOnlyDictionary<string, QdJgLineStyle> ReadJgLineStyles(
            Transaction transaction,
            Database database)
        {
            try
            {
                var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!namedObjects.Contains(QdJgLineStyles.DictionaryKey))
                {
                    return new Dictionary<string, QdJgLineStyle>();
                }

                var xrecord = transaction.GetObject(namedObjects.GetAt(QdJgLineStyles.DictionaryKey), OpenMode.ForRead) as Xrecord;
                if (xrecord?.Data == null)
                {
                    return new Dictionary<string, QdJgLineStyle>();
                }

                // The filtered sequence is lazy, so Parse runs inside the using block, while the
                // result buffer is still undisposed.
                using (var buffer = xrecord.Data)
                {
                    return QdJgLineStyles.Parse(
                        buffer.Cast<TypedValue>()
                            .Where(value => value.TypeCode == (int)DxfCode.Text)
                            .Select(value => Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? string.Empty));
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return new Dictionary<string, QdJgLineStyle>();
            }
        }

        /// <summary>
        /// Measures only the first line, with size suffix marks stripped, and adds 0.25 × h of
        /// padding. The centre is placed one half-width to the right of a left anchor or to the
        /// left of a right anchor, so the line starts at the anchor and covers the text.
        /// </summary>
        private static void AppendHandwriteUnderline(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            string value,
            Point3d location,
            double z,
            double textHeight,
            bool rightAlign,
            IReadOnlyList<QdUnderlineSegment> segments)
        {
            var referenceText = StripHandwriteSizeSuffix(QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Split('\n').FirstOrDefault() ?? string.Empty);
            var halfWidth = EstimateTextHalfWidth(referenceText, textHeight) + textHeight * 0.25;
            var center = new Point3d(rightAlign ? location.X - halfWidth : location.X + halfWidth, location.Y, z);
            AppendUnderline(transaction, modelSpace, created, center, z, halfWidth, textHeight, segments);
        }

        private static string StripHandwriteSizeSuffix(string value)
        {
            // Removes trailing ×, ＝ and = characters, then trailing whitespace. Example: "1200 ×"
            // loses the × first, then the space, giving "1200".
            return (value ?? string.Empty).TrimEnd('×', '＝', '=').TrimEnd();
        }

        /// <summary>
        /// Returns half of the widest line at 0.36 × h per unit, half the 0.72 used for column
        /// widths. Example: "AB中" is 4 units, so h 2.5 gives 3.6.
        /// </summary>
        private static double EstimateTextHalfWidth(string value, double textHeight)
        {
            var lineLength = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Split('\n').Select(MeasureTextOccupancy).DefaultIfEmpty(0).Max();
            return lineLength * textHeight * 0.36;
        }

        /// <summary>
        /// Returns false as soon as any formatted cell spans several lines, number wrapping
        /// included. Otherwise returns true only if a column whose header contains "加工说明" holds a
        /// double-side label.
        /// </summary>
        private static bool NeedsSingleLineDoubleSideBoost(IReadOnlyList<string> headers, IReadOnlyList<string> row)
        {
            // This loop indexes headers with a bounds check, since a row may have more values than
            // there are headers.
            for (var index = 0; index < row.Count; index++)
            {
                if (QdTableSnapshot.NormalizeLineBreaks(FormatCellValueForCad(index < headers.Count ? headers[index] : string.Empty, row[index] ?? string.Empty)).Contains('\n'))
                {
                    return false;
                }
            }
            for (var index = 0; index < headers.Count && index < row.Count; index++)
            {
                if (NormalizeHeader(headers[index]).Contains("加工说明") && HasDoubleSideLabel(row[index]))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks only the first ASCII '(' on each line and the first ')' after it. Example:
        /// "A(双长)" matches, while "(x)(双高)" does not, because only "x" is inspected.
        /// </summary>
        private static bool HasDoubleSideLabel(string value)
        {
            foreach (var line in QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Split('\n'))
            {
                var start = line.IndexOf('(');
                var end = start < 0 ? -1 : line.IndexOf(')', start + 1);
                if (end > start)
                {
                    var processing = line.Substring(start + 1, end - start - 1);
                    if (processing.Contains("双长") || processing.Contains("双高"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Splits on commas and keeps each comma on the token before it, then packs tokens
        /// greedily. A new line starts only when the current line is non-empty, already at least 10
        /// characters, and adding the token would exceed 20; a single token over 20 characters
        /// stays whole.
        /// </summary>
        private static string WrapCommaSeparatedNumber(string value)
        {
            var parts = value.Split(',');
            var lines = new List<string>();
            var current = string.Empty;
            for (var index = 0; index < parts.Length; index++)
            {
                var token = parts[index] + (index < parts.Length - 1 ? "," : string.Empty);
                // Example: "1001,1002,1003,1004,1005" packs four "100x," tokens into exactly 20
                // characters, and adding "1005" would reach 24, so the result is
                // "1001,1002,1003,1004," plus "1005" on a new line.
                if (current.Length > 0 && current.Length + token.Length > 20 && current.Length >= 10)
                {
                    lines.Add(current);
                    current = token;
                }
                else
                {
                    current += token;
                }
            }
            if (current.Length > 0)
            {
                lines.Add(current);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Weights characters by width: whitespace 0.5, ASCII 1, anything above 127 is 2. Each
        /// UTF-16 unit counts separately, so a surrogate pair counts 4.
        /// </summary>
        private static double MeasureTextOccupancy(string value)
        {
            var total = 0.0;
            var text = value ?? string.Empty;
            for (var index = 0; index < text.Length; index++)
            {
                var character = text[index];
                if (char.IsWhiteSpace(character))
                {
                    total += 0.5;
                }
                else if (character <= 127)
                {
                    total += 1.0;
                }
                else
                {
                    total += 2.0;
                }
            }
            return total;
        }

        private static bool IsNumberHeader(string header)
        {
            return NormalizeHeader(header).Contains("编号");
        }

        /// <summary>
        /// Removes all whitespace, so headers with spaces inside them still match the substring
        /// tests.
        /// </summary>
        private static string NormalizeHeader(string header)
        {
            return new string((header ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        /// <summary>
        /// Emits one centred DBText per line, 1.45 × h apart, with the block centred on center.
        /// Example: three lines put the first at center.Y + 1.45h and the last at center.Y − 1.45h.
        /// </summary>
        private static void AppendCellText(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            string value,
            Point3d center,
            double textHeight,
            string layerName,
            ObjectId textStyleId)
        {
            var lines = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Split('\n');
            var lineSpacing = textHeight * 1.45;
            var firstY = center.Y + (lines.Length - 1) * lineSpacing / 2.0;
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var lineCenter = new Point3d(center.X, firstY - lineIndex * lineSpacing, center.Z);
                var text = new DBText
                {
                    TextString = lines[lineIndex],
                    Height = textHeight,
                    HorizontalMode = TextHorizontalMode.TextCenter,
                    VerticalMode = TextVerticalMode.TextVerticalMid,
                    AlignmentPoint = lineCenter,
                    Position = lineCenter,
                    Layer = layerName,
                    TextStyleId = textStyleId
                };
                created.Add(AppendEntity(transaction, modelSpace, text));
            }
        }

        /// <summary>
        /// Draws one top-left-anchored DBText, with line breaks replaced by spaces so the value
        /// stays on a single line.
        /// </summary>
        private static void AppendLeftText(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            string value,
            Point3d location,
            double textHeight,
            string layerName,
            ObjectId textStyleId)
        {
            var text = new DBText
            {
                TextString = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Replace("\n", " "),
                Height = textHeight,
                HorizontalMode = TextHorizontalMode.TextLeft,
                VerticalMode = TextVerticalMode.TextTop,
                AlignmentPoint = location,
                Position = location,
                Layer = layerName,
                TextStyleId = textStyleId
            };
            created.Add(AppendEntity(transaction, modelSpace, text));
        }

        private static void AppendHandwriteText(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            string value,
            Point3d location,
            double textHeight,
            string layerName,
            ObjectId textStyleId,
            bool rightAlign)
        {
            var lines = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Split('\n');
            var lineSpacing = textHeight * 1.5;
            var firstOffset = (lines.Length - 1) * lineSpacing / 2;
            for (var index = 0; index < lines.Length; index++)
            {
                var lineLocation = new Point3d(location.X, location.Y + firstOffset - index * lineSpacing, location.Z);
                var text = new DBText
                {
                    TextString = lines[index],
                    Height = textHeight,
                    HorizontalMode = rightAlign ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft,
                    VerticalMode = TextVerticalMode.TextVerticalMid,
                    AlignmentPoint = lineLocation,
                    Position = lineLocation,
                    Layer = layerName,
                    TextStyleId = textStyleId
                };
                created.Add(AppendEntity(transaction, modelSpace, text));
            }
        }

        /// <summary>
        /// Multi-line values become one MText, with "\P" paragraph breaks, wrapped to width and
        /// placed by the given attachment. Single lines become a DBText: TopLeft maps to left/top
        /// justification and anything else to centred. The title flag only narrows single-line
        /// text, to a 0.95 width factor.
        /// </summary>
        private static ObjectId AppendText(
            Transaction transaction,
            BlockTableRecord modelSpace,
            string value,
            Point3d location,
            double textHeight,
            double width,
            AttachmentPoint attachment,
            bool title,
            string layerName,
            ObjectId textStyleId)
        {
            var normalized = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty);
            if (normalized.Contains('\n'))
            {
                var mText = new MText
                {
                    Contents = normalized.Replace("\n", "\\P"),
                    Location = location,
                    TextHeight = textHeight,
                    Width = width,
                    Attachment = attachment,
                    Layer = layerName,
                    TextStyleId = textStyleId
                };
                return AppendEntity(transaction, modelSpace, mText);
            }

            var topLeft = attachment == AttachmentPoint.TopLeft;
            var dbText = new DBText
            {
                TextString = normalized,
                Height = textHeight,
                HorizontalMode = topLeft ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextCenter,
                VerticalMode = topLeft ? TextVerticalMode.TextTop : TextVerticalMode.TextVerticalMid,
                AlignmentPoint = location,
                Position = location,
                Layer = layerName,
                TextStyleId = textStyleId
            };
            if (title)
            {
                dbText.WidthFactor = 0.95;
            }
            return AppendEntity(transaction, modelSpace, dbText);
        }

        /// <summary>
        /// Exact, case-sensitive match on "TopLeft"; any other string, null included, maps to
        /// MiddleCenter.
        /// </summary>
        private static AttachmentPoint ToAttachmentPoint(string attachment)
        {
            return string.Equals(attachment, "TopLeft", StringComparison.Ordinal)
                ? AttachmentPoint.TopLeft
                : AttachmentPoint.MiddleCenter;
        }

        /// <summary>
        /// Without a linetype name, or when the named linetype is absent from the drawing, the line
        /// keeps its default linetype. A scale that is null, zero or negative is ignored.
        /// </summary>
        private static void AppendLine(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            Point3d start,
            Point3d end,
            string layerName,
            string lineTypeName = null,
            double? lineTypeScale = null)
        {
            var line = new Line(start, end) { Layer = layerName };
            if (!string.IsNullOrWhiteSpace(lineTypeName))
            {
                if (LinetypeExists(transaction, modelSpace.Database, lineTypeName))
                {
                    line.Linetype = lineTypeName;
                }
            }
            if (lineTypeScale.HasValue && lineTypeScale.Value > 0)
            {
                line.LinetypeScale = lineTypeScale.Value;
            }
            created.Add(AppendEntity(transaction, modelSpace, line));
        }

        /// <summary>
        /// Appends the entity to model space and registers it with the transaction, so it is saved
        /// on commit; returns its new id.
        /// </summary>
        private static ObjectId AppendEntity(Transaction transaction, BlockTableRecord modelSpace, Entity entity)
        {
            var id = modelSpace.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
            return id;
        }

        /// <summary>
        /// An existing layer is recoloured only when updateExistingColor is true, and its other
        /// properties are left alone. A missing layer is added after upgrading the table to write
        /// mode.
        /// </summary>
        private static void EnsureLayer(Transaction transaction, Database database, string layerName, short colorIndex, bool updateExistingColor = false)
        {
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName))
            {
                if (updateExistingColor)
                {
                    var existingLayer = (LayerTableRecord)transaction.GetObject(layerTable[layerName], OpenMode.ForWrite);
                    existingLayer.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                }
                return;
            }

            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord { Name = layerName, Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex) };
            layerTable.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// Returns an existing style unchanged even if its font differs; otherwise creates it with
        /// the given font file and a 0.8 horizontal scale.
        /// </summary>
        private static ObjectId EnsureTextStyle(Transaction transaction, Database database, string styleName)
        {
            var table = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
            if (table.Has(styleName))
            {
                return table[styleName];
            }

            table.UpgradeOpen();
            var record = new TextStyleTableRecord
            {
                Name = styleName,
                FileName = "宋体.ttf",
                XScale = 0.8
            };
            var id = table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// Checks the drawing's linetype table by name; AppendLine uses it to decide whether to
        /// apply a linetype.
        /// </summary>
        private static bool LinetypeExists(Transaction transaction, Database database, string lineTypeName)
        {
            return ((LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead)).Has(lineTypeName);
        }
    }
}
