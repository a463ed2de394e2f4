/*
 * Holds a text-only copy of a table: title, optional header note, header row and cell rows.
 * FromRecords evaluates each column's getter against each record up front, so the snapshot's rows
 * are fixed once it is built. Every string is null-coalesced to empty, and every line break is
 * reduced to a single \n.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public sealed class QdTableSnapshot
    {
        public QdTableSnapshot(
            string title,
            IReadOnlyList<string> headers,
            IReadOnlyList<IReadOnlyList<string>> rows,
            string headerNote = "")
        {
            Title = NormalizeLineBreaks(title ?? string.Empty);
            HeaderNote = NormalizeLineBreaks(headerNote ?? string.Empty);
            Headers = headers
                .Select(header => NormalizeLineBreaks(header ?? string.Empty))
                .ToArray();
            Rows = rows
                .Select(row => row
                    .Select(value => NormalizeLineBreaks(value ?? string.Empty))
                    .ToArray())
                .ToArray();
        }

        public string Title { get; }

        public string HeaderNote { get; }

        public IReadOnlyList<string> Headers { get; }

        public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

        public int ColumnCount => Headers.Count;

        /// <summary>
        /// Depends on headers alone, so a snapshot with rows but no headers still counts as empty.
        /// </summary>
        public bool IsEmpty => Headers.Count == 0;

        public static QdTableSnapshot FromRecords(
            string title,
            IEnumerable<QdTableColumn> columns,
            IEnumerable<QdRecord> records,
            string headerNote = "")
        {
            var columnList = columns.ToList();
            IReadOnlyList<string>[] rows = records
                .Select(record => columnList
                    .Select(column => column.GetValue(record))
                    .ToArray())
                .ToArray();

            return new QdTableSnapshot(
                title,
                columnList.Select(column => column.HeaderText).ToArray(),
                rows,
                headerNote);
        }

        /// <summary>
        /// Turns literal \\P and \P markers and CR or CRLF endings into \n, then collapses runs of
        /// newlines, so "a\P\Pb" becomes "a\nb".
        /// </summary>
        public static string NormalizeLineBreaks(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // \\P is replaced first; otherwise its trailing \P would be matched and leave a stray
            // backslash.
            string normalized = value
                .Replace("\\\\P", "\n")
                .Replace("\\P", "\n")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
            while (normalized.Contains("\n\n"))
            {
                normalized = normalized.Replace("\n\n", "\n");
            }
            return normalized;
        }
    }
}
