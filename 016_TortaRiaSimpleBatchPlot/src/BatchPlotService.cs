/*
 * Plots a list of frames from the current layout, one plot job per frame, either to a named
 * printer or to one PDF per frame. Plot turns on foreground plotting for the run and restores the
 * previous BACKGROUNDPLOT value in a finally block. It fixes every PDF path up front in frame
 * order, then plots frames in the order PlotJobOrderService returns. PlotSingle copies the current
 * layout's settings, applies device, media, window, scale, rotation and style, validates them, and
 * drives the publish engine through its begin/end sequence inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace TortaRia.SimpleBatchPlot;

public sealed class BatchPlotService
{
    /// <summary>
    /// Device used whenever the target is not paper.
    /// </summary>
    private const string PdfDevice = "DWG To PDF.pc3";

    public IReadOnlyList<string> Plot(
        Database database,
        IReadOnlyList<FrameInfo> frames,
        PlotOptions options,
        string? drawingPath,
        DateTime? printDate = null)
    {
        var jobDate = printDate ?? DateTime.Now;
        Directory.CreateDirectory(options.OutputFolder);
        var createdPaths = new List<string>();
        // With BACKGROUNDPLOT at 0 each plot finishes before PlotSingle returns, so the next job
        // does not find AutoCAD still plotting and fail the busy check in PlotSingle.
        var oldBackgroundPlot = Application.GetSystemVariable("BACKGROUNDPLOT");
        Application.SetSystemVariable("BACKGROUNDPLOT", 0);
        try
        {
            // Paths are numbered by frame index (i + 1) and built before any plotting, so file
            // names follow frame order even when the job order differs; for paper output the array
            // stays empty.
            var outputPaths = options.Target == PlotTarget.Pdf
                ? Enumerable.Range(0, frames.Count).Select(i =>
                        OutputPathService.AvoidOverwrite(
                            Path.Combine(options.OutputFolder, OutputPathService.SinglePageName(
                                options.BaseFileName, drawingPath, i + 1, options.AddDate, jobDate)),
                            options.AddDate))
                    .ToArray()
                : Array.Empty<string>();
            var jobOrder = PlotJobOrderService.Build(frames.Count, options);
            foreach (var job in jobOrder)
            {
                var frameIndex = job.FrameIndex;
                var outputPath = options.Target == PlotTarget.Pdf ? outputPaths[frameIndex] : string.Empty;
                PlotSingle(database, frames[frameIndex], options, outputPath);
            }

            // Paths are added only after every job has run; a failing job throws out of Plot and
            // no list is returned.
            createdPaths.AddRange(outputPaths);
        }
        finally
        {
            Application.SetSystemVariable("BACKGROUNDPLOT", oldBackgroundPlot);
        }

        return createdPaths;
    }

    private static void PlotSingle(Database database, FrameInfo frame, PlotOptions options, string outputPath)
    {
        // Holds the name of the step being attempted so the wrapping exception at the end reports
        // where plotting failed.
        var stage = "start";
        using var transaction = database.TransactionManager.StartTransaction();
        try
        {
            stage = "GetCurrentLayout";
            var layoutId = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout);
            var layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
            // Settings are copied into a separate PlotSettings object and passed as
            // OverrideSettings, so the layout opened for read is left unchanged.
            using var plotSettings = new PlotSettings(layout.ModelType);
            plotSettings.CopyFrom(layout);
            var validator = PlotSettingsValidator.Current;
            var device = options.Target == PlotTarget.Paper ? options.PrinterName : PdfDevice;
            stage = "SetPlotConfigurationName:" + device;
            validator.SetPlotConfigurationName(plotSettings, device, null);
            stage = "RefreshLists";
            // Refreshing after the device change makes the media list match the new device before
            // MediaNameResolver reads it.
            validator.RefreshLists(plotSettings);
            var frameOrientation = PlotOrientation.FromFrame(frame);
            var mediaName = MediaNameResolver.Resolve(
                plotSettings, options.Paper, frameOrientation.UseLandscapeMedia, options.Target == PlotTarget.Pdf);

            // For paper an unresolved media name is an error; for PDF the media copied from the
            // layout is kept.
            if (options.Target == PlotTarget.Paper && string.IsNullOrWhiteSpace(mediaName))
            {
                throw new InvalidOperationException("打印机已不支持所选纸张，请重新选择纸张。");
            }

            if (!string.IsNullOrWhiteSpace(mediaName))
            {
                stage = "SetCanonicalMediaName:" + mediaName;
                validator.SetCanonicalMediaName(plotSettings, mediaName);
            }

            // Paper orientation uses the actual paper size that the chosen media produced; PDF
            // orientation works from the media name alone.
            var plotOrientation = options.Target == PlotTarget.Paper
                ? PlotOrientation.FromFrameAndPaperSize(frame, plotSettings.PlotPaperSize.X, plotSettings.PlotPaperSize.Y)
                : PlotOrientation.FromFrameAndMedia(frame, mediaName, assumeUnknownMediaPortrait: false);
            stage = "SetPlotWindowArea:" + FormatWindow(frame);
            // The window is first widened by the margin, then mapped into display coordinates of
            // the current view.
            validator.SetPlotWindowArea(plotSettings, ToCurrentDisplayWindow(frame, options.MarginPercent));
            stage = "SetPlotType";
            validator.SetPlotType(plotSettings, PlotType.Window);
            stage = "SetScale";
            // Scale-to-fit with centering makes each window fill the page whatever its size in the
            // drawing.
            validator.SetUseStandardScale(plotSettings, true);
            validator.SetStdScaleType(plotSettings, StdScaleType.ScaleToFit);
            validator.SetPlotCentered(plotSettings, true);
            stage = "SetPlotRotation";
            validator.SetPlotRotation(plotSettings, ToPlotRotation(plotOrientation.RotationDegrees));

            if (!string.IsNullOrWhiteSpace(options.PlotStyleName))
            {
                stage = "SetCurrentStyleSheet:" + options.PlotStyleName;
                validator.SetCurrentStyleSheet(plotSettings, options.PlotStyleName);
            }

            stage = "ValidatePlotInfo";
            using var plotInfo = new PlotInfo
            {
                Layout = layoutId,
                OverrideSettings = plotSettings
            };

            using var infoValidator = new PlotInfoValidator
            {
                MediaMatchingPolicy = MatchingPolicy.MatchEnabled
            };
            infoValidator.Validate(plotInfo);

            // Checked after validation but before the engine is created, so a busy plotter stops
            // this frame before any output begins.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                throw new InvalidOperationException("AutoCAD is already plotting.");
            }

            stage = "CreatePublishEngine";
            using var engine = PlotFactory.CreatePublishEngine();
            // The progress dialog is required by BeginPlot but is kept hidden.
            using var progress = new PlotProgressDialog(false, 1, true);
            progress.set_PlotMsgString(PlotMessageIndex.DialogTitle, "HS_PP PDF Batch Plot");
            progress.OnBeginPlot();
            progress.IsVisible = false;
            stage = "BeginPlot";
            engine.BeginPlot(progress, null);
            stage = "BeginDocument";
            // The fifth argument selects plot-to-file for PDF, writing to outputPath; for paper it
            // is false and outputPath is empty.
            engine.BeginDocument(
                plotInfo,
                database.Filename,
                null,
                1,
                options.Target == PlotTarget.Pdf,
                outputPath);

            // The page steps must run in this begin/end order inside one document.
            using (var pageInfo = new PlotPageInfo())
            {
                stage = "BeginPage";
                engine.BeginPage(pageInfo, plotInfo, true, null);
                stage = "BeginGenerateGraphics";
                engine.BeginGenerateGraphics(null);
                stage = "EndGenerateGraphics";
                engine.EndGenerateGraphics(null);
                stage = "EndPage";
                engine.EndPage(null);
            }

            stage = "EndDocument";
            engine.EndDocument(null);
            stage = "EndPlot";
            engine.EndPlot(null);
            progress.OnEndPlot();
            // Commit happens only after EndPlot; an exception skips it and the transaction is
            // disposed uncommitted.
            transaction.Commit();
        }
        catch (Exception ex)
        {
            // Every failure, including the two InvalidOperationExceptions raised above, is
            // rewrapped with the stage name and keeps the original as inner exception.
            throw new InvalidOperationException($"Plot stage {stage} failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The margin is a percentage of each side's length added on both sides: a 1000 by 500 frame
    /// from (0,0) with 5 percent gives (-50,-25)-(1050,525).
    /// </summary>
    private static Extents2d ApplyMargin(FrameInfo frame, double marginPercent)
    {
        var marginX = frame.Width * marginPercent / 100.0;
        var marginY = frame.Height * marginPercent / 100.0;
        return new Extents2d(frame.MinX - marginX, frame.MinY - marginY, frame.MaxX + marginX, frame.MaxY + marginY);
    }

    /// <summary>
    /// Builds the display-to-world matrix of the current view from its direction, target and twist,
    /// inverts it, and maps the two window corners into display coordinates; Min/Max reorders them
    /// because the transform can swap them. Without an active document the world window is returned
    /// unchanged.
    /// </summary>
    private static Extents2d ToCurrentDisplayWindow(FrameInfo frame, double marginPercent)
    {
        var original = ApplyMargin(frame, marginPercent);
        var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        if (editor is null)
        {
            return original;
        }

        using var view = editor.GetCurrentView();
        var displayToWorld = Matrix3d.PlaneToWorld(view.ViewDirection);
        displayToWorld = displayToWorld.PreMultiplyBy(Matrix3d.Displacement(view.Target - Point3d.Origin));
        displayToWorld = displayToWorld.PreMultiplyBy(
            Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target));
        var worldToDisplay = displayToWorld.Inverse();

        var first = new Point3d(original.MinPoint.X, original.MinPoint.Y, 0).TransformBy(worldToDisplay);
        var second = new Point3d(original.MaxPoint.X, original.MaxPoint.Y, 0).TransformBy(worldToDisplay);
        return new Extents2d(
            Math.Min(first.X, second.X),
            Math.Min(first.Y, second.Y),
            Math.Max(first.X, second.X),
            Math.Max(first.Y, second.Y));
    }

    /// <summary>
    /// Formats the frame corners with up to three decimals in invariant culture, for the stage text
    /// only.
    /// </summary>
    private static string FormatWindow(FrameInfo frame)
    {
        return string.Format(CultureInfo.InvariantCulture,
            "({0:0.###},{1:0.###})-({2:0.###},{3:0.###})", frame.MinX, frame.MinY, frame.MaxX, frame.MaxY);
    }

    /// <summary>
    /// Only 90, 180 and 270 map to rotations; any other value, such as 0, 360 or -90, gives no
    /// rotation.
    /// </summary>
    private static PlotRotation ToPlotRotation(int degrees)
    {
        return degrees switch
        {
            90 => PlotRotation.Degrees090,
            180 => PlotRotation.Degrees180,
            270 => PlotRotation.Degrees270,
            _ => PlotRotation.Degrees000
        };
    }
}
