/*
 * Computes a pixel size for a raster plot that keeps the aspect ratio of the plot window and fits
 * inside a width and height limit. The limit defaults to 3000 by 1500.
 */
using System;

namespace CaldaTor;

public struct RasterPlotSize
{
    public RasterPlotSize(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
}

public static class RasterPlotSizeCalculator
{
    public static RasterPlotSize Fit(double x1, double y1, double x2, double y2, int? maxWidth, int? maxHeight)
    {
        var dcsWidth = Math.Abs(x2 - x1);
        var dcsHeight = Math.Abs(y2 - y1);
        if (dcsWidth <= 1e-8 || dcsHeight <= 1e-8)
            throw new ArgumentOutOfRangeException(nameof(x2), "Plot window is too small.");

        var limitWidth = maxWidth.GetValueOrDefault(3000);
        var limitHeight = maxHeight.GetValueOrDefault(1500);
        // Zero or negative limits fall back to the same defaults as a null limit.
        if (limitWidth <= 0)
            limitWidth = 3000;
        if (limitHeight <= 0)
            limitHeight = 1500;

        var limitRatio = limitHeight / (double)limitWidth;
        var drawingRatio = dcsHeight / dcsWidth;
        // When the limit box is flatter than the drawing, height binds. A 100x100 window (ratio 1)
        // against 3000x1500 gives 1500x1500. Otherwise width binds, so a 200x50 window gives
        // 3000x750.
        if (limitRatio < drawingRatio)
            return new RasterPlotSize(Math.Max(1, (int)(limitHeight / drawingRatio)), limitHeight);
        return new RasterPlotSize(limitWidth, Math.Max(1, (int)(limitWidth * drawingRatio)));
    }
}
