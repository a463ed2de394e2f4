using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MiniExcelLibs;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Writes a table snapshot as an xlsx workbook: the title, the header note lines, the column
    /// headers, then the rows, one sheet row each, every cell as text with its line breaks kept.
    /// </summary>
    public static class QdXlsxWriter
    {
        public static void Write(string path, QdTableSnapshot snapshot)
        {
            int columns = Math.Max(1, snapshot.ColumnCount);
            var lines = new List<IReadOnlyList<string>>();
            // A blank title or note adds no row.
            if (!string.IsNullOrWhiteSpace(snapshot.Title))
            {
                lines.Add(new[] { snapshot.Title });
            }
            lines.AddRange(snapshot.HeaderNote
                .Split('\n')
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => (IReadOnlyList<string>)new[] { line.Trim() }));
            lines.Add(snapshot.Headers);
            lines.AddRange(snapshot.Rows);

            // Every sheet row has the same keys, one a column, so the cells line up under the headers.
            var sheetRows = lines.Select(line =>
            {
                var row = new Dictionary<string, object>(StringComparer.Ordinal);
                for (int column = 0; column < columns; column++)
                {
                    row["C" + column.ToString(CultureInfo.InvariantCulture)] = column < line.Count ? line[column] ?? string.Empty : string.Empty;
                }
                return row;
            }).ToList();
            MiniExcel.SaveAs(path, sheetRows, printHeader: false, sheetName: "清单");
        }
    }
}
