/*
 * Turns edits made in the browser's table into XData and text changes for QD drawing entities.
 * QdEditFieldMap gives each column header a field, QdEditRules decides whether a row and column
 * may be edited and which entity handles an edit reaches, and QdXDataEditPlanner turns a row's
 * QdCellChange list into a QdEntityEdit holding exact key values plus an optional new text. Plan
 * handles ordinary rows and PlanStickyRow rewrites one entry of the serialized sticky-strip rows;
 * both only read the xdata they are given and build new dictionaries.
 * QdManualRowChangeRequest.ApplyTo rebuilds the manual-row list for deletes, updates and inserts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// The single place where a QDD column header is given meaning.
    /// </summary>
    public static class QdEditFieldMap
    {
        /// <summary>
        /// Normalizes the header, then checks substrings in a fixed order, so the first match wins:
        /// a header containing 粘条 is always None, and one containing both 材料 and 编号 maps to
        /// Material. Empty or whitespace-only headers give None, as does any header not listed;
        /// Plan treats None and Area as read-only.
        /// </summary>
        public static QdEditField FromHeader(string header)
        {
            string name = Normalize(header);
            if (name.Length == 0 || name.Contains("粘条"))
            {
                return QdEditField.None;
            }
            if (name.Contains("箱号")) return QdEditField.BoxNo;
            if (name.Contains("部位")) return QdEditField.Location;
            if (name.Contains("材料")) return QdEditField.Material;
            if (name.Contains("编号")) return QdEditField.Number;
            // A bare “长/高/厚” header counts as well.
            if (name.Contains("长度") || name == "长") return QdEditField.Length;
            if (name.Contains("高度") || name == "高") return QdEditField.Height;
            if (name.Contains("厚度") || name == "厚") return QdEditField.Thickness;
            if (name.Contains("数量")) return QdEditField.Quantity;
            if (name.Contains("面积")) return QdEditField.Area;
            if (name.Contains("加工说明")) return QdEditField.ProcessingNotes;
            return QdEditField.None;
        }

        /// <summary>The label of the table cell that mirrors the field; null when there is none.</summary>
        public static string ReaderCellLabel(QdEditField field)
        {
            // Only these five fields have a mirror cell; Plan looks for the first table cell whose
            // header contains this label.
            switch (field)
            {
                case QdEditField.Number: return "编号";
                case QdEditField.Quantity: return "数量";
                case QdEditField.Length: return "长度";
                case QdEditField.Height: return "高度";
                case QdEditField.ProcessingNotes: return "加工说明";
                default: return null;
            }
        }

        /// <summary>
        /// Removes every whitespace character, not only the ends, so "数 量" and " 数量 " both compare
        /// equal to 数量; null becomes an empty string.
        /// </summary>
        public static string Normalize(string value)
        {
            return new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }
    }

    /// <summary>
    /// The XData keys a QD entity carries.
    /// </summary>
    public static class QdXDataKeys
    {
        public const string BoxNo = "01石材分箱";
        public const string Location = "02施工部位";
        public const string Material = "03材料名称";
        public const string Number = "04石材编号";
        public const string FullNumber = "09清单编号全文";
        public const string LegacyLength = "05石材长度";
        public const string LegacyHeight = "06石材高度";
        public const string Length = "QD_05石材长度";
        public const string Height = "QD_06石材高度";
        public const string FinalLength = "QD最终长度";
        public const string FinalHeight = "QD最终高度";
        public const string Thickness = "07石材厚度";
        public const string ProcessingNotes = "08加工说明";
        public const string Quantity = "QD数量";
        public const string QdArea = "QD面积";
        public const string ProcessingStats = "QD加工统计";
        public const string StickyStripMaterialArea = "QD粘条材料面积";
        public const string StickyStripArea = "QD粘条面积";
        public const string StickyStripRows = "QD粘条行";

        /// <summary>
        /// Builds keys in the shape TableCells parses back: the index is clamped to 0–99 and
        /// written as two digits, so index 3 with header " 数量 " gives QD_03数量 and index 150 gives
        /// QD_99 followed by the header.
        /// </summary>
        public static string TableCellKey(int index, string header)
        {
            return "QD_" + Math.Max(0, Math.Min(99, index)).ToString("00", CultureInfo.InvariantCulture)
                + header.Trim();
        }

        /// <summary>The editable table cells of a drawing in their original order.</summary>
        public static IReadOnlyList<(string Key, int Index, string Header)> TableCells(
            IReadOnlyDictionary<string, string> xdata)
        {
            // Keeps keys made of QD_, two digits and a non-empty header, e.g. QD_03数量 gives index
            // 3 and header 数量. Headers starting with 石材 or 最终 are dropped, which keeps the size
            // keys QD_05石材长度 and QD_06石材高度 out of the list although they have the same shape.
            // OrderBy is stable, so cells sharing an index keep the dictionary's enumeration
            // order.
            return xdata.Keys
                .Where(key => key.Length > 5 && key.StartsWith("QD_", StringComparison.Ordinal)
                    && char.IsDigit(key[3]) && char.IsDigit(key[4]))
                .Select(key => (Key: key,
                    Index: int.Parse(key.Substring(3, 2), CultureInfo.InvariantCulture),
                    Header: key.Substring(5).Trim()))
                .Where(cell => cell.Header.Length > 0
                    && !cell.Header.StartsWith("石材", StringComparison.Ordinal)
                    && !cell.Header.StartsWith("最终", StringComparison.Ordinal))
                .OrderBy(cell => cell.Index)
                .ToArray();
        }

        /// <summary>
        /// Maps a header onto its XData key. Dynamic back-bolt columns such as “左W1(mm)” share one key.
        /// </summary>
        public static string BackBoltKey(string normalizedHeader)
        {
            // Checked in order, so the first marker found wins; a header with none of the four
            // gives null.
            if (normalizedHeader.Contains("左W1")) return "QD左W1";
            if (normalizedHeader.Contains("右W2")) return "QD右W2";
            if (normalizedHeader.Contains("上H1")) return "QD上H1";
            if (normalizedHeader.Contains("下H2")) return "QD下H2";
            return null;
        }

        /// <summary>
        /// Converts a user’s line breaks into AutoCAD MTEXT line breaks.
        /// </summary>
        public static string ToMText(string value)
        {
            // CRLF is collapsed first so one break becomes a single \P: "a\r\nb" becomes a\Pb;
            // null or empty gives an empty string.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\P");
        }

        public static bool IsPositiveNumber(string value)
        {
            // Parses with the invariant culture, so the decimal separator must be a dot and
            // thousands separators are rejected; exponents such as 1e3 pass, while zero, negatives
            // and text fail.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                && number > 0;
        }
    }

    /// <summary>One edited column of a row. Immutable.</summary>
    public sealed class QdCellChange
    {
        /// <summary>
        /// Null texts become empty strings, so the planners can trim and compare without null
        /// checks; CellIndex, when set, picks one of several table cells sharing the header.
        /// </summary>
        public QdCellChange(string header, string oldValue, string newValue, int? cellIndex = null)
        {
            Header = header ?? string.Empty;
            OldValue = oldValue ?? string.Empty;
            NewValue = newValue ?? string.Empty;
            CellIndex = cellIndex;
        }

        public string Header { get; }
        public string OldValue { get; }
        public string NewValue { get; }
        public int? CellIndex { get; }

        /// <summary>
        /// Swaps the old and new values but keeps the header and cell index, so planning the
        /// inverse describes the edit that restores the previous value.
        /// </summary>
        public QdCellChange Inverse()
        {
            return new QdCellChange(Header, NewValue, OldValue, CellIndex);
        }
    }

    public sealed class QdEntityEdit
    {
        public QdEntityEdit(IReadOnlyDictionary<string, string> xdata, string newText)
        {
            XData = xdata;
            NewText = newText;
        }

        /// <summary>XData keys whose values must become exactly what is here. Nothing else is touched.</summary>
        public IReadOnlyDictionary<string, string> XData { get; }

        /// <summary>
        /// New Text/MText, or null to leave the existing one untouched.
        /// </summary>
        public string NewText { get; }

        /// <summary>
        /// Plan returns such an edit when every change was a no-op, and PlanStickyRow when no cell
        /// actually changed.
        /// </summary>
        public bool IsEmpty => XData.Count == 0 && NewText == null;
    }

    public sealed class QdEditException : Exception
    {
        public QdEditException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Both planners read the supplied xdata and text and return a QdEntityEdit without writing
    /// anything; a QdEditException aborts the whole plan, so no partial edit is returned.
    /// </summary>
    public static class QdXDataEditPlanner
    {
        /// <summary>
        /// Plans the new XData of one entity from a set of cell changes.
        /// </summary>
        public static QdEntityEdit Plan(IEnumerable<QdCellChange> changes,
            IReadOnlyDictionary<string, string> xdata, string text)
        {
            // Collects every key to write; a later change in the same call overwrites an earlier
            // value for a shared key.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Number and quantity rewrites accumulate here, so changing both in one call composes:
            // text A1=2 with number A1→A2 and quantity 3 ends as A2=3.
            string rewrittenText = text ?? string.Empty;
            bool textModified = false;
            IReadOnlyList<(string Key, int Index, string Header)> tableCells = QdXDataKeys.TableCells(xdata);

            foreach (QdCellChange change in changes)
            {
                string oldValue = change.OldValue.Trim();
                string newValue = TrimValue(change.NewValue);
                // The compared values are trimmed, so an edit that only adds surrounding
                // whitespace is skipped before validation, and an unchanged read-only column never
                // throws.
                if (StringComparer.Ordinal.Equals(Normalize(oldValue), Normalize(newValue)))
                {
                    continue;
                }

                QdEditField field = QdEditFieldMap.FromHeader(change.Header);
                // None covers unknown headers and those containing 粘条; together with Area these
                // are computed columns, so a real change to one rejects the whole row edit.
                if (field == QdEditField.None || field == QdEditField.Area)
                {
                    throw new QdEditException("“" + change.Header + "”列是自动计算的，不能修改。");
                }
                ValidateValue(field, change.Header, newValue);
                // Processing notes are stored with MTEXT \P breaks; every other field keeps the
                // trimmed plain text.
                string storedValue = field == QdEditField.ProcessingNotes ? QdXDataKeys.ToMText(newValue) : newValue;

                string normalizedHeader = QdEditFieldMap.Normalize(change.Header);
                // Table cells are matched here by equality of whitespace-free headers, not by
                // containment.
                IReadOnlyList<(string Key, int Index, string Header)> matching = tableCells
                    .Where(cell => StringComparer.Ordinal.Equals(
                        QdEditFieldMap.Normalize(cell.Header), normalizedHeader))
                    .ToList();
                // With a CellIndex only the cell at that index is written, falling back to the
                // first matching cell when that index is absent; without one every matching cell
                // is written. Example: cells QD_02数量 and QD_07数量 with CellIndex 7 write only
                // QD_07数量, with CellIndex 9 only QD_02数量.
                IEnumerable<(string Key, int Index, string Header)> targets = change.CellIndex != null
                    ? (matching.Any(cell => cell.Index == change.CellIndex.Value)
                        ? matching.Where(cell => cell.Index == change.CellIndex.Value)
                        : matching.Take(1))
                    : matching;
                foreach ((string Key, int Index, string Header) cell in targets.ToList())
                {
                    result[cell.Key] = storedValue;
                }

                // The mirror cell is found by containment instead, so a header such as 数量(块) also
                // matches the quantity label; only the first such cell receives the stored value.
                string readerLabel = QdEditFieldMap.ReaderCellLabel(field);
                (string Key, int Index, string Header) mirrored = readerLabel == null
                    ? default
                    : tableCells.FirstOrDefault(cell =>
                        QdEditFieldMap.Normalize(cell.Header).IndexOf(readerLabel, StringComparison.Ordinal) >= 0);
                // hasSameCell makes the Number and Quantity cases below skip their fixed keys and
                // the text rewrite; the other fields write their fixed keys either way.
                bool hasSameCell = mirrored.Key != null;
                if (hasSameCell)
                {
                    result[mirrored.Key] = storedValue;
                }

                switch (field)
                {
                    // BoxNo, Location and Thickness store the trimmed plain value; only notes use
                    // the MTEXT form.
                    case QdEditField.BoxNo:
                        result[QdXDataKeys.BoxNo] = newValue;
                        break;
                    case QdEditField.Location:
                        result[QdXDataKeys.Location] = newValue;
                        break;
                    case QdEditField.Thickness:
                        result[QdXDataKeys.Thickness] = newValue;
                        break;
                    case QdEditField.ProcessingNotes:
                        result[QdXDataKeys.ProcessingNotes] = storedValue;
                        break;
                    case QdEditField.Material:
                        result[QdXDataKeys.Material] = newValue;
                        // The sticky-strip material entry is renamed only when it starts with the
                        // old material followed by "=": old A, entry A=1.2 and new B give B=1.2.
                        // An empty old material never matches.
                        if (xdata.TryGetValue(QdXDataKeys.StickyStripMaterialArea, out string stickyMaterial)
                            && oldValue.Length > 0
                            && stickyMaterial.StartsWith(oldValue + "=", StringComparison.Ordinal))
                        {
                            result[QdXDataKeys.StickyStripMaterialArea] = newValue
                                + stickyMaterial.Substring(oldValue.Length);
                        }
                        break;
                    case QdEditField.Length:
                        SetSizeKeys(result, xdata, newValue, QdXDataKeys.Length,
                            QdXDataKeys.FinalLength, QdXDataKeys.LegacyLength);
                        break;
                    case QdEditField.Height:
                        SetSizeKeys(result, xdata, newValue, QdXDataKeys.Height,
                            QdXDataKeys.FinalHeight, QdXDataKeys.LegacyHeight);
                        break;
                    case QdEditField.Number:
                        if (!hasSameCell)
                        {
                            result[QdXDataKeys.Number] = newValue;
                            // The full-number key follows only when it held exactly the old
                            // number, so a longer full text is left alone.
                            if (xdata.TryGetValue(QdXDataKeys.FullNumber, out string full)
                                && StringComparer.Ordinal.Equals(full.Trim(), oldValue))
                            {
                                result[QdXDataKeys.FullNumber] = newValue;
                            }
                            // A failed number rewrite is silent: the keys still change and the
                            // text stays as it was.
                            if (TryRewriteText(rewrittenText, oldValue, newValue, null, out string rewritten))
                            {
                                rewrittenText = rewritten;
                                textModified = true;
                            }
                        }
                        break;
                    case QdEditField.Quantity:
                        if (!hasSameCell)
                        {
                            result[QdXDataKeys.Quantity] = newValue;
                            // Text with no "=" has no quantity part, so only the key is written;
                            // text with "=" that cannot be rewritten aborts the plan.
                            if (rewrittenText.IndexOf('=') >= 0)
                            {
                                if (!TryRewriteText(rewrittenText, null, null, newValue, out string rewritten))
                                {
                                    throw new QdEditException(
                                        "编号文字带格式码，无法修改其中的数量，请在图纸上直接改编号文字。");
                                }
                                rewrittenText = rewritten;
                                textModified = true;
                            }
                        }
                        break;
                }
            }

            // NewText stays null unless a rewrite happened and produced something different from
            // the original text, so callers leave the text alone otherwise.
            string finalText = textModified && !StringComparer.Ordinal.Equals(rewrittenText, text)
                ? rewrittenText : null;
            return new QdEntityEdit(result, finalText);
        }

        /// <summary>Plans a change made from one sticky-strip aggregate row.</summary>
        public static QdEntityEdit PlanStickyRow(IEnumerable<QdCellChange> changes,
            IReadOnlyDictionary<string, string> xdata, int index)
        {
            // Missing or blank sticky-strip data aborts the edit.
            if (!xdata.TryGetValue(QdXDataKeys.StickyStripRows, out string serialized)
                || string.IsNullOrWhiteSpace(serialized))
            {
                throw new QdEditException("这个编号上没有 QD 粘条行数据，请重新运行 QD 后再改。");
            }
            // Entries are separated by ";" and fields by "|"; field 2 is length, 3 height, 4
            // quantity, 5 area and the optional field 6 notes.
            List<List<string>> rows = serialized.Split(new[] { ';' })
                .Select(entry => entry.Split(new[] { '|' }).ToList()).ToList();
            // An out-of-range index or an entry with fewer than six fields means the stored rows
            // no longer match the table.
            if (index < 0 || index >= rows.Count || rows[index].Count < 6)
            {
                throw new QdEditException("粘条行数据已经变化，请重新运行 QDD。");
            }
            List<string> row = rows[index];
            // Padding to seven fields lets notes be written at index 6; the padding is removed
            // again below if notes stay empty.
            while (row.Count < 7)
            {
                row.Add(string.Empty);
            }

            bool rowChanged = false;
            foreach (QdCellChange change in changes)
            {
                string value = TrimValue(change.NewValue);
                if (StringComparer.Ordinal.Equals(Normalize(change.OldValue), Normalize(value)))
                {
                    continue;
                }
                QdEditField field = QdEditFieldMap.FromHeader(change.Header);
                int cellIndex = field == QdEditField.Length ? 2
                    : field == QdEditField.Height ? 3
                    : field == QdEditField.Quantity ? 4
                    : field == QdEditField.ProcessingNotes ? 6
                    : -1;
                // Only length, height, quantity and notes map to a field; any other header aborts
                // the plan.
                if (cellIndex < 0)
                {
                    throw new QdEditException("粘条行的“" + change.Header + "”列不能修改。");
                }
                if (cellIndex != 6 && !QdXDataKeys.IsPositiveNumber(value))
                {
                    throw new QdEditException("粘条行的“" + change.Header + "”必须是大于 0 的数字：" + value);
                }
                // Notes lose "|" and ";" so they cannot split the serialized row: "a|b" is stored
                // as "a b".
                row[cellIndex] = cellIndex == 6
                    ? QdXDataKeys.ToMText(value).Replace('|', ' ').Replace(';', ' ')
                    : value;
                rowChanged = true;
            }
            if (!rowChanged)
            {
                return new QdEntityEdit(new Dictionary<string, string>(), null);
            }

            // Area is recomputed only when all three fields parse, as length × height × quantity
            // scaled by 0.000001: 600 × 300 × 2 gives 0.36. If any field fails to parse, the old
            // area stays.
            if (double.TryParse(row[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double length)
                && double.TryParse(row[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
                && double.TryParse(row[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double quantity))
            {
                row[5] = FormatArea(length * height * quantity * 0.000001);
            }
            // An empty notes field is dropped so the row keeps its six-field form.
            if (row.Count == 7 && row[6].Length == 0)
            {
                row.RemoveAt(6);
            }
            // The total sums field 5 of every entry, including the edited one because row is the
            // same list object; short or unparsable entries count as 0, and a zero total is stored
            // as an empty string.
            double total = rows.Sum(entry => entry.Count > 5
                && double.TryParse(entry[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double area)
                ? area : 0);
            // Only the rows string and the total area are returned; the entity text is never
            // changed here.
            return new QdEntityEdit(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [QdXDataKeys.StickyStripRows] = string.Join(";", rows.Select(entry => string.Join("|", entry))),
                [QdXDataKeys.StickyStripArea] = total > 0 ? FormatArea(total) : string.Empty,
            }, null);
        }

        private static string FormatArea(double value)
        {
            // Rounds through decimal to three places with halves away from zero and drops trailing
            // zeros: 0.3605 gives 0.361 and 1.5 stays 1.5.
            return Math.Round((decimal)value, 3, MidpointRounding.AwayFromZero).ToString(
                "0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Edits one dimension: the primary key is always written, the other keys only where they
        /// already exist.
        /// </summary>
        private static void SetSizeKeys(IDictionary<string, string> result,
            IReadOnlyDictionary<string, string> xdata, string value, string primary, params string[] existingOnly)
        {
            // For Length, QD_05石材长度 is always written, while QD最终长度 and 05石材长度 are updated only if
            // the entity already carries them.
            result[primary] = value;
            foreach (string key in existingOnly.Where(xdata.ContainsKey))
            {
                result[key] = value;
            }
        }

        private static void ValidateValue(QdEditField field, string header, string value)
        {
            // Empty values pass for every field except Number and Quantity, so length or height
            // can be cleared; non-empty length, height and quantity must parse as numbers above
            // zero.
            if (value.Length == 0)
            {
                if (field == QdEditField.Number || field == QdEditField.Quantity)
                {
                    throw new QdEditException("“" + header + "”不能为空。");
                }
                return;
            }
            if (field == QdEditField.Length || field == QdEditField.Height || field == QdEditField.Quantity)
            {
                if (!QdXDataKeys.IsPositiveNumber(value))
                {
                    throw new QdEditException("“" + header + "”必须是大于 0 的数字：" + value);
                }
            }
        }

        /// <summary>
        /// Rewrites the editable part of a QD number text. Returns <c>false</c> when the text carries
        /// MTEXT formatting codes or does not have the expected shape.
        /// <paramref name="oldNumber"/> must match the number part exactly.
        /// </summary>
        public static bool TryRewriteText(string text, string oldNumber,
            string newNumber, string newQuantity, out string rewritten)
        {
            rewritten = text ?? string.Empty;
            // Any backslash or brace counts as MTEXT formatting, and the text is refused
            // unchanged.
            if (rewritten.IndexOf('\\') >= 0 || rewritten.IndexOf('{') >= 0 || rewritten.IndexOf('}') >= 0)
            {
                return false;
            }

            // Splits at the first "=" into number and quantity; the result is rebuilt without
            // spaces, so " A1 = 2 " with new quantity 3 becomes A1=3.
            int equals = rewritten.IndexOf('=');
            string number = (equals < 0 ? rewritten : rewritten.Substring(0, equals)).Trim();
            string quantity = equals < 0 ? null : rewritten.Substring(equals + 1).Trim();

            if (newNumber != null)
            {
                if (!StringComparer.Ordinal.Equals(number, oldNumber?.Trim()))
                {
                    return false;
                }
                number = newNumber;
            }
            if (newQuantity != null)
            {
                // A quantity can only be replaced, not added: text without "=" fails.
                if (quantity == null)
                {
                    return false;
                }
                quantity = newQuantity;
            }
            rewritten = quantity == null ? number : number + "=" + quantity;
            return true;
        }

        private static string TrimValue(string value)
        {
            // CRLF and lone CR become LF before trimming, so stored values use a single line-break
            // form.
            return (value ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        }

        private static string Normalize(string value)
        {
            return QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Trim();
        }
    }

    /// <summary>
    /// The pure decisions of the in-app editor: which cells may be edited and which entities an
    /// edit reaches.
    /// </summary>
    public static class QdEditRules
    {
        public static bool CanEdit(QdRecord record, QdTableColumn column, QdTableSettings settings,
            out string reason)
        {
            // Duplicate columns are refused before the header is examined, whatever the row type.
            if (column.IsDuplicateField)
            {
                reason = "QD 表格里重复的同名列，按统计列处理";
                return false;
            }
            return CanEdit(record, column.HeaderText, settings, out reason);
        }

        /// <summary>
        /// Checks run in order and the first refusal wins: sticky-strip, summary and manual rows
        /// are decided before any field check, so a manual row may edit area and other computed
        /// columns except headers containing 粘条. Ordinary rows then need a known, non-area field
        /// and at least one handle, and merged rows lose only Number and Quantity.
        /// </summary>
        public static bool CanEdit(QdRecord record, string header, QdTableSettings settings, out string reason)
        {
            reason = string.Empty;
            QdEditField field = QdEditFieldMap.FromHeader(header);
            if (record.IsStickyStrip)
            {
                if (field != QdEditField.Length && field != QdEditField.Height
                    && field != QdEditField.Quantity && field != QdEditField.ProcessingNotes)
                {
                    reason = "粘条行只能改长度、宽度、数量、加工说明，面积自动算";
                    return false;
                }
                // A negative index leaves PlanStickyRow no stored entry to rewrite, and without
                // handles there is no entity to write to.
                if (record.StickyStripIndex < 0 || TargetHandles(record).Count == 0)
                {
                    reason = "这条粘条行是按旧数据推算的，重新运行 QD 后才能修改";
                    return false;
                }
                return true;
            }
            if (record.IsSummary)
            {
                reason = "汇总行是自动计算的";
                return false;
            }
            if (record.ManualRow != null)
            {
                if (QdEditFieldMap.Normalize(header).Contains("粘条"))
                {
                    reason = "粘条列自动计算";
                    return false;
                }
                return true;
            }
            if (field == QdEditField.Area)
            {
                reason = "面积按 长×高×数量 自动计算";
                return false;
            }
            if (field == QdEditField.None)
            {
                reason = "加工统计等列由图形计算";
                return false;
            }
            if (string.IsNullOrWhiteSpace(record.Handle) && record.LinkedHandles.Count == 0)
            {
                reason = "这一行没有对应的编号文字";
                return false;
            }
            if (field == QdEditField.Number || field == QdEditField.Quantity)
            {
                if (IsMergedRow(record))
                {
                    reason = "这一行由多个编号合并，不能直接改编号/数量（可在设置里关闭合并）";
                    return false;
                }
            }
            return true;
        }

        /// <summary>True when the row has no own handle, several linked handles and no table cells.</summary>
        public static bool IsMergedRow(QdRecord record)
        {
            return string.IsNullOrWhiteSpace(record.Handle) && record.LinkedHandles.Count > 1
                && record.TableCells.Count == 0;
        }

        /// <summary>
        /// Every entity an edit will be written to: the row's own handle plus its linked handles.
        /// </summary>
        public static IReadOnlyList<string> TargetHandles(QdRecord record)
        {
            // The own handle comes first, blank handles are dropped, and handles differing only in
            // case keep their first spelling.
            return new[] { record.Handle }.Concat(record.LinkedHandles)
                .Where(handle => !string.IsNullOrWhiteSpace(handle))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>One editable field of the per-row dialog.</summary>
    public sealed class QdRowEditField
    {
        public QdRowEditField(string header, string value, bool editable, string readOnlyReason = "")
        {
            Header = header;
            Value = value ?? string.Empty;
            Editable = editable;
            ReadOnlyReason = readOnlyReason ?? string.Empty;
        }

        public string Header { get; }
        public string Value { get; }
        public bool Editable { get; }
        public string ReadOnlyReason { get; }
        /// <summary>
        /// Only processing notes get a multi-line editor, the one field stored with MTEXT breaks.
        /// </summary>
        public bool Multiline => QdEditFieldMap.FromHeader(Header) == QdEditField.ProcessingNotes;
    }

    /// <summary>
    /// Carries a row edit from the UI to the code that applies it.
    /// </summary>
    public sealed class QdRowEditRequest : EventArgs
    {
        public QdRowEditRequest(QdRecord record, IReadOnlyList<QdCellChange> changes)
        {
            Record = record;
            Changes = changes;
        }

        public QdRecord Record { get; }
        public IReadOnlyList<QdCellChange> Changes { get; }
        public bool Applied { get; set; }
    }

    public sealed class QdManualRowChangeRequest : EventArgs
    {
        /// <summary>
        /// Passing this as InsertAfterId puts the row first.
        /// </summary>
        public const string FirstPosition = "^";

        public QdManualRowChangeRequest(QdManualRowChangeKind kind, QdManualRow row, string insertAfterId = "")
        {
            Kind = kind;
            Row = row;
            InsertAfterId = insertAfterId ?? string.Empty;
        }

        public QdManualRowChangeKind Kind { get; }
        public QdManualRow Row { get; }
        public string InsertAfterId { get; }
        public bool Applied { get; set; }

        /// <summary>
        /// Every row with the same Id is removed first, so Delete is a filter and an update or
        /// insert never leaves a duplicate. An Update of an existing row goes back to its old
        /// index; anything else goes after InsertAfterId, first for FirstPosition, or last when
        /// that Id is not found. Example: [a, b, c] with a new x after b gives [a, b, x, c].
        /// </summary>
        public IReadOnlyList<QdManualRow> ApplyTo(IReadOnlyList<QdManualRow> existing)
        {
            var rows = existing.Where(row => !StringComparer.Ordinal.Equals(row.Id, Row.Id)).ToList();
            if (Kind == QdManualRowChangeKind.Delete)
            {
                return rows;
            }
            // The old position comes from the unfiltered list; since the row itself was removed,
            // inserting at that index puts it back between the same neighbours.
            int original = existing.ToList().FindIndex(row => StringComparer.Ordinal.Equals(row.Id, Row.Id));
            int index;
            if (Kind == QdManualRowChangeKind.Update && original >= 0)
            {
                index = original;
            }
            else
            {
                int insertIndex = rows.FindIndex(row => StringComparer.Ordinal.Equals(row.Id, InsertAfterId));
                index = StringComparer.Ordinal.Equals(InsertAfterId, FirstPosition)
                    ? 0
                    : insertIndex >= 0 ? insertIndex + 1 : rows.Count;
            }
            // Math.Min keeps the index in range when several rows shared the Id and the filtered
            // list is shorter.
            rows.Insert(Math.Min(index, rows.Count), Row);
            return rows;
        }
    }
}
