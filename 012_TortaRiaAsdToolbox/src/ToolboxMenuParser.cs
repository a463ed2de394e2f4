/*
 * Reads the XML menu into ToolboxMenuNode trees. Each Group element directly under the root
 * becomes a root node, and nested Group elements recurse. Item elements become leaves whose
 * trimmed text is the title and whose Cmd attribute is the command. Separator items are dropped
 * from each group's children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TortaRia.AsdToolbox
{
    public static class ToolboxMenuParser
    {
        public static IReadOnlyList<ToolboxMenuNode> Load(string path)
        {
            var document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            var root = document.Root ?? throw new InvalidOperationException("HSCmd.xml 缺少根节点。");
            // Only Group elements directly under the root are read; other elements there are
            // ignored.
            return root.Elements("Group").Select(ParseGroup).ToList();
        }

        private static ToolboxMenuNode ParseGroup(XElement element)
        {
            var title = ReadAttribute(element, "Title");
            var children = element.Elements()
                .Where(child => child.Name.LocalName == "Group" || child.Name.LocalName == "Item")
                .Select(ParseNode)
                .Where(node => !node.IsSeparator)
                .ToList();
            return new ToolboxMenuNode(title, string.Empty, children);
        }

        private static ToolboxMenuNode ParseNode(XElement element)
        {
            if (element.Name.LocalName == "Group") return ParseGroup(element);
            // Whitespace is trimmed here, because the document is loaded with whitespace
            // preserved.
            var text = (element.Value ?? string.Empty).Trim();
            // Separator nodes are built only so that ParseGroup can filter them out through
            // IsSeparator.
            if (text == "-") return new ToolboxMenuNode("-", string.Empty, Array.Empty<ToolboxMenuNode>());
            return new ToolboxMenuNode(text, ReadAttribute(element, "Cmd"), Array.Empty<ToolboxMenuNode>());
        }

        private static string ReadAttribute(XElement element, string name)
        {
            // A missing attribute becomes an empty string.
            return (string)element.Attribute(name) ?? string.Empty;
        }
    }
}
