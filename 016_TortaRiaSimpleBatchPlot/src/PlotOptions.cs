/*
 * Holds the immutable settings for a plot run. The constructor normalises every input once, so
 * consumers read values that are already clamped or defaulted and need not validate them again.
 */
using System;
using System.Linq;

namespace TortaRia.SimpleBatchPlot
{
    public sealed class PlotOptions
    {
        public PlotOptions(
            PlotOutputMode outputMode,
            PlotTarget target,
            double groupGap,
            PaperSizeSpec paper,
            string plotStyleName,
            double marginPercent,
            bool mergePdf,
            string baseFileName,
            string printerName,
            int printCopies,
            OutputFolderMode outputFolderMode,
            string outputFolder,
            bool openOutputFolder,
            bool openPdfFile,
            bool addDate = false)
        {
            OutputMode = outputMode;
            Target = target;
            // Gap normalisation is delegated to AutoGroupService.NormalizeGap, and its rules live
            // there.
            GroupGap = AutoGroupService.NormalizeGap(groupGap);
            Paper = paper;
            PlotStyleName = plotStyleName ?? string.Empty;
            // The margin is forced to 0 for paper output. Other targets clamp it to 0..20, so 35
            // becomes 20 and -5 becomes 0.
            MarginPercent = target == PlotTarget.Paper ? 0 : System.Math.Min(20, System.Math.Max(0, marginPercent));
            MergePdf = mergePdf;
            // A blank or whitespace-only name is stored as empty. Any other name is passed through
            // OutputPathService.MakeSafeFileStem.
            BaseFileName = string.IsNullOrWhiteSpace(baseFileName)
                ? string.Empty
                : OutputPathService.MakeSafeFileStem(baseFileName);
            PrinterName = printerName ?? string.Empty;
            // Copies are clamped to 1..99, so 0 becomes 1 and 150 becomes 99. PlotJobOrderService
            // reads this value only for paper targets.
            PrintCopies = System.Math.Min(99, System.Math.Max(1, printCopies));
            OutputFolderMode = outputFolderMode;
            // A blank folder falls back to the current user's desktop directory.
            OutputFolder = string.IsNullOrWhiteSpace(outputFolder)
                ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory)
                : outputFolder;
            OpenOutputFolder = openOutputFolder;
            OpenPdfFile = openPdfFile;
            AddDate = addDate;
        }

        public PlotOutputMode OutputMode { get; }

        public PlotTarget Target { get; }

        public double GroupGap { get; }

        public PaperSizeSpec Paper { get; }

        public string PlotStyleName { get; }

        public double MarginPercent { get; }

        public bool MergePdf { get; }

        public string BaseFileName { get; }

        public string PrinterName { get; }

        public int PrintCopies { get; }

        public OutputFolderMode OutputFolderMode { get; }

        public string OutputFolder { get; }

        public bool OpenOutputFolder { get; }

        public bool OpenPdfFile { get; }

        public bool AddDate { get; }
    }
}
