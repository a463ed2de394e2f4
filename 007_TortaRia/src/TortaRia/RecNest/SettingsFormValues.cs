/*
 * Holds the settings dialog's contents as raw text and flags, and maps them to and from
 * NestingSettings. FromSettings formats numbers with the invariant culture. TryToSettings parses
 * them back, builds a new NestingSettings, normalizes the preset text and runs SettingsValidator.
 * A parse failure or a validation failure returns false with a null result and a message. A parse
 * failure gives one message for all numeric fields.
 */
using System.Globalization;
using System.Windows.Forms;
using App.Strings;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest;

public sealed class SettingsFormValues
{
    public string PlateLength, PlateWidth, PartSpacing, ProcessEdge, XBoardSpacing;
    public string YBoardSpacing, GroupDistance, ColumnCount, Multiplier, QuantitySeparator;
    public string MinimumRemnantArea;
    public bool AutoGroup, AllowRotation, SelectRotatableParts, SelectExistingBoard;
    public bool LinkedPlacement, NormalizeMinimumBox, OptimizeToolpath;
    public bool IsClone, RecognizeQuantity, QuantityBefore, ReadClipboardData;
    public bool OutputBoardPartList, MergeBoardListRows, MergeSameBoards, OutputTotalPartList;
    public bool ActualAreaInTotalList, MergeTotalListRows, OutputRemnants;
    public bool RestrictHorizontalSeams, RestrictVerticalSeams;
    public PartOrdering Ordering;
    public PackingMode Mode;

    public bool SharedEdgeBoardOnly;

    public PartSourceMode PartSource;

    /// <summary>
    /// The default of 5 applies only when a caller leaves the field unset; FromSettings copies the
    /// stored value and SettingsForm.OnOk sets 0.
    /// </summary>
    public int ToolpathLossPercent = 5;

    /// <summary>
    /// FromSettings also substitutes this default when the stored preset text is null.
    /// </summary>
    public string PlatePresets = PlatePresetList.DefaultText;
}

public static class SettingsFormMapper
{
    public static SettingsFormValues FromSettings(NestingSettings s) => new()
    {
        PlateLength=FormatNumber(s.PlateLength),PlateWidth=FormatNumber(s.PlateWidth),PartSpacing=FormatNumber(s.PartSpacing),
        ProcessEdge=FormatNumber(s.ProcessEdge),XBoardSpacing=FormatNumber(s.XBoardSpacing),YBoardSpacing=FormatNumber(s.YBoardSpacing),
        AutoGroup=s.AutoGroup,GroupDistance=s.GroupDistance.ToString(StringTable.GetString75(),CultureInfo.InvariantCulture),
        ColumnCount=s.ColumnCount.ToString(CultureInfo.InvariantCulture),Multiplier=s.Multiplier.ToString(CultureInfo.InvariantCulture),
        AllowRotation=s.AllowRotation,SelectRotatableParts=s.SelectRotatableParts,SelectExistingBoard=s.SelectExistingBoard,
        Ordering=s.Ordering,OutputBoardPartList=s.OutputBoardPartList,MergeBoardListRows=s.MergeBoardListRows,
        MergeSameBoards=s.MergeSameBoards,OutputTotalPartList=s.OutputTotalPartList,
        ActualAreaInTotalList=s.ActualAreaInTotalList,MergeTotalListRows=s.MergeTotalListRows,OutputRemnants=s.OutputRemnants,
        MinimumRemnantArea=FormatNumber(s.MinimumRemnantAreaSquareMeters),
        LinkedPlacement=s.LinkedPlacement,NormalizeMinimumBox=s.NormalizeMinimumBox,
        OptimizeToolpath=s.OptimizeToolpath,ToolpathLossPercent=s.ToolpathLossPercent,
        IsClone=s.IsClone,Mode=s.Mode,RecognizeQuantity=s.RecognizeQuantity,QuantitySeparator=s.QuantitySeparator,
        QuantityBefore=s.QuantityBefore,ReadClipboardData=s.ReadClipboardData,
        RestrictHorizontalSeams=s.RestrictHorizontalSeams,RestrictVerticalSeams=s.RestrictVerticalSeams,
        PlatePresets=s.PlatePresets ?? PlatePresetList.DefaultText,
        SharedEdgeBoardOnly=s.SharedEdgeBoardOnly,
        PartSource=s.PartSource
    };

