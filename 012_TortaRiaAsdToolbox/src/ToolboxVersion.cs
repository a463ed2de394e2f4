using System.IO;
using System.Linq;

namespace TortaRia.AsdToolbox
{
    public static class ToolboxVersion
    {
        /// <summary>
        /// The first non-blank line of the version file, trimmed; a missing or unreadable file
        /// gives an empty string, so the login entry then shows no version.
        /// </summary>
        public static string ReadDisplayVersion(string root)
        {
            try
            {
                var path = ToolboxPaths.ToolboxVersionPath(root);
                if (!File.Exists(path)) return string.Empty;
                return WindowsTextDecoder.ReadAllLines(path).Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (System.UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }
    }
}
