/*
 * Holds one immutable set of batch plot options and maps it to and from registry values. The
 * constructor clamps or fills every field, so an instance built from defaults, read from the
 * registry or made by a caller carries in-range values. Read pulls each value from a key and falls
 * back to the matching default when the value is missing or of the wrong kind. Write stores enums
 * and flags as DWORDs and numbers as invariant-culture strings, which is the form the readers
 * expect. The static Load and Save go through HsPpProfileStore and act on the active profile.
 */
using System;

using Microsoft.Win32;

using System.Globalization;

namespace TortaRia.SimpleBatchPlot
{
    public sealed class HsPpSettings
    {
        /// <summary>
        /// Per-user root key shared with HsPpProfileStore, which also uses it as its default path.
        /// </summary>
        public const string RegistryPath = @"Software\SelraVex\HS_PP";
        public const string OutputModeValueName = "OutputMode";
        public const string GroupGapValueName = "GroupGap";
        public const string TargetValueName = "Target";
        public const string PaperNameValueName = "PaperName";
        public const string PlotStyleValueName = "PlotStyle";
        public const string MarginPercentValueName = "MarginPercent";
        public const string MergePdfValueName = "MergePdf";
        public const string BaseFileNameValueName = "BaseFileName";
        public const string AddDateValueName = "AddDate";
        public const string PrinterNameValueName = "PrinterName";
        public const string PrintCopiesValueName = "PrintCopies";
        public const string OutputFolderModeValueName = "OutputFolderMode";
        public const string OutputFolderValueName = "OutputFolder";
        public const string OpenOutputFolderValueName = "OpenOutputFolder";
        public const string OpenPdfFileValueName = "OpenPdfFile";

        public HsPpSettings(
            PlotOutputMode outputMode,
            PlotTarget target,
            double groupGap,
            string paperName,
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
            // The gap is passed through AutoGroupService.NormalizeGap, so the stored value is
            // whatever that method returns, not necessarily the raw input.
            GroupGap = AutoGroupService.NormalizeGap(groupGap);
            // A blank paper name becomes the default paper's name.
            PaperName = string.IsNullOrWhiteSpace(paperName) ? PaperSizeSpec.Default.Name : paperName;
            PlotStyleName = plotStyleName ?? string.Empty;
            // Margin is clamped to 0..20, so -5 becomes 0 and 35 becomes 20.
            MarginPercent = Math.Min(20, Math.Max(0, marginPercent));
            MergePdf = mergePdf;
            BaseFileName = baseFileName ?? string.Empty;
            PrinterName = printerName ?? string.Empty;
            // Copies are clamped to 1..99, so 0 becomes 1 and 150 becomes 99.
            PrintCopies = Math.Min(99, Math.Max(1, printCopies));
            OutputFolderMode = outputFolderMode;
            OutputFolder = outputFolder ?? string.Empty;
            OpenOutputFolder = openOutputFolder;
            OpenPdfFile = openPdfFile;
            AddDate = addDate;
        }

        public PlotOutputMode OutputMode { get; }
        public PlotTarget Target { get; }
        public double GroupGap { get; }
        public string PaperName { get; }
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

        /// <summary>
        /// This is a computed property, so each access builds a new instance. Read reaches it once
        /// for each field that takes a default from it.
        /// </summary>
        public static HsPpSettings Default => new HsPpSettings(
            PlotOutputMode.FrameBlocks,
            PlotTarget.Pdf,
            AutoGroupService.DefaultGap,
            PaperSizeSpec.Default.Name,
            PlotStyleSelector.DefaultPlotStyle,
            0.1,
            mergePdf: true,
            string.Empty,
            printerName: string.Empty,
            printCopies: 1,
            OutputFolderMode.DrawingPdfFolder,
            string.Empty,
            openOutputFolder: true,
            openPdfFile: false,
            addDate: false);

        public static HsPpSettings Load()
        {
            // Loads whichever profile ActiveProfile names, which is profile 1 when none is
            // recorded.
            var store = new HsPpProfileStore(RegistryPath);
            return store.Load(store.ActiveProfile);
        }

        internal static HsPpSettings Read(RegistryKey key, bool includeFileName = true)
        {
            return new HsPpSettings(
                ReadMode(key, OutputModeValueName, Default.OutputMode),
                ReadTarget(key, TargetValueName, Default.Target),
                ReadDouble(key, GroupGapValueName, Default.GroupGap),
                ReadString(key, PaperNameValueName, Default.PaperName),
                ReadString(key, PlotStyleValueName, Default.PlotStyleName),
                ReadDouble(key, MarginPercentValueName, Default.MarginPercent),
                ReadBool(key, MergePdfValueName, Default.MergePdf),
                includeFileName ? ReadString(key, BaseFileNameValueName, string.Empty) : string.Empty,
                ReadString(key, PrinterNameValueName, Default.PrinterName),
                ReadInt(key, PrintCopiesValueName, Default.PrintCopies),
                ReadOutputFolderMode(key, OutputFolderModeValueName, Default.OutputFolderMode),
                ReadString(key, OutputFolderValueName, Default.OutputFolder),
                ReadBool(key, OpenOutputFolderValueName, Default.OpenOutputFolder),
                ReadBool(key, OpenPdfFileValueName, Default.OpenPdfFile),
                ReadBool(key, AddDateValueName, false));
        }

