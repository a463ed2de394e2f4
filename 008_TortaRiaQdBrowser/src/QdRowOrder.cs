/*
 * Orders QdRecord lists in two ways: by a natural number key, or by grouping fields that the user
 * turns on and that are compared through their GBK byte encoding. In the natural key, runs of
 * digits compare by numeric value and every other character compares by its character code.
 * SortByNumber and CompareNatural both use NumberTokens and TokenComparer, so a list sort and a
 * single comparison agree. Both sorts use each row's original position as the last key, so rows
 * with equal keys stay in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TortaRia.QdBrowser;

public static class QdRowOrder
{
    /// <summary>
    /// Each record's token key is computed once, and the index tie-break keeps equal-numbered
    /// records in their input order.
    /// </summary>
    public static List<QdRecord> SortByNumber(IEnumerable<QdRecord> records)
    {
        return records
            .Select((record, index) => new { Record = record, Index = index, Key = NumberTokens(record.Number) })
            .OrderBy(item => item.Key, TokenComparer.Instance)
            .ThenBy(item => item.Index)
            .Select(item => item.Record)
            .ToList();
    }

    /// <summary>
    /// Enabled fields are applied in a fixed order: box number, then location, then material. The
    /// first enabled field starts the ordering and later ones only break its ties. Null fields sort
    /// as empty strings.
    /// </summary>
    public static List<QdRecord> GroupRows(IReadOnlyList<QdRecord> rows, QdRowOrderOptions options)
    {
        IOrderedEnumerable<(QdRecord Record, int Index)>? orderedRows = null;
        var indexedRows = rows.Select((record, index) => (Record: record, Index: index)).ToList();
        var gbkComparer = GbkStringComparer.Instance;

        if (options.ByBoxNo)
        {
            orderedRows = indexedRows.OrderBy(item => item.Record.BoxNo ?? string.Empty, gbkComparer);
        }

        if (options.ByLocation)
        {
            orderedRows = orderedRows == null
                ? indexedRows.OrderBy(item => item.Record.Location ?? string.Empty, gbkComparer)
                : orderedRows.ThenBy(item => item.Record.Location ?? string.Empty, gbkComparer);
        }

        if (options.ByMaterial)
        {
            orderedRows = orderedRows == null
                ? indexedRows.OrderBy(item => item.Record.Material ?? string.Empty, gbkComparer)
                : orderedRows.ThenBy(item => item.Record.Material ?? string.Empty, gbkComparer);
        }

        // With no field enabled, the rows come back in input order as a new list; otherwise the
        // original position settles any remaining ties.
        return orderedRows == null
            ? rows.ToList()
            : orderedRows.ThenBy(item => item.Index).Select(item => item.Record).ToList();
    }

    public static int CompareNatural(string? x, string? y)
    {
        return TokenComparer.Instance.Compare(NumberTokens(x), NumberTokens(y));
    }

    /// <summary>
    /// The text is trimmed, then each run of digits becomes one number and every other character
    /// becomes its character code. For example, "A10-2" gives [65, 10, 45, 2], so "A2" sorts before
    /// "A10".
    /// </summary>
    private static double[] NumberTokens(string? number)
    {
        var text = (number ?? string.Empty).Trim();
        var tokens = new List<double>();
        for (var index = 0; index < text.Length;)
        {
            if (text[index] >= '0' && text[index] <= '9')
            {
                var start = index;
                while (index < text.Length && text[index] >= '0' && text[index] <= '9')
                {
                    index++;
                }

                tokens.Add(double.Parse(text.Substring(start, index - start), CultureInfo.InvariantCulture));
                continue;
            }

            tokens.Add(text[index]);
            index++;
        }

        return tokens.ToArray();
    }

    private sealed class TokenComparer : IComparer<double[]>
    {
        public static readonly TokenComparer Instance = new TokenComparer();

        /// <summary>
        /// Compares element by element; when one key is a prefix of the other, the shorter one
        /// sorts first, and null counts as empty.
        /// </summary>
        public int Compare(double[]? x, double[]? y)
        {
            x ??= Array.Empty<double>();
            y ??= Array.Empty<double>();
            var length = Math.Min(x.Length, y.Length);
            for (var index = 0; index < length; index++)
            {
                var compare = x[index].CompareTo(y[index]);
                if (compare != 0)
                {
                    return compare;
                }
            }

            return x.Length.CompareTo(y.Length);
        }
    }

    private sealed class GbkStringComparer : IComparer<string>
    {
        public static readonly GbkStringComparer Instance = new GbkStringComparer();
        /// <summary>
        /// The encoding is looked up once per comparer; when it is null, every comparison falls
        /// back to ordinal order.
        /// </summary>
        private readonly Encoding? encoding = QdModelJsonReader.TryGetGbkEncoding();

        public int Compare(string? x, string? y)
        {
            x ??= string.Empty;
            y ??= string.Empty;
            if (encoding == null)
            {
                return StringComparer.Ordinal.Compare(x, y);
            }

            // Bytes compare unsigned, one at a time, and a shorter prefix sorts first.
            var xb = encoding.GetBytes(x);
            var yb = encoding.GetBytes(y);
            var length = Math.Min(xb.Length, yb.Length);
            for (var index = 0; index < length; index++)
            {
                if (xb[index] != yb[index])
                {
                    return xb[index].CompareTo(yb[index]);
                }
            }

            return xb.Length.CompareTo(yb.Length);
        }
    }
}
