/*
 * Pure matching and validation logic for processing schemes, with no CAD dependency. Resolve first
 * picks the scheme with the smallest region containing a point through PickRegionalScheme, and
 * MatchRow then finds the row by linetype and layer. If that gives no name, Resolve retries
 * against the first global scheme, and if that also fails it returns the caller's fallback. Layer
 * lists are comma-separated strings that ParseLayers and JoinLayers normalize, and the same
 * parsing drives SameLayerSet and FindConflicts. Name cleanup, Validate and HasReservedChars share
 * the reserved separator set, and Validate also enforces a 255-byte GBK limit measured by
 * GbkByteCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TortaRia.JgManager
{
    /// <summary>
    /// 纯逻辑层（收集阶段用）：方案-线型匹配、底板层名、字段校验。
    /// 不依赖 AutoCAD，可离线单元测试。
    /// </summary>
    public static class JgResolver
    {
        /// <summary>字段上限 255 字节（按 GBK 计）。</summary>
        public const int MaxFieldBytes = 255;

        /// <summary>字段名/参数里禁止出现的分隔字符。</summary>
        public static readonly char[] ReservedChars = new[] { ',', ':', ';', '|' };

        /// <summary>
        /// 收集阶段实体落到哪个加工名称：先取包含坐标的区域方案，按线型、图层匹配名称行；
        /// 找不到再在全局方案里匹配；都没有返回备选（调用方写“待确认”）。
        /// </summary>
        public static string Resolve(IReadOnlyList<JgScheme> schemes, string linetype, string layer,
            double x, double y, string fallback)
        {
            // 实体本身没有线型信息时无从识别。
            if (schemes == null || schemes.Count == 0 || string.IsNullOrWhiteSpace(linetype))
                return fallback;

            // A regional scheme is tried first. If a scheme is found but none of its rows matches,
            // name stays null and the global scheme below still gets a chance.
            JgScheme scheme = PickRegionalScheme(schemes, x, y);
            string name = scheme == null ? null : MatchRow(scheme, linetype, layer ?? string.Empty)?.Name;
            if (string.IsNullOrEmpty(name))
            {
                // Only the first global scheme in list order is consulted. A null layer becomes
                // empty so that MatchRow can trim it.
                JgScheme global = schemes.FirstOrDefault(s => s.IsGlobal);
                name = global == null ? null : MatchRow(global, linetype, layer ?? string.Empty)?.Name;
            }

            return !string.IsNullOrEmpty(name) ? name : fallback;
        }

        /// <summary>所属区域包含坐标的方案里，面积最小的那个（区域模式）。</summary>
        public static JgScheme PickRegionalScheme(IReadOnlyList<JgScheme> schemes, double x, double y)
        {
            JgScheme best = null;
            double bestArea = double.MaxValue;
            foreach (var scheme in schemes)
            {
                // Global schemes and schemes without regions never take part in regional
                // selection. If no region contains the point, the method returns null.
                if (scheme.IsGlobal || scheme.Regions == null)
                    continue;
                foreach (var rect in scheme.Regions)
                {
                    // Example: a point inside scheme A's region of area 100 and scheme B's region
                    // of area 40 picks B. Because the test is strictly smaller, on equal areas the
                    // scheme met first in list order keeps the point.
                    if (!rect.Contains(x, y) || rect.Area >= bestArea)
                        continue;
                    best = scheme;
                    bestArea = rect.Area;
                }
            }
            return best;
        }

        /// <summary>方案行匹配：线型相等 + 图层前缀命中优先；回退线型相等且图层为空。</summary>
        public static JgRow MatchRow(JgScheme scheme, string linetype, string layer)
        {
            // Rows without a name are dropped first, so a blank row is never returned. Linetypes
            // are compared trimmed and case-insensitively.
            var sameLinetype = scheme.Rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Name)
                            && string.Equals(r.Linetype.Trim(), linetype.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The trimmed layer must equal one whole entry of the row's comma list, compared
            // case-insensitively. The first such row in table order wins.
            var layerHit = sameLinetype.FirstOrDefault(r => ParseLayers(r.Layers)
                .Contains(layer.Trim(), StringComparer.OrdinalIgnoreCase));
            // With no layer hit, the first same-linetype row with an empty layer list acts as the
            // catch-all. A row that lists only other layers never matches, so the result can be
            // null.
            return layerHit ?? sameLinetype.FirstOrDefault(r => ParseLayers(r.Layers).Count == 0);
        }

        /// <summary>逗号分隔的图层前缀列表 → 去空、去重后的列表。</summary>
        public static List<string> ParseLayers(string layers)
        {
            // Null becomes an empty list. Example: " A, ,a,B" gives [A, B], because blanks are
            // dropped and the later entry that differs only in case is removed while the first is
            // kept.
            return (layers ?? string.Empty).Split(',')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>图层前缀列表 → 逗号分隔（写回规范化）。</summary>
        public static string JoinLayers(IEnumerable<string> layers)
        {
            // Inverse of ParseLayers, and it tolerates null entries: [" A", null, "a", "B"] is
            // written back as "A,B".
            return string.Join(",", layers
                .Select(l => (l ?? string.Empty).Trim())
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>两个图层列表按逗号拆开后集合相同。</summary>
        public static bool SameLayerSet(string a, string b)
        {
            var layersA = ParseLayers(a);
            var layersB = ParseLayers(b);
            // Count plus containment is enough because ParseLayers has already removed
            // case-insensitive duplicates. Order is ignored, so "A,B" and "b,a" are the same set.
            return layersA.Count == layersB.Count
                   && layersA.All(l => layersB.Contains(l, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>找出表中冲突行（线型相同，且图层都为空或有交集），供校验/闪烁报警。</summary>
        public static HashSet<int> FindConflicts(JgScheme scheme)
        {
            // Each pair of rows is compared once, and both indices of a conflicting pair are
            // added, so a row involved in several conflicts appears in the set once.
            var conflicts = new HashSet<int>();
            for (var i = 0; i < scheme.Rows.Count; i++)
            for (var j = i + 1; j < scheme.Rows.Count; j++)
            {
                JgRow rowI = scheme.Rows[i], rowJ = scheme.Rows[j];
                // Rows whose first linetype is blank are skipped. Linetypes are compared trimmed
                // and case-insensitively, the same way MatchRow compares them.
                if (string.IsNullOrWhiteSpace(rowI.Linetype)
                    || !string.Equals(rowI.Linetype.Trim(), rowJ.Linetype.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                var layersI = ParseLayers(rowI.Layers);
                var layersJ = ParseLayers(rowJ.Layers);
                // These are the cases MatchRow cannot tell apart: two catch-all rows, or two rows
                // sharing a layer entry. One empty list against one non-empty list is allowed,
                // because a layer hit takes priority over the catch-all.
                if ((layersI.Count == 0 && layersJ.Count == 0)
                    || (layersI.Count > 0 && layersJ.Count > 0
                        && layersI.Any(l => layersJ.Contains(l, StringComparer.OrdinalIgnoreCase))))
                {
                    conflicts.Add(i);
                    conflicts.Add(j);
                }
            }
            return conflicts;
        }

        /// <summary>
        /// 编辑框离焦「整理」：把换行和禁止字符换成空格、去首尾空白。
        /// </summary>
        public static string SanitizeName(string text, out bool changed)
        {
            // Line breaks become spaces before the trim, so the words of a name typed over several
            // lines stay apart.
            var raw = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw)
                sb.Append(Array.IndexOf(ReservedChars, ch) >= 0 ? ' ' : ch);
            var cleaned = sb.ToString().Trim();
            // The result is compared with the trimmed input, so whitespace changes only at the
            // ends do not count. For example, "a,b" becomes "a b" with changed set to true.
            changed = !string.Equals(cleaned, (text ?? string.Empty).Trim(), StringComparison.Ordinal);
            return cleaned;
        }

        /// <summary>
        /// 加工名称 → 画图时用的图层名：去掉「表示」、开头的「示」和各种符号，尖括号、等号换成全角。
        /// </summary>
        public static string ToLayerName(string name)
        {
            string result = (name ?? string.Empty).Replace("表示", string.Empty); //把“表示”拿掉
            // This strip runs after the phrase removal, so it also catches that character when the
            // removal leaves it at the front.
            if (result.StartsWith("示", StringComparison.Ordinal))
                result = result.Substring(1);                                    //把开头的“示”拿掉
            foreach (var space in new[] { " ", "\"", "/", "\\", ":", ";", "|", ",", "`" }) //把空格和各种符号统统拿掉
                result = result.Replace(space, string.Empty);
            return result.Replace("<", "＜").Replace(">", "＞").Replace("=", "＝") //尖括号和等号换成全角的
                         .Replace("*", "X").Replace("?", "_");              //星号和问号换成别的字符
        }

        /// <summary>
        /// 同名异设置的加工名称：同一个名称在各表里出现，且设置不同（SameSettings 判定）时列出。
        /// </summary>
        public static List<string> FindInconsistentNames(JgDocumentModel model)
        {
            // Keys are trimmed names compared ordinally, so names that differ only in case or in
            // inner spaces count as different names.
            var seen = new Dictionary<string, JgRow>(StringComparer.Ordinal);
            var result = new List<string>();
            foreach (var row in model.Schemes.SelectMany(s => s.Rows))
            {
                var name = (row.Name ?? string.Empty).Trim();
                if (name.Length == 0)
                    continue;
                // The first row seen for a name is the reference, and every later row with that
                // name is compared against it, not against the others.
                if (!seen.TryGetValue(name, out JgRow first))
                {
                    seen[name] = row;
                    continue;
                }
                // Each inconsistent name is listed once, in the order in which its first differing
                // row is met.
                if (!first.SameSettings(row) && !result.Contains(name))
                    result.Add(name);
            }
            return result;
        }

        /// <summary>按名称查设置行（侧栏/预览用）：第一个同名行。</summary>
        public static JgRow SettingsFor(JgDocumentModel model, string name)
        {
            // Uses the same trimmed, ordinal key as FindInconsistentNames. When settings are
            // inconsistent, the row returned is whichever comes first across the schemes in order.
            var key = (name ?? string.Empty).Trim();
            return key.Length == 0
                ? null
                : model.Schemes.SelectMany(s => s.Rows)
                    .FirstOrDefault(r => string.Equals((r.Name ?? string.Empty).Trim(), key, StringComparison.Ordinal));
        }

        /// <summary>文本里有没有禁止字符。</summary>
        public static bool HasReservedChars(string text)
        {
            return (text ?? string.Empty).IndexOfAny(ReservedChars) >= 0;
        }

        /// <summary>线型名是否「实线」（空、Continuous/ByLayer/ByBlock 视为实线）。</summary>
        public static bool IsContinuousLinetype(string linetype)
        {
            var value = (linetype ?? string.Empty).Trim();
            // An empty or whitespace name counts as solid, as do the three names, which are
            // compared case-insensitively after trimming.
            return value.Length == 0
                   || string.Equals(value, "Continuous", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "ByLayer", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "ByBlock", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>字符串 GBK 字节数（DXF 组码 1 写出前的长度判定）。</summary>
        public static int GbkByteCount(string text)
        {
            var value = text ?? string.Empty;
            try
            {
                // Counted with the encoding held by JgBlockTable.Gbk.
                return JgBlockTable.Gbk.GetByteCount(value);
            }
            catch (Exception)
            {
                return value.Sum(ch => ch < 128 ? 1 : 2); // ASCII 按 1 字节、其余按 2 字节估算
            }
        }

        /// <summary>
        /// 整份 JSON 的保存/加载校验（保存时与加载时共用）。
        /// 返回 null 表示通过；否则返回拦截原因（JSON 不写坏盘）。
        /// </summary>
        public static string Validate(JgDocumentModel model)
        {
            // Validation stops at the first failure and returns its message, so each call reports
            // at most one problem. Null means every scheme and row passed.
            foreach (var scheme in model.Schemes)
            {
                if (string.IsNullOrWhiteSpace(scheme.Name))
                    return "方案名不能为空。";
                if (GbkByteCount(scheme.Name) > MaxFieldBytes)
                    return "方案名过长：" + scheme.Name;

                for (var i = 0; i < scheme.Rows.Count; i++)
                {
                    JgRow row = scheme.Rows[i];
                    var where = $"方案[{scheme.Name}]第 {i + 1} 行";
                    // Among the row fields, only the name is checked here for reserved characters.
                    // Linetype and layers are only length-checked.
                    if (HasReservedChars(row.Name))
                        return where + "加工名称不能包含 , : ; |";
                    // Null fields count as zero bytes through GbkByteCount.
                    if (new[] { row.Name, row.Linetype, row.Layers, row.Detail, row.Unit, row.StickyWidth }
                        .Any(f => GbkByteCount(f) > MaxFieldBytes))
                        return $"{where}内容过长（超过 {MaxFieldBytes} 字节）。";
                    // Besides the reserved characters, the unit also rejects both half-width and
                    // full-width parentheses.
                    if (HasReservedChars(row.Unit) || (row.Unit ?? string.Empty).IndexOfAny(new[] { '(', ')', '（', '）' }) >= 0)
                        return where + "单位不能包含 , : ; | 和括号。";
                    // The accepted width syntax is defined by JgMeasure.IsValidWidth.
                    if (!JgMeasure.IsValidWidth(row.StickyWidth))
                        return where + "粘条宽度写法不对，例如：30 或 30 50*2。";
                }
            }
            return null;
        }
    }
}
