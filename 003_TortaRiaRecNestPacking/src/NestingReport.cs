/*
 * Builds Chinese summary lines about board use from a plan. The number of boards used is the
 * highest BoardIndex plus one, and the boards list must have at least that many entries. Placed
 * area is the sum of each placed part's Area. Board area is the sum of OriginalArea over the first
 * used boards. CreateCompletion gives one sentence with areas and totals. Create gives a summary
 * line and, when asked, one line per board. CreateMerged reports a merged plan: its first line
 * comes from the source plan, and then it adds one line per merge group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    public sealed class BoardUtilization
    {
        /// <summary>
        /// Width and height of 0 mean the size is unknown; per-board lines then leave out the size
        /// text.
        /// </summary>
        public BoardUtilization(string sourceId, double originalArea)
            : this(sourceId, originalArea, 0, 0)
        {
        }

        public BoardUtilization(string sourceId, double originalArea, double width, double height)
        {
            if (sourceId == null) throw new ArgumentNullException("sourceId");
            // Only originalArea is checked, because it is a divisor; width and height accept any
            // value.
            if (double.IsNaN(originalArea) || double.IsInfinity(originalArea) || originalArea <= 0) throw new ArgumentOutOfRangeException("originalArea");
            SourceId = sourceId;
            OriginalArea = originalArea;
            Width = width;
            Height = height;
        }

        public string SourceId { get; private set; }
        public double OriginalArea { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }

    public static class NestingReport
    {
        public static string CreateCompletion(
            NestingPlan plan,
            IReadOnlyList<BoardUtilization> boards)
        {
            if (plan == null || boards == null) throw new ArgumentNullException("plan");
            // Example: placements on boards 0 and 2 give used = 3, so board 1 counts as used even
            // with nothing on it.
            int used = plan.Placements.Count == 0 ? 0 : plan.Placements.Max(placement => placement.BoardIndex) + 1;
            if (used > boards.Count) throw new ArgumentException("Plan references a board that is not present.", "boards");
            double usedArea = plan.Placements.Sum(placement => placement.Part.Area);
            double totalBoardArea = boards.Take(used).Sum(board => board.OriginalArea);
            // SquareMeters multiplies by 1e-6 before printing the ㎡ figure, so areas are read as
            // square millimetres.
            return "矩形套料完成: 一共" + used.ToString(CultureInfo.InvariantCulture) + "块大板；成品面积:"
                + SquareMeters(usedArea) + "㎡,大板面积:" + SquareMeters(totalBoardArea)
                + "㎡,总利用率" + Percent(usedArea, totalBoardArea) + "%；已排"
                + plan.Placements.Count.ToString(CultureInfo.InvariantCulture) + "个，未排"
                + plan.UnplacedParts.Count.ToString(CultureInfo.InvariantCulture) + "个。";
        }

        public static IReadOnlyList<string> Create(
            NestingPlan plan,
            IReadOnlyList<BoardUtilization> boards,
            bool outputInfo,
            bool outputAllInfo)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (boards == null) throw new ArgumentNullException("boards");
            // Null checks run first; with outputInfo off the result is an empty read-only list.
            if (!outputInfo) return new List<string>().AsReadOnly();

            int used = plan.Placements.Count == 0
                ? 0
                : plan.Placements.Max(placement => placement.BoardIndex) + 1;
            if (used > boards.Count) throw new ArgumentException("Plan references a board that is not present.", "boards");
            List<BoardUtilization> usedBoards = boards.Take(used).ToList();
            double usedArea = plan.Placements.Sum(placement => placement.Part.Area);
            double totalBoardArea = usedBoards.Sum(board => board.OriginalArea);
            var result = new List<string>();
            result.Add("一共需要" + used.ToString(CultureInfo.InvariantCulture)
                + "块大板；总利用率" + Percent(usedArea, totalBoardArea)
                + "%；已排" + plan.Placements.Count.ToString(CultureInfo.InvariantCulture)
                + "个，未排" + plan.UnplacedParts.Count.ToString(CultureInfo.InvariantCulture) + "个。");

            if (outputAllInfo)
            {
                for (int index = 0; index < usedBoards.Count; index++)
                {
                    // Local copy captured by the filter lambda; ToList runs the filter at once.
                    int boardIndex = index;
                    List<Placement> boardPlacements = plan.Placements
                        .Where(placement => placement.BoardIndex == boardIndex).ToList();
                    // Size appears only when both dimensions are positive, shown as rounded whole
                    // numbers.
                    string size = usedBoards[index].Width > 0 && usedBoards[index].Height > 0
                        ? F0(usedBoards[index].Width) + "X" + F0(usedBoards[index].Height) + "," : string.Empty;
                    // Boards are numbered from 1 in the text.
                    result.Add("大板-" + (index + 1).ToString(CultureInfo.InvariantCulture)
                        + "：" + size + "利用率" + Percent(
                            boardPlacements.Sum(placement => placement.Part.Area),
                            usedBoards[index].OriginalArea) + "%；已排"
                        + boardPlacements.Count.ToString(CultureInfo.InvariantCulture) + "个。");
                }
            }
            return result.AsReadOnly();
        }

        public static IReadOnlyList<string> CreateMerged(BoardMergeResult merge,
            IReadOnlyList<BoardUtilization> displayBoards) {
            if (merge == null) throw new ArgumentNullException("merge");
            if (displayBoards == null) throw new ArgumentNullException("displayBoards");
            // The source-level utilizations are passed as the boards for the source plan's
            // summary.
            IReadOnlyList<BoardUtilization> sourceBoards = merge.ExpandToSource(displayBoards);
            var result = new List<string> {
                Create(merge.SourcePlan, sourceBoards, true, false)[0]
            };
            // One line per group. displayBoards is indexed by group, so it needs at least
            // Groups.Count entries.
            for (int index = 0; index < merge.Groups.Count; index++) {
                int boardIndex = index;
                List<Placement> placements = merge.Plan.Placements
                    .Where(placement => placement.BoardIndex == boardIndex).ToList();
                string size = displayBoards[index].Width > 0 && displayBoards[index].Height > 0
                    ? F0(displayBoards[index].Width) + "X" + F0(displayBoards[index].Height) + "," : string.Empty;
                // Example: a group with 3 copies and 4 placements gets "=3" and reports 12 placed.
                // The percentage uses one copy against one board, so copies do not change it.
                int copies = merge.CopiesOf(index);
                result.Add("大板-" + merge.FormatBoardNumbers(index)
                    + (copies > 1 ? "=" + copies.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    + "：" + size + "利用率" + Percent(
                        placements.Sum(placement => placement.Part.Area),
                        displayBoards[index].OriginalArea)
                    + "%；已排" + (placements.Count * copies).ToString(CultureInfo.InvariantCulture) + "个。");
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Rounds to a whole number with no separators.
        /// </summary>
        private static string F0(double value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string SquareMeters(double value)
        {
            return (value * 1.0e-6)
                .ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Percent(double used, double available)
        {
            // A board area of zero or less prints 0.00 instead of dividing. Example: 1.5e6 used of
            // 2e6 prints "75.00".
            return (available <= 0 ? 0 : used / available * 100).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
