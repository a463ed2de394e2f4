/*
 * Turns raw table records into the ordered list of rows to display, including detail rows,
 * sticky-strip rows, attached manual rows and summary rows. Build drops summary and manual input
 * rows, then merges the remaining detail rows as set by the merge mode and rewrites their
 * processing notes. After each row it appends that row's sticky-strip rows and the manual rows of
 * the originals it points to. It then optionally regroups the rows and appends summary rows
 * computed from the finished list. Sticky-strip, stat and total fields are small text formats such
 * as "name=value;..." that are parsed, summed and written back here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser;

/// <summary>显示行派生服务：表格明细优先，人工补充行紧跟关联原始行。</summary>
public static class QdDisplayRows
{
    private const double SquareMillimetersToMeters = 0.000001;

    /// <summary>
    /// Both shorter overloads pass on to the full Build, using default settings and no hidden
    /// manual rows.
    /// </summary>
    public static IReadOnlyList<QdRecord> Build(IEnumerable<QdRecord> source) => Build(source, QdTableSettings.Default);

    public static IReadOnlyList<QdRecord> Build(IEnumerable<QdRecord> source, QdTableSettings settings) =>
        Build(source, settings, null);

    public static IReadOnlyList<QdRecord> Build(IEnumerable<QdRecord> source, QdTableSettings settings, ISet<string>? hiddenManualRowIds)
    {
        // Rows already marked IsSummary (including sticky rows this class builds) and manual rows
        // are dropped here, so output fed back in is rebuilt rather than duplicated.
        var originals = source.Where(record => !record.IsSummary && record.ManualRow is null).ToList();
        // Keyed case-insensitively by handle, and the first original with a given handle wins.
        // Later duplicates lose their manual rows.
        var manualRowOwnersByHandle = new Dictionary<string, QdRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in originals.Where(record => record.AttachedManualRows.Count > 0 && !string.IsNullOrWhiteSpace(record.Handle)))
        {
            if (!manualRowOwnersByHandle.ContainsKey(record.Handle))
            {
                manualRowOwnersByHandle[record.Handle] = record;
            }
        }

        // Merging runs before note conversion, so merge keys compare the raw directional notes,
        // not the single/double labels.
        var details = MergeDetailRows(originals, settings);
        var tableRows = details.Select(record => FormatProcessingNotesForDisplay(record, settings));
        var rows = new List<QdRecord>();
        foreach (var row in tableRows)
        {
            // The row's own sticky rows are added before any manual rows, so manual rows land
            // after them.
            AddWithStickyRow(rows, row);
            // Each owner's manual rows are emitted once, under the first displayed row that
            // targets its handle. Removing the entry stops a second merged row from repeating
            // them. Owners no row targets contribute nothing.
            foreach (var handle in QdEditRules.TargetHandles(row))
            {
                if (!manualRowOwnersByHandle.TryGetValue(handle, out var original))
                {
                    continue;
                }
                manualRowOwnersByHandle.Remove(handle);
                foreach (var manualRow in original.AttachedManualRows)
                {
                    // A null set means nothing is hidden. Otherwise the check is by manual row Id.
                    if (hiddenManualRowIds == null || !hiddenManualRowIds.Contains(manualRow.Id))
                    {
                        AddWithStickyRow(rows, QdManualRowBuilder.ToRecord(manualRow, original));
                    }
                }
            }
        }
        // Grouping is applied to the combined list, so sticky and manual rows take part in it.
        if (settings.RowOrder.GroupsRows)
        {
            rows = QdRowOrder.GroupRows(rows, settings.RowOrder);
        }
        // Summary rows are computed from the final list and always appended after every other row.
        rows.AddRange(QdRecordSummarizer.BuildSummaryRows(rows, settings));
        return rows;
    }

    /// <summary>
    /// Explicit strip rows from StickyStripRows take precedence. The single derived strip row from
    /// StickyStripArea is used only when none parse.
    /// </summary>
    private static void AddWithStickyRow(ICollection<QdRecord> rows, QdRecord record)
    {
        rows.Add(record);
        var qdStickyRows = CreateQdStickyStripRows(record);
        if (qdStickyRows.Count > 0)
        {
            foreach (var sticky in qdStickyRows)
            {
                rows.Add(sticky);
            }
            return;
        }

        foreach (var sticky in CreateStickyStripRows(record))
        {
            rows.Add(sticky);
        }
    }

    private static IReadOnlyList<QdRecord> CreateQdStickyStripRows(QdRecord source)
    {
        var result = new List<QdRecord>();
        if (string.IsNullOrWhiteSpace(source.StickyStripRows)) return result;
        // Entries are ';'-separated and fields '|'-separated:
        // label|material|length|height|quantity|area|optional note. For example,
        // "A|M|100|20|2|0.004" yields a row numbered "A" with area "0.004".
        var entries = source.StickyStripRows.Split(';');
        for (var i = 0; i < entries.Length; i++)
        {
            var parts = entries[i].Split('|');
            // Entries with fewer than six fields, or whose area is not a positive number, are
            // skipped silently. Their index i is still consumed, so stickyStripIndex keeps the
            // entry's position in the string.
            if (parts.Length < 6 || !TryParseDouble(parts[5].Trim(), out var area) || area <= 0d) continue;
            var label = parts[0].Trim();
            var material = parts[1].Trim();
            var length = parts[2].Trim();
            var height = parts[3].Trim();
            var quantity = parts[4].Trim();
            var areaText = parts[5].Trim();
            var note = parts.Length > 6 ? QdTableSnapshot.NormalizeLineBreaks(parts[6]).Trim() : string.Empty;
            // Handle and stat fields are cleared so the strip row is not counted or targeted as
            // the source. linkedHandles ties it back to the source's targets instead.
            result.Add(source.With(
                handle: string.Empty,
                number: label.Length == 0 ? "粘条" : label,
                material: material.Length == 0 ? source.Material : material,
                length: length,
                height: height,
                quantity: quantity,
                area: areaText,
                processingNotes: note,
                processingTotal: string.Empty,
                lineProcessingStats: string.Empty,
                blockProcessingStats: string.Empty,
                isSummary: true,
                stickyStripArea: string.Empty,
                stickyStripMaterialArea: string.Empty,
                stickyStripRows: string.Empty,
                isStickyStrip: true,
                stickyStripIndex: i,
                linkedHandles: QdEditRules.TargetHandles(source),
                tableCells: Array.Empty<QdTableCell>(),
                attachedManualRows: Array.Empty<QdManualRow>()));
        }
        return result;
    }


    private static QdRecord FormatProcessingNotesForDisplay(QdRecord record, QdTableSettings settings)
    {
        if (!settings.UseSingleDoubleProcessingLabels || string.IsNullOrWhiteSpace(record.ProcessingNotes))
        {
            return record;
        }
        var converted = ConvertDirectionalProcessingNotesToSingleDouble(record.ProcessingNotes);
        // The same instance is returned when nothing changed, so unchanged rows are not copied.
        return StringComparer.Ordinal.Equals(converted, record.ProcessingNotes)
            ? record
            : record.With(processingNotes: converted);
    }

    /// <summary>把上长/下长、左高/右高统一转为单/双长、单/双高；上下策略相同时归为双侧。</summary>
    private static string ConvertDirectionalProcessingNotesToSingleDouble(string value)
    {
        // Blank lines are removed here, so a note of only breaks and spaces becomes an empty
        // string.
        var lines = NormalizeProcessingLineBreaks(value)
            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        var topBottom = new List<DirectionalProcessingLine>();
        var leftRight = new List<DirectionalProcessingLine>();
        var unchanged = new List<string>();
        foreach (var line in lines)
        {
            if (!TryParseDirectionalProcessingLine(line, out var directionalLine))
            {
                unchanged.Add(line);
                continue;
            }
            if (directionalLine.Direction is ProcessingDirection.TopLength or ProcessingDirection.BottomLength)
            {
                topBottom.Add(directionalLine);
            }
            else if (directionalLine.Direction is ProcessingDirection.LeftHeight or ProcessingDirection.RightHeight)
            {
                leftRight.Add(directionalLine);
            }
            else
            {
                unchanged.Add(line);
            }
        }

        // Output order is top/bottom lines, then left/right lines, then everything else, so line
        // order can differ from the input. For example, "(下长)A" then "(上长)A" becomes the single
        // line "(双长)A".
        var converted = ConvertDirectionalAxis(topBottom, ProcessingDirection.TopLength, ProcessingDirection.BottomLength, "(单长)", "(双长)")
            .Concat(ConvertDirectionalAxis(leftRight, ProcessingDirection.LeftHeight, ProcessingDirection.RightHeight, "(单高)", "(双高)"))
            .Concat(unchanged);
        return string.Join("\n", converted);
    }

    private static string NormalizeProcessingLineBreaks(string value)
    {
        // The doubled-backslash form must be replaced first. Otherwise "\P" inside "\\P" would be
        // replaced and leave a stray backslash before the newline.
        return value.Replace("\\\\P", "\n").Replace("\\P", "\n").Replace("\r\n", "\n").Replace("\r", "\n");
    }

    private static IEnumerable<string> ConvertDirectionalAxis(
        IReadOnlyList<DirectionalProcessingLine> lines,
        ProcessingDirection firstDirection,
        ProcessingDirection secondDirection,
        string singleLabel,
        string doubleLabel)
    {
        // An axis with lines on only one side labels each as single, for example "(上长)A" becomes
        // "(单长)A". With both sides, the text lists must match in count and order to collapse into
        // one double line per entry. Any mismatch keeps every line of that axis in its original
        // form.
        if (lines.Count == 0)
        {
            return [];
        }
        var first = lines.Where(line => line.Direction == firstDirection).Select(line => line.Text).ToList();
        var second = lines.Where(line => line.Direction == secondDirection).Select(line => line.Text).ToList();
        if (first.Count > 0 && second.Count > 0)
        {
            return first.SequenceEqual(second, StringComparer.Ordinal)
                ? first.Select(text => doubleLabel + text).ToArray()
                : lines.Select(line => line.OriginalText).ToArray();
        }
        return first.Concat(second).Select(text => singleLabel + text).ToArray();
    }

    private static bool TryParseDirectionalProcessingLine(string line, out DirectionalProcessingLine directionalLine)
    {
        foreach (var definition in new[]
        {
            new DirectionalProcessingDefinition("(上长)", ProcessingDirection.TopLength),
            new DirectionalProcessingDefinition("(下长)", ProcessingDirection.BottomLength),
            new DirectionalProcessingDefinition("(左高)", ProcessingDirection.LeftHeight),
            new DirectionalProcessingDefinition("(右高)", ProcessingDirection.RightHeight),
        })
        {
            // Prefixes are compared ordinally at the start of the trimmed line. A label with
            // nothing after it stops the search and leaves the line unchanged.
            if (!line.StartsWith(definition.Label, StringComparison.Ordinal))
            {
                continue;
            }
            var text = line.Substring(definition.Label.Length).Trim();
            if (text.Length == 0)
            {
                break;
            }
            directionalLine = new DirectionalProcessingLine(definition.Direction, text, line);
            return true;
        }
        directionalLine = default;
        return false;
    }

    private readonly struct DirectionalProcessingDefinition(string label, ProcessingDirection direction)
    {
        public string Label { get; } = label;
        public ProcessingDirection Direction { get; } = direction;
    }

    /// <summary>
    /// Text is the trimmed remainder after the label. OriginalText keeps the whole line so
    /// mismatched axes can be written back as they were.
    /// </summary>
    private readonly struct DirectionalProcessingLine(ProcessingDirection direction, string text, string originalText)
    {
        public ProcessingDirection Direction { get; } = direction;
        public string Text { get; } = text;
        public string OriginalText { get; } = originalText;
    }

    private enum ProcessingDirection
    {
        TopLength,
        BottomLength,
        LeftHeight,
        RightHeight
    }

    private static IReadOnlyList<QdRecord> MergeDetailRows(IEnumerable<QdRecord> source, QdTableSettings settings)
    {
        // Rows with table cells are first collapsed by exact content, and only then are cell-less
        // rows merged. Small merges only adjacent runs, while any other non-None mode merges
        // across the whole list.
        var table = settings.MergeMode == QdMergeMode.None ? source.ToList() : CollapseFinalTableRows(source).ToList();
        if (settings.MergeMode == QdMergeMode.None)
        {
            return table;
        }
        return settings.MergeMode == QdMergeMode.Small
            ? MergeAdjacentFallbackRows(table, settings)
            : MergeAllFallbackRows(table, settings);
    }

    private static IReadOnlyList<QdRecord> CollapseFinalTableRows(IEnumerable<QdRecord> source)
    {
        var rows = new List<QdRecord>();
        var indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var record in source)
        {
            var key = FinalTableRowKey(record);
            if (key is not null && indexByKey.TryGetValue(key, out var index))
            {
                // The first occurrence keeps its position and its field values. Later duplicates
                // only add their linked handles and, in some cases, their sticky areas.
                var last = rows[index];
                // 最终表会把整行重复出现的分项合并；粘条子行只是在隐藏行尾保留数据，不能再次相加。
                var merged = last.With(linkedHandles: MergeLinkedHandles([last, record]));
                // Sticky areas are added only when the later record carries no explicit strip rows
                // and shares no target handle with the kept row, so the same strip reached through
                // a shared handle is not counted twice.
                if (string.IsNullOrWhiteSpace(record.StickyStripRows) && !SharesNumberText(last, record))
                {
                    merged = merged.With(
                        stickyStripArea: SumNumbers(last.StickyStripArea, record.StickyStripArea),
                        stickyStripMaterialArea: SumStats(last.StickyStripMaterialArea, record.StickyStripMaterialArea));
                }
                rows[index] = merged;
                continue;
            }

            // Records without cells get a null key and always pass through unmerged.
            if (key is not null)
            {
                indexByKey[key] = rows.Count;
            }
            rows.Add(record);
        }
        return rows;
    }


    private static IReadOnlyList<QdRecord> MergeAllFallbackRows(IReadOnlyList<QdRecord> source, QdTableSettings settings)
    {
        // All keyed records are grouped across the whole list. The merged row appears where the
        // group's first member stood, and later members are skipped through the emitted set.
        var allGroups = source
            .Select(record => new { Record = record, Key = FallbackMergeKey(record) })
            .Where(item => item.Key is not null)
            .GroupBy(item => item.Key!, item => item.Record, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<QdRecord>();
        foreach (var record in source)
        {
            var key = FallbackMergeKey(record);
            if (key is null)
            {
                rows.Add(record);
                continue;
            }
            if (!emitted.Add(key))
            {
                continue;
            }
            rows.Add(MergeFallbackGroup(allGroups[key], settings));
        }
        return rows;
    }

    private static IReadOnlyList<QdRecord> MergeAdjacentFallbackRows(IReadOnlyList<QdRecord> source, QdTableSettings settings)
    {
        var rows = new List<QdRecord>();
        var index = 0;
        // Only consecutive equal keys merge. Keys A, A, B, A give one merged A, then B, then a
        // separate A.
        while (index < source.Count)
        {
            var key = FallbackMergeKey(source[index]);
            if (key is null)
            {
                rows.Add(source[index]);
                index++;
                continue;
            }

            var group = new List<QdRecord> { source[index] };
            index++;
            while (index < source.Count && StringComparer.Ordinal.Equals(key, FallbackMergeKey(source[index])))
            {
                group.Add(source[index]);
                index++;
            }
            rows.Add(MergeFallbackGroup(group, settings));
        }
        return rows;
    }

    private static string? FallbackMergeKey(QdRecord record)
    {
        // Rows with table cells are handled by CollapseFinalTableRows and never merged here.
        if (record.TableCells.Count > 0)
        {
            return null;
        }
        // The twelve fields are joined with the unit-separator control character, so adjacent
        // values cannot run together into a false match such as "1"+"23" versus "12"+"3".
        return string.Join("\u001F",
            record.BoxNo,
            record.Location,
            record.Material,
            record.Length,
            record.Height,
            record.Thickness,
            record.ProcessingNotes,
            record.StickyStripWidth,
            record.BackBoltLeftW1,
            record.BackBoltRightW2,
            record.BackBoltTopH1,
            record.BackBoltBottomH2);
    }

    private static QdRecord MergeFallbackGroup(IReadOnlyList<QdRecord> group, QdTableSettings settings)
    {
        if (group.Count == 1)
        {
            return group[0];
        }

        var first = group[0];
        // A missing or unparseable quantity counts as 1. Quantities "2" and "" give 3, which is
        // written through FormatArea and so rounds to three decimals.
        var quantity = group.Sum(record => ParseDouble(record.Quantity, 1d));
        // Each record's area falls back to its RelatedArea when Area is blank, and non-numeric
        // values add 0. A zero sum leaves the area blank.
        var area = group.Sum(record => ParseDouble(FirstNonEmpty(record.Area, record.RelatedArea), 0d));
        var relatedArea = group.Sum(record => ParseDouble(record.RelatedArea, 0d));
        var stickyStripArea = group.Sum(record => ParseDouble(record.StickyStripArea, 0d));
        var number = FormatMergedNumbers(group.Select(record => record.Number), settings);
        var quantityText = FormatArea(quantity);
        var areaText = area > 0 ? FormatArea(area) : string.Empty;
        var relatedAreaText = relatedArea > 0 ? FormatArea(relatedArea) : string.Empty;
        var processingTotal = SumProcessingTotals(group.Select(record => record.ProcessingTotal));
        var lineProcessingTotal = SumProcessingTotals(group.Select(record => record.LineProcessingStats));
        var blockProcessingTotal = SumProcessingTotals(group.Select(record => record.BlockProcessingStats));
        var linkedHandles = MergeLinkedHandles(group);
        // When the group has no positive sticky area, the first record's raw text is kept
        // unchanged for both sticky fields.
        var stickyStripAreaText = stickyStripArea > 0 ? FormatArea(stickyStripArea) : first.StickyStripArea;
        var stickyStripMaterialAreaText = stickyStripArea > 0
            ? group.Select(record => record.StickyStripMaterialArea).Aggregate(SumStats)
            : first.StickyStripMaterialArea;
        // The handle is cleared because the row stands for several drawing items, whose handles
        // move into linkedHandles.
        return first.With(
            handle: string.Empty,
            number: number,
            quantity: quantityText,
            area: areaText,
            relatedArea: relatedAreaText,
            processingTotal: processingTotal,
            stickyStripArea: stickyStripAreaText,
            stickyStripMaterialArea: stickyStripMaterialAreaText,
            lineProcessingStats: lineProcessingTotal,
            blockProcessingStats: blockProcessingTotal,
            linkedHandles: linkedHandles);
    }

    private static string FormatMergedNumbers(IEnumerable<string> values, QdTableSettings settings)
    {
        // The merged numbers are joined with a comma or a line break, depending on the setting.
        var numbers = CompactConsecutiveNumbers(DistinctNumbers(values));
        return string.Join(settings.UseCommaForMergedNumbers ? "," : "\n", numbers);
    }

    private static IReadOnlyList<string> DistinctNumbers(IEnumerable<string> values)
    {
        var result = new List<string>();
        foreach (var value in values)
        {
            // Each value is split at ',' so already-merged numbers re-enter as separate parts.
            // Duplicates are compared ordinally and kept in first-seen order.
            foreach (var part in Compatibility.SplitParts(value, ',').Select(part => part.Trim()).Where(part => part.Length > 0))
            {
                if (!result.Contains(part, StringComparer.Ordinal))
                {
                    result.Add(part);
                }
            }
        }
        return result;
    }

    private static IReadOnlyList<string> CompactConsecutiveNumbers(IReadOnlyList<string> numbers)
    {
        // Compaction runs only when every number ends in digits. Otherwise the list is returned as
        // it stands.
        if (numbers.Count < 2 || numbers.Any(number => !TryLastNumber(number, out _)))
        {
            return numbers;
        }

        var result = new List<string>();
        var rangeStart = numbers[0];
        var rangeEnd = numbers[0];
        var rangeEndNumber = LastNumber(rangeEnd);
        for (var index = 1; index < numbers.Count; index++)
        {
            var number = numbers[index];
            var currentNumber = LastNumber(number);
            // Only the trailing number is compared, and the list is not sorted.
            // "A1","A2","A3","B5" gives "A1～A3","B5", while "3","1","2" gives "3","1～2". The
            // prefix is ignored, so "A1","B2" gives "A1～B2".
            if (currentNumber == rangeEndNumber + 1)
            {
                rangeEnd = number;
                rangeEndNumber = currentNumber;
                continue;
            }
            AddNumberRange(result, rangeStart, rangeEnd);
            rangeStart = number;
            rangeEnd = number;
            rangeEndNumber = currentNumber;
        }
        AddNumberRange(result, rangeStart, rangeEnd);
        return result;
    }

    private static void AddNumberRange(ICollection<string> result, string start, string end)
    {
        result.Add(StringComparer.Ordinal.Equals(start, end) ? start : start + "～" + end);
    }

    /// <summary>
    /// Reads the run of trailing digits. It fails when there is none or when the run overflows int.
    /// </summary>
    private static bool TryLastNumber(string value, out int number)
    {
        number = 0;
        var index = value.Length - 1;
        while (index >= 0 && char.IsDigit(value[index]))
        {
            index--;
        }
        return index != value.Length - 1 &&
               int.TryParse(value.Substring(index + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }

    private static int LastNumber(string value)
    {
        TryLastNumber(value, out var number);
        return number;
    }

    private static IReadOnlyList<string> MergeLinkedHandles(IEnumerable<QdRecord> group)
    {
        // A record without linked handles stands for its own handle. Blank handles are dropped,
        // and duplicates are removed case-insensitively in first-seen order.
        return group.SelectMany(record => record.LinkedHandles.Count > 0 ? record.LinkedHandles : [record.Handle])
            .Where(handle => !string.IsNullOrWhiteSpace(handle))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string SumProcessingTotals(IEnumerable<string> values)
    {
        var names = new List<string>();
        var totals = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // Segments look like "name=number". Those with no '=', a leading '=', a trailing '='
            // or a blank name are skipped, and unparseable numbers add 0. For example, "a=2;b=1.5"
            // plus "a=3" gives "a=5;b=1.5".
            foreach (var segment in Compatibility.SplitParts(value, ';'))
            {
                var index = segment.IndexOf('=');
                if (index <= 0 || index == segment.Length - 1)
                {
                    continue;
                }
                var name = segment.Substring(0, index).Trim();
                var number = segment.Substring(index + 1).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                if (!totals.ContainsKey(name))
                {
                    names.Add(name);
                    totals[name] = 0d;
                }
                totals[name] += ParseDouble(number, 0d);
            }
        }
        // Names whose total is not positive are left out. The rest keep their first-seen order and
        // are rounded to three decimals.
        return string.Join(";", names.Where(name => totals[name] > 0d).Select(name => name + "=" + FormatArea(totals[name])));
    }

    private static double ParseDouble(string value, double defaultValue)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
    }

    /// <summary>
    /// Cells are ordered by Index and include header text, so the key does not depend on cell order
    /// in the record. The strip-row part is empty when there are no strip rows.
    /// </summary>
    private static string? FinalTableRowKey(QdRecord record)
    {
        if (record.TableCells.Count == 0)
        {
            return null;
        }
        var cells = record.TableCells
            .OrderBy(cell => cell.Index)
            .Select(cell => cell.Index.ToString(CultureInfo.InvariantCulture) + "=" + cell.HeaderText + "=" + cell.Value);
        return string.Join("\u001F", cells.Concat(new[]
        {
            "note=" + record.ProcessingNotes,
            record.StickyStripRows.Length > 0 ? "ztrows=" + record.StickyStripRows : string.Empty,
            "jg=" + record.ProcessingTotal,
            "line=" + record.LineProcessingStats,
            "block=" + record.BlockProcessingStats,
        }));
    }

    private static IReadOnlyList<QdRecord> CreateStickyStripRows(QdRecord source)
    {
        var stickyStrip = CreateStickyStripRow(source);
        if (stickyStrip is null)
        {
            return Array.Empty<QdRecord>();
        }

        // Only positive material entries count. With zero or one entry, the single derived strip
        // row is used unchanged.
        var stats = ParseStatPairs(source.StickyStripMaterialArea)
            .Where(pair => pair.Value > 0d)
            .ToList();
        if (stats.Count <= 1)
        {
            return new[] { stickyStrip };
        }

        var result = new List<QdRecord>();
        var sourceMaterial = (source.Material ?? string.Empty).Trim();
        foreach (var (material, area) in stats)
        {
            // The entry matching the source material, or the first entry when the source has no
            // material, keeps the strip's length and height. Other materials become rows named
            // after the material with blank dimensions. For "M1=0.5;M2=0.2" with material M1, this
            // gives two rows with areas 0.5 and 0.2.
            var isSourceMaterial = StringComparer.Ordinal.Equals(material, sourceMaterial)
                                   || (sourceMaterial.Length == 0 && result.Count == 0);
            result.Add(isSourceMaterial
                ? stickyStrip.With(area: FormatArea(area), stickyStripArea: string.Empty)
                : stickyStrip.With(
                    number: material,
                    material: material,
                    length: string.Empty,
                    height: string.Empty,
                    area: FormatArea(area)));
        }
        return result;
    }

    private static List<(string Name, double Value)> ParseStatPairs(string stats)
    {
        var result = new List<(string Name, double Value)>();
        // A null string counts as empty. Entries whose '=' is missing or first, or whose value
        // does not parse, are skipped. Repeated names are summed in first-seen order.
        foreach (var part in (stats ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf('=');
            if (index <= 0 || !TryParseDouble(part.Substring(index + 1).Trim(), out var value))
            {
                continue;
            }
            var name = part.Substring(0, index).Trim();
            var existing = result.FindIndex(item => item.Name == name);
            if (existing >= 0)
            {
                result[existing] = (name, result[existing].Value + value);
            }
            else
            {
                result.Add((name, value));
            }
        }
        return result;
    }

    private static string SumNumbers(string a, string b)
    {
        var hasA = TryParseDouble(a, out var left);
        var hasB = TryParseDouble(b, out var right);
        // An unparseable side counts as 0. The result is blank only when neither side parses, so
        // "0.1" and "" give "0.1".
        return !hasA && !hasB
            ? string.Empty
            : ((hasA ? left : 0d) + (hasB ? right : 0d)).ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static string SumStats(string a, string b)
    {
        // Both strings are concatenated and reparsed so repeated names add up. "a=1;b=2" and
        // "a=0.5" give "a=1.5;b=2".
        var result = ParseStatPairs((a ?? string.Empty) + ";" + (b ?? string.Empty));
        return string.Join(";", result.Select(pair => pair.Name + "=" + pair.Value.ToString("0.######", CultureInfo.InvariantCulture)));
    }

    private static bool SharesNumberText(QdRecord a, QdRecord b)
    {
        // Target handles are compared case-insensitively, matching how the handles are keyed in
        // Build.
        var targets = new HashSet<string>(QdEditRules.TargetHandles(a), StringComparer.OrdinalIgnoreCase);
        return QdEditRules.TargetHandles(b).Any(targets.Contains);
    }

    private static QdRecord? CreateStickyStripRow(QdRecord source)
    {
        // Returns null unless StickyStripArea parses as a positive number.
        if (!TryParseDouble(source.StickyStripArea, out var area) || area <= 0d)
        {
            return null;
        }

        var width = ParseStickyStripWidth(source.StickyStripWidth)
                    ?? string.Empty;
        // The strip's length comes from the source height and falls back to the source length. Its
        // height column holds the parsed strip width.
        var length = FirstNonEmpty(source.Height, source.Length);
        return source.With(
            handle: string.Empty,
            number: "粘条",
            length: length,
            height: width,
            quantity: source.Quantity,
            area: source.StickyStripArea,
            processingNotes: string.Empty,
            processingTotal: string.Empty,
            isSummary: true,
            stickyStripArea: string.Empty,
            stickyStripMaterialArea: string.Empty,
            isStickyStrip: true,
            tableCells: Array.Empty<QdTableCell>());
    }

    private static string? ParseStickyStripWidth(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Clauses are separated by '+'. The first clause that is itself a positive number, or
        // whose third '-'-separated part is one, supplies the width. "30" and "x-y-20" give "30"
        // and "20".
        foreach (var clause in value.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryParseDouble(clause, out var directDiameter) && directDiameter > 0d)
            {
                return FormatIntegerish(directDiameter);
            }
            var qdValues = clause.Split('-');
            if (qdValues.Length >= 3
                && TryParseDouble(qdValues[2], out var middleValue)
                && middleValue > 0d)
            {
                return FormatIntegerish(middleValue);
            }
        }
        return null;
    }

    private static string ComputeStickyStripWidth(string areaText, string lengthText, double quantity)
    {
        if (!TryParseDouble(areaText, out var area) || !TryParseDouble(lengthText, out var length) || area <= 0 || length <= 0 || quantity <= 0)
        {
            return string.Empty;
        }
        return FormatIntegerish(area * 1000000d / length / quantity);
    }

    private static string CalculateStickyStripArea(string lengthText, string widthText, double quantity)
    {
        if (!TryParseDouble(lengthText, out var length) || !TryParseDouble(widthText, out var width) || length <= 0 || width <= 0 || quantity <= 0)
        {
            return string.Empty;
        }
        return FormatArea(length * width * quantity * SquareMillimetersToMeters);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Whitespace-only values count as empty, and no non-empty value gives an empty string.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static bool TryParseDouble(string value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    private static string FormatIntegerish(double value)
    {
        // Rounds half away from zero before dropping decimals, so 2.5 gives "3" and -2.5 gives
        // "-3".
        return Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
    }

    private static string FormatArea(double value)
    {
        // Rounding is done in decimal to three places with trailing zeros dropped, so 1.2345 gives
        // "1.235" and 2.0 gives "2". Values outside decimal's range, or NaN, make the cast throw.
        return Math.Round((decimal)value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
