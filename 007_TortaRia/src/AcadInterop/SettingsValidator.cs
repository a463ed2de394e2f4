/*
 * Checks a fully built NestingSettings object against range and enum rules and returns the first
 * broken rule as a message for the user. SettingsFormMapper.TryToSettings calls it after every
 * text field has parsed, and drops the settings when it fails.
 */
using System;
using TortaRia.RecNest;
using TortaRia.RecNest.Packing;

namespace AcadInterop;

/// <summary>Validates a complete set of nesting settings.</summary>
internal static class SettingsValidator
{
    /// <summary>
    /// The groups are tested in order and only the first failing group sets error. For example, a
    /// zero plate width together with a 31% loss reports just the plate size.
    /// </summary>
    public static bool Validate(NestingSettings settings, out string error)
    {
        if (!IsPositive(settings.PlateLength) || !IsPositive(settings.PlateWidth)) { error = "板长和板宽必须为正数。"; }
        else if (!IsNonNegative(settings.PartSpacing) || !IsNonNegative(settings.ProcessEdge) || !IsNonNegative(settings.XBoardSpacing) ||
                 !IsNonNegative(settings.YBoardSpacing) || !IsNonNegative(settings.GroupDistance) || !IsNonNegative(settings.MinimumRemnantAreaSquareMeters))
        { error = "间距、工艺边、组间距以及补偿面积必须为非负数。"; }
        else if (settings.ToolpathLossPercent < 0 || settings.ToolpathLossPercent > 30)
        { error = "路径损耗补偿必须在 0%–30% 范围内。"; }
        else if (settings.ColumnCount < 1 || settings.Multiplier < 1)
        { error = "列数和倍数必须为正整数。"; }
        else if (string.IsNullOrEmpty(settings.QuantitySeparator))
        { error = "数量识别分隔符不能为空。"; }
        else if (!Enum.IsDefined(typeof(PartOrdering), settings.Ordering) ||
                 !Enum.IsDefined(typeof(PackingMode), settings.Mode) ||
                 !Enum.IsDefined(typeof(PartSourceMode), settings.PartSource))
        { error = "排序、模式或零件来源的值无效。"; }
        else { error = null; return true; }
        return false;
    }

    /// <summary>
    /// Both helpers reject NaN and infinities; without the explicit checks, positive infinity would
    /// pass value &gt; 0.
    /// </summary>
    private static bool IsPositive(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    private static bool IsNonNegative(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
}
