/*
 * Converts strip settings between three '+'-joined strings (width segments, processing, layer)
 * with one slot per row and editable StripRow lists. It also totals quantity, area, material,
 * processing and block figures over keyed string records, merges runs of numbers into ranges, and
 * formats report lines. Parse and Build are inverses over a fixed slot count, and Key and SameRows
 * compare settings by passing them through that round trip. QdszEdit.Resolve feeds edited rows
 * back through Build. ReportFormatter combines NumberMerger with a QuantityStats instance, which
 * accumulates totals only through Of.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TortaRia.QdSettings
{
    /// <summary>
    /// Stateless helpers for strip settings. Every string form always holds exactly
    /// QdszKeys.ZtRowCount slots.
    /// </summary>
    public static class StripSettings
    {
        /// <summary>
        /// Each input is cut into ZtRowCount slots, and slot i of all three forms row i. A
        /// processing or layer flag is on only when its slot text is non-empty. Example: width
        /// "A-1-20-3+15" with jg "x" gives row 0 as Material A, Number 1, Width 20, Thick 3, JgOn
        /// with "x", and row 1 as Width 15 with both flags off.
        /// </summary>
        public static List<StripRow> Parse(string? width, string? jg, string? layer)
        {
            var w = Slots(width);
            var g = Slots(jg);
            var l = Slots(layer);
            var list = new List<StripRow>();

            for (var i = 0; i < QdszKeys.ZtRowCount; i++)
            {
                var row = new StripRow
                {
                    Jg = g[i],
                    JgOn = g[i].Length > 0,
                    Layer = l[i],
                    LayerOn = l[i].Length > 0,
                };
                ParseSegment(w[i], row);
                // A width or thickness that parses as numeric zero ("0", "0.00") is blanked, so
                // the row counts as empty. Non-numeric text such as "abc" is kept.
                if (IsZero(row.Width))
                {
                    row.Width = string.Empty;
                }
                if (IsZero(row.Thick))
                {
                    row.Thick = string.Empty;
                }
                list.Add(row);
            }

            return list;
        }

        /// <summary>
        /// The number of '-' fields decides the layout: one is width only, two is number-width, and
        /// three or more is material-number-width with an optional fourth thickness. Fields past
        /// the fourth are ignored. Properties the chosen layout does not set keep whatever value
        /// the row already had.
        /// </summary>
        public static void ParseSegment(string segment, StripRow row)
        {
            var parts = segment.Split('-');
            if (parts.Length == 1)
            {
                row.Width = parts[0];
                return;
            }

            if (parts.Length == 2)
            {
                row.Number = parts[0];
                row.Width = parts[1];
                return;
            }

            row.Material = parts[0];
            row.Number = parts[1];
            row.Width = parts[2];
            row.Thick = parts.Length >= 4 ? parts[3] : string.Empty;
        }

        /// <summary>
        /// Inverse of Parse. It always emits ZtRowCount slots, so rows past that count are dropped
        /// and missing rows are filled with new StripRow instances. A bare width is written alone,
        /// and anything else uses the three-field form. Example: Number "1" with Width "20" becomes
        /// "-1-20", which Parse reads back as an empty material, number 1 and width 20.
        /// </summary>
        public static (string Width, string Jg, string Layer) Build(IReadOnlyList<StripRow> rows)
        {
            var width = new List<string>();
            var jg = new List<string>();
            var layer = new List<string>();

            for (var i = 0; i < QdszKeys.ZtRowCount; i++)
            {
                var row = i < rows.Count ? rows[i] : new StripRow();
                var w = NormalizeWidth(row.Width);
                var material = row.Material.Trim();
                var number = row.Number.Trim();
                var thick = row.Thick.Trim();

                if (w.Length == 0)
                {
                    width.Add(string.Empty);
                }
                else if (material.Length == 0 && number.Length == 0 && thick.Length == 0)
                {
                    width.Add(w);
                }
                else
                {
                    width.Add(material + "-" + number + "-" + w + (thick.Length > 0 ? "-" + thick : string.Empty));
                }

                // Processing and layer text survive only when their flag is on and the row has a
                // width. Clearing a width therefore also clears that row's other two slots.
                jg.Add(row.JgOn && w.Length > 0 ? row.Jg.Trim() : string.Empty);
                layer.Add(row.LayerOn && w.Length > 0 ? row.Layer.Trim() : string.Empty);
            }

            // Empty slots are still joined, so each string carries ZtRowCount-1 separators even
            // when every row is blank.
            return (string.Join("+", width), string.Join("+", jg), string.Join("+", layer));
        }

        /// <summary>
        /// Canonical form from a Parse/Build round trip, so inputs that differ only in spacing, the
        /// multiplication sign used, zero widths or text behind a disabled flag produce equal keys.
        /// </summary>
        public static string Key(string? width, string? jg, string? layer)
        {
            var built = Build(Parse(width, jg, layer));
            return built.Width + "\n" + built.Jg + "\n" + built.Layer;
        }

        /// <summary>
        /// Parts missing from a short key arrive as null, which Slots treats as empty.
        /// </summary>
        public static List<StripRow> FromKey(string key)
        {
            var parts = key.Split('\n');
            return Parse(parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2));
        }

        /// <summary>
        /// Blank text is not zero. Parsing uses the invariant culture, so "0,0" fails to parse and
        /// is kept.
        /// </summary>
        private static bool IsZero(string value)
        {
            var text = value.Trim();
            return text.Length > 0 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number == 0;
        }

        /// <summary>
        /// Also true for an empty list.
        /// </summary>
        public static bool IsEmpty(IReadOnlyList<StripRow> rows)
        {
            return rows.All(r => NormalizeWidth(r.Width).Length == 0);
        }

        /// <summary>
        /// Full-width asterisks and '×' become '*', spaces around '*' are removed, and other
        /// whitespace runs collapse to one space. Example: " 20 × 30  x" becomes "20*30 x".
        /// </summary>
        public static string NormalizeWidth(string width)
        {
            var text = (width ?? string.Empty).Replace('＊', '*').Replace('×', '*').Trim();
            text = Regex.Replace(text, @"\s*\*\s*", "*");
            return Regex.Replace(text, @"\s+", " ");
        }

        /// <summary>
        /// One line per row with eight tab-separated fields, flags written as "1" or "0".
        /// EscapeField strips tabs and line breaks so a value cannot shift fields or split rows.
        /// </summary>
        public static string Serialize(IReadOnlyList<StripRow> rows)
        {
            return string.Join("\n", rows.Select(r => string.Join("\t", new[]
            {
                EscapeField(r.Material), EscapeField(r.Number), EscapeField(r.Width), EscapeField(r.Thick),
                r.JgOn ? "1" : "0", EscapeField(r.Jg), r.LayerOn ? "1" : "0", EscapeField(r.Layer),
            })));
        }

        /// <summary>
        /// Empty lines are skipped, but an all-blank serialized row still has its tabs and is kept.
        /// Missing trailing fields read as empty, and a flag is on only for exactly "1".
        /// </summary>
        public static List<StripRow> Deserialize(string raw)
        {
            return (raw ?? string.Empty).Split('\n').Where(line => line.Length > 0).Select(line =>
            {
                var p = line.Split('\t');
                string C(int i) => i < p.Length ? p[i] : string.Empty;
                return new StripRow
                {
                    Material = C(0), Number = C(1), Width = C(2), Thick = C(3),
                    JgOn = C(4) == "1", Jg = C(5), LayerOn = C(6) == "1", Layer = C(7),
                };
            }).ToList();
        }

        /// <summary>
        /// Rows with no normalized width are skipped. Material and number are dropped when blank
        /// and printed once when equal, and thickness follows an "x". Example: Material "A", Number
        /// "A", Width "20", Thick "3", JgOn with "k" gives "A 20x3(加工:k)".
        /// </summary>
        public static string Summary(IReadOnlyList<StripRow> rows)
        {
            var parts = new List<string>();
            foreach (var row in rows)
            {
                var width = NormalizeWidth(row.Width);
                if (width.Length == 0)
                {
                    continue;
                }

                var tags = string.Join(" ", new[] { row.Material.Trim(), row.Number.Trim() }.Where(s => s.Length > 0).Distinct(StringComparer.Ordinal));
                var text = (tags.Length > 0 ? tags + " " : string.Empty) + width +
                    (row.Thick.Trim().Length > 0 ? "x" + row.Thick.Trim() : string.Empty);
                if (row.JgOn && row.Jg.Trim().Length > 0)
                {
                    text += "(加工:" + row.Jg.Trim() + ")";
                }

                if (row.LayerOn && row.Layer.Trim().Length > 0)
                {
                    text += "(限定:" + row.Layer.Trim() + ")";
                }

                parts.Add(text);
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Compares Build output, so whatever Build discards does not count as a difference: rows
        /// past the slot count, text behind a disabled flag, surrounding spaces.
        /// </summary>
        public static bool SameRows(IReadOnlyList<StripRow> a, IReadOnlyList<StripRow> b)
        {
            var left = Build(a);
            var right = Build(b);
            return left.Width == right.Width && left.Jg == right.Jg && left.Layer == right.Layer;
        }

        /// <summary>
        /// Extra '+' parts beyond ZtRowCount are dropped, and short input is padded with empty
        /// strings.
        /// </summary>
        private static string[] Slots(string? value)
        {
            var parts = (value ?? string.Empty).Split('+');
            var slots = new string[QdszKeys.ZtRowCount];
            for (var i = 0; i < slots.Length; i++)
            {
                slots[i] = i < parts.Length ? parts[i] : string.Empty;
            }

            return slots;
        }

        internal static string EscapeField(string? s)
        {
            return (s ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace("\r", string.Empty).Replace('\u001e', ' ').Replace('\u001f', ' ');
        }
    }

    /// <summary>
    /// Keyword filtering on layer or record text.
    /// </summary>
    public static class QdszFilter
    {
        public static string[] Keywords(string? filter)
        {
            // Both the ASCII comma and the full-width comma separate keywords, and blank entries
            // are discarded.
            return (filter ?? string.Empty).Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        public static bool Match(string? text, string[] keywords)
        {
            // An empty keyword list matches everything.
            if (keywords.Length == 0)
            {
                return true;
            }

            var value = text ?? string.Empty;
            // Matches when any keyword occurs anywhere in the text, ignoring case.
            return keywords.Any(k => value.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static bool IsNumberLayer(string? layer)
        {
            var text = layer ?? string.Empty;
            // "编号" must match exactly, while "bh" is matched in any case.
            return text.IndexOf("编号", StringComparison.Ordinal) >= 0 || text.IndexOf("bh", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Collapses lists of numbers into ranges.
    /// </summary>
    public static class NumberMerger
    {
        /// <summary>
        /// The prefix is lazy, so the digit group takes the whole trailing digit run: "A12" splits
        /// into "A" and 12.
        /// </summary>
        private static readonly Regex Trailing = new(@"^(.*?)(\d+)$");

        /// <summary>
        /// Input is trimmed, blanks removed and exact duplicates dropped. Example: "B3,B1,B2,B5,X"
        /// becomes "B1～B3,B5,X".
        /// </summary>
        public static string Merge(IEnumerable<string> numbers)
        {
            var parts = new List<(string Prefix, long Number, string Text)>();
            var rest = new List<string>();
            foreach (var bh in numbers.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal))
            {
                var m = Trailing.Match(bh);
                // Only values with at most nine trailing digits and a prefix free of '=' and
                // either tilde are merged. Everything else is kept verbatim and appended after the
                // merged runs.
                if (m.Success && m.Groups[2].Value.Length <= 9 && !m.Groups[1].Value.Contains("=") &&
                    !m.Groups[1].Value.Contains("~") && !m.Groups[1].Value.Contains("～"))
                {
                    parts.Add((m.Groups[1].Value, long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), bh));
                }
                else
                {
                    rest.Add(bh);
                }
            }

            var output = new List<string>();
            // Groups are ordered by prefix ordinal, and numbers within a group by value. Leading
            // zeros are ignored, so "A01" and "A1" both sort as 1.
            foreach (var group in parts.GroupBy(p => p.Prefix, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var ordered = group.OrderBy(p => p.Number).ToList();
                var start = 0;
                // The loop runs to Count inclusive so the final run is flushed when i reaches the
                // end.
                for (var i = 1; i <= ordered.Count; i++)
                {
                    if (i >= ordered.Count || ordered[i].Number != ordered[i - 1].Number + 1)
                    {
                        // Any run of two or more joins its first and last original texts with a
                        // full-width tilde, so "B1","B2" becomes "B1～B2".
                        output.Add(i - 1 > start ? ordered[start].Text + "～" + ordered[i - 1].Text : ordered[start].Text);
                        start = i;
                    }
                }
            }

            output.AddRange(rest.OrderBy(o => o, StringComparer.Ordinal));
            return string.Join(",", output);
        }
    }

    /// <summary>
    /// Running totals over records. Keyed lists keep first-seen key order and sum repeated keys.
    /// </summary>
    public sealed class QuantityStats
    {
        public List<KeyValuePair<string, double>> MaterialAreas { get; } = new();
        public List<KeyValuePair<string, double>> Processing { get; } = new();
        public List<KeyValuePair<string, double>> Blocks { get; } = new();
        public int Count { get; private set; }
        public int NoQdCount { get; private set; }
        public double Quantity { get; private set; }
        public double Area { get; private set; }

        public static QuantityStats Of(IEnumerable<QdszRecord> records)
        {
            var stats = new QuantityStats();
            foreach (var record in records)
            {
                stats.Add(record);
            }
            return stats;
        }

        /// <summary>
        /// The effective count comes from the record text, or the "编号" table cell when the text is
        /// blank. Factor rescales stored per-record totals from "QD数量" to that count. Example:
        /// stored 2, text "A1～A4" gives qty 4 and factor 2, so an area of 1.5 adds 3.
        /// </summary>
        private void Add(QdszRecord record)
        {
            Count++;
            var qty = EffectiveQuantity(record.Text.Trim().Length > 0 ? record.Text : record.TableCell("编号"), record.Get("QD数量"));
            var storedQuantity = Atof(record.Get("QD数量"));
            var factor = storedQuantity > 0 ? qty / storedQuantity : 1.0;
            var area = record.Get("QD面积");
            var zt = record.Get("QD粘条面积");
            var ztMat = record.Get("QD粘条材料面积");
            var material = record.Get("03材料名称");
            var materialName = material.Length > 0 ? material : "材料";
            // Records with no "QD面积" are counted separately but still add quantity and strip area.
            if (area.Length == 0)
            {
                NoQdCount++;
            }

            Quantity += qty;
            // The total area always includes strip area, whichever breakdown the material list
            // uses below.
            Area += (Atof(area) + Atof(zt)) * factor;
            if (area.Length > 0)
            {
                AddTo(MaterialAreas, materialName, Atof(area) * factor);
            }
            var perPieceAdded = false;
            // Strip area is split among materials from exactly one source: the "QD粘条材料面积" string
            // scaled by factor, then the per-piece breakdown multiplied by qty. Otherwise the
            // whole strip area goes to the main material. perPieceAdded prevents counting it
            // twice.
            if (ztMat.Length > 0)
            {
                AddStatString(MaterialAreas, ztMat, factor);
                perPieceAdded = true;
            }
            else
            {
                var ztPer = ZtMaterialAreasPerPiece(record);
                if (ztPer != null)
                {
                    foreach (var entry in ztPer)
                    {
                        AddTo(MaterialAreas, entry.Key, entry.Value * qty);
                    }
                    perPieceAdded = true;
                }
            }

            if (zt.Length > 0 && !perPieceAdded)
            {
                AddTo(MaterialAreas, materialName, Atof(zt) * factor);
            }

            AddStatString(Processing, record.Get("QD加工统计"), factor);
            AddStatString(Blocks, record.Get("QD图块统计"), factor);
        }

        /// <summary>
        /// Returns null unless strip area exists, at least one segment names a material other than
        /// the main one, and some area is positive. Null makes the caller book the whole strip area
        /// to the main material.
        /// </summary>
        private static List<KeyValuePair<string, double>>? ZtMaterialAreasPerPiece(QdszRecord record)
        {
            if (record.Get("QD粘条面积").Length == 0)
            {
                return null;
            }

            var main = record.Get("03材料名称");
            if (main.Length == 0)
            {
                main = "材料";
            }

            var finalLen = record.Get("QD最终长度");
            var result = new List<KeyValuePair<string, double>>();
            var sawOther = false;
            // Only segments with at least three '-' fields (material-number-width) count. A
            // segment with a blank material is booked to the main material.
            foreach (var segment in record.Get("21粘条宽度").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = segment.Split('-');
                if (parts.Length < 3)
                {
                    continue;
                }

                var material = parts[0].Length > 0 ? parts[0] : main;
                if (material != main)
                {
                    sawOther = true;
                }

                // A segment with no final length or width still sets sawOther before being
                // skipped.
                if (finalLen.Length == 0 || parts[2].Length == 0)
                {
                    continue;
                }

                // Example: final length 2000 and width 50 give 2000*50*1e-6 = 0.1 per piece.
                var area = Atof(finalLen) * Atof(parts[2]) * 1e-6;
                if (area > 0)
                {
                    AddTo(result, material, area);
                }
            }

            return !sawOther || result.Count <= 0 ? null : result;
        }

        /// <summary>
        /// Priority: a positive number after the first '=', then a range count above 1, then a
        /// positive qty, then 1. Examples: "A1～A3=5" gives 5, "A1～A3" gives 3, "A1" with qty "2"
        /// gives 2, and "A1" with no qty gives 1.
        /// </summary>
        public static double EffectiveQuantity(string bh, string? qty)
        {
            var eq = bh.IndexOf('=');
            var explicit_ = eq >= 0 ? Atof(bh.Substring(eq + 1)) : 0;
            if (explicit_ > 0)
            {
                return explicit_;
            }

            var range = RangeCount(bh);
            if (range > 1)
            {
                return range;
            }

            var q = Atof(qty);
            return q > 0 ? q : 1;
        }

        /// <summary>
        /// Ignores everything from '=' onward and prefers the full-width tilde over '~'. Both ends
        /// need the same prefix and the right end at least the left. "A1～B3" and "A5～A2" both count
        /// as 1.
        /// </summary>
        private static double RangeCount(string bh)
        {
            var head = bh;
            var eq = head.IndexOf('=');
            if (eq >= 0)
            {
                head = head.Substring(0, eq);
            }

            var dash = head.IndexOf('～');
            if (dash < 0)
            {
                dash = head.IndexOf('~');
            }

            if (dash < 0)
            {
                return 1;
            }

            var left = Trailing(head.Substring(0, dash));
            var right = Trailing(head.Substring(dash + 1));
            return left != null && right != null && left.Value.Prefix == right.Value.Prefix && right.Value.Number >= left.Value.Number
                ? right.Value.Number - left.Value.Number + 1
                : 1;
        }

        private static (string Prefix, long Number)? Trailing(string s)
        {
            // At most nine digits are taken, so a longer digit run leaves its leading digits in
            // the prefix.
            var m = Regex.Match(s, @"^(.*?)(\d{1,9})$");
            return m.Success ? (m.Groups[1].Value, long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : null;
        }

        /// <summary>
        /// Reads ';'-separated "key=value" pairs. Parts with no '=' or with '=' first are skipped,
        /// and only positive values are added, scaled by factor. Example: "a=2;b;=3;c=0" adds only
        /// a.
        /// </summary>
        private static void AddStatString(List<KeyValuePair<string, double>> list, string s, double factor)
        {
            foreach (var part in s.Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var value = Atof(part.Substring(eq + 1));
                if (value > 0)
                {
                    AddTo(list, part.Substring(0, eq), value * factor);
                }
            }
        }

        private static void AddTo(List<KeyValuePair<string, double>> list, string key, double value)
        {
            // Linear search on ordinal key equality keeps the list in first-seen order.
            var index = list.FindIndex(p => p.Key == key);
            if (index >= 0)
            {
                list[index] = new KeyValuePair<string, double>(key, list[index].Value + value);
            }
            else
            {
                list.Add(new KeyValuePair<string, double>(key, value));
            }
        }

        /// <summary>
        /// Reads the leading number the way C atof does: trailing text is ignored and null or no
        /// number gives 0. Examples: "12.5mm" is 12.5, ".5" is 0.5, "1e3x" is 1000, "abc" is 0.
        /// </summary>
        public static double Atof(string? s)
        {
            var m = Regex.Match((s ?? string.Empty).Trim(), @"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        public static string Format(double value)
        {
            // Up to three decimals with trailing zeros dropped: 1.23456 gives "1.235", 2.0 gives
            // "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Record text plus named string values with ordinal keys. Get returns an empty string for a
    /// missing key.
    /// </summary>
    public sealed class QdszRecord
    {
        public string Text { get; set; } = string.Empty;
        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

        public string Get(string app)
        {
            return Values.TryGetValue(app, out var value) ? value : string.Empty;
        }

        /// <summary>
        /// 尺寸来源不是 SZ 时，05/06 的值视为过期尺寸，检出就丢弃。
        /// </summary>
        public void DropStaleSize()
        {
            // The trimmed source is compared case-sensitively, so "sz" or a missing source also
            // drops both sizes.
            if (!StringComparer.Ordinal.Equals(Get("QD尺寸来源").Trim(), "SZ"))
            {
                Values.Remove("05石材长度");
                Values.Remove("06石材高度");
            }
        }

        public string TableCell(string header)
        {
            // 表列的只读元数据键：QD_NN<表头>（NN 为两位数字）。
            foreach (var pair in Values)
            {
                var key = pair.Key;
                // The key length must exceed 5 so the header part is non-empty. When several keys
                // share a header, the first one the dictionary enumerates wins.
                if (key.Length > 5 && key.StartsWith("QD_", StringComparison.Ordinal) &&
                    char.IsDigit(key[3]) && char.IsDigit(key[4]) && StringComparer.Ordinal.Equals(key.Substring(5), header))
                {
                    return pair.Value;
                }
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Pending changes to a record. A null ZtRows means the strip rows are left unchanged.
    /// </summary>
    public sealed class QdszEdit
    {
        public Dictionary<string, string> Fields { get; } = new(StringComparer.Ordinal);
        public List<StripRow>? ZtRows { get; set; }
        public bool IsEmpty => Fields.Count == 0 && ZtRows == null;

        /// <summary>
        /// Blank field values map to null and others are trimmed. Strip rows, when given, overwrite
        /// any of the three strip keys set in Fields.
        /// </summary>
        public Dictionary<string, string?> Resolve(QdszRecord current)
        {
            var map = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var pair in Fields)
            {
                map[pair.Key] = pair.Value.Trim().Length == 0 ? null : pair.Value.Trim();
            }

            // Editing either size also sets the size source. It becomes "SZ" when the resulting
            // length or height (edited value, else the current record's) is non-blank, which keeps
            // DropStaleSize from removing them. Example: clearing length while the record's height
            // is "300" still yields "SZ".
            if (Fields.ContainsKey("05石材长度") || Fields.ContainsKey("06石材高度"))
            {
                var len = map.TryGetValue("05石材长度", out var l) ? l ?? string.Empty : current.Get("05石材长度");
                var hei = map.TryGetValue("06石材高度", out var h) ? h ?? string.Empty : current.Get("06石材高度");
                map["QD尺寸来源"] = len.Trim().Length == 0 && hei.Trim().Length == 0 ? null : "SZ";
            }

            if (ZtRows != null)
            {
                // Rows whose widths all normalize to empty clear all three strip keys instead of
                // writing separator-only strings.
                if (StripSettings.IsEmpty(ZtRows))
                {
                    map["21粘条宽度"] = null;
                    map["22粘条加工"] = null;
                    map["23粘条图层"] = null;
                }
                else
                {
                    var built = StripSettings.Build(ZtRows);
                    map["21粘条宽度"] = built.Width;
                    map["22粘条加工"] = built.Jg;
                    map["23粘条图层"] = built.Layer;
                }
            }

            return map;
        }
    }

    /// <summary>
    /// Builds text report lines from records and their statistics.
    /// </summary>
    public static class ReportFormatter
    {
        public static List<string> OutputLines(IReadOnlyList<QdszRecord> records)
        {
            // Merged numbers are printed ten per line, and only the first line carries the record
            // count. With no records this still yields one line with an empty list.
            var numbers = NumberMerger.Merge(records.Select(r => r.Text)).Split(',');
            var output = new List<string>();
            for (var start = 0; start < numbers.Length; start += 10)
            {
                var text = string.Join(",", numbers.Skip(start).Take(10));
                output.Add(start == 0 ? string.Format(CultureInfo.InvariantCulture, "编号({0}个)：{1}", records.Count, text) : text);
            }

            var parts = records.Select(r => r.Get("02施工部位").Trim()).Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // Without any "02施工部位" value the number lines come first, followed by the plain
            // statistics. Otherwise a location line and material lines precede the numbers.
            if (parts.Count == 0)
            {
                output.AddRange(StatLines(records));
                return output;
            }

            var stats = QuantityStats.Of(records);
            var block = new List<string> { "部位：" + string.Join("、", parts) };
            AddStatLines(block, "材料", stats.MaterialAreas, "㎡");
            block.AddRange(output);
            block.Add(QuantityLine(stats));
            AddStatLines(block, "加工", stats.Processing, string.Empty);
            AddBlockLines(block, stats);
            return block;
        }

        private static string QuantityLine(QuantityStats stats)
        {
            // Quantity is rounded half away from zero to a whole count (2.5 becomes 3). The count
            // of records lacking "QD面积" is appended only when non-zero.
            return string.Format(CultureInfo.InvariantCulture, "数量 {0} 件    总面积 {1} ㎡",
                Math.Round(stats.Quantity, MidpointRounding.AwayFromZero), QuantityStats.Format(stats.Area)) +
                (stats.NoQdCount > 0 ? string.Format(CultureInfo.InvariantCulture, "    ({0} 个未QD)", stats.NoQdCount) : string.Empty);
        }

        private static void AddBlockLines(List<string> lines, QuantityStats stats)
        {
            // An entry is hidden when another key equals its key plus "数", so of "X" and "X数" only
            // "X数" is printed.
            AddStatLines(lines, "图块",
                stats.Blocks.Where(b => !stats.Blocks.Any(o => o.Key == b.Key + "数")).ToList(), string.Empty);
        }

        /// <summary>
        /// Returns no lines when the record has neither final length nor height. Unlike
        /// QuantityStats.Add, blank text is not replaced by the "编号" cell here.
        /// </summary>
        public static List<string> DetailLines(QdszRecord record)
        {
            var lines = new List<string>();
            var text = record.Text.Trim();
            var eq = text.IndexOf('=');
            var codes = eq >= 0 ? text.Substring(0, eq).Trim() : text;
            var qty = QuantityStats.EffectiveQuantity(text, record.Get("QD数量"));
            var len = record.Get("QD最终长度");
            var hei = record.Get("QD最终高度");
            if (len.Length == 0 && hei.Length == 0)
            {
                return lines;
            }

            lines.Add(codes + " : " + len + "*" + hei + "=" + QuantityStats.Format(qty));
            // The factor divides by the "数量" table cell, not the stored "QD数量" used by
            // QuantityStats.
            var pieces = QuantityStats.Atof(record.TableCell("数量"));
            var factor = pieces > 0 ? qty / pieces : 1.0;
            // Each ';'-separated row has '|' cells and needs at least five, with a non-blank third
            // cell. Cells 2 and 3 are shown as the size, and cell 4 times factor as the area,
            // falling back to qty when that area is not positive.
            foreach (var rowText in record.Get("QD粘条行").Split(';'))
            {
                var cells = rowText.Split('|');
                if (cells.Length < 5 || cells[2].Trim().Length == 0)
                {
                    continue;
                }

                var name = cells[0].Trim().Length > 0 ? cells[0].Trim() : "粘条";
                var area = QuantityStats.Atof(cells[4]);
                lines.Add(name + " : " + cells[2].Trim() + "*" + cells[3].Trim() + "=" + QuantityStats.Format(area > 0 ? area * factor : qty));
            }

            var note = record.Get("08加工说明");
            if (note.Length == 0)
            {
                note = record.TableCell("加工说明");
            }
            // Literal "\P" and "\p" sequences become line breaks, and blank lines are dropped.
            var noteLines = note.Replace("\\P", "\n").Replace("\\p", "\n").Replace("\r", string.Empty)
                .Split('\n').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            if (noteLines.Count > 0)
            {
                lines.Add("加工说明:");
                lines.AddRange(noteLines);
            }

            return lines;
        }

        /// <summary>
        /// Quantity line first, then materials, processing and blocks.
        /// </summary>
        public static List<string> StatLines(IReadOnlyList<QdszRecord> records)
        {
            var stats = QuantityStats.Of(records);
            var lines = new List<string> { QuantityLine(stats) };
            AddStatLines(lines, "材料", stats.MaterialAreas, "㎡");
            AddStatLines(lines, "加工", stats.Processing, string.Empty);
            AddBlockLines(lines, stats);
            return lines;
        }

        private static void AddStatLines(List<string> lines, string title, List<KeyValuePair<string, double>> items, string unit)
        {
            // Only positive totals are printed.
            foreach (var item in items.Where(i => i.Value > 0))
            {
                lines.Add(title + "：" + item.Key + " " + QuantityStats.Format(item.Value) + unit);
            }
        }
    }

    /// <summary>
    /// A named strip-row set. The constructor stores the given list itself rather than a copy.
    /// </summary>
    public sealed class QdszZtPreset
    {
        public QdszZtPreset(string name, List<StripRow> rows)
        {
            Name = name;
            Rows = rows;
        }

        public string Name { get; set; }
        public List<StripRow> Rows { get; set; }
    }
}
