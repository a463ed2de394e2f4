/*
 * Asks the plot settings validator for the media names the current plot device offers for these
 * settings, then lets MediaNameSelector pick one for the requested paper and orientation.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Linq;

namespace TortaRia.SimpleBatchPlot
{
    public static class MediaNameResolver
    {
        public static string Resolve(PlotSettings settings, PaperSizeSpec paper, bool landscape, bool preferFullBleed)
        {
            var validator = PlotSettingsValidator.Current;
            string[] canonicalNames = validator.GetCanonicalMediaNameList(settings)
                .Cast<string>()
                .ToArray();
            return MediaNameSelector.Choose(canonicalNames, paper, landscape, preferFullBleed);
        }
    }
}
