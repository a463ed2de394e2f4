/*
 * Picks one plot device media name for a paper size from the list the device offers. Papers tied
 * to a printer's canonical name get an exact match or nothing. ISO papers first try the exact name
 * for the orientation, then narrow the list by paper name and page dimensions, and finally choose
 * between full-bleed and standard variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.SimpleBatchPlot
{
    public static class MediaNameSelector
    {
        public static string? Choose(IEnumerable<string> mediaNames, PaperSizeSpec paper, bool landscape, bool preferFullBleed)
        {
            string[] names = mediaNames.ToArray();
            // Printer-defined papers have no fuzzy fallback, so if the device lacks the name, null
            // is returned.
            if (paper.CanonicalMediaName != null)
            {
                return names.FirstOrDefault(name =>
                    string.Equals(name, paper.CanonicalMediaName, StringComparison.OrdinalIgnoreCase));
            }

            string preferred = landscape ? paper.LandscapeMediaName : paper.PortraitMediaName;
            string? exact = names.FirstOrDefault(name =>
                string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase));
            // An exact hit is skipped when full bleed is wanted, so that the search below can look
            // for a borderless variant of the same size.
            if (!string.IsNullOrWhiteSpace(exact) && !preferFullBleed)
            {
                return exact;
            }

            string token = paper.Name.ToUpperInvariant();
            string[] byPaper = names
                .Where(name => name.ToUpperInvariant().Contains(token))
                .ToArray();
            if (byPaper.Length == 0)
            {
                // If no name mentions the paper at all, the device's first media name is used, or
                // null when the list is empty.
                return names.FirstOrDefault();
            }

            // For landscape A3 the preferred name yields "(420.00_x_297.00_MM)", normalized to
            // "420.00X297.00MM". That token also matches "ISO_full_bleed_A3_(420.00_x_297.00_MM)"
            // once normalized, so the orientation is kept.
            string dimension = ExtractDimensionToken(preferred);
            string[] byDimension = byPaper
                .Where(name => NormalizeMediaName(name).Contains(dimension))
                .ToArray();
            string[] candidates = byDimension.Length > 0 ? byDimension : byPaper;

            string? fullBleed = candidates.FirstOrDefault(IsFullBleed);
            if (preferFullBleed && !string.IsNullOrWhiteSpace(fullBleed))
            {
                return fullBleed;
            }

            string? standard = candidates.FirstOrDefault(name => !IsFullBleed(name));
            // When there is no standard candidate, the first candidate is returned even if it is
            // full bleed.
            return !string.IsNullOrWhiteSpace(standard) ? standard : candidates[0];
        }

        private static string ExtractDimensionToken(string mediaName)
        {
            int open = mediaName.IndexOf('(');
            int close = mediaName.LastIndexOf(')');
            if (open >= 0 && close > open)
            {
                return NormalizeMediaName(mediaName.Substring(open, close - open + 1));
            }
            return NormalizeMediaName(mediaName);
        }

        /// <summary>
        /// Removing spaces, underscores and brackets lets names that differ only in punctuation
        /// compare equal.
        /// </summary>
        private static string NormalizeMediaName(string name) =>
            name.ToUpperInvariant().Replace(" ", string.Empty).Replace("_", string.Empty).Replace("(", string.Empty).Replace(")", string.Empty);

        private static bool IsFullBleed(string name)
        {
            string normalized = name.ToUpperInvariant();
            return normalized.Contains("FULLBLEED")
                || normalized.Contains("FULL_BLEED")
                || normalized.Contains("BORDERLESS")
                || normalized.Contains("OVERSIZE")
                || normalized.Contains("MARGINLESS");
        }
    }
}
