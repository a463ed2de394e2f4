/*
 * Picks the menu list's background from the first root node: its parsed style background,
 * otherwise the tinted group colour if it has children, otherwise white. An empty list is white.
 * These defaults match ToolboxItemControl's, so the list blends with its first row.
 */
using System.Collections.Generic;
using System.Drawing;

namespace TortaRia.AsdToolbox
{
    public static class ToolboxMenuBackground
    {
        private static readonly Color DefaultGroupBackColor = Color.FromArgb(236, 242, 247);

        public static Color ResolveListBackgroundColor(IReadOnlyList<ToolboxMenuNode> rootNodes)
        {
            if (rootNodes.Count == 0) return Color.White;
            var firstNode = rootNodes[0];
            return ResolveColor(firstNode.Style?.Background)
                ?? (firstNode.IsGroup ? DefaultGroupBackColor : Color.White);
        }

        private static Color? ResolveColor(string value)
        {
            return ToolboxColor.Parse(value);
        }
    }
}
