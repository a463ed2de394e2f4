// Stand-in for AutoCAD: plotting. Layouts and plot settings with their validator
// (Autodesk.AutoCAD.DatabaseServices), and the plot engine of Autodesk.AutoCAD.PlottingServices.
// The devices are the .pc3 files of the stand-in's Plotters folder (a raster driver writes a PNG of
// the pc3's pixel size, "DWG To PDF" a PDF page of the media's size) and the printers of the system
// (their pages go as a PDF into the stand-in's Spool folder). The engine draws what the plot window
// holds, in black on white (AcadHost.PlotPage).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public enum PlotType
    {
        Display = 0,
        Window = 4,
    }

    public enum StdScaleType
    {
        ScaleToFit = 0,
        StdScale1To1 = 16,
    }

    public enum PlotRotation
    {
        Degrees000 = 0,
        Degrees090 = 1,
        Degrees180 = 2,
        Degrees270 = 3,
    }

    /// <summary>How a layout goes to a device: device, media, window, scale, rotation, style sheet.</summary>
    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }

        public bool ModelType { get; private set; }
        internal string PlotConfigurationName { get; set; } = AcadHost.PlotDevice.NoneName;
        internal string CanonicalMediaName { get; set; } = string.Empty;
        internal string CurrentStyleSheet { get; set; } = string.Empty;
        internal Extents2d PlotWindowArea { get; set; }
        internal PlotType PlotType { get; set; } = PlotType.Display;
        internal bool UseStandardScale { get; set; }
        internal StdScaleType StdScaleType { get; set; } = StdScaleType.ScaleToFit;
        internal bool PlotCentered { get; set; }
        internal PlotRotation PlotRotation { get; set; }
        public bool PlotPlotStyles { get; set; } = true;

        /// <summary>The media's width and height: millimetres for sheets, pixels for a raster device.</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                AcadHost.PlotMedia media = AcadHost.PlotDevice.Find(PlotConfigurationName)?.FindMedia(CanonicalMediaName);
                return media == null ? new Point2d(0, 0) : new Point2d(media.Width, media.Height);
            }
        }

        public void CopyFrom(DBObject otherObject)
        {
            var other = (PlotSettings)otherObject;
            ModelType = other.ModelType;
            PlotConfigurationName = other.PlotConfigurationName;
            CanonicalMediaName = other.CanonicalMediaName;
            CurrentStyleSheet = other.CurrentStyleSheet;
            PlotWindowArea = other.PlotWindowArea;
            PlotType = other.PlotType;
            UseStandardScale = other.UseStandardScale;
            StdScaleType = other.StdScaleType;
            PlotCentered = other.PlotCentered;
            PlotRotation = other.PlotRotation;
            PlotPlotStyles = other.PlotPlotStyles;
        }
    }

    /// <summary>A layout and its plot settings. The stand-in has the Model layout, which shows model space.</summary>
    public sealed class Layout : PlotSettings
    {
        internal Layout() : base(true) { }
    }

    public sealed class LayoutManager
    {
        private LayoutManager() { }

        public static LayoutManager Current { get; } = new LayoutManager();

        /// <summary>The command line works in model space (TILEMODE 1).</summary>
        public string CurrentLayout => "Model";

        public ObjectId GetLayoutId(string name) =>
            string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase)
                ? AcadHost.CommandLine.Current.Database.ModelLayoutId()
                : ObjectId.Null;
    }

    public sealed partial class Database
    {
        private ObjectId modelLayoutId;

        /// <summary>The Model layout, made when first asked for (again, if a transaction took it back).</summary>
        internal ObjectId ModelLayoutId()
        {
            if (!modelLayoutId.IsValid) modelLayoutId = AddObject(new Layout(), NamedObjectsDictionaryId);
            return modelLayoutId;
        }
    }

    /// <summary>Sets plot settings, checking each device, media and style sheet against the lists.</summary>
    public sealed class PlotSettingsValidator
    {
        private PlotSettingsValidator() { }

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>Reads the device list again (the Plotters folder and the system's printers) on its next use.</summary>
        public void RefreshLists(PlotSettings plotSettings) => AcadHost.PlotDevice.Refresh();

        public StringCollection GetPlotStyleSheetList() => Collection(AcadHost.StandInFolders.PlotStyleSheets());

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSettings) =>
            Collection(Device(plotSettings.PlotConfigurationName).Media.Select(m => m.Name));

        /// <summary>The name shown to the user: the canonical name with spaces for its underscores.</summary>
        public string GetLocaleMediaName(PlotSettings plotSettings, string canonicalName) =>
            (Device(plotSettings.PlotConfigurationName).FindMedia(canonicalName) ?? throw Invalid("media " + canonicalName)).Name.Replace('_', ' ');

        /// <summary>A null media keeps the current one where the device has it, else takes the device's first.</summary>
        public void SetPlotConfigurationName(PlotSettings plotSettings, string plotDeviceName, string mediaName)
        {
            AcadHost.PlotDevice device = Device(plotDeviceName);
            AcadHost.PlotMedia media = mediaName == null
                ? device.FindMedia(plotSettings.CanonicalMediaName) ?? device.Media.FirstOrDefault()
                : device.FindMedia(mediaName) ?? throw Invalid("media " + mediaName + " of " + device.Name);
            plotSettings.PlotConfigurationName = device.Name;
            plotSettings.CanonicalMediaName = media?.Name ?? string.Empty;
        }

        public void SetCanonicalMediaName(PlotSettings plotSettings, string mediaName) =>
            plotSettings.CanonicalMediaName = (Device(plotSettings.PlotConfigurationName).FindMedia(mediaName) ?? throw Invalid("media " + mediaName)).Name;

        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName) =>
            plotSettings.CurrentStyleSheet = AcadHost.StandInFolders.PlotStyleSheets().FirstOrDefault(s => string.Equals(s, styleSheetName, StringComparison.OrdinalIgnoreCase))
                ?? throw Invalid("style sheet " + styleSheetName);

        public void SetPlotWindowArea(PlotSettings plotSettings, Extents2d newWindow) => plotSettings.PlotWindowArea = newWindow;
        public void SetPlotType(PlotSettings plotSettings, PlotType plotType) => plotSettings.PlotType = plotType;
        public void SetUseStandardScale(PlotSettings plotSettings, bool useStandard) => plotSettings.UseStandardScale = useStandard;
        public void SetStdScaleType(PlotSettings plotSettings, StdScaleType scaleType) => plotSettings.StdScaleType = scaleType;
        public void SetPlotCentered(PlotSettings plotSettings, bool isCentered) => plotSettings.PlotCentered = isCentered;
        public void SetPlotRotation(PlotSettings plotSettings, PlotRotation rotationType) => plotSettings.PlotRotation = rotationType;

        private static AcadHost.PlotDevice Device(string name) => AcadHost.PlotDevice.Find(name) ?? throw Invalid("device " + name);

        private static Runtime.Exception Invalid(string what) => new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: " + what);

        private static StringCollection Collection(IEnumerable<string> items)
        {
            var collection = new StringCollection();
            foreach (string item in items) collection.Add(item);
            return collection;
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    using Autodesk.AutoCAD.DatabaseServices;

    public enum ProcessPlotState
    {
        NotPlotting = 0,
        ForegroundPlotting = 1,
    }

    public enum MatchingPolicy
    {
        MatchDisabled = 1,
        MatchEnabled = 2,
    }

    public enum PlotMessageIndex
    {
        DialogTitle = 0,
        CancelJobButtonMessage = 1,
    }

    /// <summary>What to plot: a layout, and settings that override the layout's own.</summary>
    public sealed class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        internal PlotSettings ValidatedSettings { get; set; }
        internal bool IsValidated => ValidatedSettings != null;
        public void Dispose() { }
    }

    public sealed class PlotInfoValidator : IDisposable
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchDisabled;

        /// <summary>The settings to plot must name a device that can plot and media it has.</summary>
        public void Validate(PlotInfo info)
        {
            var layout = (PlotSettings)info.Layout.Database?.Lookup(info.Layout) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: no layout");
            PlotSettings source = info.OverrideSettings ?? layout;
            AcadHost.PlotDevice device = AcadHost.PlotDevice.Find(source.PlotConfigurationName);
            if (device == null || device.FindMedia(source.CanonicalMediaName) == null)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: " + source.PlotConfigurationName + " cannot plot " + source.CanonicalMediaName);
            var validated = new PlotSettings(source.ModelType);
            validated.CopyFrom(source);
            info.ValidatedSettings = validated;
        }

        public void Dispose() { }
    }

    public sealed class PlotPageInfo : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>The plot progress window; the command line shows none, so it only keeps its texts.</summary>
    public sealed class PlotProgressDialog : IDisposable
    {
        private readonly Dictionary<PlotMessageIndex, string> messages = new Dictionary<PlotMessageIndex, string>();

        public PlotProgressDialog(bool isPreview, int numberOfSheets, bool showCancelSheetButton) { }

        public bool IsVisible { get; set; } = true;

        public void set_PlotMsgString(PlotMessageIndex index, string message) => messages[index] = message;

        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void Dispose() { }
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; } = ProcessPlotState.NotPlotting;

        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }

    /// <summary>
    /// Plots documents of pages, each call in its turn: BeginPlot, BeginDocument, then for each page
    /// BeginPage, BeginGenerateGraphics (the page is drawn), EndGenerateGraphics, EndPage, then
    /// EndDocument (the file is written) and EndPlot.
    /// </summary>
    public sealed class PlotEngine : IDisposable
    {
        private enum Step { New, Plot, Document, Page, Graphics, GraphicsDone, PageDone, DocumentDone, Done }

        private Step step = Step.New;
        private PlotInfo documentInfo;
        private bool plotToFile;
        private string fileName;
        private string documentName;
        private readonly List<AcadHost.PlotPage> pages = new List<AcadHost.PlotPage>();
        private PlotInfo pageInfo;

        internal PlotEngine() { }

        private void Advance(Step from, Step to)
        {
            if (step != from) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidPlotState: " + to + " after " + step);
            step = to;
        }

        public void BeginPlot(PlotProgressDialog plotProgress, object parameters)
        {
            Advance(Step.New, Step.Plot);
            PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!plotInfo.IsValidated) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidPlotInfo: the plot info is not validated");
            if (plotToFile && string.IsNullOrWhiteSpace(fileName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: no file name to plot to");
            Advance(Step.Plot, Step.Document);
            documentInfo = plotInfo;
            this.documentName = documentName;
            this.plotToFile = plotToFile;
            this.fileName = fileName;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            if (!plotInfo.IsValidated) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidPlotInfo: the plot info is not validated");
            Advance(pages.Count == 0 ? Step.Document : Step.PageDone, Step.Page);
            this.pageInfo = plotInfo;
        }

        public void BeginGenerateGraphics(object parameters)
        {
            Advance(Step.Page, Step.Graphics);
            pages.Add(AcadHost.PlotPage.Compose(pageInfo.Layout.Database, pageInfo.ValidatedSettings));
        }

        public void EndGenerateGraphics(object parameters) => Advance(Step.Graphics, Step.GraphicsDone);

        public void EndPage(object parameters) => Advance(Step.GraphicsDone, Step.PageDone);

        public void EndDocument(object parameters)
        {
            Advance(Step.PageDone, Step.DocumentDone);
            AcadHost.PlotDevice device = AcadHost.PlotDevice.Find(documentInfo.ValidatedSettings.PlotConfigurationName);
            string path = plotToFile ? fileName : AcadHost.StandInFolders.NextSpoolFile(device.Name, documentName);
            if (device.Kind == AcadHost.PlotDeviceKind.Raster) AcadHost.PlotFiles.WritePng(pages[pages.Count - 1], path);
            else AcadHost.PlotFiles.WritePdf(pages, path);
        }

        public void EndPlot(object parameters)
        {
            Advance(Step.DocumentDone, Step.Done);
            PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        }

        public void Dispose()
        {
            if (step != Step.New) PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
            step = Step.Done;
        }
    }
}

