/*
 * Builds a QdRecord for one drawing entity from its label text and its extended-data dictionary.
 * FromTextAndXData parses the table cells held under keys of the form QD_ plus two digits, splits
 * the text at its first '=' into a number and a quantity, and fills each field from an ordered
 * chain of sources picked with FirstNonEmpty. Length, height and quantity feed a recalculated area
 * in square metres. Direction labels in the processing notes feed derived per-name length stats.
 * Stats strings use the form "name=value;name=value" and are merged by CombineProcessingStats,
 * where names already in the first string win. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public static class QdRecordFactory
    {
        /// <summary>
        /// Converts mm² to m²: 600 mm by 500 mm is 300000 mm², which becomes 0.3.
        /// </summary>
        private const double SquareMillimetersToMeters = 0.000001;

        /// <summary>
        /// True when any key matches the dynamic table-cell pattern, or when any listed key has a
        /// non-blank value. Keys such as the quantity, full-number and legacy length, height and
        /// area keys are not in the list, so they alone never make this true.
        /// </summary>
        public static bool HasQdFields(IReadOnlyDictionary<string, string> xdata)
        {
            if (xdata.Keys.Any(IsDynamicTableCellKey))
            {
                return true;
            }

            return FirstNonEmpty(
                    xdata,
                    Keys.BoxNo,
                    Keys.Location,
                    Keys.Material,
                    Keys.Number,
                    Keys.Length,
                    Keys.Height,
                    Keys.FinalLength,
                    Keys.FinalHeight,
                    Keys.Thickness,
                    Keys.ProcessingNotes,
                    Keys.StickyStripArea,
                    Keys.StickyStripMaterialArea,
                    Keys.StickyStripWidth,
                    Keys.BackBoltLeftW1,
                    Keys.BackBoltRightW2,
                    Keys.BackBoltTopH1,
                    Keys.BackBoltBottomH2,
                    Keys.ActualArea,
                    Keys.Area,
                    Keys.QdArea,
                    Keys.ProcessingStats,
                    Keys.BlockStats) != null;
        }

        /// <summary>
        /// Table cells take precedence for number, quantity, length and height, with xdata keys and
        /// then the text as fallbacks. A recalculated area comes before any stored area.
        /// Sticky-strip areas check xdata before table cells.
        /// </summary>
        public static QdRecord FromTextAndXData(
            string text,
            IReadOnlyDictionary<string, string> xdata,
            string handle,
            double centerX,
            double centerY,
            double centerZ,
            IReadOnlyList<string> linkedHandles = null)
        {
            var tableCells = ParseTableCells(xdata);
            // "A12=3" gives number A12, quantity 3 and explicit true. "A12" gives quantity "1" and
            // explicit false.
            var parsed = ParseNumberAndQuantity(text);
            var number = parsed.Number;
            var quantity = parsed.Quantity;
            var explicitQuantity = parsed.HasExplicitQuantity;
            var displayNumber = FirstNonEmpty(TableValue(tableCells, "编号"), FirstNonEmpty(xdata, Keys.Number, Keys.FullNumber), number) ?? string.Empty;
            // The default "1" from the text comes last, so it is used only when no table cell,
            // explicit text quantity or QD数量 value exists.
            var quantityText = FirstNonEmpty(TableValue(tableCells, "数量"), explicitQuantity ? quantity : null, FirstNonEmpty(xdata, Keys.Quantity), quantity) ?? string.Empty;
            // Header matching tests containment after whitespace is removed, so a header such as
            // "长度(mm)" also matches. The first matching cell in index order wins.
            var length = FirstNonEmpty(TableValue(tableCells, "长度"), FirstNonEmpty(xdata, Keys.Length, Keys.FinalLength, Keys.LegacyLength)) ?? string.Empty;
            var height = FirstNonEmpty(TableValue(tableCells, "高度"), FirstNonEmpty(xdata, Keys.Height, Keys.FinalHeight, Keys.LegacyHeight)) ?? string.Empty;
            // Example: length 1200, height 600 and quantity 2 give 1200 × 600 × 2 × 0.000001 =
            // 1.44. The result is null when length or height doesn't parse, which lets stored
            // areas apply.
            var recalculatedArea = CalculateArea(length, height, quantityText);
            var area = FirstNonEmpty(recalculatedArea, TableValue(tableCells, "面积"), FirstNonEmpty(xdata, Keys.QdArea, Keys.ActualArea, Keys.LegacyActualArea, Keys.Area)) ?? string.Empty;
            // Table notes are used unless the xdata notes score strictly higher on direction
            // labels.
            var processingNotes = ChooseProcessingNotes(
                TableValue(tableCells, "加工说明"),
                ValueOrEmpty(xdata, Keys.ProcessingNotes));
            var stickyStripArea = FirstNonEmpty(FirstNonEmpty(xdata, Keys.StickyStripArea), TableValue(tableCells, "粘条面积")) ?? string.Empty;
            var stickyStripMaterialArea = FirstNonEmpty(FirstNonEmpty(xdata, Keys.StickyStripMaterialArea), TableValue(tableCells, "粘条材料面积")) ?? string.Empty;
            var stickyStripWidth = ValueOrEmpty(xdata, Keys.StickyStripWidth);

            string processingStats;
            string blockStats;
            // With table cells, stored xdata stats are treated as per-piece values and scaled to
            // the row. Example: row quantity 4 and QD数量 2 give scale 2, so a block stat "X=1.5"
            // becomes "X=3".
            if (tableCells.Count > 0)
            {
                var scale = RowScale(quantityText, FirstNonEmpty(xdata, Keys.Quantity));
                var scaledBlockStats = ScaleStats(FirstNonEmpty(xdata, Keys.BlockStats), scale);
                var blockNames = StatNames(scaledBlockStats);
                // Table stats whose names also appear among the block stats are moved to block
                // stats and removed from processing stats.
                var tableStatParts = ParseStatParts(ExtractProcessingStatsFromTableCells(tableCells)).ToList();
                var tableProcessingStats = string.Join(";", tableStatParts
                    .Where(part => !blockNames.Contains(part.Name))
                    .Select(part => part.Text));
                var statBackedBlockStats = string.Join(";", tableStatParts
                    .Where(part => blockNames.Contains(part.Name))
                    .Select(part => part.Text));
                // Sources are combined in this order: table stats, scaled xdata stats, then
                // derived direction stats. Each later source adds only names not already present.
                processingStats = CombineProcessingStats(
                    tableProcessingStats,
                    CombineProcessingStats(
                        ScaleStats(FirstNonEmpty(xdata, Keys.ProcessingStats), scale),
                        DeriveDirectionalProcessingStats(processingNotes, length, height, quantityText)));
                blockStats = CombineProcessingStats(statBackedBlockStats, scaledBlockStats);
            }
            else
            {
                // Without table cells, stored stats are not scaled and the xdata processing stats
                // come first.
                processingStats = CombineProcessingStats(
                    FirstNonEmpty(xdata, Keys.ProcessingStats),
                    CombineProcessingStats(
                        ExtractProcessingStatsFromTableCells(tableCells),
                        DeriveDirectionalProcessingStats(processingNotes, length, height, quantityText)));
                blockStats = FirstNonEmpty(xdata, Keys.BlockStats) ?? string.Empty;
            }

            // Joins both strings with ';' and skips whichever is blank.
            var standardStats = JoinNonEmpty(";", processingStats, blockStats);
            // Only when neither xdata nor a table cell gave a sticky-strip area, it is derived
            // from the processing stats. A material area "material=area" is built only when a
            // material exists and no material area was given.
            if (string.IsNullOrWhiteSpace(stickyStripArea))
            {
                stickyStripArea = DeriveStickyStripAreaFromLineStats(processingStats, stickyStripWidth);
                if (!string.IsNullOrWhiteSpace(stickyStripArea) &&
                    string.IsNullOrWhiteSpace(stickyStripMaterialArea) &&
                    !string.IsNullOrWhiteSpace(ValueOrEmpty(xdata, Keys.Material)))
                {
                    stickyStripMaterialArea = ValueOrEmpty(xdata, Keys.Material) + "=" + stickyStripArea;
                }
            }

            // Box, location, material, thickness, back-bolt values and sticky-strip rows come
            // straight from xdata, as empty strings when the key is absent.
            return new QdRecord(
                handle,
                centerX,
                centerY,
                centerZ,
                ValueOrEmpty(xdata, Keys.BoxNo),
                ValueOrEmpty(xdata, Keys.Location),
                ValueOrEmpty(xdata, Keys.Material),
                displayNumber,
                length,
                height,
                ValueOrEmpty(xdata, Keys.Thickness),
                quantityText,
                area,
                processingNotes,
                ValueOrEmpty(xdata, Keys.QdArea),
                standardStats,
                false,
                stickyStripArea,
                stickyStripMaterialArea,
                stickyStripWidth,
                ValueOrEmpty(xdata, Keys.BackBoltLeftW1),
                ValueOrEmpty(xdata, Keys.BackBoltRightW2),
                ValueOrEmpty(xdata, Keys.BackBoltTopH1),
                ValueOrEmpty(xdata, Keys.BackBoltBottomH2),
                processingStats,
                blockStats,
                string.Empty,
                linkedHandles,
                tableCells,
                null,
                null,
                ValueOrEmpty(xdata, Keys.StickyStripRows),
                false,
                -1);
        }

        /// <summary>
        /// Splits only at the first '=', so "A=B=2" gives number "A" and quantity "B=2". A blank
        /// quantity after '=' still counts as explicit, with value "1".
        /// </summary>
        private static (string Number, string Quantity, bool HasExplicitQuantity) ParseNumberAndQuantity(string? text)
        {
            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return (string.Empty, "1", false);
            }

            var equalsIndex = value.IndexOf('=');
            if (equalsIndex < 0)
            {
                return (value, "1", false);
            }

            var number = value.Substring(0, equalsIndex).Trim();
            var quantity = value.Substring(equalsIndex + 1).Trim();
            return (number, quantity.Length == 0 ? "1" : quantity, true);
        }

        /// <summary>
        /// Returns the stored value unchanged, including whitespace, or empty when the key is
        /// absent.
        /// </summary>
        private static string ValueOrEmpty(IReadOnlyDictionary<string, string> xdata, string key)
        {
            return xdata.TryGetValue(key, out var value) ? value : string.Empty;
        }

        /// <summary>
        /// Tries the keys in the order given and skips blank values. Returns null when none has
        /// text.
        /// </summary>
        private static string? FirstNonEmpty(IReadOnlyDictionary<string, string> xdata, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (xdata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-blank argument, or null when all are blank. Callers add ??
        /// string.Empty.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Cells are sorted by their two-digit index. OrderBy is stable, so equal indexes keep the
        /// dictionary's enumeration order.
        /// </summary>
        private static IReadOnlyList<QdTableCell> ParseTableCells(IReadOnlyDictionary<string, string> xdata)
        {
            return xdata
                .Select(pair => ParseTableCell(pair.Key, pair.Value))
                .Where(cell => cell != null)
                .OrderBy(cell => cell.Index)
                .ToList();
        }

        /// <summary>
        /// Example: key "QD_03材料" gives index 3 and header "材料". Headers starting with 石材 or 最终 are
        /// rejected, so fixed keys like QD_05石材长度, which fit the dynamic pattern, are not read as
        /// table cells.
        /// </summary>
        private static QdTableCell? ParseTableCell(string key, string value)
        {
            if (!IsDynamicTableCellKey(key))
            {
                return null;
            }

            // The substring is safe because the key is known to be longer than five characters.
            // Digits that char.IsDigit accepts but int.TryParse rejects produce null.
            if (!int.TryParse(key.Substring(3, 2), out var index))
            {
                return null;
            }

            var header = key.Substring(5).Trim();
            if (header.Length == 0)
            {
                return null;
            }

            if (header.StartsWith("石材", StringComparison.Ordinal) ||
                header.StartsWith("最终", StringComparison.Ordinal))
            {
                return null;
            }

            return new QdTableCell(index, header, NormalizeMTextLineBreaks(value));
        }

        private static bool IsDynamicTableCellKey(string key)
        {
            // Needs at least one character after "QD_" and the two digits, so "QD_05" alone is
            // rejected.
            return key.Length > 5 &&
                key.StartsWith("QD_", StringComparison.Ordinal) &&
                char.IsDigit(key[3]) &&
                char.IsDigit(key[4]);
        }

        private static string? TableValue(IReadOnlyList<QdTableCell> cells, string headerText)
        {
            return cells.FirstOrDefault(cell => SameHeader(cell.HeaderText, headerText))?.Value;
        }

        private static bool SameHeader(string left, string right)
        {
            // Tests whether left contains right, not equality. A cell headed 粘条面积 therefore also
            // matches 面积, and TableValue takes whichever such cell comes first.
            return NormalizeHeader(left).IndexOf(NormalizeHeader(right), StringComparison.Ordinal) >= 0;
        }

        private static string NormalizeHeader(string value)
        {
            // Removes every whitespace character, inner ones included, so "左 W1" compares equal to
            // "左W1".
            return new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        private static string JoinNonEmpty(string separator, params string?[] values)
        {
            return string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Converts MText paragraph codes to newlines. The doubled-backslash form is replaced
        /// first; otherwise "\\P" would leave a stray backslash before the newline.
        /// </summary>
        private static string NormalizeMTextLineBreaks(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Replace("\\\\P", "\n").Replace("\\P", "\n");
        }

        /// <summary>
        /// Example: table notes containing "(单长)" score 1 and xdata notes containing "(上长)" and
        /// "(左高)" score 4, so the xdata notes are used. Ties keep the table notes.
        /// </summary>
        private static string ChooseProcessingNotes(string? tableValue, string? xdataValue)
        {
            var table = NormalizeMTextLineBreaks(tableValue ?? string.Empty);
            var xdata = NormalizeMTextLineBreaks(xdataValue ?? string.Empty);
            if (string.IsNullOrWhiteSpace(table))
            {
                return xdata;
            }

            var tableLabelScore = DirectionalLabelScore(table);
            var xdataLabelScore = DirectionalLabelScore(xdata);
            return xdataLabelScore > tableLabelScore ? xdata : table;
        }

        /// <summary>
        /// Keeps cells whose header is not a standard column and whose value parses as a positive
        /// number. Example: header "Slot(m)" with value "2.4" gives "Slot=2.4", with the value text
        /// kept as written.
        /// </summary>
        private static string ExtractProcessingStatsFromTableCells(IEnumerable<QdTableCell> tableCells)
        {
            var stats = tableCells
                .Where(cell => IsProcessingStatColumn(cell.HeaderText) && TryParseDouble(cell.Value, out var value) && value > 0)
                .Select(cell => StripUnitSuffix(cell.HeaderText) + "=" + cell.Value);
            return string.Join(";", stats);
        }

        /// <summary>
        /// Strips a trailing bracketed unit of one or two non-digit characters, with ASCII or
        /// full-width brackets, which need not match. "Slot(m)" becomes "Slot". "Slot(12)" and
        /// "(m)" stay unchanged, the latter because the bracket is at index 0.
        /// </summary>
        public static string StripUnitSuffix(string? header)
        {
            var value = (header ?? string.Empty).Trim();
            if (!value.EndsWith(")", StringComparison.Ordinal) && !value.EndsWith("）", StringComparison.Ordinal))
            {
                return value;
            }

            var lastOpen = Math.Max(value.LastIndexOf('('), value.LastIndexOf('（'));
            if (lastOpen <= 0)
            {
                return value;
            }

            // Length minus lastOpen minus 2 leaves out both brackets.
            var unit = value.Substring(lastOpen + 1, value.Length - lastOpen - 2).Trim();
            if (unit.Length < 1 || unit.Length > 2 || unit.Any(char.IsDigit))
            {
                return value;
            }

            return value.Substring(0, lastOpen).Trim();
        }

        /// <summary>
        /// Example: "A=1;B=2" plus "B=5;C=3" gives "A=1;B=2;C=3". Names are compared without
        /// whitespace. Supplemental parts without a name are dropped. When either side is blank,
        /// the other is returned unfiltered.
        /// </summary>
        private static string CombineProcessingStats(string? primary, string? supplemental)
        {
            if (string.IsNullOrWhiteSpace(primary))
            {
                return supplemental ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(supplemental))
            {
                return primary ?? string.Empty;
            }

            var primaryValue = primary ?? string.Empty;
            var supplementalValue = supplemental ?? string.Empty;
            var existingNames = new HashSet<string>(
                Compatibility.SplitParts(primaryValue, ';')
                    .Select(part =>
                    {
                        var separator = part.IndexOf('=');
                        return separator > 0 ? NormalizeHeader(part.Substring(0, separator)) : string.Empty;
                    })
                    .Where(name => name.Length > 0),
                StringComparer.Ordinal);
            var additions = from part in Compatibility.SplitParts(supplementalValue, ';')
                            let separator = part.IndexOf('=')
                            where separator > 0 &&
                                !existingNames.Contains(NormalizeHeader(part.Substring(0, separator)))
                            select part;

            return JoinNonEmpty(";", primaryValue, string.Join(";", additions)) ?? string.Empty;
        }

        /// <summary>
        /// Each label is followed by a name that runs to the next newline or the next label. Length
        /// labels use the length and height labels use the height; the 双 labels double it. The
        /// total is scaled by pieces and 0.001. Example: "(双长)Edge" with length 1200 and quantity 3
        /// gives 1200 × 2 × 3 × 0.001, so "Edge=7.2".
        /// </summary>
        private static string DeriveDirectionalProcessingStats(string processingNotes, string length, string height, string quantity)
        {
            if (string.IsNullOrWhiteSpace(processingNotes))
            {
                return string.Empty;
            }

            // A value that is unparsed or not positive becomes 0. The BaseLength check then skips
            // labels for that dimension, so only height labels count when only the height is
            // known.
            var finalLength = TryParseDouble(length, out var parsedLength) && parsedLength > 0 ? parsedLength : 0.0;
            var finalHeight = TryParseDouble(height, out var parsedHeight) && parsedHeight > 0 ? parsedHeight : 0.0;
            var pieces = TryParseDouble(quantity, out var parsedQuantity) && parsedQuantity > 0 ? parsedQuantity : 1.0;
            if (finalLength <= 0 && finalHeight <= 0)
            {
                return string.Empty;
            }

            var definitions = new[]
            {
                new DirectionalProcessingLabel("(上长)", finalLength, 1),
                new DirectionalProcessingLabel("(下长)", finalLength, 1),
                new DirectionalProcessingLabel("(单长)", finalLength, 1),
                new DirectionalProcessingLabel("(双长)", finalLength, 2),
                new DirectionalProcessingLabel("(左高)", finalHeight, 1),
                new DirectionalProcessingLabel("(右高)", finalHeight, 1),
                new DirectionalProcessingLabel("(单高)", finalHeight, 1),
                new DirectionalProcessingLabel("(双高)", finalHeight, 2)
            };
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            var order = new List<string>();
            var index = 0;
            // Picks the earliest label at or after index among all eight definitions.
            while (TryFindNextDirectionalLabel(processingNotes, index, definitions, out var labelStart, out var definition))
            {
                var nameStart = labelStart + definition.Text.Length;
                if (!TryFindNextDirectionalLabel(processingNotes, nameStart, definitions, out var nextLabelStart, out _))
                {
                    nextLabelStart = processingNotes.Length;
                }

                var breakTag = processingNotes.IndexOf('\n', nameStart);
                var nameEnd = breakTag >= 0 ? Math.Min(breakTag, nextLabelStart) : nextLabelStart;
                var name = processingNotes.Substring(nameStart, Math.Max(0, nameEnd - nameStart)).Trim();
                // Repeated names add up, and the output lists names in order of first appearance.
                if (name.Length > 0 && definition.BaseLength > 0)
                {
                    if (!totals.ContainsKey(name))
                    {
                        order.Add(name);
                        totals[name] = 0.0;
                    }

                    totals[name] += definition.BaseLength * definition.Multiplier * pieces * 0.001;
                }

                // The scan resumes at the end of the name. When the name is empty it resumes at the
                // label's end, which lies past the label's start, so the loop always moves forward and ends.
                index = Math.Max(nameEnd, nameStart);
            }

            return string.Join(";", order
                .Where(name => totals[name] > 0)
                .Select(name => name + "=" + FormatArea(totals[name])));
        }

        /// <summary>
        /// Sums the values of stats whose names contain one of the three markers and multiplies the
        /// sum by the first width and 0.001. Example: a matching stat of 7.2 with width 50 gives
        /// 0.36.
        /// </summary>
        private static string DeriveStickyStripAreaFromLineStats(string lineProcessingStats, string stickyStripWidth)
        {
            if (string.IsNullOrWhiteSpace(lineProcessingStats) ||
                !TryFirstStickyStripWidth(stickyStripWidth, out var width) ||
                width <= 0)
            {
                return string.Empty;
            }

            var lengthTotal = 0.0;
            foreach (var part in Compatibility.SplitParts(lineProcessingStats, ';'))
            {
                var separator = part.IndexOf('=');
                if (separator <= 0 || separator == part.Length - 1)
                {
                    continue;
                }

                var name = part.Substring(0, separator).Trim();
                var value = part.Substring(separator + 1).Trim();
                if (IsStickyStripProcessingName(name) && TryParseDouble(value, out var qty) && qty > 0)
                {
                    lengthTotal += qty;
                }
            }

            if (lengthTotal <= 0)
            {
                return string.Empty;
            }

            return FormatArea(lengthTotal * width * 0.001);
        }

        /// <summary>
        /// Splits the text at '+'. The first token that parses as a positive number wins; otherwise
        /// the token's third '-' field is tried. Example: "a-b-30+40" gives 30.
        /// </summary>
        private static bool TryFirstStickyStripWidth(string value, out double width)
        {
            width = 0.0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (var token in value.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (TryParseDouble(token, out width) && width > 0)
                {
                    return true;
                }

                var parts = token.Split('-');
                if (parts.Length >= 3 &&
                    TryParseDouble(parts[2], out width) &&
                    width > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsStickyStripProcessingName(string name)
        {
            return name.IndexOf("加厚", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("粘接", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("下挂", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns the smallest match position across all definitions. The labels differ in their
        /// second character, so two of them can't match at the same position.
        /// </summary>
        private static bool TryFindNextDirectionalLabel(
            string value,
            int startIndex,
            IReadOnlyList<DirectionalProcessingLabel> definitions,
            out int labelStart,
            out DirectionalProcessingLabel definition)
        {
            labelStart = -1;
            definition = default(DirectionalProcessingLabel);
            foreach (var candidate in definitions)
            {
                var found = value.IndexOf(candidate.Text, startIndex, StringComparison.Ordinal);
                if (found >= 0 && (labelStart < 0 || found < labelStart))
                {
                    labelStart = found;
                    definition = candidate;
                }
            }

            return labelStart >= 0;
        }

        /// <summary>
        /// A header is a stat column when it contains none of the standard headers. Because
        /// matching is containment, any header containing 长, 高 or 厚 is excluded.
        /// </summary>
        private static bool IsProcessingStatColumn(string? header)
        {
            var value = NormalizeHeader(header ?? string.Empty);
            if (value.Length == 0)
            {
                return false;
            }

            var nonStatHeaders = new[]
            {
                "箱号", "部位", "材料", "编号", "长度", "长", "高度", "高", "厚度", "厚",
                "数量", "加工说明", "面积", "粘条面积", "粘条材料面积", "左W1", "右W2", "上H1", "下H2"
            };
            return !nonStatHeaders.Any(headerText => SameHeader(value, headerText));
        }

        /// <summary>
        /// Four-sided labels weigh 2 and single or double labels weigh 1. Each label counts once,
        /// however often it appears.
        /// </summary>
        private static int DirectionalLabelScore(string? value)
        {
            var text = value ?? string.Empty;
            var labels = new[]
            {
                new DirectionalProcessingLabelScore("(上长)", 2),
                new DirectionalProcessingLabelScore("(下长)", 2),
                new DirectionalProcessingLabelScore("(左高)", 2),
                new DirectionalProcessingLabelScore("(右高)", 2),
                new DirectionalProcessingLabelScore("(双长)", 1),
                new DirectionalProcessingLabelScore("(单长)", 1),
                new DirectionalProcessingLabelScore("(双高)", 1),
                new DirectionalProcessingLabelScore("(单高)", 1)
            };
            return labels.Where(label => text.IndexOf(label.Text, StringComparison.Ordinal) >= 0)
                .Sum(label => label.Score);
        }

        /// <summary>
        /// Returns null when length or height doesn't parse or the product is not positive. The
        /// quantity defaults to 1.
        /// </summary>
        private static string? CalculateArea(string length, string height, string quantity)
        {
            if (!TryParseDouble(length, out var l) || !TryParseDouble(height, out var h))
            {
                return null;
            }

            var pieces = TryParseDouble(quantity, out var q) && q > 0 ? q : 1;
            var area = l * h * pieces * SquareMillimetersToMeters;
            if (area <= 0)
            {
                return null;
            }

            return FormatArea(area);
        }

        /// <summary>
        /// Uses the invariant culture with Float style: a leading sign, exponent and surrounding
        /// whitespace are allowed, but no thousands separators.
        /// </summary>
        private static bool TryParseDouble(string? value, out double result)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Divides the row quantity by the per-piece quantity. Either one defaults to 1 when it is
        /// absent or not positive.
        /// </summary>
        private static double RowScale(string rowQuantity, string? pieceQuantity)
        {
            var rowCount = TryParseDouble(rowQuantity, out var parsedRow) && parsedRow > 0 ? parsedRow : 1.0;
            var pieceCount = TryParseDouble(pieceQuantity ?? string.Empty, out var parsedPiece) && parsedPiece > 0 ? parsedPiece : 1.0;
            return rowCount / pieceCount;
        }

        /// <summary>
        /// Skips parts with no name, an empty value or a non-numeric value. Text is the whole
        /// trimmed part.
        /// </summary>
        private static IEnumerable<(string Name, string Text, double Value)> ParseStatParts(string? stats)
        {
            if (string.IsNullOrWhiteSpace(stats))
            {
                yield break;
            }

            foreach (var part in Compatibility.SplitParts(stats, ';'))
            {
                var separator = part.IndexOf('=');
                if (separator <= 0 || separator == part.Length - 1)
                {
                    continue;
                }

                var name = part.Substring(0, separator).Trim();
                if (name.Length != 0 && TryParseDouble(part.Substring(separator + 1).Trim(), out var value))
                {
                    yield return (name, part.Trim(), value);
                }
            }
        }

        private static HashSet<string> StatNames(string? stats)
        {
            return new HashSet<string>(ParseStatParts(stats).Select(part => part.Name), StringComparer.Ordinal);
        }

        /// <summary>
        /// A scale within 1e-12 of 1 returns the input verbatim, unparseable parts included.
        /// Otherwise such parts are dropped and the values are reformatted.
        /// </summary>
        private static string ScaleStats(string? stats, double scale)
        {
            if (string.IsNullOrWhiteSpace(stats))
            {
                return string.Empty;
            }

            if (Math.Abs(scale - 1.0) < 1e-12)
            {
                return stats;
            }

            return string.Join(";", ParseStatParts(stats)
                .Select(part => part.Name + "=" + FormatArea(part.Value * scale)));
        }

        /// <summary>
        /// Rounds to three places in decimal, with midpoints away from zero, then drops trailing
        /// zeros: 7.20 gives "7.2". NaN, infinity or out-of-range values make the decimal cast
        /// throw OverflowException.
        /// </summary>
        private static string FormatArea(double value)
        {
            return Math.Round((decimal)value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Pairs a direction label with the dimension it measures and a multiplier of 1 or 2.
        /// </summary>
        private readonly struct DirectionalProcessingLabel
        {
            public DirectionalProcessingLabel(string text, double baseLength, double multiplier)
            {
                Text = text;
                BaseLength = baseLength;
                Multiplier = multiplier;
            }

            public string Text { get; }

            public double BaseLength { get; }

            public double Multiplier { get; }
        }

        /// <summary>
        /// Weights a direction label for ChooseProcessingNotes.
        /// </summary>
        private readonly struct DirectionalProcessingLabelScore
        {
            public DirectionalProcessingLabelScore(string text, int score)
            {
                Text = text;
                Score = score;
            }

            public string Text { get; }

            public int Score { get; }
        }

        /// <summary>
        /// Legacy keys serve as later fallbacks after the QD-prefixed keys in FromTextAndXData.
        /// </summary>
        private static class Keys
        {
            public const string BoxNo = "01石材分箱";
            public const string Location = "02施工部位";
            public const string Material = "03材料名称";
            public const string Number = "04石材编号";
            public const string FullNumber = "09清单编号全文";
            public const string LegacyLength = "05石材长度";
            public const string LegacyHeight = "06石材高度";
            public const string Length = "QD_05石材长度";
            public const string Height = "QD_06石材高度";
            public const string FinalLength = "QD最终长度";
            public const string FinalHeight = "QD最终高度";
            public const string Thickness = "07石材厚度";
            public const string ProcessingNotes = "08加工说明";
            public const string Quantity = "QD数量";
            public const string ActualArea = "QD实际面积";
            public const string LegacyActualArea = "实际面积";
            public const string Area = "面积";
            public const string QdArea = "QD面积";
            public const string ProcessingStats = "QD加工统计";
            public const string BlockStats = "QD图块统计";
            public const string StickyStripArea = "QD粘条面积";
            public const string StickyStripMaterialArea = "QD粘条材料面积";
            public const string StickyStripWidth = "21粘条宽度";
            public const string StickyStripRows = "QD粘条行";
            public const string BackBoltLeftW1 = "QD左W1";
            public const string BackBoltRightW2 = "QD右W2";
            public const string BackBoltTopH1 = "QD上H1";
            public const string BackBoltBottomH2 = "QD下H2";
        }
    }
}