    /// <summary>
    /// Every numeric field must parse even when its feature is off, so an empty group distance
    /// fails with auto grouping unchecked.
    /// </summary>
    public static bool TryToSettings(SettingsFormValues v, out NestingSettings result, out string error)
    {
        result = null;
        if (!TryParseDouble(v.PlateLength,out double pl)||!TryParseDouble(v.PlateWidth,out double pw)||!TryParseDouble(v.PartSpacing,out double ps)||
            !TryParseDouble(v.ProcessEdge,out double pe)||!TryParseDouble(v.XBoardSpacing,out double xs)||!TryParseDouble(v.YBoardSpacing,out double ys)||
            !TryParseDouble(v.GroupDistance,out double gd)||!TryParseDouble(v.MinimumRemnantArea,out double minimumRemnantArea)||
            !TryParseInt(v.ColumnCount,out int columns)||!TryParseInt(v.Multiplier,out int multiplier))
        { error="请检查所有数值字段。"; return false; }

        // OutputInfo and OutputAllInfo have no counterpart in SettingsFormValues and are set true
        // on every result.
        result=new NestingSettings{PlateLength=pl,PlateWidth=pw,PartSpacing=ps,ProcessEdge=pe,XBoardSpacing=xs,
            YBoardSpacing=ys,AutoGroup=v.AutoGroup,GroupDistance=gd,ColumnCount=columns,Multiplier=multiplier,
            AllowRotation=v.AllowRotation,SelectRotatableParts=v.SelectRotatableParts,SelectExistingBoard=v.SelectExistingBoard,
            Ordering=v.Ordering,OutputInfo=true,OutputAllInfo=true,OutputBoardPartList=v.OutputBoardPartList,
            MergeBoardListRows=v.MergeBoardListRows,MergeSameBoards=v.MergeSameBoards,
            OutputTotalPartList=v.OutputTotalPartList,ActualAreaInTotalList=v.ActualAreaInTotalList,
            MergeTotalListRows=v.MergeTotalListRows,OutputRemnants=v.OutputRemnants,MinimumRemnantAreaSquareMeters=minimumRemnantArea,
            LinkedPlacement=v.LinkedPlacement,NormalizeMinimumBox=v.NormalizeMinimumBox,
            OptimizeToolpath=v.OptimizeToolpath,ToolpathLossPercent=v.ToolpathLossPercent,IsClone=v.IsClone,
            Mode=v.Mode,RecognizeQuantity=v.RecognizeQuantity,QuantitySeparator=v.QuantitySeparator,
            QuantityBefore=v.QuantityBefore,ReadClipboardData=v.ReadClipboardData};
        result.RestrictHorizontalSeams=v.RestrictHorizontalSeams; result.RestrictVerticalSeams=v.RestrictVerticalSeams;
        result.SharedEdgeBoardOnly=v.SharedEdgeBoardOnly;
        result.PartSource=v.PartSource;
        // Parsing and formatting again drops malformed and repeated entries, so
        // '1200*600;abc;1200*600' keeps a single entry. Text with no valid entry becomes
        // DefaultText.
        result.PlatePresets = PlatePresetList.Parse(v.PlatePresets).Count > 0
            ? PlatePresetList.Format(PlatePresetList.Parse(v.PlatePresets))
            : PlatePresetList.DefaultText;
        // Range rules such as positive plate sizes and a 0–30 loss percentage are checked only
        // here, on the built object. A failure also sets result to null.
        if(!AcadInterop.SettingsValidator.Validate(result,out error)){result=null;return false;}
        return true;
    }

    /// <summary>
    /// Uses up to 18 fractional digits with trailing zeros dropped: 1200.0 formats as '1200' and
    /// 0.25 as '0.25'. TryParseDouble reads this text back with the same culture.
    /// </summary>
    private static string FormatNumber(double value) => value.ToString("0.##################",CultureInfo.InvariantCulture);
    private static bool TryParseDouble(string text,out double value) => double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value);
    /// <summary>
    /// NumberStyles.Integer accepts an optional sign and surrounding spaces but no decimal point,
    /// so '3.0' fails for the column count.
    /// </summary>
    private static bool TryParseInt(string text,out int value) => int.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out value);
}