namespace AcadHost
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal enum PlotDeviceKind { None, Raster, Pdf, Printer }

    /// <summary>A sheet a device offers: its canonical name and size (mm, or pixels for a raster device).</summary>
    internal sealed class PlotMedia
    {
        internal PlotMedia(string name, double width, double height)
        {
            Name = name;
            Width = width;
            Height = height;
        }

        internal string Name { get; }
        internal double Width { get; }
        internal double Height { get; }
    }

    /// <summary>A plot device: None, a .pc3 of the Plotters folder, or a printer of the system.</summary>
    internal sealed class PlotDevice
    {
        internal const string NoneName = "None";

        private PlotDevice(string name, PlotDeviceKind kind, IEnumerable<PlotMedia> media)
        {
            Name = name;
            Kind = kind;
            Media = media.ToList();
        }

        internal string Name { get; }
        internal PlotDeviceKind Kind { get; }
        internal IReadOnlyList<PlotMedia> Media { get; }

        internal PlotMedia FindMedia(string name) =>
            Media.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        internal static PlotDevice Find(string name) =>
            All().FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        private static List<PlotDevice> devices;
        private static CommandLine devicesSession;

        internal static void Refresh() => devices = null;

        /// <summary>The devices as last read in this session; read when first asked for, and again after Refresh.</summary>
        internal static IReadOnlyList<PlotDevice> All()
        {
            if (devices == null || devicesSession != CommandLine.Current)
            {
                devices = Read().ToList();
                devicesSession = CommandLine.Current;
            }
            return devices;
        }

        private static IEnumerable<PlotDevice> Read()
        {
            yield return new PlotDevice(NoneName, PlotDeviceKind.None, Enumerable.Empty<PlotMedia>());
            string folder = StandInFolders.Plotters;
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.pc3").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    yield return FromPc3(file);
                }
            }
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                yield return new PlotDevice(printer, PlotDeviceKind.Printer, IsoSheets.Select(s => new PlotMedia(s.name, s.width, s.height)));
            }
        }

        /// <summary>The ISO A sheets, shortest side first; a printer of the system offers them upright.</summary>
        private static readonly (string name, double width, double height)[] IsoSheets =
        {
            ("A4", 210, 297), ("A3", 297, 420), ("A2", 420, 594), ("A1", 594, 841), ("A0", 841, 1189),
        };

        /// <summary>
        /// A pc3 names its driver (driver_pathname): a raster*.hdi writes PNG files of the pc3's one
        /// media (its size{ name } and media_bounds{ urx, ury }, in pixels); pdfplot*.hdi writes PDF
        /// pages of the ISO sheets, each upright and lying, also full bleed.
        /// </summary>
        private static PlotDevice FromPc3(string file)
        {
            string text = File.ReadAllText(file);
            string name = Path.GetFileName(file);
            string driver = Path.GetFileName(Field(text, @"driver_pathname=""([^\r\n]*)").Replace('\\', '/')).ToLowerInvariant();
            if (driver.StartsWith("raster", StringComparison.Ordinal) && driver.EndsWith(".hdi", StringComparison.Ordinal))
            {
                string mediaName = Field(text, @"size\{\s*name=""([^\r\n]*)");
                Match bounds = Regex.Match(text, @"media_bounds\{\s*urx=([0-9.]+)\s*ury=([0-9.]+)");
                var media = new List<PlotMedia>();
                if (mediaName.Length > 0 && bounds.Success)
                {
                    media.Add(new PlotMedia(mediaName, double.Parse(bounds.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(bounds.Groups[2].Value, CultureInfo.InvariantCulture)));
                }
                return new PlotDevice(name, PlotDeviceKind.Raster, media);
            }
            if (driver.StartsWith("pdfplot", StringComparison.Ordinal))
            {
                var media = new List<PlotMedia>();
                foreach (var sheet in IsoSheets)
                {
                    foreach (string prefix in new[] { "ISO_full_bleed_", "ISO_" })
                    {
                        media.Add(PdfSheet(prefix + sheet.name, sheet.height, sheet.width));
                        media.Add(PdfSheet(prefix + sheet.name, sheet.width, sheet.height));
                    }
                }
                return new PlotDevice(name, PlotDeviceKind.Pdf, media);
            }
            return new PlotDevice(name, PlotDeviceKind.None, Enumerable.Empty<PlotMedia>());
        }

        private static PlotMedia PdfSheet(string prefix, double width, double height) =>
            new PlotMedia(string.Format(CultureInfo.InvariantCulture, "{0}_({1:0.00}_x_{2:0.00}_MM)", prefix, width, height), width, height);

        private static string Field(string text, string pattern)
        {
            Match match = Regex.Match(text, pattern);
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }
    }
}
