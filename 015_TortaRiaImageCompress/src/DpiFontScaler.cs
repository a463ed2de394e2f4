/*
 * Shrinks the fonts of a control tree by the screen's DPI scale. The scale is clamped to the range
 * 1 to 3, and sizes never drop below a minimum.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.ImageCompress;

public static class DpiFontScaler
{
    public const float DefaultMinFontSize = 6f;

    /// <summary>
    /// Example: 9 points at scale 1.5 gives 6, and at scale 2 the 4.5 result is raised to the
    /// 6-point minimum. A scale below 1 leaves the size unchanged.
    /// </summary>
    public static float ScaleFontSize(float baseSize, float dpiScale, float minSize = DefaultMinFontSize)
    {
        if (baseSize <= 0f)
        {
            return minSize;
        }

        float safeScale = Math.Min(Math.Max(dpiScale, 1f), 3f);
        return Math.Max(minSize, baseSize / safeScale);
    }

    public static float GetDpiScale(Control? control)
    {
        if (control == null)
        {
            return 1f;
        }

        // 144 DPI divided by 96 gives 1.5; values below 96 DPI are clamped to 1. Mono has no
        // DeviceDpi, so the DPI of the control's Graphics is read.
        using Graphics graphics = control.CreateGraphics();
        return Math.Min(Math.Max(graphics.DpiX / 96f, 1f), 3f);
    }

    public static void ApplyTo(Control? root, float dpiScale)
    {
        if (root == null)
        {
            return;
        }

        Font? font = root.Font;
        if (font != null)
        {
            root.Font = new Font(
                font.FontFamily,
                ScaleFontSize(font.SizeInPoints, dpiScale),
                font.Style,
                GraphicsUnit.Point);
        }

        ApplyToChildren(root, dpiScale);
    }

    /// <summary>
    /// A child whose Font is the same object as its parent's inherits that font and is only walked.
    /// A child with its own font is rescaled through ApplyTo.
    /// </summary>
    private static void ApplyToChildren(Control parent, float dpiScale)
    {
        foreach (Control child in parent.Controls)
        {
            if (ReferenceEquals(child.Font, parent.Font))
            {
                ApplyToChildren(child, dpiScale);
            }
            else
            {
                ApplyTo(child, dpiScale);
            }
        }
    }
}
