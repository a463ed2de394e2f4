/*
 * Option enums for packing. Most of them alias several names onto a few shared values, so for
 * example PackingMode.Single and PackingMode.Optimized compare equal.
 */
using System;
namespace TortaRia.RecNest.Packing {
 /// <summary>
 /// ToolpathRestriction is a bit set: Horizontal|Vertical gives 0x03, and aliases like
 /// HorizontalSeams carry the same bit as Horizontal.
 /// </summary>
 public enum PackingMode { Quick, Optimized, Grain, Optimal, SharedEdge, Design = Quick, Single = Optimized, Minimum = Optimal, SameLayer = Quick, OneRow = Optimized, Auto = Grain, MultipleParts = Optimal, RowGroup = SharedEdge, PlateBoardTail = Optimized, TailFirst = Quick, GuillotineMaximalRectangles = Optimal, Automatic = Grain }; public enum GrainPolicy { None, Preserve, Prefer, Height = Preserve, Width = Prefer }; [Flags] public enum ToolpathRestriction { None = 0x00, Horizontal = 0x01, Vertical = 0x02, AllowHorizontal = Horizontal, AllowVertical = Vertical, HorizontalSeams = Horizontal, VerticalSeams = Vertical }; public enum SearchQuality { Quick, Optimized, Optimal, Deep = Optimized, Ultra = Optimal }; public enum BoardShapePolicy { Polygon, InscribedRectangle, Auto, None = Polygon, Rectangular = InscribedRectangle, ShortRowFill = Auto };
 /// <summary>
 /// In PartOrdering, None aliases LongestSide rather than a separate "no ordering" value.
 /// </summary>
 public enum LayoutPolicy { Auto, Area, Strip, ShortRowFill = Auto, Fast = Area, Industrial = Strip }; public enum PartOrdering { Area, LongestSide, AreaDesc = Area, WidthDescThenHeightDesc = LongestSide, AreaDescending = Area, WideFirst = Area, LongFirst = LongestSide, None = LongestSide };
}
