using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.SimpleBatchPlot;

public static class DpiFontScaler
{
    public const float DefaultMinFontSize = 6.0f;
    public const float CompactMinFontSize = 5.0f;

    /// <summary>
    /// Scales a logical point size for DPI. Moderate DPI growth uses square-root
    /// scaling to avoid oversized HiDPI text; clamped to [1,3] and floored by minSize.
    /// </summary>
    public static float ScaleFontSize(float baseSize, float dpiScale, float minSize = DefaultMinFontSize)
    {
        if (baseSize <= 0f)
        {
            return minSize;
        }

        var clamped = Math.Min(Math.Max(dpiScale, 1f), 3f);
        // Size is divided by the square root of the scale, so text shrinks as DPI rises. Example:
        // 9pt at 2.25x gives 9/1.5 = 6pt. A non-positive base returns minSize directly.
        return Math.Max(minSize, baseSize / (float)Math.Sqrt(clamped));
    }

    /// <summary>Derives the device DPI scale factor (1.0 at 96 DPI) from a control's real DPI.</summary>
    public static float GetDpiScale(Control? control)
    {
        if (control == null)
        {
            return 1.0f;
        }

        // 96 DPI is 1.0. The result is clamped to [1,3], so 144 DPI gives 1.5.
        using var graphics = control.CreateGraphics();
        return Math.Min(Math.Max(graphics.DpiX / 96.0f, 1.0f), 3.0f);
    }

    public static void ApplyTo(Control? root, float dpiScale)
    {
        ApplyTo(root, dpiScale, DefaultMinFontSize);
    }

    public static void ApplyTo(Control? root, float dpiScale, float minSize)
    {
        if (root == null)
        {
            return;
        }

        ApplyFont(root, dpiScale, minSize);
        // Recurses into children; those inheriting the parent font already follow the scaled parent.
        foreach (Control child in root.Controls)
        {
            ApplyToChild(child, dpiScale, minSize);
        }
    }

    private static void ApplyToChild(Control control, float dpiScale, float minSize)
    {
        if (control.Parent == null || !Equals(control.Font, control.Parent.Font))
        {
            ApplyFont(control, dpiScale, minSize);
        }

        foreach (Control child in control.Controls)
        {
            ApplyToChild(child, dpiScale, minSize);
        }
    }

    private static void ApplyFont(Control control, float dpiScale, float minSize)
    {
        var current = control.Font;
        if (current == null)
        {
            return;
        }

        // A new Font is created from the current size, so calling this twice shrinks the text
        // twice.
        control.Font = new Font(current.FontFamily, ScaleFontSize(current.SizeInPoints, dpiScale, minSize),
            current.Style, GraphicsUnit.Point);
    }
}
