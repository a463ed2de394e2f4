/*
 * Converts a browser-entered row into a record, taking position and links from an anchor record.
 * Each non-empty cell is written into an xdata dictionary: first as a table-cell entry when the
 * anchor has table cells, then under the key of its recognised field. Unrecognised headers go to a
 * back-bolt key or, in non-table drawings, into a combined processing-stats entry. The record is
 * then built from the row's number text and tagged with the manual row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdBrowser
{
    /// <summary>Builds a record for a manual row from an anchor record and the row's table fields.</summary>
    public static class QdManualRowBuilder
    {
        public static QdRecord ToRecord(QdManualRow row, QdRecord anchor)
        {
            var xdata = new Dictionary<string, string>(StringComparer.Ordinal);
            var tableDrawing = anchor.TableCells.Count > 0;
            // New headers get indexes after the anchor's highest one, never below 1. For example,
            // anchor indexes 1, 2 and 5 start new headers at 6.
            var nextTableIndex = tableDrawing ? Math.Max(1, anchor.TableCells.Max(cell => cell.Index) + 1) : 1;
            var processParts = new List<string>();
            foreach (var cell in row.Cells)
            {
                var value = cell.Value.Trim();
                if (value.Length == 0) continue;
                var header = cell.Header.Trim();
                var normalized = QdEditFieldMap.Normalize(header);
                // Headers containing 粘条 are skipped entirely and are stored nowhere, not even as
                // table cells.
                if (normalized.Contains("粘条")) continue;
                if (tableDrawing)
                {
                    var existing = anchor.TableCells.FirstOrDefault(item => string.Equals(QdEditFieldMap.Normalize(item.HeaderText), normalized, StringComparison.Ordinal));
                    // A header already present on the anchor reuses its index. New headers take
                    // increasing indexes capped at 99, so once 99 is reached every further new
                    // header also gets 99.
                    var index = existing == null ? Math.Min(99, nextTableIndex++) : existing.Index;
                    xdata[QdXDataKeys.TableCellKey(index, header)] = QdXDataKeys.ToMText(value);
                }
                // A recognised field continues the loop, so it never reaches the back-bolt or
                // processing-stats handling below. Only processing notes go through ToMText; other
                // fields keep the trimmed value.
                switch (QdEditFieldMap.FromHeader(header))
                {
                    case QdEditField.BoxNo:
                        xdata[QdXDataKeys.BoxNo] = value;
                        continue;
                    case QdEditField.Location:
                        xdata[QdXDataKeys.Location] = value;
                        continue;
                    case QdEditField.Material:
                        xdata[QdXDataKeys.Material] = value;
                        continue;
                    case QdEditField.Number:
                        xdata[QdXDataKeys.Number] = value;
                        continue;
                    case QdEditField.Length:
                        xdata[QdXDataKeys.Length] = value;
                        continue;
                    case QdEditField.Height:
                        xdata[QdXDataKeys.Height] = value;
                        continue;
                    case QdEditField.Thickness:
                        xdata[QdXDataKeys.Thickness] = value;
                        continue;
                    case QdEditField.Quantity:
                        xdata[QdXDataKeys.Quantity] = value;
                        continue;
                    case QdEditField.ProcessingNotes:
                        xdata[QdXDataKeys.ProcessingNotes] = QdXDataKeys.ToMText(value);
                        continue;
                    case QdEditField.Area:
                        xdata[QdXDataKeys.QdArea] = value;
                        continue;
                }
                // For example, in a non-table drawing, unrecognised headers "Slot" = "2" and
                // "Hole" = "4" collect as "Slot=2" and "Hole=4", provided no back-bolt key matches
                // and IsPositiveNumber accepts both values.
                var storageKey = QdXDataKeys.BackBoltKey(normalized);
                if (storageKey != null) xdata[storageKey] = value;
                else if (!tableDrawing && QdXDataKeys.IsPositiveNumber(value)) processParts.Add(header + "=" + value);
            }
            if (processParts.Count > 0) xdata[QdXDataKeys.ProcessingStats] = string.Join(";", processParts);

            // The row's own anchor handle takes precedence over the anchor's handle. If both are
            // blank, the anchor's linked handles are used instead.
            var anchorHandle = string.IsNullOrWhiteSpace(row.AnchorHandle) ? anchor.Handle : row.AnchorHandle;
            return QdRecordFactory.FromTextAndXData(
                    row.ValueOf("编号").Trim(),
                    xdata,
                    string.Empty,
                    anchor.CenterX,
                    anchor.CenterY,
                    anchor.CenterZ,
                    string.IsNullOrWhiteSpace(anchorHandle) ? anchor.LinkedHandles : (IReadOnlyList<string>)new[] { anchorHandle })
                .With(manualRow: row);
        }
    }
}
