/*
 * Holds the detection result and helpers that normalize, classify, map and label orientation
 * angles; Normalize folds angles into [0,180), and both Classify and MapToDrawing rely on it.
 */
namespace TortaRia.StoneOutline;

using System;

/// <summary>检测得到的纹路结论。</summary>
public sealed class GrainResult
{
    /// <summary>纹路角度，单位为度。</summary>
    public double AngleDegrees { get; }
    public double Confidence { get; }
    public double Coverage { get; }
    /// <summary>
    /// Detect signals "no direction" with NaN, so this is false whenever its thresholds failed.
    /// </summary>
    public bool HasDirection => !double.IsNaN(AngleDegrees);
    public GrainResult(double angleDegrees, double confidence, double coverage)
    {
        AngleDegrees = angleDegrees;
        Confidence = confidence;
        Coverage = coverage;
    }
}

/// <summary>角度归一化、分类和坐标换算。</summary>
public static class GrainDirection
{
    /// <summary>把角度归一化到 0 到 180，不把 0 和 180 判为相反方向。</summary>
    public static double Normalize(double angle) => (angle % 180 + 180) % 180;

    public static GrainKind Classify(double drawingAngle)
    {
        if (double.IsNaN(drawingAngle) || double.IsInfinity(drawingAngle))
        {
            return GrainKind.None;
        }

        // Examples: 175 → Horizontal, 95 → Vertical, 30 → RightDiagonal, 120 → LeftDiagonal; the
        // 1e-9 keeps exact 10° boundaries inside their band.
        var a = Normalize(drawingAngle);
        if (a <= 10 + 1e-9 || a >= 170 - 1e-9) return GrainKind.Horizontal;
        if (Math.Abs(a - 90) <= 10 + 1e-9) return GrainKind.Vertical;
        return a < 90 ? GrainKind.RightDiagonal : GrainKind.LeftDiagonal;
    }

    /// <summary>把图片角换算为图稿逻辑角。</summary>
    public static double MapToDrawing(
        double imageAngle,
        int width,
        int height,
        double horizontalX,
        double horizontalY,
        double verticalX,
        double verticalY)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        var radians = imageAngle * Math.PI / 180;
        var ux = Math.Cos(radians) / width;
        // Negating the sine flips the image's downward y axis, and dividing by width and height
        // expresses the direction in unit-image units before it is mixed with the two axis
        // vectors.
        var uy = -Math.Sin(radians) / height;
        var dx = ux * horizontalX + uy * verticalX;
        var dy = ux * horizontalY + uy * verticalY;
        // A near-zero mapped vector has no direction and yields NaN.
        return dx * dx + dy * dy < 1e-20 ? double.NaN : Normalize(Math.Atan2(dy, dx) * 180 / Math.PI);
    }

    /// <summary>
    /// Any other value, including None, gets the no-direction label.
    /// </summary>
    public static string Label(GrainKind kind) => kind switch
    {
        GrainKind.Horizontal => "横纹",
        GrainKind.Vertical => "竖纹",
        GrainKind.LeftDiagonal => "左斜纹",
        GrainKind.RightDiagonal => "右斜纹",
        _ => "无明显方向"
    };
}
