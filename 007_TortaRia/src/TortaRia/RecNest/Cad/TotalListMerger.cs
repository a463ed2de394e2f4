/*
 * Builds total-list rows from per-board detail lines by merging boards that have the same board
 * size and the same multiset of part patterns with counts. Lines are grouped by board number, and
 * the patterns within each board are counted. Boards whose sorted pattern keys match share one
 * group, in order of first appearance. Each group emits one row per pattern, with the count
 * multiplied by the number of boards. Only the first row carries the board-number ranges and the
 * board size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.RecNest.Cad;
public sealed class TotalListLine
{
    public TotalListLine(int boardNumber, string boardWidth, string boardHeight, string identifier, string width, string height)
    {
        BoardNumber = boardNumber;
        BoardWidth = boardWidth;
        BoardHeight = boardHeight;
        Identifier = identifier;
        Width = width;
        Height = height;
    }

    public int BoardNumber { get; private set; }
    public string BoardWidth { get; private set; }
    public string BoardHeight { get; private set; }
    public string Identifier { get; private set; }
    public string Width { get; private set; }
    public string Height { get; private set; }
}

/// <summary>
/// Merges per-board detail rows into one set of total-list rows per identical board layout.
/// </summary>
public static class TotalListMerger
{
    public static IReadOnlyList<string[]> Merge(IEnumerable<TotalListLine> lines)
    {
        if (lines == null)
            throw new ArgumentNullException(nameof(lines));

        var groups = new Dictionary<string, MergedGroup>(StringComparer.Ordinal);
        var orderedGroups = new List<MergedGroup>();
        // Board numbers are visited in order of first appearance, and that order sets the group
        // output order.
        foreach (var boardNumberGroup in lines.GroupBy(line => line.BoardNumber))
        {
            var patternCountPairs = boardNumberGroup
                .GroupBy(BoardPatternKey, StringComparer.Ordinal)
                .Select(patternGroup => new KeyValuePair<TotalListLine, int>(
                    patternGroup.First(), patternGroup.Count()))
                .ToList();
            // The board size comes from the board's first pattern. Sizes on the board's other
            // lines are not compared.
            var representative = patternCountPairs[0].Key;
            var groupKey = representative.BoardWidth + "\0" + representative.BoardHeight + "\0"
                + string.Join("\0", patternCountPairs
                    .Select(pair => LinePatternKeyWithCount(pair))
                    .OrderBy(key => key, StringComparer.Ordinal));
            if (!groups.TryGetValue(groupKey, out var group))
            {
                // The first board in a group sets the pattern order used for that group's rows.
                group = new MergedGroup { Entries = patternCountPairs };
                groups.Add(groupKey, group);
                orderedGroups.Add(group);
            }
            group.BoardNumbers.Add(boardNumberGroup.Key);
        }

        var rows = new List<string[]>();
        foreach (var group in orderedGroups)
        {
            for (var patternIndex = 0; patternIndex < group.Entries.Count; patternIndex++)
            {
                var pattern = group.Entries[patternIndex].Key;
                rows.Add(new[]
                {
                    patternIndex == 0 ? FormatBoardNumbers(group.BoardNumbers) : string.Empty,
                    patternIndex == 0 ? pattern.BoardWidth : string.Empty,
                    patternIndex == 0 ? pattern.BoardHeight : string.Empty,
                    pattern.Identifier,
                    pattern.Width,
                    pattern.Height,
                    (group.Entries[patternIndex].Value * group.BoardNumbers.Count)
                        .ToString(CultureInfo.InvariantCulture)
                });
            }
        }
        return rows.AsReadOnly();
    }

    private static string BoardPatternKey(TotalListLine line)
        => line.Identifier + "\0" + line.Width + "\0" + line.Height;

    /// <summary>
    /// Format sorted unique board numbers as continuous scalar or range groups.
    /// </summary>
    public static string FormatBoardNumbers(IEnumerable<int> numbers)
    {
        if (numbers == null)
            throw new ArgumentNullException(nameof(numbers));
        var segments = new List<string>();
        // The input 1, 2, 3, 5, 7, 8 becomes "1～3;<br>5;<br>7～8<br>計6". The final number counts
        // distinct boards.
        var sorted = numbers.Distinct().OrderBy(value => value).ToArray();
        var index = 0;
        while (index < sorted.Length)
        {
            var rangeEnd = index;
            while (rangeEnd + 1 < sorted.Length && sorted[rangeEnd + 1] == sorted[rangeEnd] + 1)
                rangeEnd++;
            segments.Add(rangeEnd == index
                ? sorted[index].ToString(CultureInfo.InvariantCulture)
                : sorted[index].ToString(CultureInfo.InvariantCulture)
                    + "～" + sorted[rangeEnd].ToString(CultureInfo.InvariantCulture));
            index = rangeEnd + 1;
        }
        // Empty input returns an empty string, with no total suffix.
        return sorted.Length == 0 ? string.Empty
            : string.Join(";<br>", segments) + "<br>計" + sorted.Length
                .ToString(CultureInfo.InvariantCulture);
    }

    private static string LinePatternKeyWithCount(KeyValuePair<TotalListLine, int> pair)
        => BoardPatternKey(pair.Key) + "\0" + pair.Value.ToString(CultureInfo.InvariantCulture);

    private sealed class MergedGroup
    {
        public List<KeyValuePair<TotalListLine, int>> Entries = null!;
        /// <summary>
        /// Each board number is added once, because the groups come from distinct GroupBy keys. Its
        /// count is the multiplier applied to pattern counts.
        /// </summary>
        public readonly List<int> BoardNumbers = new List<int>();
    }
}
