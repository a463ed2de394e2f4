using System;
namespace TortaRia.RecNest.Packing {
 /// <summary>
 /// Flags let Horizontal and Vertical combine; None is zero so it tests as no restriction.
 /// </summary>
 public enum PackingMode { Quick, Optimized, Grain, Optimal, SharedEdge }; public enum GrainPolicy { None, Preserve, Prefer }; [Flags] public enum ToolpathRestriction { None = 0x00, Horizontal = 0x01, Vertical = 0x02 }; public enum SearchQuality { Quick, Optimized, Optimal }; public enum BoardShapePolicy { Polygon, InscribedRectangle, Auto };
 public enum LayoutPolicy { Auto, Area, Strip }; public enum PartOrdering { Area, LongestSide };
}
