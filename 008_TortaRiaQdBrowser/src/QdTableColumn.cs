/*
 * Describes one table column: its header, its width (80 unless given), an optional cell index and
 * a duplicate-field flag, with cell text produced by the getter passed in.
 */
using System;

namespace TortaRia.QdBrowser;

public sealed class QdTableColumn
{
    private readonly Func<QdRecord, string> valueGetterField;

    /// <summary>
    /// Arguments are stored as given, without checks.
    /// </summary>
    public QdTableColumn(string headerText, Func<QdRecord, string> valueGetter, int width = 80, int? cellIndex = null, bool isDuplicateField = false)
    {
        HeaderText = headerText;
        valueGetterField = valueGetter;
        Width = width;
        CellIndex = cellIndex;
        IsDuplicateField = isDuplicateField;
    }

    public int? CellIndex { get; }

    public bool IsDuplicateField { get; }

    public string HeaderText { get; }

    public int Width { get; }

    public string GetValue(QdRecord record)
    {
        return valueGetterField(record);
    }
}
