namespace CaldaTor {
    /// <summary>
    /// The plot style sheet applied to the AutoCAD plot override settings.
    /// </summary>
    public static class PlotStyleSheet {
        public const string DefaultName = "monochrome.ctb";

        /// <summary>
        /// Blank or null input falls back to monochrome.ctb, giving black-on-white output;
        /// otherwise surrounding whitespace is trimmed.
        /// </summary>
        public static string Normalize(string value) {
            return string.IsNullOrWhiteSpace(value) ? DefaultName : value.Trim();
        }
    }
}
