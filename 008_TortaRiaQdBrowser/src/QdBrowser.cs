/*
 * Holds one parsed item as an immutable record of coordinates, text measurements, processing data
 * and linked table rows, plus a small type for a single table cell. The constructor normalises the
 * optional collections so they are never null. It also settles which handles the record links to.
 * `With` builds a changed copy by passing each unchanged value back through the constructor, so
 * the same normalisation runs again on every copy. No state is shared between instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Every property is get-only and set once in the constructor. Apart from the three centre
    /// coordinates, all measurement and statistics values are kept as strings, exactly as supplied.
    /// </summary>
    public sealed class QdRecord
    {
        /// <summary>
        /// Parameters after processingTotal are optional: strings default to empty, flags to false,
        /// lists and the manual row to null, and stickyStripIndex to -1.
        /// </summary>
        public QdRecord(
            string handle,
            double centerX,
            double centerY,
            double centerZ,
            string boxNo,
            string location,
            string material,
            string number,
            string length,
            string height,
            string thickness,
            string quantity,
            string area,
            string processingNotes,
            string relatedArea,
            string processingTotal,
            bool isSummary = false,
            string stickyStripArea = "",
            string stickyStripMaterialArea = "",
            string stickyStripWidth = "",
            string backBoltLeftW1 = "",
            string backBoltRightW2 = "",
            string backBoltTopH1 = "",
            string backBoltBottomH2 = "",
            string lineProcessingStats = "",
            string blockProcessingStats = "",
            string processingLineLengthData = "",
            IReadOnlyList<string> linkedHandles = null,
            IReadOnlyList<QdTableCell> tableCells = null,
            QdManualRow manualRow = null,
            IReadOnlyList<QdManualRow> attachedManualRows = null,
            string stickyStripRows = "",
            bool isStickyStrip = false,
            int stickyStripIndex = -1)
        {
            Handle = handle;
            CenterX = centerX;
            CenterY = centerY;
            CenterZ = centerZ;
            BoxNo = boxNo;
            Location = location;
            Material = material;
            Number = number;
            Length = length;
            Height = height;
            Thickness = thickness;
            Quantity = quantity;
            Area = area;
            ProcessingNotes = processingNotes;
            RelatedArea = relatedArea;
            ProcessingTotal = processingTotal;
            IsSummary = isSummary;
            StickyStripArea = stickyStripArea;
            StickyStripMaterialArea = stickyStripMaterialArea;
            StickyStripWidth = stickyStripWidth;
            BackBoltLeftW1 = backBoltLeftW1;
            BackBoltRightW2 = backBoltRightW2;
            BackBoltTopH1 = backBoltTopH1;
            BackBoltBottomH2 = backBoltBottomH2;
            LineProcessingStats = lineProcessingStats;
            BlockProcessingStats = blockProcessingStats;
            ProcessingLineLengthData = processingLineLengthData;
            // With no linked handles given (null or empty list), the record links only to its own
            // handle, or to nothing if that handle is null or whitespace. Otherwise blank entries
            // are dropped and entries differing only by letter case are merged. For example,
            // ["A1", "a1", " ", "B2"] becomes ["A1", "B2"]. A non-empty list made only of blanks
            // ends up empty and does not fall back to handle.
            LinkedHandles = linkedHandles == null || linkedHandles.Count == 0
                ? string.IsNullOrWhiteSpace(handle) ? Array.Empty<string>() : new[] { handle }
                : linkedHandles.Where(value => !string.IsNullOrWhiteSpace(value))
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToArray();
            // ToArray copies the caller's list, so later edits to that list do not reach the
            // record; null becomes an empty array.
            TableCells = tableCells == null ? Array.Empty<QdTableCell>() : tableCells.ToArray();
            ManualRow = manualRow;
            // Normalised like TableCells, so AttachedManualRows is never null, while ManualRow
            // itself may stay null.
            AttachedManualRows = attachedManualRows == null ? Array.Empty<QdManualRow>() : attachedManualRows.ToArray();
            // Only this string field is guarded against null; the other string parameters are
            // stored as passed, null included.
            StickyStripRows = stickyStripRows ?? string.Empty;
            IsStickyStrip = isStickyStrip;
            StickyStripIndex = stickyStripIndex;
        }

        public string Handle { get; }
        public double CenterX { get; }
        public double CenterY { get; }
        public double CenterZ { get; }
        public string BoxNo { get; }
        public string Location { get; }
        public string Material { get; }
        public string Number { get; }
        public string Length { get; }
        public string Height { get; }
        public string Thickness { get; }
        public string Quantity { get; }
        public string Area { get; }
        public string ProcessingNotes { get; }
        public string RelatedArea { get; }
        public string ProcessingTotal { get; }
        public bool IsSummary { get; }
        public string StickyStripArea { get; }
        public string StickyStripMaterialArea { get; }
        public string StickyStripWidth { get; }
        public string BackBoltLeftW1 { get; }
        public string BackBoltRightW2 { get; }
        public string BackBoltTopH1 { get; }
        public string BackBoltBottomH2 { get; }
        public string LineProcessingStats { get; }
        public string BlockProcessingStats { get; }
        public string ProcessingLineLengthData { get; }
        /// <summary>
        /// Never null after construction; see the rule applied in the constructor.
        /// </summary>
        public IReadOnlyList<string> LinkedHandles { get; }
        public IReadOnlyList<QdTableCell> TableCells { get; }
        public QdManualRow ManualRow { get; }
        public IReadOnlyList<QdManualRow> AttachedManualRows { get; }
        public string StickyStripRows { get; }
        public bool IsStickyStrip { get; }
        /// <summary>
        /// Defaults to -1 when the caller supplies no index.
        /// </summary>
        public int StickyStripIndex { get; }

        /// <summary>
        /// Each argument left null keeps the current value, so With cannot set a field to null.
        /// Nullable value types let false, 0 or -1 be passed explicitly and still be applied.
        /// </summary>
        public QdRecord With(
            string handle = null,
            double? centerX = null,
            double? centerY = null,
            double? centerZ = null,
            string boxNo = null,
            string location = null,
            string material = null,
            string number = null,
            string length = null,
            string height = null,
            string thickness = null,
            string quantity = null,
            string area = null,
            string processingNotes = null,
            string relatedArea = null,
            string processingTotal = null,
            bool? isSummary = null,
            string stickyStripArea = null,
            string stickyStripMaterialArea = null,
            string stickyStripWidth = null,
            string backBoltLeftW1 = null,
            string backBoltRightW2 = null,
            string backBoltTopH1 = null,
            string backBoltBottomH2 = null,
            string lineProcessingStats = null,
            string blockProcessingStats = null,
            string processingLineLengthData = null,
            IReadOnlyList<string> linkedHandles = null,
            IReadOnlyList<QdTableCell> tableCells = null,
            QdManualRow manualRow = null,
            IReadOnlyList<QdManualRow> attachedManualRows = null,
            string stickyStripRows = null,
            bool? isStickyStrip = null,
            int? stickyStripIndex = null)
        {
            // An explicit list always wins. If handle is unchanged, the current links carry over.
            // If only a new handle is given, null is passed so the constructor relinks to it. For
            // example, a record with handle "A" linked to ["A"] gives, after With(handle: "B"), a
            // copy linked to ["B"], not ["A"].
            var effectiveLinkedHandles = linkedHandles ?? (handle == null ? LinkedHandles : null);
            // Collections from the current instance pass through the constructor again and are
            // copied anew, with blank or case-duplicate handles filtered once more.
            return new QdRecord(
                handle ?? Handle,
                centerX ?? CenterX,
                centerY ?? CenterY,
                centerZ ?? CenterZ,
                boxNo ?? BoxNo,
                location ?? Location,
                material ?? Material,
                number ?? Number,
                length ?? Length,
                height ?? Height,
                thickness ?? Thickness,
                quantity ?? Quantity,
                area ?? Area,
                processingNotes ?? ProcessingNotes,
                relatedArea ?? RelatedArea,
                processingTotal ?? ProcessingTotal,
                isSummary ?? IsSummary,
                stickyStripArea ?? StickyStripArea,
                stickyStripMaterialArea ?? StickyStripMaterialArea,
                stickyStripWidth ?? StickyStripWidth,
                backBoltLeftW1 ?? BackBoltLeftW1,
                backBoltRightW2 ?? BackBoltRightW2,
                backBoltTopH1 ?? BackBoltTopH1,
                backBoltBottomH2 ?? BackBoltBottomH2,
                lineProcessingStats ?? LineProcessingStats,
                blockProcessingStats ?? BlockProcessingStats,
                processingLineLengthData ?? ProcessingLineLengthData,
                effectiveLinkedHandles,
                tableCells ?? TableCells,
                manualRow ?? ManualRow,
                attachedManualRows ?? AttachedManualRows,
                stickyStripRows ?? StickyStripRows,
                isStickyStrip ?? IsStickyStrip,
                stickyStripIndex ?? StickyStripIndex);
        }
    }

    /// <summary>
    /// Holds one table cell: its column index, the column's header text and the cell's text. All
    /// three are fixed at construction.
    /// </summary>
    public sealed class QdTableCell
    {
        /// <summary>
        /// The index and strings are stored unchecked: no range test on index and no null handling
        /// for the texts.
        /// </summary>
        public QdTableCell(int index, string headerText, string value)
        {
            Index = index;
            HeaderText = headerText;
            Value = value;
        }

        public int Index { get; }
        public string HeaderText { get; }
        public string Value { get; }
    }
}
