using System.Windows.Forms;

namespace TortaRia.AsdToolbox
{
    public enum ToolboxClickAction
    {
        None,
        ShowPopup,
        ExecuteCommand,
        OpenLink,
        ShowDescription,
    }

    /// <summary>
    /// What a click on a menu row does: the left button opens a group's submenu or runs a
    /// command, the middle button opens the row's link, the right button shows its description.
    /// Separators and rows with neither children nor a command do nothing.
    /// </summary>
    public static class ToolboxClickRouter
    {
        public static ToolboxClickAction GetAction(ToolboxMenuNode node, MouseButtons button, int level)
        {
            if (node == null || node.IsSeparator) return ToolboxClickAction.None;
            switch (button)
            {
                case MouseButtons.Left:
                    if (node.IsGroup) return ToolboxClickAction.ShowPopup;
                    return string.IsNullOrWhiteSpace(node.Command) ? ToolboxClickAction.None : ToolboxClickAction.ExecuteCommand;
                case MouseButtons.Middle:
                    return ToolboxClickAction.OpenLink;
                case MouseButtons.Right:
                    return ToolboxClickAction.ShowDescription;
                default:
                    return ToolboxClickAction.None;
            }
        }
    }
}
