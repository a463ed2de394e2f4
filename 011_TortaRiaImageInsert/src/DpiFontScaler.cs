using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.ImageInsert
{
    public static class DpiFontScaler
    {
        public const float DefaultMinFontSize = 6f;

        /// <summary>
        /// Divides by the DPI scale, clamped to 1..3, because the form already grows with DPI
        /// scaling; a 9 pt font at 150% becomes 6 pt. Zero or negative sizes return the minimum.
        /// </summary>
        public static float ScaleFontSize(
            float baseSize,
            float dpiScale,
            float minSize = DefaultMinFontSize)
        {
            if (baseSize <= 0)
            {
                return minSize;
            }

            float safeScale = Math.Min(Math.Max(dpiScale, 1.0f), 3.0f);
            return Math.Max(minSize, baseSize / safeScale);
        }

        public static float GetDpiScale(Control control)
        {
            if (control == null)
            {
                return 1.0f;
            }

            // Mono has no DeviceDpi, so the DPI of the control's Graphics is read.
            using (Graphics graphics = control.CreateGraphics())
            {
                return Math.Min(Math.Max(graphics.DpiX / 96.0f, 1.0f), 3.0f);
            }
        }

        /// <summary>
        /// Recurses through every child control, replacing each font it does not inherit with a new
        /// scaled one.
        /// </summary>
        public static void ApplyTo(Control root, float dpiScale)
        {
            if (root == null)
            {
                return;
            }

            Font font = root.Font;
            // A control inheriting its parent's font already shows the scaled font.
            if (font != null && (root.Parent == null || !ReferenceEquals(font, root.Parent.Font)))
            {
                root.Font = new Font(
                    font.FontFamily,
                    ScaleFontSize(font.SizeInPoints, dpiScale),
                    font.Style,
                    GraphicsUnit.Point);
            }

            foreach (Control child in root.Controls)
            {
                ApplyTo(child, dpiScale);
            }
        }
    }
}
