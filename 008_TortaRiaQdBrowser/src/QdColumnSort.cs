/*
 * Sorts table rows by one column while keeping summary rows at the end and sticky strip rows
 * attached to the row before them. Rows before the summary region are grouped into blocks, each
 * headed by an ordinary row. Blocks are ordered by their head's key, using numeric comparison when
 * both keys parse and natural order otherwise, and ties keep the original order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public static class QdColumnSort
    {
        public static List<QdRecord> Sort(
            IReadOnlyList<QdRecord> rows,
            Func<QdRecord, string> value,
            bool descending,
            bool stickyGroupedByMaterial)
        {
            // The summary region starts at the first summary row that is not a sticky strip, and
            // it keeps its order; if there is none, every row takes part in sorting.
            int summaryStart = rows.Count;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rows[i].IsSummary || rows[i].IsStickyStrip) continue;
                summaryStart = i;
                break;
            }

            var blocks = new List<List<QdRecord>>();
            for (int i = 0; i < summaryStart; i++)
            {
                QdRecord row = rows[i];
                // Compares against the head of the last block, not the last row, so a run of
                // sticky strips all attach to the same ordinary row.
                QdRecord previous = blocks.Count == 0 ? null : blocks[blocks.Count - 1][0];
                // With material grouping, strips must match the head's material exactly. For
                // example, A(X), S1(X), S2(Y) gives the blocks [A, S1] and [S2].
                bool continueStickyBlock = row.IsStickyStrip
                    && previous != null
                    && !previous.IsStickyStrip
                    && (!stickyGroupedByMaterial
                        || StringComparer.Ordinal.Equals(previous.Material, row.Material));
                if (continueStickyBlock)
                {
                    blocks[blocks.Count - 1].Add(row);
                }
                else
                {
                    blocks.Add(new List<QdRecord> { row });
                }
            }

            // Ordering by the original index as well makes the sort stable on equal keys; a null
            // key counts as empty.
            var sortedRows = blocks
                .Select((block, index) => new { Block = block, Index = index, Key = value(block[0]) ?? string.Empty })
                .OrderBy(item => item.Key, new ValueComparer(descending))
                .ThenBy(item => item.Index)
                .SelectMany(item => item.Block)
                .ToList();
            sortedRows.AddRange(rows.Skip(summaryStart));
            return sortedRows;
        }

        private sealed class ValueComparer : IComparer<string>
        {
            private readonly bool descending;

            public ValueComparer(bool descending)
            {
                this.descending = descending;
            }

            /// <summary>
            /// Empty keys are returned before the direction is applied, so they always sort last.
            /// "10" and "9" compare as numbers, so 10 comes after 9.
            /// </summary>
            public int Compare(string x, string y)
            {
                x = (x ?? string.Empty).Trim();
                y = (y ?? string.Empty).Trim();
                bool xEmpty = x.Length == 0;
                bool yEmpty = y.Length == 0;
                if (xEmpty || yEmpty)
                {
                    if (xEmpty == yEmpty) return 0;
                    return xEmpty ? 1 : -1;
                }

                int result;
                if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
                    && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out double right))
                {
                    result = left.CompareTo(right);
                }
                else
                {
                    result = QdRowOrder.CompareNatural(x, y);
                }

                return descending ? -result : result;
            }
        }
    }
}
