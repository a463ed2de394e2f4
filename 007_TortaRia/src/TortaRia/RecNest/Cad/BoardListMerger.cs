/*
 * Collapses manufactured-board rows (identifier, width, height) into total rows with a count.
 * Merge groups rows by exact width and height text. WithCopies scales counts, and
 * FormatIdentifiers joins each group's identifiers. It groups them by text prefix and writes
 * consecutive numeric suffixes as ranges. Output order follows the first appearance of each
 * dimension pair and each prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TortaRia.RecNest.Cad;
/// <summary>
/// Merges manufactured-board list rows into total rows.
/// </summary>
public static class BoardListMerger
{
    /// <summary>
    /// The lazy prefix and the greedy digits anchored at the end capture the longest trailing digit
    /// run. "BASE012" gives prefix "BASE" and digits "012". An all-digit identifier gives an empty
    /// prefix, and text without a final digit does not match.
    /// </summary>
    private static readonly Regex TrailingIdentifierDigits
        = new Regex(@"\A(.*?)(\d+)\z", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Merge rows with identical width and height, preserving first-use total-row order.
    /// </summary>
    public static IReadOnlyList<string[]> Merge(IEnumerable<string[]> rows)
    {
        if (rows == null)
            throw new ArgumentNullException(nameof(rows));

        var groups = new List<List<string[]>>();
        var groupsByDimensions = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Each row needs at least three elements. The NUL separator keeps width "1" with
            // height "23" apart from width "12" with height "3".
            var dimensionKey = row[1] + "\0" + row[2];
            if (!groupsByDimensions.TryGetValue(dimensionKey, out var group))
            {
                group = new List<string[]>();
                groupsByDimensions.Add(dimensionKey, group);
                // The list records first-seen order, because the dictionary is only used for
                // lookup.
                groups.Add(group);
            }
            group.Add(row);
        }

        return groups
            .Select(group => new[]
            {
                FormatIdentifiers(group.Select(row => row[0])),
                group[0][1],
                group[0][2],
                group.Count.ToString(CultureInfo.InvariantCulture)
            })
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Multiplies each row's count by the number of copies, optionally merging the rows first.
    /// </summary>
    public static IReadOnlyList<string[]> WithCopies(
        IEnumerable<string[]> rows,
        bool mergeRows,
        int copies)
    {
        if (rows == null)
            throw new ArgumentNullException(nameof(rows));
        if (copies < 1)
            throw new ArgumentOutOfRangeException(nameof(copies));

        // Unmerged rows get a count of "1", so both branches yield four-column rows whose last
        // column parses as an integer.
        IEnumerable<string[]> sourceRows = mergeRows
            ? Merge(rows)
            : rows.Select(row => new[] { row[0], row[1], row[2], "1" });
        return sourceRows
            .Select(row => new[]
            {
                row[0],
                row[1],
                row[2],
                (int.Parse(row[3], CultureInfo.InvariantCulture) * copies).ToString(CultureInfo.InvariantCulture)
            })
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Groups board identifiers by their leading text and collapses consecutive numeric
    /// suffixes, for example BASE1, BASE2, BASE3 => BASE1～BASE3.
    /// </summary>
    public static string FormatIdentifiers(IEnumerable<string> identifiers)
    {
        if (identifiers == null)
            throw new ArgumentNullException(nameof(identifiers));

        var groups = new List<KeyValuePair<string, List<BoardIdentifier>>>();
        var groupsByPrefix = new Dictionary<string, List<BoardIdentifier>>(StringComparer.Ordinal);
        // Duplicates are dropped by ordinal comparison, and each value is kept at its first
        // occurrence.
        foreach (var identifier in identifiers.Distinct(StringComparer.Ordinal))
        {
            var digitMatch = TrailingIdentifierDigits.Match(identifier);
            if (!digitMatch.Success)
            {
                // A null list marks an identifier with no trailing digits, which is emitted
                // unchanged in its original position.
                groups.Add(new KeyValuePair<string, List<BoardIdentifier>>(identifier, null!));
                continue;
            }

            var prefix = digitMatch.Groups[1].Value;
            var digits = digitMatch.Groups[2].Value;
            if (!groupsByPrefix.TryGetValue(prefix, out var group))
            {
                group = new List<BoardIdentifier>();
                groupsByPrefix.Add(prefix, group);
                groups.Add(new KeyValuePair<string, List<BoardIdentifier>>(prefix, group));
            }
            group.Add(new BoardIdentifier
            {
                Text = identifier,
                Number = long.Parse(digits, CultureInfo.InvariantCulture),
                DigitCount = digits.Length
            });
        }

        var tokens = new List<string>();
        foreach (var pair in groups)
        {
            if (pair.Value == null)
            {
                tokens.Add(pair.Key);
                continue;
            }

            // Ordering by number and then by digit count puts "A1" before "A01" when both have the
            // value 1.
            var sorted = pair.Value
                .OrderBy(candidate => candidate.Number)
                .ThenBy(candidate => candidate.DigitCount)
                .ToArray();
            var index = 0;
            while (index < sorted.Length)
            {
                var rangeEnd = index;
                // Each pass extends a run while the next identifier follows the current one. A1,
                // A2, A3, A5 produce "A1～A3" and "A5".
                while (rangeEnd + 1 < sorted.Length
                    && sorted[rangeEnd + 1].FollowsInSequence(sorted[rangeEnd]))
                {
                    rangeEnd++;
                }
                tokens.Add(rangeEnd == index
                    ? sorted[index].Text
                    : sorted[index].Text + "～" + sorted[rangeEnd].Text);
                index = rangeEnd + 1;
            }
        }
        // Tokens from all prefixes are joined in group order. For the example above the result is
        // "A1～A3;<br>A5".
        return string.Join(";<br>", tokens);
    }

    private sealed class BoardIdentifier
    {
        public string Text = null!;
        public long Number;
        public int DigitCount;
        /// <summary>
        /// This is true only for a digit run longer than one that starts with '0', such as "07" in
        /// "A07".
        /// </summary>
        public bool LeadingZero => DigitCount > 1 && Text[Text.Length - DigitCount] == '0';

        /// <summary>
        /// The next number must be exactly one higher. The digit widths must either match, so A09 →
        /// A10 joins, or neither side may be zero-padded, so A9 → A10 joins. A009 → A10 does not
        /// join.
        /// </summary>
        public bool FollowsInSequence(BoardIdentifier previous)
            => Number == previous.Number + 1
                && (DigitCount == previous.DigitCount || (!LeadingZero && !previous.LeadingZero));
    }
}
