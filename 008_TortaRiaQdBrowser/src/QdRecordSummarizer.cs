/*
 * Builds the summary rows and order lines that go with a list of QD records: a piece and area
 * total, per-material areas, and per-name processing totals with a unit for each. Detail rows feed
 * the piece count and the processing stats. Detail rows, plus summary rows that describe sticky
 * strips, feed the area figures. Processing stats are parsed from `name=value` lists separated by
 * `;` and added up per name. A `数` count replaces the value of its matching base stat. Units come
 * first from a CSV file found near the working or application folder, read once per process, and
 * otherwise from rules based on the name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public static class QdRecordSummarizer
    {
        /// <summary>
        /// Loaded on first use by ConfiguredUnitForStat and then reused for the rest of the
        /// process. If no CSV is found, the map stays empty and every stat falls back to the
        /// built-in unit rules.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, string>> ProcessingUnitMap = new Lazy<IReadOnlyDictionary<string, string>>(LoadProcessingUnitMap);

        /// <summary>
        /// The source is enumerated once. The original rows keep their order, and the summary rows,
        /// built with the default settings, follow them.
        /// </summary>
        public static IReadOnlyList<QdRecord> AppendSummaryRows(IEnumerable<QdRecord> source)
        {
            var rows = source.ToList();
            var summaries = BuildSummaryRows(rows);
            return rows.Concat(summaries).ToList();
        }

        public static IReadOnlyList<QdRecord> BuildSummaryRows(IEnumerable<QdRecord> source)
        {
            return BuildSummaryRows(source, QdTableSettings.Default);
        }

        public static IReadOnlyList<QdRecord> BuildSummaryRows(IEnumerable<QdRecord> source, QdTableSettings settings)
        {
            var rows = source.ToList();
            var pieceRows = rows.Where(row => !row.IsSummary).ToList();
            // Summary rows are left out of the area figures, except for sticky-strip details,
            // whose area belongs to the material totals.
            var areaRows = rows.Where(row => !row.IsSummary || IsStickyStripDetail(row)).ToList();
            var summaries = new List<QdRecord>();
            // A row's pieces come from its Quantity, read as 1 when it does not parse. For
            // example, quantities "2", "" and "3" give 6, as long as CountsAsPiece accepts all
            // three rows.
            var totalPieces = pieceRows.Concat(areaRows.Where(row => row.IsSummary)).Where(row => CountsAsPiece(row, settings.CountStickyStripPieces)).Sum(row => ParseDouble(row.Quantity, 1));
            var totalArea = areaRows.Sum(row => SummaryArea(row));
            // The total row always comes first and is returned even when every other summary is
            // switched off. Its area is left blank when the summed area is not positive.
            summaries.Add(CreateTotalSummary(FormatNumber(totalPieces), totalArea > 0 ? FormatNumber(totalArea) : string.Empty));
            if (!settings.ShowProcessingSummary)
            {
                return summaries;
            }
            foreach (var (name, value) in MaterialSummaries(areaRows))
            {
                summaries.Add(CreateSummary(name, FormatNumber(value), "平方"));
            }
            foreach (var (name, value, unit) in ProcessingSummaries(pieceRows))
            {
                summaries.Add(CreateSummary(name, FormatNumber(value), unit));
            }
            return summaries;
        }

        /// <summary>
        /// Uses the same row split as BuildSummaryRows, but with no total row and without looking
        /// at any settings. Materials come first, then processing items, whose units are converted
        /// by OrderUnit.
        /// </summary>
        public static IReadOnlyList<QdOrderLineItem> BuildOrderLines(IEnumerable<QdRecord> source)
        {
            var rows = source.ToList();
            var pieceRows = rows.Where(row => !row.IsSummary).ToList();
            var areaRows = rows.Where(row => !row.IsSummary || IsStickyStripDetail(row)).ToList();
            var lines = MaterialSummaries(areaRows)
                .Select(m => new QdOrderLineItem(QdOrderLineItem.MaterialKind, m.Name, FormatNumber(m.Value), "㎡"))
                .ToList();
            lines.AddRange(ProcessingSummaries(pieceRows).Select(p => new QdOrderLineItem(QdOrderLineItem.ProcessKind, p.Name, FormatNumber(p.Value), OrderUnit(p.Unit))));
            return lines;
        }

        private static string OrderUnit(string unit)
        {
            switch (unit)
            {
                // Any other unit, such as `个`, is passed through unchanged.
                case "米": return "m";
                case "平方": return "㎡";
                default: return unit;
            }
        }

        /// <summary>
        /// Names are trimmed before grouping, so "石材" and " 石材 " fall into one group, and rows with
        /// a blank material go under `材料`. Groups keep the order in which they first appear, and
        /// groups whose area is not positive are dropped.
        /// </summary>
        private static List<(string Name, double Value)> MaterialSummaries(IEnumerable<QdRecord> areaRows)
        {
            return areaRows
                .GroupBy(row => MaterialSummaryName(row.Material), StringComparer.Ordinal)
                .Select(group => (group.Key, group.Sum(row => SummaryArea(row))))
                .Where(item => item.Item2 > 0)
                .ToList();
        }

        private static List<(string Name, double Value, string Unit)> ProcessingSummaries(IReadOnlyList<QdRecord> rows)
        {
            var summaries = new List<(string Name, double Value, string Unit)>();
            // The culture-aware sorted dictionary decides the output order of the processing rows:
            // they follow the current culture's sort order of the names, not the order of the
            // rows.
            var totals = new SortedDictionary<string, double>(StringComparer.CurrentCulture);
            // Names seen in line stats and in block stats are collected apart, so that UnitForStat
            // can tell which kind each name came from. Their values are not used.
            var lineStatNames = new HashSet<string>(StringComparer.Ordinal);
            var blockStatNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                AddProcessingStats(totals, row.ProcessingTotal);
                AddStatNames(lineStatNames, row.LineProcessingStats);
                AddStatNames(blockStatNames, row.BlockProcessingStats);
            }
            // This must run before the loop below. It copies count values onto their base names,
            // and the loop then skips the count entries themselves.
            ApplyPairedCountStats(totals);
            // Names whose totals are zero or negative are dropped here. Such a name still counts
            // as a key for IsHelperCountStat.
            foreach (var pair in totals.Where(pair => pair.Value > 0))
            {
                if (IsHelperCountStat(pair.Key, totals.Keys))
                {
                    continue;
                }
                summaries.Add((pair.Key, pair.Value, UnitForStat(pair.Key, lineStatNames, blockStatNames)));
            }
            return summaries;
        }

        private static void ApplyPairedCountStats(IDictionary<string, double> totals)
        {
            // The loop walks a snapshot of the entries, because writing into the dictionary while
            // enumerating it would throw. Only existing keys are overwritten, so no new names
            // appear.
            foreach (var pair in totals.ToList())
            {
                if (!IsHelperCountStat(pair.Key, totals.Keys))
                {
                    continue;
                }
                // For example, with totals {"开槽": 3.2, "开槽数": 4}, the value for "开槽" becomes 4.
                var name = pair.Key.Substring(0, pair.Key.Length - "数".Length);
                totals[name] = pair.Value;
            }
        }

        private static void AddProcessingStats(IDictionary<string, double> totals, string stats)
        {
            if (string.IsNullOrWhiteSpace(stats))
            {
                return;
            }
            foreach (var part in Compatibility.SplitParts(stats, ';'))
            {
                var idx = part.IndexOf('=');
                // Parts with no `=`, a `=` at the very start or a `=` at the very end are skipped.
                if (idx <= 0 || idx == part.Length - 1)
                {
                    continue;
                }
                var name = part.Substring(0, idx).Trim();
                var value = part.Substring(idx + 1).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // A value that does not parse still adds its name, with 0. Repeated names add up,
                // so "倒角=1.5;倒角=2" gives 3.5.
                var amount = ParseDouble(value, 0);
                totals[name] = totals.TryGetValue(name, out var current) ? current + amount : amount;
            }
        }

        private static void AddStatNames(ISet<string> names, string stats)
        {
            if (string.IsNullOrWhiteSpace(stats))
            {
                return;
            }
            foreach (var part in Compatibility.SplitParts(stats, ';'))
            {
                var idx = part.IndexOf('=');
                // Unlike AddProcessingStats, this accepts a part with an empty value, such as
                // "磨边=", because only the name is needed here.
                if (idx <= 0)
                {
                    continue;
                }
                var name = part.Substring(0, idx).Trim();
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
        }

        private static QdRecord CreateTotalSummary(string quantity, string area)
        {
            // Differs from CreateSummary only in its slots. The label goes in the same slot, but
            // the piece count and area go in later slots, and the value and unit slots are left
            // empty.
            return new QdRecord(string.Empty, 0, 0, 0, string.Empty, string.Empty, string.Empty, "合计(块)", string.Empty, string.Empty, string.Empty, quantity, area, string.Empty, string.Empty, string.Empty, true, "", "", "", "", "", "", "", "", "", "", null, null, null, null, "", false, -1);
        }

        private static QdRecord CreateSummary(string name, string value, string unit)
        {
            return new QdRecord(string.Empty, 0, 0, 0, string.Empty, string.Empty, string.Empty, name, value, unit, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, "", "", "", "", "", "", "", "", "", "", null, null, null, null, "", false, -1);
        }

        private static string MaterialSummaryName(string material)
        {
            if (!string.IsNullOrWhiteSpace(material))
            {
                return material.Trim();
            }
            return "材料";
        }

        private static bool IsStickyStripDetail(QdRecord row)
        {
            // A row is a sticky strip if its flag is set or its Number is exactly `粘条`. Detail
            // rows never match, because the row must also be a summary row.
            return row.IsSummary && (row.IsStickyStrip || StringComparer.Ordinal.Equals(row.Number, "粘条"));
        }

        private static bool IsHelperCountStat(string name, IEnumerable<string> allNames)
        {
            // A name that is only `数` is never a helper. A longer name ending in `数` is a helper
            // only when its base name, without the trailing `数`, is also a key.
            if (!name.EndsWith("数", StringComparison.Ordinal) || name.Length <= "数".Length)
            {
                return false;
            }
            var baseName = name.Substring(0, name.Length - "数".Length);
            return allNames.Any(other => StringComparer.Ordinal.Equals(other, baseName));
        }

        private static string UnitForStat(string name, ISet<string> lineStatNames, ISet<string> blockStatNames)
        {
            var lineStat = lineStatNames.Contains(name);
            var blockStat = blockStatNames.Contains(name);
            // The line-stat unit is used only when the name appeared in line stats and never in
            // block stats. Names found in both, or in neither, use the block rules.
            if (lineStat && !blockStat)
            {
                return UnitForLineStat(name);
            }
            return UnitForBlockStat(name);
        }

        private static string UnitForLineStat(string name)
        {
            if (StringComparer.Ordinal.Equals(name, "三角形"))
            {
                return "个";
            }
            return "米";
        }

        private static string UnitForBlockStat(string name)
        {
            // A unit from the CSV overrides all of the name-based rules below.
            var configuredUnit = ConfiguredUnitForStat(name);
            if (!string.IsNullOrWhiteSpace(configuredUnit))
            {
                return configuredUnit;
            }
            // Names ending in `栓` are already caught by the suffix checks. `背栓` also catches names
            // that contain it elsewhere in the name.
            if (StringComparer.Ordinal.Equals(name, "三角形") || name.EndsWith("孔", StringComparison.Ordinal) || name.EndsWith("洞", StringComparison.Ordinal) || name.EndsWith("盆", StringComparison.Ordinal) || name.EndsWith("角", StringComparison.Ordinal) || name.EndsWith("栓", StringComparison.Ordinal) || ContainsOrdinal(name, "背栓"))
            {
                return "个";
            }
            if (ContainsOrdinal(name, "背胶") || ContainsOrdinal(name, "背网") || ContainsOrdinal(name, "面积"))
            {
                return "平方";
            }
            return "米";
        }

        private static string ConfiguredUnitForStat(string name)
        {
            // All whitespace is removed from the name before the lookup, which matches how the CSV
            // keys were stored.
            return ProcessingUnitMap.Value.TryGetValue(NormalizeName(name), out var unit) ? unit : string.Empty;
        }

        private static IReadOnlyDictionary<string, string> LoadProcessingUnitMap()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var file = FindProcessingUnitCsv();
            if (file == null)
            {
                return map;
            }
            // The file is read with code page 936, and its first line is skipped as a header.
            // Fields are split on every comma, with no support for quoting.
            foreach (var line in File.ReadLines(file, System.Text.Encoding.GetEncoding(936)).Skip(1))
            {
                var fields = line.Split(',');
                if (fields.Length < 2)
                {
                    continue;
                }
                var name = NormalizeName(fields[0]);
                var unit = fields[1].Trim();
                // Rows with a blank name or unit are skipped, and for a repeated name the first
                // row wins.
                if (name.Length == 0 || unit.Length == 0 || map.ContainsKey(name))
                {
                    continue;
                }
                map[name] = unit;
            }
            return map;
        }

        private static string FindProcessingUnitCsv()
        {
            // The `hs_用户自定义命令` subfolder is checked under every candidate folder first. After
            // that, the candidate folders themselves are checked. The result is null when no file
            // exists anywhere.
            return CandidateRoots()
                .Select(root => Path.Combine(root, "hs_用户自定义命令", "定义QD图块加工统计计量方式.csv"))
                .Concat(CandidateRoots().Select(root => Path.Combine(root, "定义QD图块加工统计计量方式.csv")))
                .Where(File.Exists)
                .FirstOrDefault();
        }

        private static IEnumerable<string> CandidateRoots()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The walk starts from the working directory and then from the application base
            // directory. From each, it climbs at most 8 levels, the start folder included, and
            // stops early at a drive root. Folders already returned are skipped, with no regard to
            // letter case, so overlapping paths appear only once.
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
            {
                var current = start;
                for (var depth = 0; depth < 8 && !string.IsNullOrWhiteSpace(current); depth++)
                {
                    var fullPath = Path.GetFullPath(current);
                    if (seen.Add(fullPath))
                    {
                        yield return fullPath;
                    }
                    current = Directory.GetParent(fullPath)?.FullName;
                }
            }
        }

        private static string NormalizeName(string value)
        {
            // Removes all whitespace, including whitespace inside the name, so "背 胶" and "背胶"
            // match. Null becomes an empty string.
            return new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        private static bool ContainsOrdinal(string value, string text)
        {
            return value.IndexOf(text, StringComparison.Ordinal) >= 0;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static bool CountsAsPiece(QdRecord row, bool countStickyStrips)
        {
            // `人造石` never counts as a piece. A number whose first `条` is its last character counts
            // only when sticky strips are counted. For example, "A条" depends on the setting, while
            // "条A" and "条条" always count, because only the first `条` is looked at.
            var number = (row.Number ?? string.Empty).Trim();
            if (StringComparer.Ordinal.Equals(number, "人造石"))
            {
                return false;
            }
            var idx = number.IndexOf('条');
            return countStickyStrips || idx < 0 || idx != number.Length - 1;
        }

        private static double SummaryArea(QdRecord row)
        {
            // Area is used when it has a value, and RelatedArea is used otherwise. A value that
            // does not parse gives 0.
            var area = ParseDouble(FirstNonEmpty(row.Area, row.RelatedArea), 0);
            if (!row.IsSummary || row.IsStickyStrip)
            {
                if (area > 0
                    && double.TryParse(row.Length, NumberStyles.Float, CultureInfo.InvariantCulture, out var length)
                    && length > 0
                    && double.TryParse(row.Height, NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
                    && height > 0)
                {
                    var quantity = ParseDouble(row.Quantity, 1);
                    if (quantity <= 0)
                    {
                        quantity = 1;
                    }
                    // For example, length 600, height 400 and quantity 2 give 0.48. A stored
                    // "0.481" is within the tolerance of 0.0005 × 2, so 0.48 is returned. A stored
                    // "0.5" is not, so 0.5 is kept.
                    var calculatedArea = length * height * quantity * 0.000001;
                    if (Math.Abs(calculatedArea - area) <= 0.0005 * Math.Max(1, quantity) + 0.000000001)
                    {
                        return calculatedArea;
                    }
                }
            }
            return area;
        }

        private static double ParseDouble(string value, double defaultValue)
        {
            // Parsing uses the invariant culture, so "1,5" fails and gives the default.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : defaultValue;
        }

        private static string FormatNumber(double value)
        {
            // Rounds to three decimals, away from zero, in decimal arithmetic, and trims trailing
            // zeros. For example, 1.2345 gives "1.235" and 12.0 gives "12".
            return Math.Round((decimal)value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
