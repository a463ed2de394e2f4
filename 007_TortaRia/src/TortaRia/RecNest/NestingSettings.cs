/*
 * Holds every option of a nesting run as mutable properties, with two derived read-only values and
 * a factory for the starting values that the settings store overwrites entry by entry.
 */
namespace TortaRia.RecNest;

public sealed class NestingSettings
{
    public double PlateLength { get; set; }
    public double PlateWidth { get; set; }
    public double PartSpacing { get; set; }
    public double ProcessEdge { get; set; }
    public double XBoardSpacing { get; set; }
    public double YBoardSpacing { get; set; }
    public bool AutoGroup { get; set; }
    public double GroupDistance { get; set; }
    public int ColumnCount { get; set; }
    public int Multiplier { get; set; }
    public bool RecognizeQuantity { get; set; }
    public bool ReadClipboardData { get; set; }
    public string QuantitySeparator { get; set; }
    public bool QuantityBefore { get; set; }
    public bool AllowRotation { get; set; }
    public bool SelectRotatableParts { get; set; }
    /// <summary>
    /// Rotation counts as allowed when either flag is set.
    /// </summary>
    public bool EffectiveAllowRotation => AllowRotation || SelectRotatableParts;
    public bool SelectExistingBoard { get; set; }
    public TortaRia.RecNest.Packing.PartOrdering Ordering { get; set; }
    public bool OutputInfo { get; set; }
    public bool OutputAllInfo { get; set; }
    public bool OutputBoardPartList { get; set; }
    public bool MergeBoardListRows { get; set; }
    public bool MergeSameBoards { get; set; }
    public bool OutputTotalPartList { get; set; }
    public bool ActualAreaInTotalList { get; set; }
    public bool MergeTotalListRows { get; set; }
    public bool OutputRemnants { get; set; }
    public double MinimumRemnantAreaSquareMeters { get; set; }
    public bool LinkedPlacement { get; set; }
    public bool NormalizeMinimumBox { get; set; }
    public bool OptimizeToolpath { get; set; }
    public bool RestrictHorizontalSeams { get; set; }
    public bool RestrictVerticalSeams { get; set; }
    /// <summary>
    /// Combines the two seam flags into one flags value: both set gives HorizontalSeams |
    /// VerticalSeams, and neither set gives 0.
    /// </summary>
    public TortaRia.RecNest.Packing.ToolpathRestriction ToolpathRestriction =>
        (RestrictHorizontalSeams ? TortaRia.RecNest.Packing.ToolpathRestriction.HorizontalSeams : 0) |
        (RestrictVerticalSeams ? TortaRia.RecNest.Packing.ToolpathRestriction.VerticalSeams : 0);
    /// <summary>
    /// Defaults leaves this at 5, and the store accepts only 0 to 30 on load.
    /// </summary>
    public int ToolpathLossPercent { get; set; } = 5;
    public bool IsClone { get; set; }
    public TortaRia.RecNest.Packing.PackingMode Mode { get; set; }
    /// <summary>
    /// Semicolon-separated length × width pairs, which the store replaces only when PlatePresetList
    /// parses at least one entry.
    /// </summary>
    public string PlatePresets { get; set; }
    public bool SharedEdgeBoardOnly { get; set; }
    public PartSourceMode PartSource { get; set; }
    /// <summary>
    /// Returns a new object on each access, so callers may change it freely. Properties not listed,
    /// such as AllowRotation, ReadClipboardData and the merge flags, stay false, and
    /// ToolpathLossPercent keeps the 5 from its initializer.
    /// </summary>
    public static NestingSettings Defaults => new() { PlateLength=2420, PlateWidth=1620, PartSpacing=4, ProcessEdge=0, XBoardSpacing=800, YBoardSpacing=800, AutoGroup=false, GroupDistance=0.1, ColumnCount=3, Multiplier=1,
        RecognizeQuantity=true, QuantitySeparator=",", QuantityBefore=false,
        Ordering=TortaRia.RecNest.Packing.PartOrdering.AreaDescending, Mode=TortaRia.RecNest.Packing.PackingMode.PlateBoardTail, IsClone=true,
        OutputInfo=true, OutputAllInfo=true, OutputBoardPartList=true, OutputTotalPartList=true, OutputRemnants=false, MinimumRemnantAreaSquareMeters=0.2,
        LinkedPlacement=true, NormalizeMinimumBox=false, OptimizeToolpath=false,
        PlatePresets="2420 × 1620; 1800 × 900; 1520 × 700" };
    public NestingSettings() { }
}
