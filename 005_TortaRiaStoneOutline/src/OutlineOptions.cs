/*
 * Holds the per-axis insets and the simplification tolerance, validated in the constructor and
 * immutable afterwards. Insets must be finite and between 0 and 512. The tolerance must be finite,
 * above 0 and at most 512.
 */
using System;

namespace TortaRia.StoneOutline;

public sealed class OutlineOptions
{
    public double InsetX { get; }
    public double InsetY { get; }
    public double Tolerance { get; }

    public OutlineOptions(double insetX = 8, double insetY = 8, double tolerance = 2.0)
    {
        if (!Finite(insetX) || !Finite(insetY) || insetX < 0 || insetY < 0 ||
            insetX > 512 || insetY > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(insetX), "内缩量应在原图 0～512 像素之间。");
        }
        if (!Finite(tolerance) || tolerance <= 0 || tolerance > 512)
            throw new ArgumentOutOfRangeException(nameof(tolerance), "简化容差应大于 0 且不超过原图 512 像素。");

        InsetX = insetX;
        InsetY = insetY;
        Tolerance = tolerance;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
