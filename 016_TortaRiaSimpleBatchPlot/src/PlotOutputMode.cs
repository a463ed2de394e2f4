/*
 * Two plot output modes with fixed numeric values 0 and 1.
 */
namespace TortaRia.SimpleBatchPlot
{
    public enum PlotOutputMode
    {
        FrameBlocks = 0,
        AutoGroups = 1
    }
}
