/*
 * Computes per-name processing totals for a panel from three sources: labels in free-text
 * processing notes, line hits tagged with a direction, and block names matched against rules read
 * from a CSV. Each path adds into an ordinal dictionary and keeps first-seen names in a separate
 * list. Both go to JoinStats, which writes "name=value" pairs joined by ';' and drops any total
 * that is not positive. Lengths are scaled by 0.001 and areas by 0.000001. Quantity is raised to
 * at least 1, except in the sticky strip area, which replaces only a non-positive quantity with 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public static class QfProcessingCalculator
    {
        /// <summary>
        /// Pairs a note label with the panel dimension it measures and how many times that
        /// dimension counts.
        /// </summary>
        private readonly struct DirectionDefinition
        {
            public DirectionDefinition(string label, double baseLength, double multiplier) { Label = label; BaseLength = baseLength; Multiplier = multiplier; }
            public string Label { get; }
            public double BaseLength { get; }
            public double Multiplier { get; }
        }

        /// <summary>
        /// The name is the text after a label, up to the next label or newline, whichever comes
        /// first, and it receives base × multiplier × max(quantity, 1) × 0.001. Example: length
        /// 1200, quantity 2, and a multiplier-2 length label followed by "X" gives
        /// X=1200×2×2×0.001=4.8.
        /// </summary>
        public static string CalculateDirectionalStats(string processingNotes, double length, double height, double quantity)
        {
            if (string.IsNullOrWhiteSpace(processingNotes)) return string.Empty;
            // The first four labels take length and the last four take height, and the last label
            // of each group counts its dimension twice.
            var definitions = new[]
            {
                new DirectionDefinition("(上长)", length, 1), new DirectionDefinition("(下长)", length, 1),
                new DirectionDefinition("(单长)", length, 1), new DirectionDefinition("(双长)", length, 2),
                new DirectionDefinition("(左高)", height, 1), new DirectionDefinition("(右高)", height, 1),
                new DirectionDefinition("(单高)", height, 1), new DirectionDefinition("(双高)", height, 2),
            };
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            var order = new List<string>();
            var search = 0;
            // The search always moves forward. When a label is followed directly by another label,
            // the name is empty and the search resumes at that next label, so the loop ends.
            while (TryFindNextDirection(processingNotes, search, definitions, out var labelStart, out var definition))
            {
                var contentStart = labelStart + definition.Label.Length;
                // Using the next label as a bound lets two labels on one line each get their own
                // name.
                var nextStart = TryFindNextDirection(processingNotes, contentStart, definitions, out var nextLabelStart, out _)
                    ? nextLabelStart : processingNotes.Length;
                var lineEnd = processingNotes.IndexOf('\n', contentStart);
                var contentEnd = lineEnd >= 0 ? Math.Min(lineEnd, nextStart) : nextStart;
                // Trim also removes a carriage return that sits before the newline.
                var name = processingNotes.Substring(contentStart, Math.Max(0, contentEnd - contentStart)).Trim();
                // A name that is blank after trimming is skipped, and a zero or negative dimension
                // adds nothing.
                if (name.Length > 0 && definition.BaseLength > 0)
                {
                    if (!totals.ContainsKey(name)) { totals[name] = 0; order.Add(name); }
                    totals[name] += definition.BaseLength * definition.Multiplier * Math.Max(quantity, 1) * 0.001;
                }
                // Resuming at contentEnd lets a label that cut the name short be matched on the
                // next pass.
                search = Math.Max(contentEnd, contentStart);
            }
            return JoinStats(order, totals);
        }

        /// <summary>
        /// For each distinct named hit with a positive length, the hits in each direction are
        /// summed and capped at that direction's panel dimension. Example: top hits of 700 and 800
        /// on length 1200 sum to 1500, which is capped to 1200, then scaled by quantity and 0.001.
        /// </summary>
        public static string CalculateDirectionalStatsFromLineHits(IEnumerable<QfProcessingLineHit> lineHits, double length, double height, double quantity)
        {
            var hits = lineHits.Where(hit => !string.IsNullOrWhiteSpace(hit.Name) && hit.Length > 0).ToList();
            var order = hits.Select(hit => hit.Name).Distinct(StringComparer.Ordinal).ToList();
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var name in order)
            {
                var total = CappedDirectionLength(hits, name, QfProcessingDirection.TopLength, length)
                    + CappedDirectionLength(hits, name, QfProcessingDirection.BottomLength, length)
                    + CappedDirectionLength(hits, name, QfProcessingDirection.LeftHeight, height)
                    + CappedDirectionLength(hits, name, QfProcessingDirection.RightHeight, height);
                // A name whose capped total is zero stays out of totals, so JoinStats leaves it
                // out.
                if (total > 0) totals[name] = total * Math.Max(quantity, 1) * 0.001;
            }
            return JoinStats(order, totals);
        }

        /// <summary>
        /// Four uncapped direction sums form the first four comma fields. A fifth field holds four
        /// ';'-separated detail lists of "name:length" joined by '|', for example
        /// "1200,0,600,0,A:1200;;B:600;".
        /// </summary>
        public static string BuildLineLengthXData(IEnumerable<QfProcessingLineHit> lineHits)
        {
            var hits = lineHits.Where(hit => !string.IsNullOrWhiteSpace(hit.Name) && hit.Length > 0).ToList();
            var top = DirectionLength(hits, QfProcessingDirection.TopLength);
            var bottom = DirectionLength(hits, QfProcessingDirection.BottomLength);
            var left = DirectionLength(hits, QfProcessingDirection.LeftHeight);
            var right = DirectionLength(hits, QfProcessingDirection.RightHeight);
            return string.Join(",", FormatNumber(top), FormatNumber(bottom), FormatNumber(left), FormatNumber(right),
                string.Join(";", Detail(hits, QfProcessingDirection.TopLength), Detail(hits, QfProcessingDirection.BottomLength), Detail(hits, QfProcessingDirection.LeftHeight), Detail(hits, QfProcessingDirection.RightHeight)));
        }

        /// <summary>
        /// Block names are trimmed and grouped ordinally, and the group size multiplies the rule
        /// result. Different block names that resolve to the same rule add into one total under the
        /// rule's name.
        /// </summary>
        public static string CalculateBlockStats(IEnumerable<string> blockNames, double length, double height, double quantity, double perimeter, IEnumerable<QfProcessingRule> rules)
        {
            var ruleList = rules.ToList();
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var group in blockNames.Where(name => !string.IsNullOrWhiteSpace(name)).GroupBy(name => name.Trim(), StringComparer.Ordinal))
            {
                // FindRule returns the first exact name match; failing that, the first rule whose
                // name contains the block name or is contained in it.
                var rule = FindRule(ruleList, group.Key);
                if (rule == null) continue;
                var result = CalculateByRule(rule, length, height, Math.Max(quantity, 1), perimeter, group.Count());
                if (result <= 0) continue;
                if (!totals.ContainsKey(rule.Name)) { totals[rule.Name] = 0; order.Add(rule.Name); }
                totals[rule.Name] += result;
            }
            return JoinStats(order, totals);
        }

        /// <summary>
        /// With line stats, every positive value in the stats string is summed and multiplied by
        /// width × 0.001. Otherwise (length + height) × width × count × 0.000001 is used, e.g. 1000
        /// + 500, width 20, quantity 2 gives 0.06.
        /// </summary>
        public static string CalculateStickyStripArea(double length, double height, double quantity, string stickyStripWidth, bool useLineStats, string lineProcessingStats)
        {
            if (!TryFirstStickyStripWidth(stickyStripWidth, out var width) || width <= 0) return string.Empty;
            if (useLineStats)
            {
                var total = SumStatValues(lineProcessingStats);
                // Writing !(total > 0) also turns a NaN sum into an empty result.
                return !(total > 0) ? string.Empty : FormatNumber(total * width * 0.001);
            }
            var bandLength = Math.Max(length, 0) + Math.Max(height, 0);
            var count = quantity > 0 ? quantity : 1;
            return !(bandLength > 0) ? string.Empty : FormatNumber(bandLength * width * count * 0.000001);
        }

        public static string CalculateStickyStripMaterialArea(string material, string stickyStripArea)
            => !string.IsNullOrWhiteSpace(material) && !string.IsNullOrWhiteSpace(stickyStripArea) ? material + "=" + stickyStripArea : string.Empty;

        /// <summary>
        /// Skips the header row and drops lines ParseRule rejects; with no file found, an empty
        /// list is returned.
        /// </summary>
        public static IReadOnlyList<QfProcessingRule> LoadRules()
        {
            var path = FindRuleCsv();
            if (path == null) return Array.Empty<QfProcessingRule>();
            // The file is read as GBK (936), the code page 002 writes it in.
            return File.ReadLines(path, System.Text.Encoding.GetEncoding(936)).Skip(1).Select(ParseRule).Where(rule => rule != null).ToList();
        }

        /// <summary>
        /// Needs at least 14 columns and a name. From index 2 the columns pair a marker cell with a
        /// factor cell. The first pair whose marker matches sets the measure by its column index,
        /// and an unparsable factor becomes 1. A row with no marker yields null.
        /// </summary>
        private static QfProcessingRule? ParseRule(string line)
        {
            var columns = line.Split(',');
            if (columns.Length < 14) return null;
            var name = columns[0].Trim();
            if (name.Length == 0) return null;
            var excelFormula = columns[1].Trim();
            for (var i = 2; i + 1 < columns.Length; i += 2)
            {
                if (!StringComparer.Ordinal.Equals(columns[i].Trim(), "标记")) continue;
                var factor = TryParseDouble(columns[i + 1], out var parsedFactor) ? parsedFactor : 1;
                return new QfProcessingRule(name, excelFormula, MeasureForColumn(i), factor);
            }
            return null;
        }

        /// <summary>
        /// The loop only passes even indices from 2. Indices 2 to 12 choose six measures, and any
        /// pair past column 13 falls back to Count.
        /// </summary>
        private static QfProcessingMeasure MeasureForColumn(int index) => index switch
        {
            2 => QfProcessingMeasure.Length, 4 => QfProcessingMeasure.Height, 6 => QfProcessingMeasure.Longest,
            8 => QfProcessingMeasure.Perimeter, 10 => QfProcessingMeasure.Area, 12 => QfProcessingMeasure.Count,
            _ => QfProcessingMeasure.Count,
        };

        /// <summary>
        /// Example: Perimeter 3400, quantity 2, factor 1.5 and 3 blocks gives
        /// 3400×2×1.5×3×0.001=30.6. Count results are not scaled, and a block count of 0 is treated
        /// as 1.
        /// </summary>
        private static double CalculateByRule(QfProcessingRule rule, double length, double height, double quantity, double perimeter, int blockCount)
        {
            var count = Math.Max(blockCount, 1);
            return rule.Measure switch
            {
                QfProcessingMeasure.Length => length * quantity * rule.Factor * count * 0.001,
                QfProcessingMeasure.Height => height * quantity * rule.Factor * count * 0.001,
                QfProcessingMeasure.Longest => Math.Max(length, height) * quantity * rule.Factor * count * 0.001,
                QfProcessingMeasure.Perimeter => perimeter * quantity * rule.Factor * count * 0.001,
                QfProcessingMeasure.Area => length * height * quantity * rule.Factor * count * 0.000001,
                QfProcessingMeasure.Count => quantity * rule.Factor * count,
                _ => 0,
            };
        }

        /// <summary>
        /// A negative base dimension caps the sum to 0.
        /// </summary>
        private static double CappedDirectionLength(IEnumerable<QfProcessingLineHit> hits, string name, QfProcessingDirection direction, double baseLength)
        {
            var value = hits.Where(hit => hit.Direction == direction && StringComparer.Ordinal.Equals(hit.Name, name)).Sum(hit => Math.Max(hit.Length, 0));
            return value <= 0 ? 0 : Math.Min(value, Math.Max(baseLength, 0));
        }

        private static double DirectionLength(IEnumerable<QfProcessingLineHit> hits, QfProcessingDirection direction) => hits.Where(hit => hit.Direction == direction).Sum(hit => Math.Max(hit.Length, 0));
        private static string Detail(IEnumerable<QfProcessingLineHit> hits, QfProcessingDirection direction) => string.Join("|", hits.Where(hit => hit.Direction == direction && !string.IsNullOrWhiteSpace(hit.Name) && hit.Length > 0).Select(hit => hit.Name + ":" + FormatNumber(hit.Length)));
        private static QfProcessingRule? FindRule(IEnumerable<QfProcessingRule> rules, string blockName) => rules.FirstOrDefault(rule => StringComparer.Ordinal.Equals(rule.Name, blockName)) ?? rules.FirstOrDefault(rule => blockName.IndexOf(rule.Name, StringComparison.Ordinal) >= 0 || rule.Name.IndexOf(blockName, StringComparison.Ordinal) >= 0);

        /// <summary>
        /// Parts are split on '+'. The first part that parses as a positive number wins; otherwise
        /// the third '-'-separated piece of that part is tried, so "a-b-15+20" yields 15.
        /// </summary>
        private static bool TryFirstStickyStripWidth(string? value, out double width)
        {
            width = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            foreach (var part in value!.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (TryParseDouble(part, out width) && width > 0) return true;
                var pieces = part.Split('-');
                if (pieces.Length >= 3 && TryParseDouble(pieces[2], out width) && width > 0) return true;
            }
            return false;
        }

        private static double SumStatValues(string? stats)
        {
            double total = 0;
            foreach (var segment in Compatibility.SplitParts(stats ?? string.Empty, ';'))
            {
                var equals = segment.IndexOf('=');
                // Segments with no name before '=' or nothing after it are skipped.
                if (equals <= 0 || equals == segment.Length - 1) continue;
                if (TryParseDouble(segment.Substring(equals + 1).Trim(), out var value) && value > 0) total += value;
            }
            return total;
        }

        private static string JoinStats(IEnumerable<string> order, IReadOnlyDictionary<string, double> totals) => string.Join(";", order.Where(name => totals.TryGetValue(name, out var total) && total > 0).Select(name => name + "=" + FormatNumber(totals[name])));

        /// <summary>
        /// Returns the earliest label at or after startIndex. Because the comparison is strict, a
        /// tie keeps the definition that comes first in the array.
        /// </summary>
        private static bool TryFindNextDirection(string value, int startIndex, IReadOnlyList<DirectionDefinition> definitions, out int labelStart, out DirectionDefinition definition)
        {
            labelStart = -1;
            definition = default;
            foreach (var candidate in definitions)
            {
                var index = value.IndexOf(candidate.Label, startIndex, StringComparison.Ordinal);
                if (index >= 0 && (labelStart < 0 || index < labelStart)) { labelStart = index; definition = candidate; }
            }
            return labelStart >= 0;
        }

        /// <summary>
        /// Within each root, the subfolder path is checked before the root-level file, and roots
        /// are tried nearest first.
        /// </summary>
        private static string? FindRuleCsv()
        {
            foreach (var root in CandidateRoots())
            {
                var classic = Path.Combine(root, "hs_用户自定义命令", "定义QD图块加工统计计量方式.csv");
                if (File.Exists(classic)) return classic;
                var legacy = Path.Combine(root, "定义QD图块加工统计计量方式.csv");
                if (File.Exists(legacy)) return legacy;
            }
            return null;
        }

        /// <summary>
        /// Walks up to eight levels from the working directory and then from the application base
        /// directory. It yields each full path once, comparing case-insensitively, and runs lazily,
        /// so the search stops at the first hit.
        /// </summary>
        private static IEnumerable<string> CandidateRoots()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
            {
                var current = start;
                for (var depth = 0; depth < 8 && !string.IsNullOrWhiteSpace(current); depth++)
                {
                    var full = Path.GetFullPath(current);
                    if (seen.Add(full)) yield return full;
                    current = Directory.GetParent(full)?.FullName;
                }
            }
        }

        private static bool TryParseDouble(string? value, out double result) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        /// <summary>
        /// Rounds half away from zero to three decimals, and "0.###" drops trailing zeros, so 4.8
        /// prints "4.8", 1.23456 prints "1.235" and 3 prints "3".
        /// </summary>
        private static string FormatNumber(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
