using System.Globalization;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Reads the table options of a QF run from the QF settings, with the same value names and
    /// rules as QdTableSettings.Load reads them from the QD key.
    /// </summary>
    public static class QfTableSettingsAdapter
    {
        public static QdTableSettings ToQdTableSettings(QfSettings settings)
        {
            return new QdTableSettings(
                    settings.Get("A4", ""),
                    settings.Get("A04", ""),
                    Flag(settings, "A60", true),
                    Flag(settings, "A61", true),
                    Flag(settings, "A62", true),
                    Flag(settings, "A11", true),
                    Flag(settings, "A13", true),
                    MergeMode(settings),
                    Flag(settings, "A41", true),
                    Flag(settings, "A42", true),
                    Flag(settings, "A74", true),
                    Flag(settings, "A73", false),
                    Flag(settings, "A67", false) || Flag(settings, "A47", false),
                    Flag(settings, "A14", false),
                    TextHeight(settings))
                .WithRowOrder(QdRowOrderOptions.Load())
                .WithCountStickyStripPieces(Flag(settings, "A89", false));
        }

        private static bool Flag(QfSettings settings, string key, bool defaultValue)
        {
            // As in QdTableSettings, only "1" is true, and a value that is not there gives the
            // default.
            string value = settings.Get(key, null);
            return value != null ? value == "1" : defaultValue;
        }

        private static QdMergeMode MergeMode(QfSettings settings)
        {
            if (Flag(settings, "A31", false))
            {
                return QdMergeMode.None;
            }

            return Flag(settings, "A21", false) ? QdMergeMode.Small : QdMergeMode.Normal;
        }

        private static double TextHeight(QfSettings settings)
        {
            // Zero, negative or unreadable heights give 60, the default of both settings.
            return double.TryParse(settings.Get("A69", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 ? value : 60.0;
        }
    }
}
