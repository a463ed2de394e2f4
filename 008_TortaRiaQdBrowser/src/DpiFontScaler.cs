/*
 * Shrinks control fonts to offset display scaling. GetDpiScale reads a factor from a control's
 * Graphics, and ApplyTo walks the control tree, replacing fonts with ones divided by that factor,
 * held between 1 and 3 and kept at or above a minimum size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.QdBrowser
{
    public static class DpiFontScaler
    {
        public const float DefaultMinFontSize = 6f;

        public static float ScaleFontSize(float baseSize, float dpiScale, float minSize = DefaultMinFontSize)
        {
            if (baseSize <= 0f)
            {
                return minSize;
            }

            float clampedScale = Math.Min(Math.Max(dpiScale, 1f), 3f);
            // With a 9-point font and scale 1.5 the result is 6 points; at scale 4 the scale is
            // held at 3, giving 3, so the 6-point minimum is returned.
            return Math.Max(minSize, baseSize / clampedScale);
        }

        public static float GetDpiScale(Control control)
        {
            if (control != null)
            {
                // 96 DPI is the unscaled baseline, so 144 DPI gives 1.5. Mono has no DeviceDpi, so
                // the DPI of the control's Graphics is read.
                using (Graphics graphics = control.CreateGraphics())
                {
                    return Math.Min(Math.Max(graphics.DpiX / 96f, 1f), 3f);
                }
            }

            return 1f;
        }

        public static void ApplyTo(Control root, float dpiScale)
        {
            ApplyTo(root, dpiScale, true);
        }

        private static void ApplyTo(Control root, float dpiScale, bool isRoot)
        {
            if (root == null)
            {
                return;
            }

            Font font = root.Font;
            // A child whose Font is the same object as its parent's picks up the parent's already
            // scaled font, so scaling it would shrink it twice.
            if (font != null && (isRoot || root.Parent == null || !ReferenceEquals(font, root.Parent.Font)))
            {
                root.Font = new Font(font.FontFamily, ScaleFontSize(font.SizeInPoints, dpiScale, DefaultMinFontSize), font.Style, GraphicsUnit.Point);
            }

            foreach (Control child in root.Controls)
            {
                ApplyTo(child, dpiScale, false);
            }
        }
    }
}
