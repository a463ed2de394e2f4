/*
 * Holds the options for table output, read from string values under a per-user registry key, or
 * taken from Default when that key is absent. The constructor sets most options. Row order and
 * sticky-strip counting are set afterwards through the With methods, each of which returns a
 * shallow copy and leaves the original unchanged. Load chains both calls after construction, so
 * every loaded instance carries them.
 */
using Microsoft.Win32;

namespace TortaRia.QdBrowser;

public sealed class QdTableSettings
{
    private const string RegistryPath = @"Software\HS_Toolbox\HS_QD";

    public QdTableSettings(
        string title,
        string materialName,
        bool showBoxNo,
        bool showLocation,
        bool showMaterial,
        bool showArea,
        bool mergeProcessing,
        QdMergeMode mergeMode = QdMergeMode.Normal,
        bool showProcessingSummary = true,
        bool showProcessingDetail = true,
        bool showLineProcessing = true,
        bool showBackBoltColumns = true,
        bool useCommaForMergedNumbers = false,
        bool useSingleDoubleProcessingLabels = false,
        double outputTextHeight = 60.0)
    {
        Title = title;
        MaterialName = materialName;
        ShowBoxNo = showBoxNo;
        ShowLocation = showLocation;
        ShowMaterial = showMaterial;
        ShowArea = showArea;
        MergeProcessing = mergeProcessing;
        MergeMode = mergeMode;
        ShowProcessingSummary = showProcessingSummary;
        ShowProcessingDetail = showProcessingDetail;
        ShowLineProcessing = showLineProcessing;
        ShowBackBoltColumns = showBackBoltColumns;
        UseCommaForMergedNumbers = useCommaForMergedNumbers;
        UseSingleDoubleProcessingLabels = useSingleDoubleProcessingLabels;
        // A zero or negative height falls back to 60.
        OutputTextHeight = outputTextHeight <= 0 ? 60.0 : outputTextHeight;
    }

    public string Title { get; }

    public string MaterialName { get; }

    public bool ShowBoxNo { get; }

    public bool ShowLocation { get; }

    public bool ShowMaterial { get; }

    public bool ShowArea { get; }

    public bool MergeProcessing { get; }

    public QdMergeMode MergeMode { get; }

    public bool ShowProcessingSummary { get; }

    public bool ShowProcessingDetail { get; }

    public bool ShowLineProcessing { get; }

    public bool ShowBackBoltColumns { get; }

    public bool UseCommaForMergedNumbers { get; }

    public bool UseSingleDoubleProcessingLabels { get; }

    public double OutputTextHeight { get; }

    public bool CountStickyStripPieces { get; private set; }

    public QdRowOrderOptions RowOrder { get; private set; } = QdRowOrderOptions.None;

    public QdTableSettings WithCountStickyStripPieces(bool value)
    {
        var settings = (QdTableSettings)MemberwiseClone();
        settings.CountStickyStripPieces = value;
        return settings;
    }

    public QdTableSettings WithRowOrder(QdRowOrderOptions rowOrder)
    {
        var settings = (QdTableSettings)MemberwiseClone();
        // A null argument is stored as QdRowOrderOptions.None, so RowOrder is never null.
        settings.RowOrder = rowOrder ?? QdRowOrderOptions.None;
        return settings;
    }

    public static QdTableSettings Load()
    {
        // The registry key is closed when the using block ends, after all values have been read.
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
        {
            if (key == null)
            {
                return Default;
            }

            // When the key exists, each missing value takes the default listed here, so a missing
            // A73 leaves back-bolt columns off even though Default shows them. The comma option is
            // on if either A67 or A47 is set.
            return new QdTableSettings(
                    ReadString(key, "A4"),
                    ReadString(key, "A04"),
                    ReadFlag(key, "A60", true),
                    ReadFlag(key, "A61", true),
                    ReadFlag(key, "A62", true),
                    ReadFlag(key, "A11", true),
                    ReadFlag(key, "A13", true),
                    ReadMergeMode(key),
                    ReadFlag(key, "A41", true),
                    ReadFlag(key, "A42", true),
                    ReadFlag(key, "A74", true),
                    ReadFlag(key, "A73", false),
                    ReadFlag(key, "A67", false) || ReadFlag(key, "A47", false),
                    ReadFlag(key, "A14", false),
                    ReadDouble(key, "A69", 60.0))
                .WithRowOrder(QdRowOrderOptions.Load())
                .WithCountStickyStripPieces(ReadFlag(key, "A89", false));
        }
    }

    private static string ReadString(RegistryKey key, string name)
    {
        return key.GetValue(name) as string ?? string.Empty;
    }

    /// <summary>
    /// Only a string equal to "1" counts as true; any other string is false, and a missing or
    /// non-string value yields the default.
    /// </summary>
    private static bool ReadFlag(RegistryKey key, string name, bool defaultValue)
    {
        return key.GetValue(name) is string value ? value == "1" : defaultValue;
    }

    private static double ReadDouble(RegistryKey key, string name, double defaultValue)
    {
        // Text that fails to parse in the current culture, or a zero or negative number, yields
        // the default.
        return double.TryParse(key.GetValue(name) as string, out var value) && value > 0 ? value : defaultValue;
    }

    private static QdMergeMode ReadMergeMode(RegistryKey key)
    {
        // A31 takes precedence: when it is set, merging is off whatever A21 says. Otherwise A21
        // selects small merging, and without it merging is normal.
        if (ReadFlag(key, "A31", false))
        {
            return QdMergeMode.None;
        }

        return ReadFlag(key, "A21", false) ? QdMergeMode.Small : QdMergeMode.Normal;
    }

    /// <summary>
    /// Shows every optional column, merges processing in normal mode, uses no commas or
    /// single/double labels, and sets a text height of 60.
    /// </summary>
    public static QdTableSettings Default { get; } = new QdTableSettings(string.Empty, string.Empty, true, true, true, true, true, QdMergeMode.Normal, true, true, true, true, false, false, 60.0);
}
