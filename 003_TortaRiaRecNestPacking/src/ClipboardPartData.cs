/*
 * Parses tab-separated clipboard text into rectangular part demands of identifier, width, height
 * and quantity, returning either every record or a single error message. Parse normalizes line
 * endings, drops blank lines, and requires each row's tab-split cell count to be a multiple of
 * four; the pooled cells are then read four at a time in order. Validation stops at the first bad
 * record, and its one-based number appears in the error. Success is true only when Error is null,
 * and a failed result carries an empty record list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    /// <summary>One externally supplied rectangular demand.</summary>
    public sealed class ClipboardPartRecord
    {
        public ClipboardPartRecord(string identifier, double width, double height, int quantity)
        {
            this.Identifier = identifier;
            this.Width = width;
            this.Height = height;
            this.Quantity = quantity;
        }

        public string Identifier { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public int Quantity { get; private set; }
    }

    /// <summary>Strict parse outcome.</summary>
    public sealed class ClipboardPartDataResult
    {
        /// <summary>
        /// Built only through Ok and Fail, so Records is a read-only list in both outcomes.
        /// </summary>
        private ClipboardPartDataResult(IReadOnlyList<ClipboardPartRecord> records, string error)
        {
            this.Records = records;
            this.Error = error;
        }

        public bool Success => this.Error == null;
        public IReadOnlyList<ClipboardPartRecord> Records { get; private set; }
        public string Error { get; private set; }

        internal static ClipboardPartDataResult Ok(List<ClipboardPartRecord> records)
            => new ClipboardPartDataResult(new ReadOnlyCollection<ClipboardPartRecord>(records), null);

        internal static ClipboardPartDataResult Fail(string error)
            => new ClipboardPartDataResult(new ReadOnlyCollection<ClipboardPartRecord>(new List<ClipboardPartRecord>()), error);
    }

    /// <summary>Strict CTRL+C table parser: number, width, height, quantity per row.</summary>
    public static class ClipboardPartData
    {
        public static ClipboardPartDataResult Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return ClipboardPartDataResult.Fail("剪贴板中没有可用的套料数据。");
            // CRLF and lone CR both become LF so text from any platform splits the same way;
            // whitespace-only lines trim to empty and are dropped.
            string[] rows = text.Replace("\r\n", "\n").Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            List<string> cells = new List<string>();
            foreach (string row in rows)
            {
                // Example: "A\t100\t50\t2\tB\t30\t20\t1" gives eight cells, which become two
                // records.
                string[] split = row.Split('\t');
                // Cells from all rows are pooled into one flat list, but no record may span lines.
                // Each row's cell count must be a multiple of four.
                if (split.Length % 4 != 0) return ClipboardPartDataResult.Fail("剪贴板数据必须每条包含 4 列：编号、长、高、数量。");
                for (int i = 0; i < split.Length; i++) cells.Add(split[i].Trim());
            }
            if (cells.Count == 0 || cells.Count % 4 != 0) return ClipboardPartDataResult.Fail("剪贴板数据必须每条包含 4 列：编号、长、高、数量。");

            List<ClipboardPartRecord> records = new List<ClipboardPartRecord>(cells.Count / 4);
            for (int c = 0; c < cells.Count; c += 4)
            {
                // One-based record count across all rows; for example, c = 8 gives record 3.
                int recordNumber = c / 4 + 1;
                string identifier = cells[c];
                if (identifier.Length == 0) return Fail(recordNumber, "编号不能为空。");
                double width;
                if (!TryPositive(cells[c + 1], out width)) return Fail(recordNumber, "长必须为正数。");
                double height;
                if (!TryPositive(cells[c + 2], out height)) return Fail(recordNumber, "高必须为正数。");
                int quantity;
                // NumberStyles.Integer with the invariant culture rejects text such as "2.0" or
                // "1,000", and zero or negative quantities fail too.
                if (!int.TryParse(cells[c + 3], NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) || quantity < 1)
                    return Fail(recordNumber, "数量必须为正整数。");
                records.Add(new ClipboardPartRecord(identifier, width, height, quantity));
            }
            return ClipboardPartDataResult.Ok(records);
        }

        /// <summary>
        /// NumberStyles.Float accepts a decimal point and exponents such as "1e3" but not thousands
        /// separators; infinity and NaN are rejected even when they parse.
        /// </summary>
        private static bool TryPositive(string text, out double value)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && value > 0.0 && !double.IsInfinity(value) && !double.IsNaN(value);

        /// <summary>
        /// Prefixes the one-based record number to the reason.
        /// </summary>
        private static ClipboardPartDataResult Fail(int record, string reason)
            => ClipboardPartDataResult.Fail("剪贴板第 " + record + " 条数据无效：" + reason);
    }
}
