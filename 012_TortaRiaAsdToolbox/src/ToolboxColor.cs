using System.Drawing;
using System.Globalization;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Colours as the menu files write them: a known name ("Red", "LightBlue") or "R,G,B"
    /// ("34,41,51"). Blank or unreadable text gives null, so callers keep their default colour.
    /// </summary>
    public static class ToolboxColor
    {
        public static Color? Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var text = value.Trim();
            var parts = text.Split(',');
            if (parts.Length == 3)
            {
                var channels = new int[3];
                for (var i = 0; i < 3; i++)
                {
                    if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out channels[i]) || channels[i] < 0 || channels[i] > 255) return null;
                }
                return Color.FromArgb(channels[0], channels[1], channels[2]);
            }

            var named = Color.FromName(text);
            return named.IsKnownColor ? named : (Color?)null;
        }
    }
}
