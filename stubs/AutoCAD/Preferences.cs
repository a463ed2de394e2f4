// Stand-in for AutoCAD: the application's preferences (its COM object, AcadPreferences), with the
// Files preferences that name the stand-in's own folders.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        public static object Preferences => new Interop.AcadPreferences();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Interop
{
    public sealed class AcadPreferences
    {
        public AcadPreferencesFiles Files => new AcadPreferencesFiles();
    }

    public sealed class AcadPreferencesFiles
    {
        /// <summary>The plot style table search path: the stand-in's Plot Styles folder.</summary>
        public string PrinterStyleSheetPath => AcadHost.StandInFolders.PlotStyles;
    }
}
