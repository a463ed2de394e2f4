/*
 * Immutable menu tree node holding a title, command, child list, optional style and middle-click
 * link.
 */
using System.Collections.Generic;

namespace TortaRia.AsdToolbox
{
    public sealed class ToolboxMenuNode
    {
        public ToolboxMenuNode(string title, string command, IReadOnlyList<ToolboxMenuNode> children, ToolboxMenuStyle style = null, string middleClickLink = "")
        {
            Title = title;
            Command = command;
            Children = children;
            Style = style;
            MiddleClickLink = middleClickLink;
        }

        public string Title { get; }
        public string Command { get; }
        public IReadOnlyList<ToolboxMenuNode> Children { get; }
        public ToolboxMenuStyle Style { get; }
        public string MiddleClickLink { get; }
        /// <summary>
        /// Group status comes only from having children. A node with both a command and children is
        /// a group, and a group with no children acts as a plain item.
        /// </summary>
        public bool IsGroup => Children.Count > 0;
        /// <summary>
        /// A title of exactly "-" marks a separator.
        /// </summary>
        public bool IsSeparator => Title == "-";

        /// <summary>
        /// Returns a new node with title, command and link kept. The given children list is stored
        /// as passed.
        /// </summary>
        public ToolboxMenuNode WithChildrenAndStyle(IReadOnlyList<ToolboxMenuNode> children, ToolboxMenuStyle style)
        {
            return new ToolboxMenuNode(Title, Command, children, style, MiddleClickLink);
        }
    }
}
