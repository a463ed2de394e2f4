/*
 * Summarizes one polygon toolpath alignment pass by measuring the seam quality of the plan before
 * and after with the same spacing. Message reports improved over total boards, the larger of the
 * horizontal and vertical blocking figures, and the distinct cut-line counts before and after,
 * formatting the figures in invariant culture to at most three decimals.
 */
using System;
using System.Globalization;

namespace TortaRia.RecNest.Packing;

internal sealed class PolygonToolpathReport
{
    internal PolygonToolpathReport(int boards, int improved, NestingPlan before, NestingPlan after, double spacing)
    {
        Boards = boards;
        Improved = improved;
        Before = ToolpathSeamQuality.Measure(before, spacing);
        After = ToolpathSeamQuality.Measure(after, spacing);
    }

    internal int Boards { get; }
    internal int Improved { get; }
    internal ToolpathSeamQuality Before { get; }
    internal ToolpathSeamQuality After { get; }
    internal string Message => "多段线刀缝对齐：" + Improved + "/" + Boards + " 张板改善；刀缝阻挡指标 " + Math.Max(Before.Horizontal, Before.Vertical).ToString("0.###", CultureInfo.InvariantCulture) + " → " + Math.Max(After.Horizontal, After.Vertical).ToString("0.###", CultureInfo.InvariantCulture) + "；不同刀线位置 " + Before.CutLines + " → " + After.CutLines + "（越少越好，非实际刀数）。保持用板和零件数量；其余板未找到更优可行对齐，保留排布。切割顺序仍需检查。";
}
