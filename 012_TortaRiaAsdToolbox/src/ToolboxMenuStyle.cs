/*
 * Immutable set of optional display values for a menu node. Colours are kept as strings and parsed
 * where they are used.
 */
namespace TortaRia.AsdToolbox
{
    public sealed class ToolboxMenuStyle
    {
        public ToolboxMenuStyle(string foreground, string background, float? fontSize, string fontFamily)
        {
            Foreground = foreground;
            Background = background;
            FontSize = fontSize;
            FontFamily = fontFamily;
        }

        public string Foreground { get; }
        public string Background { get; }
        public float? FontSize { get; }
        public string FontFamily { get; }
        /// <summary>
        /// True only when all four values are unset or blank; ReadStyle returns null in that case.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Foreground)
            && string.IsNullOrWhiteSpace(Background)
            && !FontSize.HasValue
            && string.IsNullOrWhiteSpace(FontFamily);
    }
}
