/*
 * Computes vertical guide offsets and padding for a result board's outline, all as multiples of a
 * stroke unit taken from the outline width. StrokeUnit is the one shared base and throws on a null
 * region. For example, an outline width of 800 gives a unit of 20, padding of 100, an inner top of
 * OutlineY − 30, an inner bottom of OutlineY − 64, an outer top of OutlineY − 112.5 and an outer
 * bottom of OutlineY + OutlineHeight + 50.
 */
using System;
using App.Strings;
using TortaRia.RecNest.Cad;

namespace AcadInterop;

/// <summary>
/// Derives guide-band offsets from a result board's outline; the stroke unit is
/// one fortieth of the outline width.
/// </summary>
internal static class OutlineMetrics
{
    internal const double PaddingFactor = 5.0;

    internal static double StrokeUnit(ResultBoardRegion region)
    {
        if (region == null)
            throw new ArgumentNullException(StringTable.GetString491());
        return region.OutlineWidth / 40.0;
    }

    internal static double InnerTopY(ResultBoardRegion region)
        => region.OutlineY - StrokeUnit(region) * 1.5;

    internal static double InnerBottomY(ResultBoardRegion region)
        => region.OutlineY - StrokeUnit(region) * 3.2;

    internal static double PaddingSize(ResultBoardRegion region)
        => StrokeUnit(region) * PaddingFactor;

    internal static double OuterBottomY(ResultBoardRegion region)
        => region.OutlineY + region.OutlineHeight + PaddingSize(region) * 0.5;

    internal static double OuterTopY(ResultBoardRegion region)
        => region.OutlineY - StrokeUnit(region) * 5.625;
}
