/*
 * Prepends one login entry, bound to the hszc command, to the application menu. Its title and
 * colours depend on the login state.
 */
using System;
using System.Collections.Generic;

namespace TortaRia.AsdToolbox
{
    public static class ToolboxFixedMenu
    {
        private static readonly ToolboxMenuStyle LoggedOutStyle = new ToolboxMenuStyle("Red", "34,41,51", null, string.Empty);
        private static readonly ToolboxMenuStyle LoggedInStyle = new ToolboxMenuStyle("LightBlue", "34,41,51", null, string.Empty);
        public static IReadOnlyList<ToolboxMenuNode> Create(IReadOnlyList<ToolboxMenuNode> csvNodes, ToolboxLoginState loginState, string displayVersion)
        {
            // Logged in with a label shows the label. Logged in without one shows the login text
            // followed by displayVersion. Logged out shows the fixed logged-out title.
            var loginTitle = loginState.IsLoggedIn
                ? (string.IsNullOrWhiteSpace(loginState.Label) ? "登录" + displayVersion : loginState.Label)
                : "注册登录";
            // The capacity counts the extra login node.
            var nodes = new List<ToolboxMenuNode>(csvNodes.Count + 1);
            nodes.Add(new ToolboxMenuNode(loginTitle, "hszc", Array.Empty<ToolboxMenuNode>(), loginState.IsLoggedIn ? LoggedInStyle : LoggedOutStyle, ""));
            nodes.AddRange(csvNodes);
            return nodes;
        }
    }
}
