/*
 * Loads and saves nesting settings as name/value strings under one current path of an injected
 * ISettingsValueStore. When the current path holds none of the known names, Load first copies
 * values from the first of two legacy paths that does hold one. It then starts from
 * NestingSettings.Defaults and overwrites each property whose stored string parses and passes its
 * range check. Save validates the whole object before writing every property as text, plus a
 * boolean ordering key and a BoardMode string that Load reads back only when the newer keys are
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Strings;

namespace TortaRia.RecNest;

public sealed class NestingSettingsStore
{
    public const string CurrentPath = @"Software\DalviRio\RecNesting";
    public const string LegacyPath = @"Software\DalviRio\RectNesting";
    private const string LegacyLispPath = @"Software\DalviRio\RectNestingLisp";
    private readonly ISettingsValueStore store;
    /// <summary>
    /// These names are copied during migration and probed to decide whether a path holds settings;
    /// keys not listed here, such as MergeSameBoards, IOutMatList2 or the seam restrictions, are
    /// not migrated.
    /// </summary>
    private static readonly string[] knownNames =
    {
        "PlateLength", "PlateWidth", "PartSpacing", "ProcessEdge", "XBorderSpacing", "YBorderSpacing",
        "AutoGroup", "AutoGroupDistance", "Col", "PlateN", "SelQty", "EOLTOECLIP", "IsReadSEL", "QCLIPSYM", "SymAhead",
        StringTable.GetString30(), "SelectRotatableParts", "SelectExistingBoard", "ISORT", StringTable.GetString34(),
        "IOutInfo", "IOutFullInfo", "IOutPanList", "IOutMatList",
        "OutputRemnants", "MinimumRemainingPieceArea", "LinkedPlacement", "NormalizeMinimumBox", "OptimizeToolpath",
        "ToolpathLossPercent", "IsCopySelect", "PackingMode", "BoardMode"
    };

    public NestingSettingsStore(ISettingsValueStore store) => this.store = store ?? throw new ArgumentNullException(nameof(store));

    public NestingSettings Load()
    {
        // Migration runs on every Load while the current path holds none of the known names; once
        // one exists there, the legacy paths are no longer read.
        if (!HasAnyKnownName(CurrentPath))
            MigrateLegacy();

        // Every read below falls back to this fresh default object's value, so a missing,
        // unparsable or out-of-range entry keeps the default; for example, a stored PlateLength of
        // "0" keeps 2420.
        var value = NestingSettings.Defaults;
        value.PlateLength = Positive(nameof(NestingSettings.PlateLength), value.PlateLength);
        value.PlateWidth = Positive(nameof(NestingSettings.PlateWidth), value.PlateWidth);
        value.PartSpacing = NonNegative(nameof(NestingSettings.PartSpacing), value.PartSpacing);
        value.ProcessEdge = NonNegative(nameof(NestingSettings.ProcessEdge), value.ProcessEdge);
        value.XBoardSpacing = NonNegative("XBorderSpacing", value.XBoardSpacing);
        value.YBoardSpacing = NonNegative("YBorderSpacing", value.YBoardSpacing);
        value.AutoGroup = Bool("AutoGroup", value.AutoGroup);
        value.GroupDistance = NonNegative("AutoGroupDistance", value.GroupDistance);
        value.ColumnCount = PositiveInt("Col", value.ColumnCount);
        value.Multiplier = PositiveInt("PlateN", value.Multiplier);
        value.RecognizeQuantity = Bool("SelQty", value.RecognizeQuantity);
        // The newer name wins whenever it exists, even if it is unparsable, and then the fallback
        // is used instead of the old name; the old name is read only when the new one is absent.
        value.ReadClipboardData = BoolWithFallback("EOLTOECLIP", "IsReadSEL", value.ReadClipboardData);
        value.QuantitySeparator = StringValue("QCLIPSYM", value.QuantitySeparator);
        value.QuantityBefore = Bool("SymAhead", value.QuantityBefore);
        value.AllowRotation = Bool(StringTable.GetString30(), value.AllowRotation);
        value.SelectRotatableParts = Bool("SelectRotatableParts", value.SelectRotatableParts);
        value.SelectExistingBoard = Bool("SelectExistingBoard", value.SelectExistingBoard);
        // Ordering has three outcomes. With no ISORT entry, the legacy boolean key decides, and
        // absent or unreadable counts as true, which gives AreaDescending. An entry that fails the
        // case-sensitive parse or names no defined member gives the default; an example is "99",
        // which Enum.TryParse accepts as a number. Otherwise the parsed member is used.
        string ordering = store.Read(CurrentPath, "ISORT");
        if (ordering is null)
            value.Ordering = Bool(StringTable.GetString34(), true) ? TortaRia.RecNest.Packing.PartOrdering.AreaDescending : TortaRia.RecNest.Packing.PartOrdering.None;
        else if (!Enum.TryParse(ordering, false, out TortaRia.RecNest.Packing.PartOrdering parsedOrdering) ||
                 !Enum.IsDefined(typeof(TortaRia.RecNest.Packing.PartOrdering), parsedOrdering))
            value.Ordering = NestingSettings.Defaults.Ordering;
        else
            value.Ordering = parsedOrdering;
        value.OutputInfo = Bool("IOutInfo", value.OutputInfo);
        value.OutputAllInfo = Bool("IOutFullInfo", value.OutputAllInfo);
        value.OutputBoardPartList = Bool("IOutPanList", value.OutputBoardPartList);
        value.MergeBoardListRows = Bool(StringTable.GetString38(), false);
        value.MergeSameBoards = Bool("MergeSameBoards", false);
        value.OutputTotalPartList = Bool("IOutMatList", value.OutputTotalPartList);
        value.ActualAreaInTotalList = Bool(StringTable.GetString41(), false);
        value.MergeTotalListRows = Bool("IOutMatList2", false);
        value.OutputRemnants = Bool("OutputRemnants", value.OutputRemnants);
        value.MinimumRemnantAreaSquareMeters = NonNegative("MinimumRemainingPieceArea", value.MinimumRemnantAreaSquareMeters);
        value.LinkedPlacement = Bool("LinkedPlacement", value.LinkedPlacement);
        value.NormalizeMinimumBox = Bool("NormalizeMinimumBox", value.NormalizeMinimumBox);
        value.OptimizeToolpath = Bool("OptimizeToolpath", value.OptimizeToolpath);
        value.RestrictHorizontalSeams = Bool("RestrictHorizontalSeams", false);
        value.RestrictVerticalSeams = Bool("RestrictVerticalSeams", false);
        // Unparsable values and values outside 0 to 30 become 5; for example, a stored "40" gives
        // 5, not 30.
        value.ToolpathLossPercent = int.TryParse(store.Read(CurrentPath, "ToolpathLossPercent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int toolpathLoss) && toolpathLoss is >= 0 and <= 30
            ? toolpathLoss : 5;
        value.IsClone = Bool("IsCopySelect", value.IsClone);
        // PackingMode is preferred. If it is missing, LegacyMode turns the BoardMode text into a
        // member name, and when neither gives a defined member, Mode keeps the default
        // PlateBoardTail.
        string packingMode = store.Read(CurrentPath, "PackingMode") ?? LegacyMode();
        if (packingMode is not null && Enum.TryParse(packingMode, false, out TortaRia.RecNest.Packing.PackingMode parsed) &&
            Enum.IsDefined(typeof(TortaRia.RecNest.Packing.PackingMode), parsed))
            value.Mode = parsed;

        value.SharedEdgeBoardOnly = Bool("SharedEdgeBoardOnly", false);
        string partSource = store.Read(CurrentPath, StringTable.GetString54());
        if (partSource is not null && Enum.TryParse(partSource, false, out PartSourceMode parsedSource) &&
            Enum.IsDefined(typeof(PartSourceMode), parsedSource))
            value.PartSource = parsedSource;
        string presets = store.Read(CurrentPath, StringTable.GetString55());
        // Presets are taken only if at least one entry parses, and they are kept in the form
        // produced by Format rather than as typed.
        if (presets is not null && PlatePresetList.Parse(presets).Count > 0)
            value.PlatePresets = PlatePresetList.Format(PlatePresetList.Parse(presets));
        return value;
    }

    public void Save(NestingSettings value)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        // Validation runs before any write, so a rejected object leaves the store untouched, and
        // the validator's message becomes the exception text.
        if (!AcadInterop.SettingsValidator.Validate(value, out string message)) throw new ArgumentException(message, nameof(value));
        Write("PlateLength", value.PlateLength); Write("PlateWidth", value.PlateWidth);
        Write("PartSpacing", value.PartSpacing); Write("ProcessEdge", value.ProcessEdge);
        Write("XBorderSpacing", value.XBoardSpacing); Write("YBorderSpacing", value.YBoardSpacing);
        Write("AutoGroup", value.AutoGroup); Write("AutoGroupDistance", value.GroupDistance);
        Write("Col", value.ColumnCount); Write("PlateN", value.Multiplier);
        Write(StringTable.GetString30(), value.AllowRotation);
        Write("SelQty", value.RecognizeQuantity);
        store.Write(CurrentPath, "QCLIPSYM", value.QuantitySeparator);
        Write("SymAhead", value.QuantityBefore);
        // Both clipboard names get the same value, so BoolWithFallback reads the same result
        // whichever name it uses.
        Write("EOLTOECLIP", value.ReadClipboardData); Write("IsReadSEL", value.ReadClipboardData);
        Write("SelectRotatableParts", value.SelectRotatableParts);
        Write("SelectExistingBoard", value.SelectExistingBoard);
        // ISORT holds the member name for Load's Enum.TryParse; the boolean key written next
        // records only whether the ordering is AreaDescending.
        store.Write(CurrentPath, "ISORT", value.Ordering.ToString());
        Write(StringTable.GetString34(), value.Ordering == TortaRia.RecNest.Packing.PartOrdering.AreaDescending);
        Write("IOutInfo", value.OutputInfo); Write("IOutFullInfo", value.OutputAllInfo);
        Write("LinkedPlacement", value.LinkedPlacement);
        Write("IOutPanList", value.OutputBoardPartList);
        Write("IOutMatList", value.OutputTotalPartList);
        Write(StringTable.GetString41(), value.ActualAreaInTotalList);
        Write("MergeSameBoards", value.MergeSameBoards);
        Write("IOutMatList2", value.MergeTotalListRows);
        Write(StringTable.GetString38(), value.MergeBoardListRows);
        Write("OutputRemnants", value.OutputRemnants);
        Write("MinimumRemainingPieceArea", value.MinimumRemnantAreaSquareMeters);
        Write("NormalizeMinimumBox", value.NormalizeMinimumBox);
        Write("IsCopySelect", value.IsClone);
        Write("OptimizeToolpath", value.OptimizeToolpath);
        Write("RestrictHorizontalSeams", value.RestrictHorizontalSeams);
        Write("RestrictVerticalSeams", value.RestrictVerticalSeams);
        Write("ToolpathLossPercent", value.ToolpathLossPercent);
        store.Write(CurrentPath, "PackingMode", value.Mode.ToString());
        Write("SharedEdgeBoardOnly", value.SharedEdgeBoardOnly);
        store.Write(CurrentPath, StringTable.GetString54(), value.PartSource.ToString());
        // When Parse finds no preset, the write is skipped instead of throwing, so the stored
        // presets stay as they were.
        if (PlatePresetList.Parse(value.PlatePresets).Count > 0)
            SavePlatePresets(value.PlatePresets);
        // BoardMode mirrors Mode as text for LegacyMode: Automatic, GuillotineMaximalRectangles
        // and TailFirst each get their own string, and every other mode shares the last one.
        store.Write(CurrentPath, "BoardMode", value.Mode == TortaRia.RecNest.Packing.PackingMode.Automatic ? StringTable.GetString61() :
            value.Mode == TortaRia.RecNest.Packing.PackingMode.GuillotineMaximalRectangles ? StringTable.GetString60() :
            value.Mode == TortaRia.RecNest.Packing.PackingMode.TailFirst ? StringTable.GetString59() : StringTable.GetString58());
    }

    /// <summary>
    /// Parses before writing, so only the Format form of parsed presets is stored, and input with
    /// no parsable preset throws instead of erasing the list.
    /// </summary>
    public void SavePlatePresets(string presets)
    {
        IReadOnlyList<PlatePreset> parsed = PlatePresetList.Parse(presets);
        if (parsed.Count == 0) throw new ArgumentException(StringTable.GetString62(), nameof(presets));
        store.Write(CurrentPath, StringTable.GetString55(), PlatePresetList.Format(parsed));
    }

    /// <summary>
    /// Copies raw strings without checking them, because Load's readers check values later. The
    /// legacy path wins over the legacy lisp path when both hold known names, and names missing
    /// from the source are not written.
    /// </summary>
    private void MigrateLegacy()
    {
        string source = HasAnyKnownName(LegacyPath) ? LegacyPath : HasAnyKnownName(LegacyLispPath) ? LegacyLispPath : null;
        if (source is null) return;
        foreach (string name in knownNames)
        {
            string v = store.Read(source, name);
            if (v is not null) store.Write(CurrentPath, name, v);
        }
    }

    private bool HasAnyKnownName(string path)
    {
        foreach (string name in knownNames)
            if (store.Read(path, name) is not null) return true;
        return false;
    }

    private double Positive(string name, double fallback) => ValidDouble(name, out double v) && v > 0 ? v : fallback;
    private double NonNegative(string name, double fallback) => ValidDouble(name, out double v) && v >= 0 ? v : fallback;
    /// <summary>
    /// Invariant parsing with NumberStyles.Float accepts "2420.5" or "1e3" but rejects "2,420", and
    /// the NaN and infinity checks drop strings such as "NaN" that TryParse would accept.
    /// </summary>
    private bool ValidDouble(string name, out double value) =>
        double.TryParse(store.Read(CurrentPath, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Values below 1, such as "0" for Col, fall back, and so do decimals like "2.5", because only
    /// integer syntax is allowed.
    /// </summary>
    private int PositiveInt(string name, int fallback) =>
        int.TryParse(store.Read(CurrentPath, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= 1 ? v : fallback;
    /// <summary>
    /// Accepts exactly "1" or "0", or the words TRUE, YES, Y, FALSE, NO and N in any case; anything
    /// else, such as "on", returns the fallback.
    /// </summary>
    private bool Bool(string name, bool fallback)
    {
        string v = store.Read(CurrentPath, name);
        if (v is null) return fallback;
        if (v == "1" || v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("YES", StringComparison.OrdinalIgnoreCase) || v.Equals("Y", StringComparison.OrdinalIgnoreCase))
            return true;
        if (v == "0" || v.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("NO", StringComparison.OrdinalIgnoreCase) || v.Equals("N", StringComparison.OrdinalIgnoreCase))
            return false;
        return fallback;
    }
    private bool BoolWithFallback(string name, string oldName, bool fallback) =>
        store.Read(CurrentPath, name) is null ? Bool(oldName, fallback) : Bool(name, fallback);
    /// <summary>
    /// A stored empty string counts as missing, so Load never sets an empty separator.
    /// </summary>
    private string StringValue(string name, string fallback) { string v = store.Read(CurrentPath, name); return string.IsNullOrEmpty(v) ? fallback : v; }
    /// <summary>
    /// Maps legacy BoardMode text to strings that Load then parses as PackingMode names: two values
    /// are translated, two pass through unchanged, and anything else gives null.
    /// </summary>
    private string LegacyMode()
    {
        string v = store.Read(CurrentPath, "BoardMode");
        if (v is null) return null;
        if (v == StringTable.GetString60()) return StringTable.GetString74();
        if (v == StringTable.GetString61()) return StringTable.GetString73();
        if (v == StringTable.GetString58()) return StringTable.GetString58();
        if (v == StringTable.GetString59()) return StringTable.GetString59();
        return null;
    }
    /// <summary>
    /// Doubles keep at most six decimals, rounded, so 0.1234567 is stored as "0.123457", and the
    /// invariant culture matches the parsing in ValidDouble.
    /// </summary>
    private void Write(string name, double value) => store.Write(CurrentPath, name, value.ToString("0.######", CultureInfo.InvariantCulture));
    private void Write(string name, int value) => store.Write(CurrentPath, name, value.ToString(CultureInfo.InvariantCulture));
    private void Write(string name, bool value) => store.Write(CurrentPath, name, value ? "1" : "0");
}
