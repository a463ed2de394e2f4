using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// A submenu: a borderless, topmost window of menu rows beside the row that opened it. It
    /// shows at most ChildMenuItemCount rows and scrolls the rest. The palette control owns it:
    /// clicks and hovers go to the control's handlers, and the control closes it.
    /// </summary>
    public sealed class ToolboxPopupForm : Form
    {
        private const int MinimumWidth = 120;
        private const int MaximumWidth = 600;
        private const int SeparatorHeight = 7;

        public ToolboxPopupForm(
            string title,
            IReadOnlyList<ToolboxMenuNode> nodes,
            Point location,
            int level,
            ToolboxRuntimeSettings settings,
            Func<ToolboxMenuNode, Control, Point> childLocation,
            Action<ToolboxMenuNode, MouseButtons, Point, int, ToolboxItemControl> onClick,
            Action<ToolboxMenuNode, Control, int> hoverStart,
            Action<ToolboxMenuNode, Control, int> hoverEnd,
            ToolboxItemControl sourceItem)
        {
            MenuLevel = level;
            SourceItem = sourceItem;
            // A popup opened from a row of another popup is that popup's child.
            ParentPopup = sourceItem?.FindForm() as ToolboxPopupForm;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Location = location;

            var list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ToolboxMenuBackground.ResolveListBackgroundColor(nodes) };
            var itemHeight = CalculateItemHeight(settings.RowSpacing);
            var width = MinimumWidth;
            // Rows are added from last to first, because each docks to the top of the rows
            // already added.
            for (var i = nodes.Count - 1; i >= 0; i--)
            {
                var node = nodes[i];
                if (node.IsSeparator)
                {
                    list.Controls.Add(new Label { Dock = DockStyle.Top, Height = SeparatorHeight, BackColor = Color.FromArgb(200, 208, 216), BorderStyle = BorderStyle.Fixed3D });
                    continue;
                }

                var item = new ToolboxItemControl(node, settings.FontSize) { Height = itemHeight };
                // A row acts when the button is released, as menus do: the popup may close on the
                // click, and its window is then gone only after the button is up.
                item.MouseUp += (_, e) => onClick(node, e.Button, childLocation(node, item), level + 1, item);
                item.ItemMouseEnter += (_, _) => hoverStart(node, item, level);
                item.ItemMouseLeave += (_, _) => hoverEnd(node, item, level);
                width = Math.Max(width, TextRenderer.MeasureText(item.Text, item.Font).Width + item.Padding.Horizontal + 8);
                list.Controls.Add(item);
            }

            var visibleRows = nodes.Take(Math.Max(1, settings.ChildMenuItemCount)).Sum(node => node.IsSeparator ? SeparatorHeight : itemHeight);
            var scrolls = nodes.Count > settings.ChildMenuItemCount;
            ClientSize = new Size(Math.Min(width, MaximumWidth) + (scrolls ? SystemInformation.VerticalScrollBarWidth : 0), Math.Max(itemHeight, visibleRows));
            Controls.Add(list);
        }

        /// <summary>The popup whose row opened this one, or null for a first-level popup.</summary>
        public ToolboxPopupForm ParentPopup { get; }

        public ToolboxItemControl SourceItem { get; }

        public int MenuLevel { get; }

        /// <summary>
        /// Row height for a row spacing: the 30 pixels of a palette row plus the spacing, which
        /// is clamped to -8..32 as the settings are.
        /// </summary>
        public static int CalculateItemHeight(int rowSpacing)
        {
            return 30 + Compatibility.Clamp(rowSpacing, -8, 32);
        }

        protected override bool ShowWithoutActivation => true;
    }
}
