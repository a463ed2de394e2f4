using System;
using System.IO;
using System.Reflection;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Where the toolbox finds its files. The root is the nearest folder, from the plug-in's own
    /// folder up, that holds a menu file (HSCmd.xml or HSCmd.csv); the plug-in may sit in hs_lib
    /// below it. With none found, the plug-in's folder is the root.
    /// </summary>
    public static class ToolboxPaths
    {
        private const int MaxLevels = 8;

        public static string FindRepoRoot()
        {
            var start = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            var current = new DirectoryInfo(start);
            for (var depth = 0; depth < MaxLevels && current != null; depth++)
            {
                if (File.Exists(MenuXmlPath(current.FullName)) || File.Exists(MenuCsvPath(current.FullName)))
                {
                    return current.FullName;
                }
                current = current.Parent;
            }
            return start;
        }

        public static string MenuXmlPath(string root) => Path.Combine(root, "HSCmd.xml");

        public static string MenuCsvPath(string root) => Path.Combine(root, "HSCmd.csv");

        public static string CommandCatalogCsvPath(string root) => Path.Combine(root, "HSCmdCatalog.csv");

        public static string CommandSearchCsvPath(string root) => Path.Combine(root, "HSCmdSearch.csv");

        /// <summary>The version file the updater keeps (hs_lib/hs_version.txt).</summary>
        public static string ToolboxVersionPath(string root) => Path.Combine(root, "hs_lib", "hs_version.txt");
    }
}
