/*
 * Turns a finished plan into listing rows, one per placement and in placement order, with the
 * dimensions taken from a lookup of source records keyed by the part's SourceId. Create fills two
 * parallel lists. BoardRows carry no area. TotalRows carry an area, which is the source's
 * ActualArea when positive and otherwise the part's computed Area. Boards are labelled from the
 * supplied name list, or by a 1-based number when the index has no name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace TortaRia.RecNest.Packing {
    /// <summary>
    /// Holds display values only; nothing is validated, and ActualArea 0 means the area is not
    /// given.
    /// </summary>
    public sealed class NestingListSource {
        public NestingListSource(string identifier, double width, double height, double actualArea = 0) {
            Identifier = identifier; Width = width; Height = height; ActualArea = actualArea;
        }
        public string Identifier { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double ActualArea { get; private set; }
    }
    public sealed class NestingListRow {
        internal NestingListRow(int boardIndex, string board, string identifier, double width, double height, double actualArea = 0) { BoardIndex = boardIndex; Board = board; Identifier = identifier; Width = width; Height = height; ActualArea = actualArea; }
        public int BoardIndex { get; private set; }
        public string Board { get; private set; }
        public string Identifier { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double ActualArea { get; private set; }
    }
    public sealed class NestingListReport {
        /// <summary>
        /// The lists come only from Create's locals, so wrapping them without a copy leaves no
        /// outside writer.
        /// </summary>
        private NestingListReport(List<NestingListRow> boardRows, List<NestingListRow> totalRows) {
            BoardRows = new ReadOnlyCollection<NestingListRow>(boardRows);
            TotalRows = new ReadOnlyCollection<NestingListRow>(totalRows);
        }
        public IReadOnlyList<NestingListRow> BoardRows { get; private set; }
        public IReadOnlyList<NestingListRow> TotalRows { get; private set; }
        public static NestingListReport Create(NestingPlan plan, IReadOnlyList<string> boardNames,
            IReadOnlyDictionary<string, NestingListSource> sources) {
            // Any of the three null inputs raises the same ArgumentNullException.
            if (plan == null || boardNames == null || sources == null) throw new ArgumentNullException("plan");
            var board = new List<NestingListRow>();
            var total = new List<NestingListRow>();
            for (int index = 0; index < plan.Placements.Count; index++) {
                Placement item = plan.Placements[index];
                NestingListSource source;
                // Every placed part needs a source entry; one missing key aborts the whole report
                // with InvalidOperationException.
                if (!sources.TryGetValue(item.Part.SourceId, out source)) throw new InvalidOperationException("清单缺少零件来源。");
                // Example: BoardIndex 4 with only three names gives the label "5".
                string boardName = item.BoardIndex >= 0 && item.BoardIndex < boardNames.Count
                    ? boardNames[item.BoardIndex] : (item.BoardIndex + 1).ToString(CultureInfo.InvariantCulture);
                // Board rows leave ActualArea at its default of 0.
                var boardRow = new NestingListRow(item.BoardIndex, boardName, source.Identifier, source.Width, source.Height);
                board.Add(boardRow);
                // The fallback is Part.Area, which is the outline hull area when an outline is
                // set, otherwise width times height.
                double area = source.ActualArea > 0 ? source.ActualArea : item.Part.Area;
                total.Add(new NestingListRow(item.BoardIndex, boardName, source.Identifier, source.Width, source.Height, area));
            }
            return new NestingListReport(board, total);
        }
    }
}
