/*
 * Picks a plot style from a list without prompting. Clean drops blank names, removes duplicates
 * that differ only in case, and sorts the rest. Choose then returns the saved name if it is
 * present, otherwise the default style, otherwise the first name in sorted order.
 */
namespace TortaRia.SimpleBatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Chooses a plot style without requiring user input, preferring the saved one, then the default.</summary>
    public static class PlotStyleSelector
    {
        public const string DefaultPlotStyle = "monochrome.ctb";

        /// <summary>
        /// Distinct keeps the first spelling met among names that differ only in case, and the
        /// result is sorted ignoring case.
        /// </summary>
        public static IReadOnlyList<string> Clean(IEnumerable<string> plotStyles)
        {
            return plotStyles
                .Where(style => !string.IsNullOrWhiteSpace(style))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(style => style, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static string Choose(IEnumerable<string> plotStyles, string savedPlotStyle)
        {
            var clean = Clean(plotStyles);
            // Returns null when no usable name remains, for example when every entry is blank.
            if (clean.Count == 0)
            {
                return null;
            }

            // The saved name is compared ignoring case, and the list's own spelling is returned.
            var saved = clean.FirstOrDefault(style =>
                string.Equals(style, savedPlotStyle, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(saved))
            {
                return saved;
            }

            // Example: with the list {a.ctb, Monochrome.CTB} and the saved name x.ctb, the result
            // is Monochrome.CTB; with neither match, it is a.ctb.
            return clean.FirstOrDefault(style =>
                string.Equals(style, DefaultPlotStyle, StringComparison.OrdinalIgnoreCase)) ?? clean[0];
        }
    }
}
