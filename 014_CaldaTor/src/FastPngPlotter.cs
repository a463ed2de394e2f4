/*
 * Plots a window of the active drawing's current layout to a PNG file through a raster device
 * generated for the fitted output size. PlotWindow has RasterPlotConfigCache write the matching
 * device files and copies the layout's settings. It then overrides device, window and scale,
 * validates the result and drives the publish engine through a single page. Required steps run
 * through PlotStep, so the first failure logs its name and aborts with an exception.
 * BACKGROUNDPLOT is forced to 0 while plotting and restored afterwards.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CaldaTor {
    public sealed class FastPngPlotter {
        private readonly RasterPlotConfigCache _configCache = new RasterPlotConfigCache();

        public bool PlotWindow(Document document, double x1, double y1, double x2, double y2, string outputPath, string rasterHdiPath, int? maxWidth, int? maxHeight, string printerConfigDir, string plotStyleSheet) {
            // Only one plot can run at a time, so the method returns false at once while AutoCAD
            // is busy plotting.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting) {
                document.Editor.WriteMessage("\nAutoCAD is already plotting.");
                return false;
            }

            // Read before the try block so the finally block can restore the user's value even
            // when a step throws.
            object savedBackgroundPlot = Application.GetSystemVariable("BACKGROUNDPLOT");
            try {
                // A value of 0 makes the plot run in the foreground, so the engine calls below
                // finish the plot before the output file is inspected at the end.
                Application.SetSystemVariable("BACKGROUNDPLOT", 0);
                RasterPlotSize size = RasterPlotSizeCalculator.Fit(x1, y1, x2, y2, maxWidth, maxHeight);
                // Only the pc3 file name comes back, and it is used below as the device name. Its
                // media name UserDefinedRaster matches the one written into the generated files.
                string pc3Name = _configCache.Ensure(size, rasterHdiPath, printerConfigDir);
                // When the full output path has no parent folder, GetDirectoryName gives null and
                // "." is used instead.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".");

                using (Transaction transaction = document.Database.TransactionManager.StartTransaction()) {
                    ObjectId layoutId = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout);
                    Layout layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
                    using (PlotSettings settings = new PlotSettings(layout.ModelType)) {
                        // Settings start as a copy of the current layout's own settings, so
                        // anything not overridden below keeps the layout's value.
                        settings.CopyFrom(layout);
                        PlotSettingsValidator validator = PlotSettingsValidator.Current;

                        // Refresh lists before choosing device; refresh again after device/media identity changes.
                        PlotStep(document, "RefreshLists before device", () => validator.RefreshLists(settings));
                        PlotStep(document, "SetPlotConfigurationName " + pc3Name, () => validator.SetPlotConfigurationName(settings, pc3Name, "UserDefinedRaster"));
                        PlotStep(document, "RefreshLists after device", () => validator.RefreshLists(settings));

                        // Applying the style sheet is best effort: a failure is ignored and the
                        // plot keeps whatever sheet the layout had. A blank argument becomes
                        // monochrome.ctb.
                        Try(() => validator.SetCurrentStyleSheet(settings, PlotStyleSheet.Normalize(plotStyleSheet)));

                        // The given corners pass through ViewCoordinateTransform.WindowToDcs
                        // before they become the plot window area.
                        PlotWindowDcs window = ViewCoordinateTransform.WindowToDcs(document.Editor, x1, y1, x2, y2);
                        PlotStep(document, "SetPlotWindowArea", () =>
                            validator.SetPlotWindowArea(settings, new Extents2d(window.LowerLeft, window.UpperRight)));
                        // The plot type is switched to Window only after a window area has been
                        // set on the same settings.
                        PlotStep(document, "SetPlotType Window", () => validator.SetPlotType(settings, PlotType.Window));
                        PlotStep(document, "SetUseStandardScale", () => validator.SetUseStandardScale(settings, true));
                        // Scale to fit, centering and zero rotation map the whole window onto the
                        // fitted raster media.
                        PlotStep(document, "SetStdScaleType ScaleToFit", () => validator.SetStdScaleType(settings, StdScaleType.ScaleToFit));
                        PlotStep(document, "SetPlotCentered", () => validator.SetPlotCentered(settings, true));
                        PlotStep(document, "SetPlotRotation", () => validator.SetPlotRotation(settings, PlotRotation.Degrees000));
                        settings.PlotPlotStyles = true;

                        using (PlotInfo plotInfo = new PlotInfo()) {
                            plotInfo.Layout = layoutId;
                            plotInfo.OverrideSettings = settings;
                            using (PlotInfoValidator infoValidator = new PlotInfoValidator()) {
                                infoValidator.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                                // Validation runs against the override settings before any engine
                                // call, so invalid settings abort the plot before output starts.
                                PlotStep(document, "Validate PlotInfo", () => infoValidator.Validate(plotInfo));
                            }

                            using (PlotEngine engine = PlotFactory.CreatePublishEngine()) {
                                // A progress dialog is created for one sheet and kept hidden.
                                using (PlotProgressDialog progress = new PlotProgressDialog(false, 1, true)) {
                                    progress.set_PlotMsgString(PlotMessageIndex.DialogTitle, "HS Fast PNG Plot");
                                    progress.set_PlotMsgString(PlotMessageIndex.CancelJobButtonMessage, "Cancel Job");
                                    progress.OnBeginPlot();
                                    progress.IsVisible = false;

                                    // Engine calls must stay paired and in this order: plot,
                                    // document, page, graphics, then their ends in reverse.
                                    // BeginDocument with plot-to-file set sends the page to
                                    // outputPath.
                                    PlotStep(document, "BeginPlot", () => engine.BeginPlot(progress, null));
                                    PlotStep(document, "BeginDocument", () => engine.BeginDocument(plotInfo, document.Name, null, 1, true, outputPath));
                                    using (PlotPageInfo pageInfo = new PlotPageInfo()) {
                                        PlotStep(document, "BeginPage", () => engine.BeginPage(pageInfo, plotInfo, true, null));
                                        PlotStep(document, "BeginGenerateGraphics", () => engine.BeginGenerateGraphics(null));
                                        PlotStep(document, "EndGenerateGraphics", () => engine.EndGenerateGraphics(null));
                                        PlotStep(document, "EndPage", () => engine.EndPage(null));
                                    }
                                    PlotStep(document, "EndDocument", () => engine.EndDocument(null));
                                    PlotStep(document, "EndPlot", () => engine.EndPlot(null));
                                    progress.OnEndPlot();
                                }
                            }
                        }
                    }
                    // Committed only after every step has succeeded; a thrown step leaves the
                    // transaction to be disposed uncommitted.
                    transaction.Commit();
                }

                // The result is whatever RasterPlotOutputInspector.HasVisibleInk reports for the
                // written file, so a completed plot can still return false.
                return RasterPlotOutputInspector.HasVisibleInk(outputPath);
            } finally {
                Application.SetSystemVariable("BACKGROUNDPLOT", savedBackgroundPlot);
            }
        }

        /// <summary>
        /// Runs an optional step and discards any exception.
        /// </summary>
        private static void Try(Action action) {
            try { action(); } catch { }
        }

        /// <summary>
        /// Runs one required step. On failure it writes the step name and message to the editor,
        /// then rethrows them wrapped in InvalidOperationException, which ends PlotWindow.
        /// </summary>
        private static void PlotStep(Document document, string name, Action action) {
            try {
                action();
            } catch (Exception ex) {
                document.Editor.WriteMessage("\nCaldaTor step failed: " + name + ": " + ex.Message);
                throw new InvalidOperationException(name + ": " + ex.Message, ex);
            }
        }
    }
}
