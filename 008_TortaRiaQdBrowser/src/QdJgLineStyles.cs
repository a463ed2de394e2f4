using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public sealed class QdJgLineStyle
    {
        public QdJgLineStyle(string name, string layer, string linetype, short? colorIndex, double? linetypeScale)
        {
            Name = name;
            Layer = layer;
            Linetype = linetype;
            ColorIndex = colorIndex;
            LinetypeScale = linetypeScale;
        }

        public string Name { get; }

        public string Layer { get; }

        public string Linetype { get; }

        /// <summary>Color index, or null when none was stored.</summary>
        public short? ColorIndex { get; }

        /// <summary>Stored linetype scale, or null when none was stored.</summary>
        public double? LinetypeScale { get; }
    }

    /// <summary>
    /// Parses the JG underline style entries. Each value is "NAME|LAYER|LINETYPE", optionally
    /// followed by "|COLOR" and "|SCALE"; entries are keyed by NAME.
    /// </summary>
    public static class QdJgLineStyles
    {
        public const string DictionaryKey = "HS_QD_JG_STYLES";

        public static IReadOnlyDictionary<string, QdJgLineStyle> Parse(IEnumerable<string> lines)
        {
            var result = new Dictionary<string, QdJgLineStyle>(StringComparer.Ordinal);
            foreach (var line in lines ?? Enumerable.Empty<string>())
            {
                var parts = (line ?? string.Empty).Split('|');
                // Lines with fewer than three parts, or a blank name or layer, are skipped; a
                // later line with the same name replaces an earlier one.
                if (parts.Length < 3 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1])) continue;
                short colorIndex;
                // Color and scale are read with invariant culture; a bad or missing value gives
                // null rather than skipping the line.
                var color = parts.Length > 3 && short.TryParse(parts[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out colorIndex)
                    ? (short?)colorIndex : null;
                double scale;
                // A scale of zero or less is treated as not stored.
                var linetypeScale = parts.Length > 4 && double.TryParse(parts[4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scale) && scale > 0
                    ? (double?)scale : null;
                var name = parts[0].Trim();
                result[name] = new QdJgLineStyle(name, parts[1].Trim(), parts[2].Trim(), color, linetypeScale);
            }
            return result;
        }

        /// <summary>Scale that fits three pattern repeats into the underline; otherwise the stored scale.</summary>
        public static double? UnderlineScale(
            double underlineLength,
            double patternLength,
            double drawingLtscale,
            double? storedScale)
        {
            // For example, a 30-unit underline with a 5-unit pattern and a drawing scale of 2
            // gives 30/3/(5×2) = 1. The drawing scale is kept at 1e-8 or more to avoid dividing by
            // zero.
            if (patternLength > 1e-8 && underlineLength > 1e-8)
                return underlineLength / 3.0 / (patternLength * Math.Max(drawingLtscale, 1e-8));
            return storedScale;
        }
    }

    // ----------------------------------------------------------------------------
    // Browser-entered table rows
    // ----------------------------------------------------------------------------

    /// <summary>
    /// One browser-entered table row. Cell headers are the browser's table column headers.
    /// </summary>
    public sealed class QdManualRow
    {
        public QdManualRow(string id, string anchorHandle, IEnumerable<QdManualCell> cells)
        {
            // A blank id gets a new 12-character id, so a stored row always has one.
            Id = string.IsNullOrWhiteSpace(id) ? NewId() : id;
            AnchorHandle = anchorHandle ?? string.Empty;
            // Cells with a blank header are dropped, since lookups go by header.
            Cells = (cells ?? Enumerable.Empty<QdManualCell>())
                .Where(cell => !string.IsNullOrWhiteSpace(cell.Header))
                .ToArray();
        }

        public string Id { get; }

        /// <summary>
        /// Handle of the existing row whose geometry and fields seed the new row; may be empty.
        /// </summary>
        public string AnchorHandle { get; }

        public IReadOnlyList<QdManualCell> Cells { get; }

        /// <summary>
        /// Matches headers after field normalization and returns the first match, or empty.
        /// </summary>
        public string ValueOf(string header)
        {
            return Cells.FirstOrDefault(cell => string.Equals(
                QdEditFieldMap.Normalize(cell.Header),
                QdEditFieldMap.Normalize(header),
                StringComparison.Ordinal))?.Value ?? string.Empty;
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }

    public sealed class QdManualCell
    {
        public QdManualCell(string header, string value)
        {
            Header = header ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Header { get; }

        public string Value { get; }
    }
}
