/*
 * Describes a paper size for plotting. It is either one of five fixed ISO sizes with separate
 * portrait and landscape media names, or a printer-specific paper whose single canonical media
 * name serves both orientations. When a canonical name is present, MediaNameSelector uses it for
 * an exact match only.
 */
using System;
using System.Linq;

namespace TortaRia.SimpleBatchPlot
{
    public sealed class PaperSizeSpec
    {
        private PaperSizeSpec(string name, string? portraitMediaName, string? landscapeMediaName, string? canonicalMediaName = null)
        {
            Name = name;
            PortraitMediaName = portraitMediaName;
            LandscapeMediaName = landscapeMediaName;
            CanonicalMediaName = canonicalMediaName;
        }

        public string Name { get; }
        public string? PortraitMediaName { get; }
        public string? LandscapeMediaName { get; }
        public string? CanonicalMediaName { get; }
        /// <summary>
        /// Printer-defined papers are identified by their canonical name, and ISO papers by their
        /// short name such as "A3".
        /// </summary>
        public string StorageName => CanonicalMediaName ?? Name;

        public static readonly PaperSizeSpec[] All =
        {
            new PaperSizeSpec("A4", "ISO_A4_(210.00_x_297.00_MM)", "ISO_A4_(297.00_x_210.00_MM)"),
            new PaperSizeSpec("A3", "ISO_A3_(297.00_x_420.00_MM)", "ISO_A3_(420.00_x_297.00_MM)"),
            new PaperSizeSpec("A2", "ISO_A2_(420.00_x_594.00_MM)", "ISO_A2_(594.00_x_420.00_MM)"),
            new PaperSizeSpec("A1", "ISO_A1_(594.00_x_841.00_MM)", "ISO_A1_(841.00_x_594.00_MM)"),
            new PaperSizeSpec("A0", "ISO_A0_(841.00_x_1189.00_MM)", "ISO_A0_(1189.00_x_841.00_MM)")
        };

        public static PaperSizeSpec FromPrinter(string? name, string canonicalMediaName)
        {
            if (string.IsNullOrWhiteSpace(canonicalMediaName))
            {
                throw new ArgumentException("纸张标识不能为空。", nameof(canonicalMediaName));
            }
            // All three media names are set to the canonical name, and a blank display name falls
            // back to it as well.
            return new PaperSizeSpec(string.IsNullOrWhiteSpace(name) ? canonicalMediaName : name!,
                canonicalMediaName, canonicalMediaName, canonicalMediaName);
        }

        /// <summary>
        /// Find falls back to Default, and Default calls Find("A3"), so A3 must stay in All or the
        /// two would call each other without end.
        /// </summary>
        public static PaperSizeSpec Default => Find("A3");

        public override string ToString() => Name;

        public static PaperSizeSpec Find(string name)
        {
            // The comparison is case-insensitive, so "a1" finds A1, and unknown names give A3.
            return All.FirstOrDefault(paper => string.Equals(paper.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Default;
        }
    }
}
