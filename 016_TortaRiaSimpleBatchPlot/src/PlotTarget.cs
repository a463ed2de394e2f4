/*
 * Two plot targets, PDF or paper, with fixed values 0 and 1.
 */
namespace TortaRia.SimpleBatchPlot
{
    public enum PlotTarget
    {
        Pdf = 0,
        Paper = 1
    }
}
