/*
 * Reads and writes a GBK-encoded CSV table in which each row holds a name, a unit and at most one
 * of six measure pairs, each pair being a marker cell followed by a factor cell. Parse keeps the
 * first line as the header if its first cell matches, and turns every other non-empty line into a
 * JgBlockRow that remembers its raw text and its fingerprint at load time. Build writes the header
 * plus every named row. Rows whose fingerprint is unchanged are written back verbatim; the rest
 * are regenerated in a fixed 14-cell layout. MarkSaved, called after a successful Save, makes the
 * written text the new baseline. The line-ending style and trailing newline detected by Parse are
 * reproduced by Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TortaRia.JgManager
{
    // 加工方式 CSV 解析器/写回器。
    // 格式：加工名称,单位,{按长度/长计量,按高度/高计量,按最长/最长计量,按周长/周长计量,按面积/面积计量,按个数/个数}, ...
    //
    // 约定：
    //   * 同一行只取第一个出现的「标记」及其后的系数。
    //   * 写回时不删有名称的行，重名行也原样保留。
    //   * 改过的行统一从表头格式重新生成。
    public sealed class JgBlockRow
    {
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;

        // 计量下标，0..5，-1 表示该行没有任何有效计量
        public int Measure { get; set; } = -1;

        // 系数，以文件里的原文为准（如 "1"）
        public string Factor { get; set; } = string.Empty;

        // 计量对之后的多余单元格，原样保留
        public List<string> Extra { get; set; } = new List<string>();

        /// <summary>
        /// Text as read or as last saved; null for rows created in memory, which forces BuildLine
        /// to regenerate them.
        /// </summary>
        internal string Raw { get; set; }
        /// <summary>
        /// Key captured when Raw was set; a different current Key means the row was edited.
        /// </summary>
        internal string RawKey { get; set; }

        // 行的语义指纹；界面上改过任何一个字段就会变，用来判断这一行要不要重新生成
        internal string Key
        {
            get
            {
                // U+0001 separates fields so that Name "a" with Unit "bc" gets a different key
                // from Name "ab" with Unit "c".
                return string.Join("\u0001", new[]
                {
                    Name, Unit,
                    Measure.ToString(CultureInfo.InvariantCulture), Factor,
                    string.Join(",", Extra)
                });
            }
        }

        public bool IsBlank
        {
            // Extra is not checked, so a row holding only extra cells still counts as blank.
            get { return string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Unit) && Measure < 0 && string.IsNullOrWhiteSpace(Factor); }
        }

        public JgBlockRow Clone()
        {
            // Extra gets a new list so editing the clone's cells leaves the original alone; Raw
            // and RawKey are carried over so an unedited clone still writes its original text.
            return new JgBlockRow
            {
                Name = Name, Unit = Unit, Measure = Measure, Factor = Factor,
                Extra = Extra.ToList(), Raw = Raw, RawKey = RawKey
            };
        }
    }

    public sealed class JgBlockTable
    {
        public const string FileName = "定义QD图块加工统计计量方式.csv";
        public const string DefaultHeader = "加工名称,单位,按长度,长计量,按高度,高计量,按最长,最长计量,按周长,周长计量,按面积,面积计量,按个数,个数";
        public const string Marker = "标记";
        public const int MeasureCount = 6;

        /// <summary>
        /// Display labels indexed by Measure; they are not written to the file, so they need not
        /// match the header cells.
        /// </summary>
        public static readonly string[] MeasureLabels = { "按长度", "按高度", "按最长边", "按周长", "按面积", "按个数" };
        public static readonly string[] UnitChoices = { "米", "个", "套", "平方", "片" };

        private static Encoding gbk;

        // 本表按 936（GBK）编码
        public static Encoding Gbk
        {
            // Resolved on first use and then cached.
            get { return gbk ?? (gbk = LoadGbk()); }
        }

        private static Encoding LoadGbk()
        {
            try
            {
                return Encoding.GetEncoding(936);
            }
            catch (Exception ex)
            {
                // Only a failed code-page lookup triggers the retry; the second GetEncoding still
                // throws if registration did not help.
                if (!(ex is ArgumentException) && !(ex is NotSupportedException))
                    throw;
                // 运行时未提供该代码页时，尝试注册 CodePages 编码提供程序后再取一次
                RegisterCodePages();
                return Encoding.GetEncoding(936);
            }
        }

        // 只用于 GBK 编码；包未附带时静默退回，由调用方给出明确错误
        internal static void RegisterCodePages()
        {
            try
            {
                // An already loaded copy is preferred; otherwise the assembly is loaded by name,
                // and all access goes through reflection.
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "System.Text.Encoding.CodePages", StringComparison.Ordinal))
                    ?? Assembly.Load("System.Text.Encoding.CodePages");
                var type = asm.GetType("System.Text.CodePagesEncodingProvider");
                var instance = type?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null) as EncodingProvider;
                if (instance != null)
                    Encoding.RegisterProvider(instance);
            }
            catch (Exception)
            {
                // 包不在输出目录时静默退回，由调用方报错
            }
        }

        public string Header { get; set; } = DefaultHeader;
        public List<JgBlockRow> Rows { get; set; } = new List<JgBlockRow>();
        public string NewLine { get; set; } = "\r\n";
        public bool TrailingNewLine { get; set; } = true;

        public static string MeasureLabel(int measure)
        {
            // Out-of-range values, including -1, show a placeholder.
            return measure < 0 || measure >= MeasureCount ? "(未设置)" : MeasureLabels[measure];
        }

        public static int MeasureFromLabel(string label)
        {
            // Unknown or null labels give -1, the same value Measure uses for "unset".
            return Array.IndexOf(MeasureLabels, (label ?? string.Empty).Trim());
        }

        public static JgBlockTable Parse(string text)
        {
            var table = new JgBlockTable();
            // The BOM is stripped so that IsHeader sees the plain first cell.
            text = (text ?? string.Empty).TrimStart('\uFEFF');
            // "a\nb" keeps "\n"; text containing any "\r\n", or no newline at all, uses "\r\n".
            table.NewLine = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
            table.TrailingNewLine = text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal);

            var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            // "h\nx\n" splits to ["h","x",""]; dropping the final empty element leaves two lines.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);

            int start = 0;
            // Without a header line, DefaultHeader stays and Build writes it out.
            if (lines.Count > 0 && IsHeader(lines[0]))
            {
                table.Header = lines[0];
                start = 1;
            }

            for (int i = start; i < lines.Count; i++)
            {
                // Lines with only spaces and commas, such as ",,,", are dropped and not written
                // back.
                if (lines[i].Trim().Trim(',').Length == 0)
                    continue;
                var row = ParseLine(lines[i]);
                row.Raw = lines[i];
                // The fingerprint is taken right after parsing, so an untouched row is written
                // back byte for byte.
                row.RawKey = row.Key;
                table.Rows.Add(row);
            }
            return table;
        }

        private static bool IsHeader(string line)
        {
            string first = line.Split(',')[0].Trim();
            return first == "加工名称" || first == "图块名称";
        }

        public static JgBlockRow ParseLine(string line)
        {
            var cells = line.Split(',');
            var row = new JgBlockRow
            {
                Name = cells.Length > 0 ? cells[0].Trim() : string.Empty,
                Unit = cells.Length > 1 ? cells[1].Trim() : string.Empty
            };

            // 取第一个出现的「标记」及其后的系数；标记不在计量对的标记位上时视为未设置
            for (int i = 0; i < cells.Length; i++)
            {
                // Containment is enough, so a cell such as "x标记" also counts as a marker.
                if (!cells[i].Contains(Marker))
                    continue;
                // Marker cells sit at even indices 2 to 12. A first marker anywhere else ends the
                // search and leaves Measure at -1. Example: a marker at cell 6 gives Measure 2,
                // with the factor taken from cell 7.
                if (i < 2 || i > 12 || i % 2 != 0)
                    break;
                row.Measure = (i - 2) / 2;
                row.Factor = i + 1 < cells.Length ? cells[i + 1].Trim() : string.Empty;
                break;
            }

            // Cells past index 13 are kept untrimmed. Other cells from 2 to 13 are lost if the row
            // is regenerated.
            if (cells.Length > 14)
                row.Extra = cells.Skip(14).ToList();
            return row;
        }

        public static string BuildLine(JgBlockRow row)
        {
            // 没改过的行原样写回
            if (row.Raw != null && row.RawKey == row.Key)
                return row.Raw;

            // Measure 4 with an empty Factor gives "标记" in cell 10 and "1" in cell 11; every other
            // pair cell stays empty.
            var cells = new string[14];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = string.Empty;
            cells[0] = row.Name.Trim();
            cells[1] = row.Unit.Trim();
            if (row.Measure >= 0 && row.Measure < MeasureCount)
            {
                cells[2 + row.Measure * 2] = Marker;
                string factor = row.Factor.Trim();
                cells[3 + row.Measure * 2] = factor.Length == 0 ? "1" : factor;
            }
            // With Measure -1 the line is the name, the unit and 12 empty cells, followed by any
            // Extra.
            return string.Join(",", cells.Concat(row.Extra));
        }

        public string Validate()
        {
            for (int i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                // Nameless rows are skipped here because Build drops them anyway.
                if (string.IsNullOrWhiteSpace(row.Name))
                    continue;
                // The number is the one-based index in Rows, not the file line, and only the first
                // problem is returned.
                string where = "第 " + (i + 1) + " 行";
                if (row.Name.Contains(',') || row.Unit.Contains(','))
                    return where + "图块名称和单位不能包含逗号。";
                // A marker in the name or unit would end ParseLine's search at cell 0 or 1, and
                // the measure would be lost on reload.
                if (row.Name.Contains(Marker) || row.Unit.Contains(Marker))
                    return where + "图块名称和单位不能包含“" + Marker + "”两个字。";
                string factor = row.Factor.Trim();
                // An empty factor is allowed because BuildLine writes "1". Invariant culture means
                // "1.5" parses and "1,5" does not.
                if (row.Measure >= 0 && factor.Length > 0)
                {
                    double value;
                    if (!double.TryParse(factor, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value <= 0)
                        return where + "系数必须是大于 0 的数字。";
                }
            }
            // Null means the table passed every check.
            return null;
        }

        // 重名只做提示，不视为错误
        public List<string> DuplicateNames()
        {
            // Names are compared ordinally after trimming, so "A" and "a" count as different
            // names.
            return Rows.Where(r => !r.IsBlank && r.Name.Trim().Length > 0)
                .GroupBy(r => r.Name.Trim(), StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
        }

        public bool Contains(string name)
        {
            // A null or blank name is treated as empty, so it matches any unnamed row.
            return Rows.Any(r => StringComparer.Ordinal.Equals(r.Name.Trim(), (name ?? string.Empty).Trim()));
        }

        public static JgBlockTable Load(string path)
        {
            return Parse(File.ReadAllText(path, Gbk));
        }

        public void Save(string path)
        {
            // GetBytes emits no byte order mark, so the file begins directly with the header text.
            File.WriteAllBytes(path, Gbk.GetBytes(Build()));
        }

        public string Build()
        {
            // 新增/清空的空行不写回，避免在表末尾攒一串空行
            var lines = new List<string> { Header };
            // Rows without a name are dropped even if they carry a measure or factor.
            lines.AddRange(Rows.Where(r => r.Name.Trim().Length > 0).Select(BuildLine));
            string body = string.Join(NewLine, lines);
            return TrailingNewLine ? body + NewLine : body;
        }

        // 写盘成功后把各行的「原始内容」指向刚写出去的文本
        public void MarkSaved()
        {
            foreach (var row in Rows.Where(r => r.Name.Trim().Length > 0))
            {
                // For unchanged rows BuildLine returns the existing Raw, so only edited rows get
                // new baseline text.
                row.Raw = BuildLine(row);
                row.RawKey = row.Key;
            }
        }

        public JgBlockTable Clone()
        {
            // Rows are cloned one by one, so edits to the copy never reach this table's rows.
            return new JgBlockTable
            {
                Header = Header, NewLine = NewLine, TrailingNewLine = TrailingNewLine,
                Rows = Rows.Select(r => r.Clone()).ToList()
            };
        }
    }
}
