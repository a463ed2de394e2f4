// Stand-in for AutoCAD: Autodesk.AutoCAD.PlottingServices.
namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState
    {
        NotPlotting = 0,
        ForegroundPlotting = 1,
        BackgroundPlotting = 2,
    }
}
