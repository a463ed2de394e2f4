/*
 * Lists the paper sizes a named plot device offers. A temporary PlotSettings object is pointed at
 * the device and its lists are refreshed. Each distinct canonical media name is then paired with
 * its localized name to build a PaperSizeSpec.
 */
namespace TortaRia.SimpleBatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;

    public static class PrinterPaperProvider
    {
        public static IReadOnlyList<PaperSizeSpec> GetPapers(string printerName)
        {
            // A blank device name returns an empty list without creating any AutoCAD objects.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return Array.Empty<PaperSizeSpec>();
            }

            // The settings object only carries state for the validator, and it is disposed when
            // the block ends.
            using (var settings = new PlotSettings(true))
            {
                var validator = PlotSettingsValidator.Current;
                validator.SetPlotConfigurationName(settings, printerName, null);
                // Refreshing after the device is set means the media list read next belongs to
                // that device.
                validator.RefreshLists(settings);

                // ToArray runs the query inside the using block, before the settings object it
                // reads is disposed.
                return validator.GetCanonicalMediaNameList(settings)
                    .Cast<string>()
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(name => PaperSizeSpec.FromPrinter(validator.GetLocaleMediaName(settings, name), name))
                    .ToArray();
            }
        }
    }
}
