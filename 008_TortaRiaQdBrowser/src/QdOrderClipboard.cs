/*
 * Turns order line items into two clipboard texts. One is a tab-separated table with a fixed
 * header row and CRLF line ends. The other is a hand-built JSON document that also carries the
 * drawing path, the export time, and the detail snapshot's headers and rows. Cell flattens each
 * table value and Quote escapes each JSON value, so a value stays within its column or string.
 * QdOrderExport pairs a snapshot with its line items as event arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TortaRia.QdBrowser;

/// <summary>One material or processing line for the purchase order.</summary>
public sealed class QdOrderLineItem
{
    public const string MaterialKind = "材料";

    public const string ProcessKind = "加工";

    public QdOrderLineItem(string kind, string name, string quantity, string unit)
    {
        Kind = kind;
        Name = name;
        Quantity = quantity;
        Unit = unit;
    }

    public string Kind { get; }

    public string Name { get; }

    public string Quantity { get; }

    public string Unit { get; }
}

/// <summary>Snapshot exchange for "export detail into purchase order".</summary>
public static class QdOrderClipboard
{
    public const string Format = "TortaRia.QddOrder.v1";

    /// <summary>
    /// Each line becomes one row of four tab-separated cells in the same order as the header row,
    /// and each row ends with CRLF.
    /// </summary>
    public static string BuildText(IReadOnlyList<QdOrderLineItem> lines)
    {
        StringBuilder builder = new StringBuilder("类型\t名称\t数量\t单位\r\n");
        foreach (QdOrderLineItem line in lines)
        {
            builder.Append(Cell(line.Kind)).Append('\t')
                .Append(Cell(line.Name)).Append('\t')
                .Append(Cell(line.Quantity)).Append('\t')
                .Append(Cell(line.Unit)).Append("\r\n");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Fields are written in a fixed order, and every value, quantity included, is emitted as a
    /// JSON string. The time uses the invariant culture and carries no time zone. Rows become
    /// nested string arrays in snapshot order.
    /// </summary>
    public static string BuildJson(string drawingPath, QdTableSnapshot snapshot, IReadOnlyList<QdOrderLineItem> lines, DateTime exportedAt)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("{\"version\":1");
        builder.Append(",\"drawingPath\":").Append(Quote(drawingPath));
        builder.Append(",\"title\":").Append(Quote(snapshot.Title));
        builder.Append(",\"exportedAt\":").Append(Quote(exportedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        builder.Append(",\"lines\":[");
        for (int i = 0; i < lines.Count; i++)
        {
            // A comma goes before every element except the first, so the array has no trailing
            // comma.
            builder.Append(i == 0 ? "" : ",")
                .Append("{\"kind\":").Append(Quote(lines[i].Kind))
                .Append(",\"name\":").Append(Quote(lines[i].Name))
                .Append(",\"qty\":").Append(Quote(lines[i].Quantity))
                .Append(",\"unit\":").Append(Quote(lines[i].Unit))
                .Append('}');
        }

        builder.Append("],\"headers\":[").Append(string.Join(",", snapshot.Headers.Select(Quote))).Append(']');
        builder.Append(",\"rows\":[");
        for (int i = 0; i < snapshot.Rows.Count; i++)
        {
            builder.Append(i == 0 ? "[" : ",[").Append(string.Join(",", snapshot.Rows[i].Select(Quote))).Append(']');
        }

        builder.Append("]}");
        return builder.ToString();
    }

    /// <summary>
    /// Replaces tab, CR and LF with spaces so a value cannot add columns or rows; "a\tb" becomes "a
    /// b".
    /// </summary>
    private static string Cell(string value)
    {
        return (value ?? string.Empty).Replace('\t', ' ').Replace("\r", " ").Replace("\n", " ");
    }

    private static string Quote(string value)
    {
        StringBuilder escaped = new StringBuilder("\"");
        string text = value ?? string.Empty;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            switch (ch)
            {
                case '"':
                    escaped.Append("\\\"");
                    break;
                case '\\':
                    escaped.Append("\\\\");
                    break;
                case '\n':
                    escaped.Append("\\n");
                    break;
                case '\r':
                    escaped.Append("\\r");
                    break;
                case '\t':
                    escaped.Append("\\t");
                    break;
                default:
                    if (ch < ' ')
                    {
                        escaped.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        escaped.Append(ch);
                    }

                    break;
            }
        }

        return escaped.Append('"').ToString();
    }
}

/// <summary>The order-building snapshot.</summary>
public sealed class QdOrderExport : EventArgs
{
    public QdOrderExport(QdTableSnapshot detail, IReadOnlyList<QdOrderLineItem> lines)
    {
        Detail = detail;
        Lines = lines;
    }

    public QdTableSnapshot Detail { get; }

    public IReadOnlyList<QdOrderLineItem> Lines { get; }
}
