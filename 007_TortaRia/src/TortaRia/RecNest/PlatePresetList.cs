/*
 * Converts between preset text and PlatePreset objects. Parse splits on ASCII and full-width
 * semicolons and on line breaks, and keeps the entries TryParseEntry accepts in their original
 * order. Of several entries with the same ToString form it keeps only the first. Format joins with
 * ';', which Parse splits again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.RecNest;

/// <summary>
/// Parses persisted board presets.  Each entry gives length and width,
/// and entries are separated by semicolons: "1200*600;600*300".
/// Malformed tokens are ignored so a single corrupt setting does not discard the rest.
/// </summary>
public static class PlatePresetList
{
    public const string DefaultText = "1200*600;600*300;1200*2400";

    public static IReadOnlyList<PlatePreset> Parse(string text)
    {
        var result = new List<PlatePreset>();
        if (string.IsNullOrWhiteSpace(text)) return result;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in text.Split(new[] { ';', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryParseEntry(token, out var preset) && seen.Add(preset.ToString()))
                result.Add(preset);
        }
        return result;
    }

    /// <summary>
    /// An entry must split into exactly two parts on '*', 'x', 'X' or '×': '1200x600' passes, while
    /// '1200*600*3' and '600' fail. Writing !(length &gt; 0) also rejects NaN.
    /// </summary>
    public static bool TryParseEntry(string entry, out PlatePreset preset)
    {
        preset = null;
        if (entry == null) return false;
        var parts = entry.Trim().Split(new[] { '*', 'x', 'X', '×' }, StringSplitOptions.None);
        if (parts.Length != 2) return false;
        if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var length) ||
            !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) ||
            !(length > 0) || !(width > 0) || double.IsInfinity(length) || double.IsInfinity(width))
        {
            return false;
        }

        preset = new PlatePreset(length, width);
        return true;
    }

    public static string Format(IEnumerable<PlatePreset> presets) => string.Join(";", presets.Select(p => p.ToString()));
}
