/*
 * Describes the cells and rows of a handwritten table export and sizes its columns from text
 * length alone. QdHandwriteCell and QdHandwriteRow hold the text, alignment, row-height and
 * underline settings, while QdHandwriteLayout reads only the rows and a text height, with no
 * drawing access, to give one width per column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TortaRia.QdBrowser
{
    public sealed class QdHandwriteCell
    {
        public QdHandwriteCell(string text, bool rightAlign = false,
            bool affectsRowHeight = false, IReadOnlyList<QdUnderlineSegment> underlineSegments = null)
        {
            Text = text ?? string.Empty;
            RightAlign = rightAlign;
            AffectsRowHeight = affectsRowHeight;
            // Underline segments are copied into an array and null becomes empty, so the cell does
            // not change when the caller's list does.
            UnderlineSegments = underlineSegments?.ToArray() ?? Array.Empty<QdUnderlineSegment>();
        }

        public string Text { get; }
        public bool RightAlign { get; }
        public bool AffectsRowHeight { get; }
        public IReadOnlyList<QdUnderlineSegment> UnderlineSegments { get; }
    }

    public sealed class QdHandwriteRow
    {
        public QdHandwriteRow(IEnumerable<QdHandwriteCell> cells, bool isSummarySection = false)
        {
            Cells = cells.ToArray();
            IsSummarySection = isSummarySection;
        }

        public IReadOnlyList<QdHandwriteCell> Cells { get; }
        public bool IsSummarySection { get; }
    }

    /// <summary>Pure column sizing of the handwritten table.</summary>
    public static class QdHandwriteLayout
    {
        /// <summary>
        /// Gives one width per column up to the widest row; each width fits the longest line in
        /// that column at 0.75 text heights per character plus 0.8 of padding. Example: text height
        /// 3.5 and a longest line of 10 characters give 26.25 + 2.8 = 29.05, above the 7.7 minimum.
        /// </summary>
        public static IReadOnlyList<double> BuildColumnWidths(
            IReadOnlyList<QdHandwriteRow> rows, double textHeight)
        {
            int columns = rows.Select(row => row.Cells.Count).DefaultIfEmpty(0).Max();
            bool hasSummarySection = rows.Any(row => row.IsSummarySection);
            var widths = new List<double>();
            for (int column = 0; column < columns; column++)
            {
                int lineLength = rows.Where(row => column < row.Cells.Count).Select(row =>
                    QdTableSnapshot.NormalizeLineBreaks(row.Cells[column].Text)
                        .Split(new[] { '\n' }).Select(line => line.Length).DefaultIfEmpty(1).Max())
                        .DefaultIfEmpty(1).Max();
                double minimumWidth = SummaryMinimumWidth(column, textHeight, hasSummarySection);
                widths.Add(Math.Max(minimumWidth, lineLength * textHeight * 0.75 + textHeight * 0.8));
            }
            return widths;
        }

        /// <summary>
        /// A summary section anywhere widens the first three columns to at least 8, 5 and 4 text
        /// heights; every other column keeps the 2.2 minimum.
        /// </summary>
        private static double SummaryMinimumWidth(
            int column, double textHeight, bool hasSummarySection)
        {
            if (!hasSummarySection)
            {
                return textHeight * 2.2;
            }
            switch (column)
            {
                case 0: return textHeight * 8.0;
                case 1: return textHeight * 5.0;
                case 2: return textHeight * 4.0;
                default: return textHeight * 2.2;
            }
        }
    }
}
