using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Display grouping over an already computed nesting result without changing part positions or board layout.</summary>
    public sealed class BoardMergeResult
    {
        /// <summary>
        /// Maps each original board index to its display group index; its length defines the source
        /// board count.
        /// </summary>
        private readonly int[] displayIndexOf;

        internal BoardMergeResult(NestingPlan sourcePlan, NestingPlan plan,
            IList<IReadOnlyList<int>> groups, int[] displayIndexOf)
        {
            this.SourcePlan = sourcePlan;
            this.Plan = plan;
            // The group list is copied into a new list, so later changes to the caller's list do
            // not alter Groups.
            this.Groups = new ReadOnlyCollection<IReadOnlyList<int>>(new List<IReadOnlyList<int>>(groups));
            this.displayIndexOf = displayIndexOf;
        }

        /// <summary>Original computed plan.</summary>
        public NestingPlan SourcePlan { get; private set; }

        /// <summary>Plan with merged display indexes, equivalent to the source plan when no board was merged.</summary>
        public NestingPlan Plan { get; private set; }

        /// <summary>Display group to original board indexes (each group sorted ascending).</summary>
        public IReadOnlyList<IReadOnlyList<int>> Groups { get; private set; }

        /// <summary>Number of original computed boards.</summary>
        public int SourceBoardCount => this.displayIndexOf.Length;

        /// <summary>True only when at least two identical boards are shown by one representative.</summary>
        public bool HasMerged => this.Groups.Count < this.SourceBoardCount;

        /// <summary>Lowest original board index in each display group.</summary>
        public IReadOnlyList<int> Representatives => this.Groups.Select(group => group[0]).ToList().AsReadOnly();

        /// <summary>Display index for one original computed board.</summary>
        public int DisplayIndexOf(int sourceBoardIndex) => this.displayIndexOf[sourceBoardIndex];

        /// <summary>Number of original boards displayed by one representative.</summary>
        public int CopiesOf(int displayBoardIndex) => this.Groups[displayBoardIndex].Count;

        /// <summary>Fan display-board data back to original computed-board order.</summary>
        public IReadOnlyList<T> ExpandToSource<T>(IReadOnlyList<T> displayItems)
        {
            if (displayItems == null) throw new ArgumentNullException("displayItems");
            if (displayItems.Count != this.Groups.Count) throw new ArgumentException("显示大板数量不一致。", "displayItems");
            // Output is in source order: one entry per original board, each taken from the item of
            // its display group.
            return this.displayIndexOf.Select(index => displayItems[index]).ToList().AsReadOnly();
        }

        /// <summary>Compact one-based list such as 1,2 or 1~2,4~6 for a display board.</summary>
        public string FormatBoardNumbers(int displayBoardIndex)
        {
            IReadOnlyList<int> group = this.Groups[displayBoardIndex];
            List<string> parts = new List<string>();
            // Groups are sorted ascending, so a run of consecutive indexes collapses into one
            // range. Example: group 0,1,3,4,5 gives "1~2,4~6".
            for (int start = 0; start < group.Count; )
            {
                int end = start;
                while (end + 1 < group.Count && group[end + 1] == group[end] + 1) end++;
                string first = (group[start] + 1).ToString(CultureInfo.InvariantCulture);
                parts.Add(end == start ? first : first + "~" + (group[end] + 1).ToString(CultureInfo.InvariantCulture));
                start = end + 1;
            }
            return string.Join(",", parts);
        }
    }

    /// <summary>Shared display-only board merge rule.</summary>
    public static class BoardMerger
    {
        /// <summary>Merge identical boards for display. Unplaced parts are intentionally excluded.</summary>
        public static BoardMergeResult Merge(NestingPlan plan, IReadOnlyList<NestingBoard> boards,
            Func<Placement, string> partKey)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (boards == null) throw new ArgumentNullException("boards");
            if (partKey == null) throw new ArgumentNullException("partKey");

            // The board count comes from the highest board index that has a placement, so trailing
            // boards without placements are never fingerprinted or shown.
            int boardCount = plan.Placements.Count == 0 ? 0 : plan.Placements.Max(p => p.BoardIndex) + 1;
            if (boardCount > boards.Count) throw new ArgumentException("排版结果引用了未知的大板。", "boards");
            string[] fingerprints = new string[boardCount];
            for (int i = 0; i < boardCount; i++)
            {
                int boardIndex = i;
                IEnumerable<string> contents = plan.Placements.Where(p => p.BoardIndex == boardIndex)
                    .Select(p => partKey(p) ?? string.Empty).OrderBy(text => text, StringComparer.Ordinal);
                // The fingerprint is board size plus the ordinally sorted part keys, so placement
                // order and positions do not matter. Boards differing only in where the same parts
                // sit will merge.
                fingerprints[i] = Size(boards[i].Width) + "x" + Size(boards[i].Height) + "\u0001" + string.Join("\u0001", contents);
            }

            List<List<int>> groups = new List<List<int>>();
            Dictionary<string, List<int>> currentGroupOf = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            int[] groupOf = new int[boardCount];
            // Boards are visited in ascending order, so each group stays sorted and its first
            // entry is the lowest index.
            for (int i = 0; i < boardCount; i++)
            {
                List<int> current;
                if (!currentGroupOf.TryGetValue(fingerprints[i], out current))
                {
                    current = new List<int>();
                    currentGroupOf.Add(fingerprints[i], current);
                    groups.Add(current);
                }
                current.Add(i);
                // IndexOf scans the group list for every board, which is quadratic in the number
                // of distinct groups.
                groupOf[i] = groups.IndexOf(current);
            }

            Dictionary<int, int> representativeToDisplay = new Dictionary<int, int>();
            // Only the representative's placements are kept; placements on the other copies are
            // dropped from the display plan.
            for (int i = 0; i < groups.Count; i++) representativeToDisplay.Add(groups[i][0], i);
            List<Placement> mappedPlacements = new List<Placement>();
            foreach (Placement placement in plan.Placements)
            {
                int displayIndex;
                if (representativeToDisplay.TryGetValue(placement.BoardIndex, out displayIndex))
                    mappedPlacements.Add(placement.Relocated(displayIndex, placement.X, placement.Y));
            }
            NestingPlan display = new NestingPlan(mappedPlacements, plan.UnplacedParts.ToList())
            {
                QuickToolpathReport = plan.QuickToolpathReport,
                PolygonToolpathReport = plan.PolygonToolpathReport
            };
            return new BoardMergeResult(plan, display,
                groups.Select(group => (IReadOnlyList<int>)group.AsReadOnly()).ToList(), groupOf);
        }

        /// <summary>Stable size text that avoids locale separators and scientific notation.</summary>
        public static string Size(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
