/*
 * Decides whether a numeric cell in a 长度 or 高度 column gets no, single or double underline, and
 * which processing-style names label each underline segment. It also holds an immutable set of CAD
 * export switches. Each public entry checks the column index, requires a numeric value and a
 * matching header, then GetSideProcessingNames scans every column of the same row for side labels.
 * Processing-note cells are split into lines and read for parenthesized labels, while other
 * columns contribute when their header contains a label. Later matches overwrite earlier ones, and
 * a double label outranks the single sides.
 */
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser {
    public static class QdCadCellFormatter {
        /// <summary>
        /// True whenever GetUnderlineKind yields Single or Double, so it applies the same index,
        /// numeric and header checks.
        /// </summary>
        public static bool ShouldUnderline(System.Collections.Generic.IReadOnlyList<string> headers, System.Collections.Generic.IReadOnlyList<string> row, int columnIndex) {
            return GetUnderlineKind(headers, row, columnIndex) != QdCellUnderlineKind.None;
        }

        public static QdCellUnderlineKind GetUnderlineKind(System.Collections.Generic.IReadOnlyList<string> headers, System.Collections.Generic.IReadOnlyList<string> row, int columnIndex) {
            // A negative index, or one beyond either list, yields None rather than throwing;
            // headers and row may differ in length.
            if (columnIndex < 0 || columnIndex >= headers.Count || columnIndex >= row.Count) {
                return QdCellUnderlineKind.None;
            }

            string header = headers[columnIndex];
            // A null cell is treated as empty, which IsNumericValue then rejects.
            string value = QdTableSnapshot.NormalizeLineBreaks(row[columnIndex] ?? string.Empty);
            if (!IsNumericValue(value)) {
                return QdCellUnderlineKind.None;
            }

            if (!IsLengthOrHeightHeader(header)) {
                return QdCellUnderlineKind.None;
            }

            // A double label produces two copies of one name, and separate first and second sides
            // produce two names, so either case counts 2 and gives Double. A row with only an
            // upper-length label gives one segment and Single.
            var segments = GetUnderlineSegments(headers, row, columnIndex);
            if (segments.Count >= 2) {
                return QdCellUnderlineKind.Double;
            }

            return segments.Count == 1
                ? QdCellUnderlineKind.Single
                : QdCellUnderlineKind.None;
        }

        public static System.Collections.Generic.IReadOnlyList<QdUnderlineSegment> GetUnderlineSegments(
            System.Collections.Generic.IReadOnlyList<string> headers,
            System.Collections.Generic.IReadOnlyList<string> row,
            int columnIndex) {
            // Repeats the guards of GetUnderlineKind so this public entry can be called on its
            // own; any failed guard gives an empty array.
            if (columnIndex < 0 || columnIndex >= headers.Count || columnIndex >= row.Count) {
                return System.Array.Empty<QdUnderlineSegment>();
            }

            string header = headers[columnIndex];
            string value = QdTableSnapshot.NormalizeLineBreaks(row[columnIndex] ?? string.Empty);
            if (!IsNumericValue(value) || !IsLengthOrHeightHeader(header)) {
                return System.Array.Empty<QdUnderlineSegment>();
            }

            // IsLengthOrHeightHeader has already passed, so any header that is not 长度 must be 高度.
            SizeSide side = IsLengthHeader(header) ? SizeSide.Length : SizeSide.Height;
            return GetSideProcessingNames(headers, row, side)
                .Select(name => new QdUnderlineSegment(name))
                .ToArray();
        }

        private static bool IsLengthOrHeightHeader(string header) {
            // Whitespace is stripped before an exact ordinal match, so "长 度" counts but "长度(mm)"
            // does not.
            string compact = new string((header ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return string.Equals(compact, "长度", System.StringComparison.Ordinal) ||
                   string.Equals(compact, "高度", System.StringComparison.Ordinal);
        }

        private static bool IsLengthHeader(string header) {
            string compact = new string((header ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return string.Equals(compact, "长度", System.StringComparison.Ordinal);
        }

        private static SideProcessingState GetSideProcessing(System.Collections.Generic.IReadOnlyList<string> headers, System.Collections.Generic.IReadOnlyList<string> row, SizeSide side) {
            var state = new SideProcessingState();
            for (int i = 0; i < headers.Count && i < row.Count; i++) {
                string header = NormalizeHeader(headers[i]);
                string value = QdTableSnapshot.NormalizeLineBreaks(row[i] ?? string.Empty);
                if (string.IsNullOrWhiteSpace(value)) {
                    continue;
                }

                if (header.Contains("加工说明") && ProcessingNoteHasSide(value, side)) {
                    state = state.Combine(ProcessingNoteState(value, side));
                }

                if (side == SizeSide.Length) {
                    state = state.Combine(HeaderState(header, "上长", "下长", "单长", "双长"));
                } else {
                    state = state.Combine(HeaderState(header, "左高", "右高", "单高", "双高"));
                    if (header.Contains("左右")) {
                        state.First = true;
                    }
                }
            }

            return state;
        }

        private static System.Collections.Generic.IReadOnlyList<string> GetSideProcessingNames(
            System.Collections.Generic.IReadOnlyList<string> headers,
            System.Collections.Generic.IReadOnlyList<string> row,
            SizeSide side) {
            // Each slot holds the latest sanitized name seen; an assignment later in the row, or
            // later within a note, overwrites an earlier one.
            string? firstName = null;
            string? secondName = null;
            string? doubleName = null;

            for (int i = 0; i < headers.Count && i < row.Count; i++) {
                string header = NormalizeHeader(headers[i]);
                string value = QdTableSnapshot.NormalizeLineBreaks(row[i] ?? string.Empty);
                // Blank cells contribute nothing, so a label column left empty cannot set a name.
                if (string.IsNullOrWhiteSpace(value)) {
                    continue;
                }

                // Note columns are found by containment, so any header holding 加工说明 is read line
                // by line after line breaks are normalized.
                if (header.Contains("加工说明")) {
                    foreach (string line in value.Split('\n')) {
                        ApplyProcessingLine(line, side, ref firstName, ref secondName, ref doubleName);
                    }
                }

                // Runs for every non-blank column, the note column included, so a header such as
                // 上长 assigns its cell's own text as the name.
                ApplyProcessingHeader(header, value, side, ref firstName, ref secondName, ref doubleName);
            }

            // A double name outranks both sides and is returned twice so callers count two
            // segments; a row with "(双长) A" and "(上长) B" yields [A, A].
            if (!string.IsNullOrWhiteSpace(doubleName)) {
                return new[] { doubleName!, doubleName! };
            }

            // Otherwise the first side comes before the second, giving zero, one or two entries.
            var names = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(firstName)) {
                names.Add(firstName!);
            }

            if (!string.IsNullOrWhiteSpace(secondName)) {
                names.Add(secondName!);
            }

            return names;
        }

        /// <summary>
        /// The first parenthesized label decides the line when it is recognized; only when it is
        /// not does the fallback search the whole line for each full label.
        /// </summary>
        private static void ApplyProcessingLine(string line, SizeSide side, ref string? firstName, ref string? secondName, ref string? doubleName) {
            if (ApplyDirectionalProcessingLine(line, side, ref firstName, ref secondName, ref doubleName)) {
                return;
            }

            if (side == SizeSide.Length) {
                // These calls run in order and each overwrites its slot, so when both (下长) and
                // (单长) appear, the text after (单长) wins.
                ApplyLabel(line, "(上长)", ref firstName);
                ApplyLabel(line, "(下长)", ref secondName);
                ApplyLabel(line, "(单长)", ref secondName);
                ApplyLabel(line, "(双长)", ref doubleName);
                return;
            }

            // For height, (左右) is checked after (左高) and also fills the first slot, and (单高)
            // overrides (右高) for the second.
            ApplyLabel(line, "(左高)", ref firstName);
            ApplyLabel(line, "(左右)", ref firstName);
            ApplyLabel(line, "(右高)", ref secondName);
            ApplyLabel(line, "(单高)", ref secondName);
            ApplyLabel(line, "(双高)", ref doubleName);
        }

        private static bool ApplyDirectionalProcessingLine(string line, SizeSide side, ref string? firstName, ref string? secondName, ref string? doubleName) {
            // Only ASCII parentheses are searched; the label is the text between the first '(' and
            // the next ')', and everything after that ')' becomes the name.
            int start = line.IndexOf('(');
            if (start < 0) {
                return false;
            }

            int end = line.IndexOf(')', start + 1);
            // IndexOf from start + 1 returns either -1 or a position after start, so this rejects
            // a line with no closing parenthesis.
            if (end <= start) {
                return false;
            }

            // For "(上长) ABC-弧形 X", the label is 上长 and the name sanitizes to "ABC".
            string label = line.Substring(start + 1, end - start - 1);
            string styleName = SanitizeProcessingName(line.Substring(end + 1));
            bool recognized = false;

            if (side == SizeSide.Length) {
                // A double label takes this branch alone; otherwise one label can fill both sides,
                // so a label holding both 上长 and 下长 sets first and second to the same name.
                if (label.Contains("双长")) {
                    doubleName = styleName;
                    recognized = true;
                } else {
                    if (label.Contains("上长")) {
                        firstName = styleName;
                        recognized = true;
                    }
                    if (label.Contains("下长") || label.Contains("单长")) {
                        secondName = styleName;
                        recognized = true;
                    }
                }

                return recognized;
            }

            // The height side mirrors the length rules, with 左右 counted as the first side
            // alongside 左高.
            if (label.Contains("双高")) {
                doubleName = styleName;
                recognized = true;
            } else {
                if (label.Contains("左高") || label.Contains("左右")) {
                    firstName = styleName;
                    recognized = true;
                }
                if (label.Contains("右高") || label.Contains("单高")) {
                    secondName = styleName;
                    recognized = true;
                }
            }

            return recognized;
        }

        private static void ApplyProcessingHeader(string header, string value, SizeSide side, ref string? firstName, ref string? secondName, ref string? doubleName) {
            // Here the whole cell is the name, sanitized the same way as note text.
            string styleName = SanitizeProcessingName(value);
            if (side == SizeSide.Length) {
                if (header.Contains("上长")) {
                    firstName = styleName;
                }

                // A header holding several labels fills several slots with the same name.
                if (header.Contains("下长") || header.Contains("单长")) {
                    secondName = styleName;
                }

                if (header.Contains("双长")) {
                    doubleName = styleName;
                }

                return;
            }

            if (header.Contains("左高") || header.Contains("左右")) {
                firstName = styleName;
            }

            if (header.Contains("右高") || header.Contains("单高")) {
                secondName = styleName;
            }

            if (header.Contains("双高")) {
                doubleName = styleName;
            }
        }

        private static void ApplyLabel(string line, string label, ref string? target) {
            // Ordinal search for the full parenthesized label; the name is whatever follows it to
            // the end of the line, so text before the label is dropped.
            int index = line.IndexOf(label, System.StringComparison.Ordinal);
            if (index < 0) {
                return;
            }

            target = SanitizeProcessingName(line.Substring(index + label.Length));
        }

        private static string SanitizeProcessingName(string value) {
            string text = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty).Trim();
            // Everything from the first "-弧形" onward is cut, so "ABC-弧形R5" becomes "ABC".
            int arcIndex = text.IndexOf("-弧形", System.StringComparison.Ordinal);
            if (arcIndex >= 0) {
                text = text.Substring(0, arcIndex);
            }

            // Empty text falls back to 加工图层, so a recognized label always yields a non-blank name
            // and still counts as a segment.
            return string.IsNullOrWhiteSpace(text) ? "加工图层" : text.Trim();
        }

        private static bool ProcessingNoteHasSide(string value, SizeSide side) {
            SideProcessingState state = ProcessingNoteState(value, side);
            return state.First || state.Second || state.Double;
        }

        private static SideProcessingState ProcessingNoteState(string value, SizeSide side) {
            string text = QdTableSnapshot.NormalizeLineBreaks(value);
            if (side == SizeSide.Length) {
                return new SideProcessingState {
                    First = text.Contains("(上长)"),
                    Second = text.Contains("(下长)") || text.Contains("(单长)"),
                    Double = text.Contains("(双长)")
                };
            }

            return new SideProcessingState {
                First = text.Contains("(左高)") || text.Contains("(左右)"),
                Second = text.Contains("(右高)") || text.Contains("(单高)"),
                Double = text.Contains("(双高)")
            };
        }

        private static SideProcessingState HeaderState(string header, string first, string second, string singleSecond, string doubleLabel) {
            return new SideProcessingState {
                First = header.Contains(first),
                Second = header.Contains(second) || header.Contains(singleSecond),
                Double = header.Contains(doubleLabel)
            };
        }

        /// <summary>
        /// Uses the same whitespace stripping as the header checks, so label matching ignores
        /// spaces and line breaks inside headers.
        /// </summary>
        private static string NormalizeHeader(string header) {
            return new string((header ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        private static bool IsNumericValue(string value) {
            // Commas are removed before parsing, so "1,250.5" parses as 1250.5. Invariant culture
            // is tried first, then the current culture, and an empty or all-space value fails the
            // length check.
            string text = value.Trim().Replace(",", string.Empty);
            return text.Length > 0 &&
                   (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
                    double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out _));
        }

        /// <summary>
        /// Selects which label family GetSideProcessingNames reads: the length labels 上长, 下长, 单长
        /// and 双长, or the height labels 左高, 右高, 单高, 双高 and 左右.
        /// </summary>
        private enum SizeSide {
            Length,
            Height
        }

        private struct SideProcessingState {
            public bool First { get; set; }
            public bool Second { get; set; }
            public bool Double { get; set; }

            public SideProcessingState Combine(SideProcessingState other) {
                return new SideProcessingState {
                    First = First || other.First,
                    Second = Second || other.Second,
                    Double = Double || other.Double
                };
            }
        }
    }

    /// <summary>
    /// Immutable switches for CAD export; a changed set is made by copying through With rather than
    /// by mutating an instance.
    /// </summary>
    public sealed class QdCadExportOptions {
        /// <summary>
        /// A shared default with the title and handwrite summary on, and handwrite mode, handwrite
        /// processing and NumberAfter off.
        /// </summary>
        public static QdCadExportOptions Default { get; } = new QdCadExportOptions(
            showTitle: true,
            handwriteMode: false,
            showHandwriteProcessing: false,
            numberAfter: false,
            showHandwriteSummary: true);

        /// <summary>
        /// showHandwriteSummary defaults to true, matching Default, so callers passing four
        /// arguments keep the summary.
        /// </summary>
        public QdCadExportOptions(bool showTitle, bool handwriteMode, bool showHandwriteProcessing, bool numberAfter, bool showHandwriteSummary = true) {
            ShowTitle = showTitle;
            HandwriteMode = handwriteMode;
            ShowHandwriteProcessing = showHandwriteProcessing;
            NumberAfter = numberAfter;
            ShowHandwriteSummary = showHandwriteSummary;
        }

        public bool ShowTitle { get; }
        public bool HandwriteMode { get; }
        public bool ShowHandwriteProcessing { get; }
        public bool NumberAfter { get; }
        public bool ShowHandwriteSummary { get; }

        /// <summary>
        /// Each null argument keeps the current value; Default.With(handwriteMode: true) returns a
        /// new instance differing only in HandwriteMode and leaves Default unchanged.
        /// </summary>
        public QdCadExportOptions With(bool? showTitle = null, bool? handwriteMode = null, bool? showHandwriteProcessing = null, bool? numberAfter = null, bool? showHandwriteSummary = null) {
            return new QdCadExportOptions(
                showTitle ?? ShowTitle,
                handwriteMode ?? HandwriteMode,
                showHandwriteProcessing ?? ShowHandwriteProcessing,
                numberAfter ?? NumberAfter,
                showHandwriteSummary ?? ShowHandwriteSummary);
        }
    }
}