        public static void Save(HsPpSettings settings)
        {
            var store = new HsPpProfileStore(RegistryPath);
            // Overwrites the active profile. HsPpProfileStore.Save then sets ActiveProfile again
            // to that same number.
            store.Save(store.ActiveProfile, settings);
        }

        internal static void Write(RegistryKey key, HsPpSettings settings)
        {
            key.SetValue(OutputModeValueName, (int)settings.OutputMode, RegistryValueKind.DWord);
            key.SetValue(TargetValueName, (int)settings.Target, RegistryValueKind.DWord);
            // Doubles are stored as invariant-culture strings, so a decimal comma from the user's
            // locale never reaches the registry. ReadDouble parses them with the same culture.
            key.SetValue(GroupGapValueName, settings.GroupGap.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            key.SetValue(PaperNameValueName, settings.PaperName, RegistryValueKind.String);
            key.SetValue(PlotStyleValueName, settings.PlotStyleName, RegistryValueKind.String);
            key.SetValue(MarginPercentValueName, settings.MarginPercent.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            // Flags are written as DWORD 1 or 0, and ReadBool treats any non-zero integer as true.
            key.SetValue(MergePdfValueName, settings.MergePdf ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(BaseFileNameValueName, settings.BaseFileName, RegistryValueKind.String);
            key.SetValue(AddDateValueName, settings.AddDate ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(PrinterNameValueName, settings.PrinterName, RegistryValueKind.String);
            key.SetValue(PrintCopiesValueName, settings.PrintCopies, RegistryValueKind.DWord);
            key.SetValue(OutputFolderModeValueName, (int)settings.OutputFolderMode, RegistryValueKind.DWord);
            key.SetValue(OutputFolderValueName, settings.OutputFolder, RegistryValueKind.String);
            key.SetValue(OpenOutputFolderValueName, settings.OpenOutputFolder ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(OpenPdfFileValueName, settings.OpenPdfFile ? 1 : 0, RegistryValueKind.DWord);
        }

        private static PlotOutputMode ReadMode(RegistryKey key, string name, PlotOutputMode defaultValue)
        {
            object value = key.GetValue(name);
            // Only DWORD values that match a defined enum member are accepted, so a stored 99 or a
            // string falls back to the default.
            return value is int number && Enum.IsDefined(typeof(PlotOutputMode), number)
                ? (PlotOutputMode)number
                : defaultValue;
        }

        private static PlotTarget ReadTarget(RegistryKey key, string name, PlotTarget defaultValue)
        {
            object value = key.GetValue(name);
            return value is int number && Enum.IsDefined(typeof(PlotTarget), number)
                ? (PlotTarget)number
                : defaultValue;
        }

        private static OutputFolderMode ReadOutputFolderMode(RegistryKey key, string name, OutputFolderMode defaultValue)
        {
            object value = key.GetValue(name);
            return value is int number && Enum.IsDefined(typeof(OutputFolderMode), number)
                ? (OutputFolderMode)number
                : defaultValue;
        }

        private static bool ReadBool(RegistryKey key, string name, bool defaultValue)
        {
            // A flag stored as a string rather than a DWORD is ignored, and the default is used.
            return key.GetValue(name) is int value ? value != 0 : defaultValue;
        }

        private static double ReadDouble(RegistryKey key, string name, double defaultValue)
        {
            // A missing value converts to an empty string, which fails to parse and returns the
            // default. A DWORD converts to its digits and parses normally.
            return double.TryParse(
                Convert.ToString(key.GetValue(name), CultureInfo.InvariantCulture),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value)
                ? value
                : defaultValue;
        }

        private static int ReadInt(RegistryKey key, string name, int defaultValue)
        {
            object value = key.GetValue(name);
            // A DWORD is taken as it is, and the constructor then clamps the copy count to 1..99.
            if (value is int number)
            {
                return number;
            }

            // A string such as "3" is also accepted, and anything that cannot be parsed gives the
            // default.
            return int.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out number)
                ? number
                : defaultValue;
        }

        private static string ReadString(RegistryKey key, string name, string defaultValue)
        {
            object value = key.GetValue(name);
            // Non-string values such as DWORDs are turned into text using the invariant culture.
            return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture) ?? defaultValue;
        }
    }
}
