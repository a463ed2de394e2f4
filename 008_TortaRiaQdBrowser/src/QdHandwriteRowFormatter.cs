/*
 * Turns a table snapshot into handwriting rows, one list of cells per row. FormatCellRows walks
 * the snapshot rows in order and skips rows that repeat the header text. Data rows become cells of
 * the form "number∶ length× height× thickness＝ count"; rows without a number or size are flattened
 * into free text. The first summary row either ends the output, when summaries are off, or starts
 * a summary section in which every later row is copied as raw text. FormatRows joins each row's
 * non-blank cell texts with single spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdBrowser
{
    /// <summary>Formats table snapshot rows as handwriting dimension lines.</summary>
    public static class QdHandwriteRowFormatter
    {
        public static IReadOnlyList<string> FormatRows(QdTableSnapshot snapshot, QdCadExportOptions options)
        {
            return FormatCellRows(snapshot, options)
                .Select(row => string.Join(" ", row.Cells.Select(cell => cell.Text).Where(text => !string.IsNullOrWhiteSpace(text))))
                .ToArray();
        }

        public static IReadOnlyList<QdHandwriteRow> FormatCellRows(QdTableSnapshot snapshot, QdCadExportOptions options)
        {
            var exportOptions = options ?? QdCadExportOptions.Default;
            var rows = new List<QdHandwriteRow>();
            // Computed once for the whole table. It decides whether height ends with × or ＝ and
            // whether a thickness cell is added to each data row.
            var hasThickness = HasColumn(snapshot.Headers, "厚");
            // Once set, the flag stays set for every later row, so those rows skip the header and
            // data checks even if they look like data.
            var summarySection = false;
            foreach (var raw in snapshot.Rows)
            {
                if (summarySection)
                {
                    var summary = FormatRawRow(raw);
                    // A summary-section row is kept only if at least one of its cells has
                    // non-blank text.
                    if (summary.Cells.Any(cell => !string.IsNullOrWhiteSpace(cell.Text))) rows.Add(summary);
                    continue;
                }
                if (IsHeaderRow(snapshot.Headers, raw)) continue;
                if (IsSummaryRow(raw))
                {
                    // With summaries disabled, the first summary row and every row after it are
                    // dropped, not only the summary row itself.
                    if (!exportOptions.ShowHandwriteSummary) break;
                    summarySection = true;
                    var row = FormatRawRow(raw);
                    if (row.Cells.Any(cell => !string.IsNullOrWhiteSpace(cell.Text))) rows.Add(row);
                    continue;
                }
                var formatted = FormatCellRow(snapshot.Headers, raw, exportOptions, hasThickness);
                // A data row whose cells were all blank yields no cells and is not added.
                if (formatted.Cells.Count > 0) rows.Add(formatted);
            }
            return rows;
        }

        private static QdHandwriteRow FormatCellRow(
            IReadOnlyList<string> headers,
            IReadOnlyList<string> row,
            QdCadExportOptions options,
            bool hasThickness)
        {
            // Columns are found by substring match on the headers, and the first header containing
            // the token wins. A missing column gives -1, which Cell turns into an empty string.
            var cellIndex = CellIndex(headers, "编");
            var lengthIndex = CellIndex(headers, "长");
            var heightIndex = CellIndex(headers, "高");
            var thicknessIndex = CellIndex(headers, "厚");
            var countIndex = CellIndex(headers, "数");
            var processingIndex = CellIndex(headers, "加工说明");
            var number = Cell(row, cellIndex);
            var length = Cell(row, lengthIndex);
            var height = Cell(row, heightIndex);
            var thickness = Cell(row, thicknessIndex);
            var count = Cell(row, countIndex);
            var processing = Cell(row, processingIndex);
            // A row with no number, or with neither length nor height, is not treated as a
            // dimension line. Its non-blank cells are each flattened onto one line and kept in
            // their original order.
            if (string.IsNullOrWhiteSpace(number) || (string.IsNullOrWhiteSpace(length) && string.IsNullOrWhiteSpace(height)))
            {
                return new QdHandwriteRow(
                    row.Where(value => !string.IsNullOrWhiteSpace(value))
                       .Select(value => new QdHandwriteCell(QdTableSnapshot.NormalizeLineBreaks(value).Replace("\n", " ").Trim(), false, false, null)),
                    false);
            }

            var cells = new List<QdHandwriteCell>();
            // For example, number "A1", length "1200", height "600", no thickness column and count
            // "2" give "A1∶", "1200×", "600＝", "2". With NumberAfter set they give "1200×",
            // "600＝", "2", ">A1". The leading number is right-aligned; both number cells affect
            // row height.
            if (!options.NumberAfter) AddCell(cells, SuffixIfNotEmpty(NormalizeKeepLineBreaks(number), "∶"), true, true);
            AddCell(cells, SuffixIfNotEmpty(length, "×"), underlineSegments: UnderlineSegments(headers, row, lengthIndex));
            AddCell(cells, SuffixIfNotEmpty(height, hasThickness ? "×" : "＝"), underlineSegments: UnderlineSegments(headers, row, heightIndex));
            if (hasThickness) AddCell(cells, SuffixIfNotEmpty(thickness, "＝"), underlineSegments: null);
            AddCell(cells, count);
            if (options.NumberAfter) AddCell(cells, PrefixIfNotEmpty(">", NormalizeKeepLineBreaks(number)), false, true);
            // Processing text is appended only when the number comes first; with NumberAfter it is
            // never shown.
            if (options.ShowHandwriteProcessing && !options.NumberAfter && !string.IsNullOrWhiteSpace(processing))
                AddCell(cells, QdTableSnapshot.NormalizeLineBreaks(processing).Replace("\n", " "));
            return new QdHandwriteRow(cells, false);
        }

        /// <summary>
        /// Unlike the free-text path in FormatCellRow, blank cells are kept as empty text here, so
        /// column positions are preserved. The true flag marks the row as raw.
        /// </summary>
        private static QdHandwriteRow FormatRawRow(IReadOnlyList<string> row)
        {
            return new QdHandwriteRow(
                row.Select(value => new QdHandwriteCell(QdTableSnapshot.NormalizeLineBreaks(value).Replace("\n", " ").Trim(), false, false, null)),
                true);
        }

        /// <summary>
        /// A row is a summary if any cell contains 合计 or 总 anywhere in its text, so a single 总
        /// inside a longer value is enough.
        /// </summary>
        private static bool IsSummaryRow(IReadOnlyList<string> row)
        {
            return row.Any(value => {
                var text = value ?? string.Empty;
                return text.IndexOf("合计", StringComparison.Ordinal) >= 0 || text.IndexOf("总", StringComparison.Ordinal) >= 0;
            });
        }

        /// <summary>
        /// Cells are compared position by position after all whitespace is removed. At least min(4,
        /// overlap) must match, and blank header cells never count. With six columns, four matches
        /// suffice; with three overlapping columns, all three must match.
        /// </summary>
        private static bool IsHeaderRow(IReadOnlyList<string> headers, IReadOnlyList<string> row)
        {
            if (headers.Count == 0 || row.Count == 0) return false;
            var count = Math.Min(headers.Count, row.Count);
            var same = 0;
            for (var i = 0; i < count; i++)
            {
                var header = NormalizeHeader(headers[i]);
                var value = NormalizeHeader(row[i]);
                if (header.Length > 0 && string.Equals(header, value, StringComparison.Ordinal)) same++;
            }
            return same >= Math.Min(4, count);
        }

        private static bool HasColumn(IReadOnlyList<string> headers, string headerToken)
        {
            return headers.Any(header => (header ?? string.Empty).IndexOf(headerToken, StringComparison.Ordinal) >= 0);
        }

        private static int CellIndex(IReadOnlyList<string> headers, string headerToken)
        {
            for (var i = 0; i < headers.Count; i++)
            {
                if ((headers[i] ?? string.Empty).IndexOf(headerToken, StringComparison.Ordinal) >= 0) return i;
            }
            return -1;
        }

        private static string Cell(IReadOnlyList<string> row, int index)
        {
            // Negative or out-of-range indexes and null cells all read as an empty string.
            return index < 0 || index >= row.Count ? string.Empty : (row[index] ?? string.Empty);
        }

        private static IReadOnlyList<QdUnderlineSegment> UnderlineSegments(
            IReadOnlyList<string> headers,
            IReadOnlyList<string> row,
            int index)
        {
            return index < 0 ? Array.Empty<QdUnderlineSegment>() : QdCadCellFormatter.GetUnderlineSegments(headers, row, index);
        }

        private static void AddCell(
            List<QdHandwriteCell> cells,
            string value,
            bool rightAlign = false,
            bool affectsRowHeight = false,
            IReadOnlyList<QdUnderlineSegment>? underlineSegments = null)
        {
            // Blank values add no cell, so a missing field leaves no gap or stray separator.
            if (!string.IsNullOrWhiteSpace(value)) cells.Add(new QdHandwriteCell(value.Trim(), rightAlign, affectsRowHeight, underlineSegments));
        }

        private static string PrefixIfNotEmpty(string prefix, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : prefix + value.Trim();
        }

        private static string SuffixIfNotEmpty(string value, string suffix)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim() + suffix;
        }

        private static string NormalizeKeepLineBreaks(string value)
        {
            return QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Trim();
        }

        private static string NormalizeHeader(string value)
        {
            // All whitespace is stripped, including inside the text, so "长 度" and "长度" compare
            // equal.
            return new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }
    }
}
