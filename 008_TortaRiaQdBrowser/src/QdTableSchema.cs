/*
 * Builds the column list for a table of QdRecord rows, where each column pairs a header, a value
 * getter and a width. BuildColumns prefers dynamic columns taken from the records' own table
 * cells, merging header order across rows and then filtering it by the settings flags. Only when
 * no record has cells does it fall back to fixed property columns, plus statistic columns parsed
 * from ProcessingTotal. BuildExactColumns instead gives one column per cell index. Header matching
 * compares text with all whitespace removed, and summary rows take their values from a separate,
 * narrower set of rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public static class QdTableSchema
    {
        /// <summary>
        /// Groups every cell of every record by Index, giving one column per distinct index in
        /// ascending order; records that use different headers at the same index share that column.
        /// </summary>
        public static IReadOnlyList<QdTableColumn> BuildExactColumns(IEnumerable<QdRecord> source)
        {
            return source.ToList()
                .SelectMany(record => record.TableCells)
                .GroupBy(cell => cell.Index)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    // Takes the first non-blank HeaderText found for this index in record order,
                    // falling back to 字段 when every one is blank.
                    string header = group
                        .Select(cell => cell.HeaderText)
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "字段";
                    int index = group.Key;

                    // A record with no cell at this index shows an empty string.
                    return new QdTableColumn(
                        header,
                        record => ExactCellValue(record, index),
                        WidthForHeader(header));
                })
                .ToList();
        }

        /// <summary>
        /// Dynamic mode wins whenever any record has table cells; in that case none of the static,
        /// statistic or back-bolt columns below are built.
        /// </summary>
        public static IReadOnlyList<QdTableColumn> BuildColumns(IEnumerable<QdRecord> source, QdTableSettings settings)
        {
            List<QdRecord> rows = source.ToList();
            List<QdTableColumn> dynamicColumns = BuildDynamicColumns(rows);
            if (dynamicColumns.Count > 0)
            {
                List<QdTableColumn> filtered = FilterDynamicColumns(dynamicColumns, settings);
                // Area is appended only when no kept header already contains 面积, so an area column
                // taken from the cells is not doubled; its values come from record.Area.
                if (settings.ShowArea &&
                    !filtered.Any(column => NormalizeHeader(column.HeaderText).Contains("面积")))
                {
                    filtered.Add(new QdTableColumn("面积", record => record.Area, 70));
                }

                return filtered;
            }

            // Static fallback: the order of these calls is the display order.
            var columns = new List<QdTableColumn>();
            AddStaticColumn(columns, rows, "箱号", record => record.BoxNo, settings.ShowBoxNo, 80);
            AddStaticColumn(columns, rows, "部位", record => record.Location, settings.ShowLocation, 100);
            AddStaticColumn(columns, rows, "材料", record => record.Material, settings.ShowMaterial, 100);
            // 编号 is added even when every row's number is blank, unlike the columns added through
            // AddStaticColumn.
            columns.Add(new QdTableColumn("编号", record => record.Number, 80));
            AddStaticColumn(columns, rows, "长度", record => record.Length, true, 70);
            AddStaticColumn(columns, rows, "高度", record => record.Height, true, 70);
            AddStaticColumn(columns, rows, "厚度", record => record.Thickness, true, 60);
            AddStaticColumn(columns, rows, "数量", record => record.Quantity, true, 60);
            AddStaticColumn(columns, rows, "加工说明", record => record.ProcessingNotes, settings.MergeProcessing, 180);
            AddStaticColumn(columns, rows, "面积", record => record.Area, settings.ShowArea, 70);

            // Statistic columns sit between the area column and the back-bolt columns.
            if (settings.ShowProcessingDetail)
            {
                AddStatColumns(columns, rows, settings);
            }

            AddStaticColumn(columns, rows, "左W1", record => record.BackBoltLeftW1, settings.ShowBackBoltColumns, 70);
            AddStaticColumn(columns, rows, "右W2", record => record.BackBoltRightW2, settings.ShowBackBoltColumns, 70);
            AddStaticColumn(columns, rows, "上H1", record => record.BackBoltTopH1, settings.ShowBackBoltColumns, 70);
            AddStaticColumn(columns, rows, "下H2", record => record.BackBoltBottomH2, settings.ShowBackBoltColumns, 70);

            return columns;
        }

        /// <summary>
        /// Blank parts are dropped: Title "A" with MaterialName "B" gives "A  B", and a blank
        /// MaterialName gives just "A".
        /// </summary>
        public static string BuildTitle(QdTableSettings settings)
            => JoinNonEmpty("  ", settings.Title, settings.MaterialName);

        /// <summary>
        /// Merges each row's header sequence into one ordered list. For example, a first row A,B,C
        /// gives [A,B,C]; a second row A,D,C matches A, inserts D right after it, giving [A,D,B,C],
        /// and then matches C.
        /// </summary>
        private static List<QdTableColumn> BuildDynamicColumns(IReadOnlyList<QdRecord> rows)
        {
            var headersInOrder = new List<(string Key, string Header, int Occurrence, int CellIndex)>();
            // Rows with the most cells go first so the widest row sets the base order; rows
            // without cells add nothing.
            foreach (QdRecord record in rows.Where(r => r.TableCells.Count > 0).OrderByDescending(r => r.TableCells.Count))
            {
                // Holds the list position of the last matched key. It is reset per record, so a
                // new key that appears before any match is inserted at the front.
                int appendIndex = -1;
                foreach ((string key, string header, int occurrence, int cellIndex) in CellKeys(record))
                {
                    int existing = headersInOrder.FindIndex(item => StringComparer.Ordinal.Equals(item.Key, key));
                    if (existing >= 0)
                    {
                        appendIndex = existing;
                        continue;
                    }

                    appendIndex++;
                    headersInOrder.Insert(appendIndex, (key, header, occurrence, cellIndex));
                }
            }

            // A second header that maps to the same non-None edit field is flagged as duplicate,
            // so only the first such column gets summary values and property fallbacks.
            var seenFields = new HashSet<QdEditField>();
            return headersInOrder
                .Select(item =>
                {
                    QdEditField field = QdEditFieldMap.FromHeader(item.Header);
                    bool duplicate = field != QdEditField.None && !seenFields.Add(field);
                    return new QdTableColumn(
                        item.Header,
                        record => DynamicValue(record, item.Header, item.Occurrence, duplicate),
                        WidthForHeader(item.Header),
                        item.CellIndex,
                        duplicate);
                })
                .ToList();
        }

        /// <summary>
        /// Keys are the whitespace-free header plus its running occurrence in that row, so two "长
        /// 度" cells become 长度#1 and 长度#2. Blank headers count as 字段.
        /// </summary>
        private static IEnumerable<(string Key, string Header, int Occurrence, int CellIndex)> CellKeys(QdRecord record)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (QdTableCell cell in record.TableCells.OrderBy(cell => cell.Index))
            {
                string rawHeader = string.IsNullOrWhiteSpace(cell.HeaderText) ? "字段" : cell.HeaderText;
                string normalized = NormalizeHeader(rawHeader);
                counts[normalized] = counts.TryGetValue(normalized, out int count) ? count + 1 : 1;
                yield return (normalized + "#" + counts[normalized].ToString(CultureInfo.InvariantCulture), rawHeader, counts[normalized], cell.Index);
            }
        }

        private static List<QdTableColumn> FilterDynamicColumns(IEnumerable<QdTableColumn> columns, QdTableSettings settings)
        {
            return columns.Where(column => DynamicColumnVisible(column.HeaderText, settings)).ToList();
        }

        /// <summary>
        /// The first test that matches wins, so a header containing both 箱号 and 面积 follows
        /// ShowBoxNo only.
        /// </summary>
        private static bool DynamicColumnVisible(string header, QdTableSettings settings)
        {
            string normalized = NormalizeHeader(header);
            if (normalized.Contains("箱号"))
            {
                return settings.ShowBoxNo;
            }

            if (normalized.Contains("部位"))
            {
                return settings.ShowLocation;
            }

            if (normalized.Contains("材料"))
            {
                return settings.ShowMaterial;
            }

            if (normalized.Contains("面积"))
            {
                return settings.ShowArea;
            }

            if (IsBackBoltHeader(normalized))
            {
                return settings.ShowBackBoltColumns;
            }

            // When the detail flag is off, only the standard headers listed in
            // IsStandardDetailHeader stay visible.
            if (!settings.ShowProcessingDetail && !IsStandardDetailHeader(normalized))
            {
                return false;
            }

            return true;
        }

        private static bool IsBackBoltHeader(string normalized)
        {
            return normalized.Contains("左W1") || normalized.Contains("右W2") ||
                   normalized.Contains("上H1") || normalized.Contains("下H2");
        }

        /// <summary>
        /// The single characters 长, 高 and 厚 count only as the whole header, not as part of a longer
        /// one.
        /// </summary>
        private static bool IsStandardDetailHeader(string normalized)
        {
            return normalized.Contains("箱号") || normalized.Contains("部位") || normalized.Contains("材料") ||
                   normalized.Contains("编号") || normalized.Contains("长度") || normalized == "长" ||
                   normalized.Contains("高度") || normalized == "高" || normalized.Contains("厚度") || normalized == "厚" ||
                   normalized.Contains("数量") || normalized.Contains("加工说明") || normalized.Contains("上长") ||
                   normalized.Contains("下长") || normalized.Contains("左高") || normalized.Contains("右高") ||
                   normalized.Contains("面积");
        }

        /// <summary>
        /// Summary rows bypass the cells entirely. Normal rows take the occurrence-th cell whose
        /// normalized header matches.
        /// </summary>
        private static string DynamicValue(QdRecord record, string header, int occurrence, bool duplicate)
        {
            if (record.IsSummary)
            {
                return duplicate ? string.Empty : SummaryValue(record, header);
            }

            string value = record.TableCells
                .OrderBy(item => item.Index)
                .Where(item => SameHeader(string.IsNullOrWhiteSpace(item.HeaderText) ? "字段" : item.HeaderText, header))
                .Skip(occurrence - 1)
                .FirstOrDefault()?.Value;
            if (value != null)
            {
                return value;
            }

            // A property fallback applies only to the first, non-duplicate column for a header;
            // later occurrences that have no cell stay empty.
            return occurrence > 1 || duplicate
                ? string.Empty
                : StaticValue(record, header);
        }

        private static string ExactCellValue(QdRecord record, int index)
            => record.TableCells.FirstOrDefault(cell => cell.Index == index)?.Value ?? string.Empty;

        /// <summary>
        /// The first Contains match wins, so a header containing both 材料 and 编号 returns Material.
        /// </summary>
        private static string StaticValue(QdRecord record, string header)
        {
            string normalized = NormalizeHeader(header);
            if (normalized.Contains("箱号")) return record.BoxNo;
            if (normalized.Contains("部位")) return record.Location;
            if (normalized.Contains("材料")) return record.Material;
            if (normalized.Contains("编号")) return record.Number;
            if (normalized.Contains("长度") || normalized == "长") return record.Length;
            if (normalized.Contains("高度") || normalized == "高") return record.Height;
            if (normalized.Contains("厚度") || normalized == "厚") return record.Thickness;
            if (normalized.Contains("数量")) return record.Quantity;
            if (normalized.Contains("面积")) return record.Area;
            if (normalized.Contains("加工说明")) return record.ProcessingNotes;
            if (normalized.Contains("左W1")) return record.BackBoltLeftW1;
            if (normalized.Contains("右W2")) return record.BackBoltRightW2;
            if (normalized.Contains("上H1")) return record.BackBoltTopH1;
            if (normalized.Contains("下H2")) return record.BackBoltBottomH2;
            return string.Empty;
        }

        /// <summary>
        /// Sticky-strip summary rows also show box, location, material and processing notes. Other
        /// summary rows show only number, quantity, area, length and height, and match length and
        /// height only on the full words.
        /// </summary>
        private static string SummaryValue(QdRecord record, string header)
        {
            string normalized = NormalizeHeader(header);
            if (record.IsStickyStrip)
            {
                if (normalized.Contains("箱号")) return record.BoxNo;
                if (normalized.Contains("部位")) return record.Location;
                if (normalized.Contains("材料")) return record.Material;
            }

            if (normalized.Contains("编号")) return record.Number;
            if (normalized.Contains("数量")) return record.Quantity;
            if (normalized.Contains("面积")) return record.Area;
            if (normalized.Contains("长度")) return record.Length;
            if (normalized.Contains("高度")) return record.Height;
            if (normalized.Contains("加工说明")) return record.IsStickyStrip ? record.ProcessingNotes : string.Empty;
            return string.Empty;
        }

        private static void AddStaticColumn(
            ICollection<QdTableColumn> columns,
            IReadOnlyList<QdRecord> rows,
            string header,
            Func<QdRecord, string> valueGetter,
            bool enabled,
            int width)
        {
            // A column is skipped when it is disabled or blank on every row; the getter runs per
            // row until a non-blank value is found.
            if (!enabled || !rows.Any(record => !string.IsNullOrWhiteSpace(valueGetter(record))))
            {
                return;
            }

            columns.Add(new QdTableColumn(header, valueGetter, width));
        }

        private static void AddStatColumns(
            ICollection<QdTableColumn> columns,
            IReadOnlyList<QdRecord> rows,
            QdTableSettings settings)
        {
            AddMissingStatColumns(columns, rows, settings);
        }

        /// <summary>
        /// Collects statistic names from the non-summary rows in first-seen order and adds one
        /// column per new name.
        /// </summary>
        private static void AddMissingStatColumns(
            ICollection<QdTableColumn> columns,
            IReadOnlyList<QdRecord> rows,
            QdTableSettings settings)
        {
            if (!settings.ShowProcessingDetail)
            {
                return;
            }

            // Existing headers are compared without whitespace, so a statistic named "数 量" does
            // not add a second quantity column.
            var existing = new HashSet<string>(columns.Select(column => NormalizeHeader(column.HeaderText)), StringComparer.Ordinal);
            foreach (string name in rows
                         .Where(row => !row.IsSummary)
                         .SelectMany(row => ParseStats(StatsForDetail(row, settings)).Select(pair => pair.Name))
                         .Where(name => !string.IsNullOrWhiteSpace(name))
                         .Distinct(StringComparer.Ordinal))
            {
                if (existing.Contains(NormalizeHeader(name)))
                {
                    continue;
                }

                columns.Add(new QdTableColumn(name, record => StatValue(record, name), WidthForHeader(name)));
                // Recording the added name also blocks later names that differ from it only by
                // whitespace, which the ordinal Distinct lets through.
                existing.Add(NormalizeHeader(name));
            }
        }

        /// <summary>
        /// Summary rows show no statistics. Otherwise the first pair whose name matches exactly
        /// supplies the value, and a missing name yields empty.
        /// </summary>
        private static string StatValue(QdRecord record, string name)
        {
            if (record.IsSummary)
            {
                return string.Empty;
            }

            return ParseStats(record.ProcessingTotal)
                .FirstOrDefault(pair => StringComparer.Ordinal.Equals(pair.Name, name))
                .Value ?? string.Empty;
        }

        private static string StatsForDetail(QdRecord record, QdTableSettings settings)
            => record.ProcessingTotal;

        /// <summary>
        /// Reads ';'-separated name=value items. "孔=4" gives ("孔","4"), "a=b=c" splits at the first
        /// '=' into ("a","b=c"), and items with '=' first or last, or with no '=', are dropped.
        /// </summary>
        private static IEnumerable<(string Name, string Value)> ParseStats(string stats)
        {
            if (string.IsNullOrWhiteSpace(stats))
            {
                yield break;
            }

            foreach (string item in Compatibility.SplitParts(stats, ';'))
            {
                int index = item.IndexOf('=');
                if (index > 0 && index < item.Length - 1)
                {
                    yield return (item.Substring(0, index).Trim(), item.Substring(index + 1).Trim());
                }
            }
        }

        private static bool SameHeader(string left, string right)
            => StringComparer.Ordinal.Equals(NormalizeHeader(left), NormalizeHeader(right));

        /// <summary>
        /// Strips all whitespace, including inner spaces, so "左 W1" and "左W1" compare equal.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            return new string(value
                .Where(ch => !char.IsWhiteSpace(ch))
                .ToArray());
        }

        /// <summary>
        /// The first match wins, and 70 is the default width.
        /// </summary>
        private static int WidthForHeader(string header)
        {
            string normalized = NormalizeHeader(header);
            if (normalized.Contains("加工说明")) return 180;
            if (normalized.Contains("材料") || normalized.Contains("部位")) return 100;
            if (normalized.Contains("粘条")) return 120;
            return 70;
        }

        private static string JoinNonEmpty(string separator, params string[] values)
            => string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }
}
