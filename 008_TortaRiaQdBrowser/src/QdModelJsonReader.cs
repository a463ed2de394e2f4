/*
 * Parses a JSON table model (title, drawing path, headers, and rows of cells with handles and
 * links) into QdRecord rows, and picks which text decoding of raw bytes gives the most plausible
 * model. DecodeModelJsonBytes decodes the bytes with each candidate encoding, parses every result
 * through ReadModel and keeps the highest-scoring text. The public Read methods each parse their
 * string again from scratch. ReadRows lines up each row's cells with the header list by explicit
 * index, then by header name, then by position, and keeps unmatched cells at free indexes. Caught
 * parse errors give null or empty results, and a row that throws is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TortaRia.QdBrowser;

public static class QdModelJsonReader
{
    private const string HeaderNumber = "编号";
    private const string HeaderLength = "长度";
    private const string HeaderHeight = "高度";
    private const string HeaderThickness = "厚度";
    private const string HeaderQuantity = "数量";
    private const string HeaderArea = "面积";
    private const string HeaderProcessingNotes = "加工说明";
    private const string HeaderBoxNo = "箱号";
    private const string HeaderLocation = "部位";
    private const string HeaderMaterial = "材料";

    /// <summary>
    /// Returns an empty array when the JSON is blank, unparseable or has no rows. Null rows, and
    /// rows whose conversion throws, are dropped, so the result can be shorter than model.Rows. The
    /// model's one header array serves as the column layout for every row.
    /// </summary>
    public static IReadOnlyList<QdRecord> ReadRows(string json)
    {
        QdModelJson model = ReadModel(json);
        if (model?.Rows == null || model.Rows.Length == 0)
        {
            return Array.Empty<QdRecord>();
        }

        return model.Rows
            .Where(row => row != null)
            .Select(row => ReadRowSafely(row, model.Headers))
            .Where(row => row != null)
            .ToArray();
    }

    /// <summary>
    /// Blank or unparseable JSON, or a missing field, gives an empty string rather than null.
    /// </summary>
    public static string ReadDrawingPath(string json)
    {
        return ReadModel(json)?.Drawing ?? string.Empty;
    }

    public static string ReadTitle(string json)
    {
        return ReadModel(json)?.Title ?? string.Empty;
    }

    /// <summary>
    /// Returns the candidate text with the highest score. Ties keep the earlier candidate because
    /// the comparison is strict. A text that fails to parse scores int.MinValue / 2, which still
    /// beats the starting int.MinValue. So if no candidate parses, the first decoded text is
    /// returned rather than an empty string.
    /// </summary>
    public static string DecodeModelJsonBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return string.Empty;
        }

        string best = string.Empty;
        int bestScore = int.MinValue;
        // Ordinal Distinct skips decodings that produce identical text, so each distinct text is
        // parsed and scored once.
        foreach (string text in CandidateJsonTexts(bytes).Distinct(StringComparer.Ordinal))
        {
            int score = ScoreModelJsonText(text);
            if (score > bestScore)
            {
                best = text;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input and for the exception kinds caught below.
    /// The string is re-encoded as UTF-8 because the serializer reads from a stream. Other
    /// exception types propagate to the caller.
    /// </summary>
    private static QdModelJson ReadModel(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(QdModelJson));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (QdModelJson)serializer.ReadObject(stream);
            }
        }
        catch (System.Runtime.Serialization.SerializationException)
        {
            return null;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        // Mono's serializer reads through reflection and hands the same errors on wrapped.
        catch (TargetInvocationException ex) when (ex.InnerException is System.Xml.XmlException || ex.InnerException is System.Runtime.Serialization.SerializationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lazily decodes the same bytes once per candidate encoding, in the order CandidateEncodings
    /// yields them.
    /// </summary>
    private static IEnumerable<string> CandidateJsonTexts(byte[] bytes)
    {
        foreach (Encoding encoding in CandidateEncodings())
        {
            yield return encoding.GetString(bytes);
        }
    }

    /// <summary>
    /// The order decides ties in DecodeModelJsonBytes: the two code-page encodings come first when
    /// available, then the platform default, then UTF-8. A code page that cannot be obtained is
    /// simply skipped.
    /// </summary>
    private static IEnumerable<Encoding> CandidateEncodings()
    {
        foreach (int codePage in new[] { 936, 54936 })
        {
            Encoding encoding = TryGetEncoding(codePage);
            if (encoding != null)
            {
                yield return encoding;
            }
        }

        yield return Encoding.Default;
        yield return Encoding.UTF8;
    }

    internal static Encoding TryGetGbkEncoding()
    {
        return TryGetEncoding(936);
    }

    /// <summary>
    /// Attempts provider registration before every lookup. Returns null when the runtime rejects or
    /// does not support the code page, so callers must check for null.
    /// </summary>
    private static Encoding TryGetEncoding(int codePage)
    {
        TryRegisterCodePages();
        try
        {
            return Encoding.GetEncoding(codePage);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the code-pages assembly if it is already loaded, otherwise loads it by name. It then
    /// registers the provider singleton through reflection, without a compile-time reference to the
    /// type. Any failure is swallowed and leaves the available encodings unchanged, for example
    /// when the assembly is absent.
    /// </summary>
    private static void TryRegisterCodePages()
    {
        try
        {
            Assembly codePages = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(item => string.Equals(item.GetName().Name, "System.Text.Encoding.CodePages", StringComparison.Ordinal))
                ?? Assembly.Load("System.Text.Encoding.CodePages");
            Type providerType = codePages.GetType("System.Text.CodePagesEncodingProvider");
            object instance = providerType?
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?
                .GetValue(null);
            if (instance is EncodingProvider provider)
            {
                Encoding.RegisterProvider(provider);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scores decoded text by how often expected words appear. Parsed text starts at 1000, gains 50
    /// per occurrence of each marker in the first list and loses 200 per occurrence of each marker
    /// in the second. Example: joined text containing HeaderNumber twice and one second-list marker
    /// once scores 1000 + 100 - 200 = 900.
    /// </summary>
    private static int ScoreModelJsonText(string json)
    {
        QdModelJson model = ReadModel(json);
        if (model == null)
        {
            return int.MinValue / 2;
        }

        // Joining every part into one string lets each marker be counted across the whole model in
        // a single pass.
        string text = string.Join("|", ModelTextParts(model));
        int score = 1000;
        foreach (string marker in new[] { HeaderNumber, HeaderLength, HeaderHeight, HeaderQuantity, HeaderProcessingNotes, HeaderArea, "粘条", HeaderMaterial, "合计", "背倒", "切角", "钢筋" })
        {
            score += CountOccurrences(text, marker) * 50;
        }

        foreach (string marker in new[] { "缂栋彟", "闀垮害", "楂樺害", "鏁伴噺", "鍔犲伐", "闈㈢Н", "绮樻", "瀛楡", "�", "±à", "ºÅ", "¼Ó¹¤", "Ãæ" })
        {
            score -= CountOccurrences(text, marker) * 200;
        }

        return score;
    }

    /// <summary>
    /// Yields the title, the drawing, every header, then each cell's header and value, substituting
    /// empty strings for nulls. A null header array, row array or cell array contributes nothing.
    /// </summary>
    private static IEnumerable<string> ModelTextParts(QdModelJson model)
    {
        yield return model.Title ?? string.Empty;
        yield return model.Drawing ?? string.Empty;
        foreach (string header in model.Headers ?? Array.Empty<string>())
        {
            yield return header ?? string.Empty;
        }

        foreach (QdModelRowJson row in model.Rows ?? Array.Empty<QdModelRowJson>())
        {
            if (row?.Cells == null)
            {
                continue;
            }

            foreach (QdModelCellJson cell in row.Cells)
            {
                yield return cell?.Header ?? string.Empty;
                yield return cell?.Value ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches, because the search resumes after each hit; "aa" in
    /// "aaa" counts once. Empty text or an empty value returns 0, which also keeps an empty value
    /// from looping forever at the same index.
    /// </summary>
    private static int CountOccurrences(string text, string value)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
        {
            return 0;
        }

        int count = 0;
        int index = 0;
        while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += value.Length;
        }

        return count;
    }

    /// <summary>
    /// Aligns the cells first, then reads each field by header name, so column order in the JSON
    /// does not matter. The summary flag comes from the row kind or the number cell. The area value
    /// is passed in two argument positions.
    /// </summary>
    private static QdRecord ReadRow(QdModelRowJson row, IReadOnlyList<string> headers)
    {
        IReadOnlyList<QdTableCell> cells = ReadCells(headers, row.Cells);
        string number = CellValue(cells, HeaderNumber);
        string area = CellValue(cells, HeaderArea);
        return new QdRecord(
            row.Handle ?? string.Empty,
            0,
            0,
            0,
            CellValue(cells, HeaderBoxNo),
            CellValue(cells, HeaderLocation),
            CellValue(cells, HeaderMaterial),
            number,
            CellValue(cells, HeaderLength),
            CellValue(cells, HeaderHeight),
            CellValue(cells, HeaderThickness),
            CellValue(cells, HeaderQuantity),
            area,
            CellValue(cells, HeaderProcessingNotes),
            area,
            string.Empty,
            IsSummaryRow(row.Kind, number),
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            LinkedHandles(row.Handle, row.Links),
            cells,
            null,
            null,
            "",
            false,
            -1);
    }

    /// <summary>
    /// Any exception while building a row yields null, so ReadRows drops only that row instead of
    /// failing the whole table.
    /// </summary>
    private static QdRecord ReadRowSafely(QdModelRowJson row, IReadOnlyList<string> headers)
    {
        try
        {
            return ReadRow(row, headers);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Without headers, each cell keeps its own positive index when it is free; otherwise it takes
    /// the next unused index from its 1-based position, and the result is sorted by index. With
    /// headers, one slot per header is filled in three passes, and leftover cells are appended at
    /// free indexes. Example: headers [A,B], cell {index "2", value x} and cell {header "A", value
    /// y}: pass one puts x in B, pass two puts y in A.
    /// </summary>
    private static IReadOnlyList<QdTableCell> ReadCells(IReadOnlyList<string> headers, IReadOnlyList<QdModelCellJson> rowCells)
    {
        List<QdModelCellJson> cells = (rowCells ?? Array.Empty<QdModelCellJson>())
            .Where(cell => cell != null)
            .ToList();
        if (headers == null || headers.Count == 0)
        {
            HashSet<int> indexesWithoutHeaders = new HashSet<int>();
            return cells.Select((cell, index) =>
                {
                    int? preferredIndex = ReadPositiveIndex(cell.Index);
                    // The Add inside the condition both tests and reserves the preferred index, so
                    // a duplicate index falls back to NextUnusedIndex. The next Add then reserves
                    // that fallback and does nothing in the first case.
                    int resolvedIndex = preferredIndex.HasValue && indexesWithoutHeaders.Add(preferredIndex.Value)
                        ? preferredIndex.Value
                        : NextUnusedIndex(indexesWithoutHeaders, index + 1);
                    indexesWithoutHeaders.Add(resolvedIndex);
                    return new QdTableCell(resolvedIndex, cell.Header ?? string.Empty, cell.Value ?? string.Empty);
                })
                .OrderBy(cell => cell.Index)
                .ToArray();
        }

        // Header slots take indexes 1..n by header position. Value starts as null, so HasValue
        // shows which slots are already filled.
        MutableQdModelCell[] ordered = headers
            .Select((header, index) => new MutableQdModelCell(index + 1, header ?? string.Empty))
            .ToArray();
        bool[] used = new bool[cells.Count];

        // Pass one: a cell whose index falls within 1..n fills that slot unless an earlier cell
        // already took it. A later cell with the same index stays unused.
        for (int i = 0; i < cells.Count; i++)
        {
            int? index = ReadPositiveIndex(cells[i].Index);
            if (!index.HasValue || index.Value < 1 || index.Value > ordered.Length)
            {
                continue;
            }

            MutableQdModelCell target = ordered[index.Value - 1];
            if (target.HasValue)
            {
                continue;
            }

            target.Value = cells[i].Value ?? string.Empty;
            used[i] = true;
        }

        // Pass two: each still-empty slot takes the first unused cell whose header matches once
        // whitespace is removed.
        for (int i = 0; i < headers.Count; i++)
        {
            if (ordered[i].HasValue)
            {
                continue;
            }

            string header = ordered[i].HeaderText;
            int matchIndex = FindCellIndexByHeader(cells, used, header);
            if (matchIndex >= 0)
            {
                used[matchIndex] = true;
                ordered[i].Value = cells[matchIndex].Value ?? string.Empty;
            }
        }

        // Pass three: an empty slot at position i takes cell i only if that cell is unused and has
        // no header text, so labelled cells are never placed by position alone.
        for (int i = 0; i < headers.Count; i++)
        {
            if (ordered[i].HasValue || i >= cells.Count || used[i] || !string.IsNullOrWhiteSpace(cells[i].Header))
            {
                continue;
            }

            used[i] = true;
            ordered[i].Value = cells[i].Value ?? string.Empty;
        }

        // Unfilled slots become cells with an empty value, so every header appears in the result.
        List<QdTableCell> resolvedCells = ordered
            .Select(cell => new QdTableCell(cell.Index, cell.HeaderText, cell.Value ?? string.Empty))
            .ToList();
        HashSet<int> resolvedIndexes = new HashSet<int>(resolvedCells.Select(cell => cell.Index));
        // A leftover cell keeps its preferred index if that index is still free; otherwise it gets
        // the first free index from the current count plus one. Example: with three header slots
        // and a leftover cell whose index 2 is taken, it gets 4.
        for (int i = 0; i < cells.Count; i++)
        {
            if (used[i])
            {
                continue;
            }

            QdModelCellJson cell = cells[i];
            int? preferredIndex = ReadPositiveIndex(cell.Index);
            int resolvedIndex = preferredIndex.HasValue && resolvedIndexes.Add(preferredIndex.Value)
                ? preferredIndex.Value
                : NextUnusedIndex(resolvedIndexes, resolvedCells.Count + 1);
            resolvedIndexes.Add(resolvedIndex);
            resolvedCells.Add(new QdTableCell(resolvedIndex, cell.Header ?? string.Empty, cell.Value ?? string.Empty));
        }

        return resolvedCells
            .OrderBy(cell => cell.Index)
            .ToArray();
    }

    /// <summary>
    /// Accepts only trimmed integer text above zero. Blank, non-numeric, zero or negative input
    /// gives null.
    /// </summary>
    private static int? ReadPositiveIndex(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return int.TryParse(value.Trim(), out int index) && index > 0 ? index : null;
    }

    /// <summary>
    /// Scans upward from the preferred index, raised to at least 1, to the first value not in the
    /// set. It does not add that value; callers add it themselves.
    /// </summary>
    private static int NextUnusedIndex(ISet<int> usedIndexes, int preferredIndex)
    {
        int index = Math.Max(1, preferredIndex);
        while (usedIndexes.Contains(index))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Returns the position of the first unused cell with a matching header, or -1 when nothing
    /// matches. A blank header never matches by name.
    /// </summary>
    private static int FindCellIndexByHeader(IReadOnlyList<QdModelCellJson> cells, IReadOnlyList<bool> used, string header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return -1;
        }

        for (int i = 0; i < cells.Count; i++)
        {
            if (used[i])
            {
                continue;
            }

            if (SameHeader(cells[i].Header ?? string.Empty, header))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the value of the first cell whose header matches ignoring whitespace, or an empty
    /// string when none does.
    /// </summary>
    private static string CellValue(IEnumerable<QdTableCell> cells, string headerText)
    {
        return cells.FirstOrDefault(cell => SameHeader(cell.HeaderText, headerText))?.Value ?? string.Empty;
    }

    private static bool SameHeader(string left, string right)
    {
        return string.Equals(NormalizeHeader(left), NormalizeHeader(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes every whitespace character, including inner ones, so "A B" and "AB" compare equal.
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
    }

    /// <summary>
    /// Lists the row's own handle together with its links, dropping blank entries and duplicates
    /// that differ only in case.
    /// </summary>
    private static IReadOnlyList<string> LinkedHandles(string handle, IEnumerable<string> links)
    {
        return new[] { handle ?? string.Empty }
            .Concat(links ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A row counts as a summary when its kind is "summary" or "total" in any case. It also counts
    /// when its number cell, with whitespace removed, equals HeaderMaterial or starts with "合计".
    /// </summary>
    private static bool IsSummaryRow(string kind, string number)
    {
        if (!string.IsNullOrWhiteSpace(kind) &&
            (string.Equals(kind, "summary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "total", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        string normalized = NormalizeHeader(number);
        return normalized == HeaderMaterial
            || normalized == "合计"
            || normalized.StartsWith("合计", StringComparison.Ordinal);
    }

    /// <summary>
    /// Member names follow the JSON property names. Absent properties stay null, which every reader
    /// above handles with null-coalescing.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    private sealed class QdModelJson
    {
        [System.Runtime.Serialization.DataMember(Name = "title")]
        public string Title { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "drawing")]
        public string Drawing { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "headers")]
        public string[] Headers { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "rows")]
        public QdModelRowJson[] Rows { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    private sealed class QdModelRowJson
    {
        [System.Runtime.Serialization.DataMember(Name = "kind")]
        public string Kind { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "handle")]
        public string Handle { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "links")]
        public string[] Links { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "cells")]
        public QdModelCellJson[] Cells { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    private sealed class QdModelCellJson
    {
        [System.Runtime.Serialization.DataMember(Name = "header")]
        public string Header { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "index")]
        public string Index { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Working slot for one header during ReadCells. A null Value means later passes may still fill
    /// the slot, while an empty string counts as filled.
    /// </summary>
    private sealed class MutableQdModelCell
    {
        public MutableQdModelCell(int index, string headerText)
        {
            Index = index;
            HeaderText = headerText;
        }

        public int Index { get; }

        public string HeaderText { get; }

        public string Value { get; set; }

        public bool HasValue => Value != null;
    }
}
