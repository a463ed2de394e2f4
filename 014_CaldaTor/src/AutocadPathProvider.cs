/*
 * Finds the folders and the raster driver file that the plot setup needs. Each lookup tries
 * AutoCAD system variables first, then environment variables, then a local fallback.
 * GetPrinterConfigDir and GetTempDir give the two folders the generated device files go to.
 * FindRasterHdi gives the driver path those files point at. A blank or failed answer from any
 * source means trying the next one.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace CaldaTor {
    /// <summary>
    /// Resolves install-specific AutoCAD paths.
    /// </summary>
    public static class AutocadPathProvider {
        /// <summary>
        /// Sources are checked in this order: a non-blank override, the PrinterConfigDir system
        /// variable, an environment variable of the same name, and finally the user temp path.
        /// </summary>
        public static string GetPrinterConfigDir(string overrideDir = null) {
            if (!string.IsNullOrWhiteSpace(overrideDir)) return overrideDir;
            string variable = TryGetSystemVariable("PrinterConfigDir");
            if (!string.IsNullOrWhiteSpace(variable)) return variable;
            string env = Environment.GetEnvironmentVariable("PrinterConfigDir");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return Path.GetTempPath();
        }

        /// <summary>
        /// Prefers the Temp environment variable and falls back to Path.GetTempPath when it is
        /// unset or blank.
        /// </summary>
        public static string GetTempDir() {
            string temp = Environment.GetEnvironmentVariable("Temp");
            return !string.IsNullOrWhiteSpace(temp) ? temp : Path.GetTempPath();
        }

        /// <summary>
        /// Searches for a file matching raster*.hdi in three places and stops at the first hit: the
        /// folder in ACADDRV, each folder in the ACADPREFIX list, then the plugin's own folder and
        /// all its subfolders. When one folder has several matches, the first one the listing
        /// returns is used. Null means nothing was found.
        /// </summary>
        public static string FindRasterHdi() {
            string acadDriver = Environment.GetEnvironmentVariable("ACADDRV");
            if (!string.IsNullOrWhiteSpace(acadDriver) && Directory.Exists(acadDriver)) {
                string installed = Directory.GetFiles(acadDriver, "raster*.hdi").FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(installed)) return installed;
            }

            string prefix = TryGetSystemVariable("ACADPREFIX");
            if (!string.IsNullOrWhiteSpace(prefix)) {
                // Entries are trimmed and empty ones dropped. For "a; ;b;", the blank middle entry
                // trims to an empty string and fails the Directory.Exists check, so only a and b
                // are searched.
                foreach (string item in prefix.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    string dir = item.Trim();
                    if (!Directory.Exists(dir)) continue;
                    string installed = Directory.GetFiles(dir, "raster*.hdi").FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(installed)) return installed;
                }
            }

            // Keep a plugin-local fallback for portability.
            string appFolder = Path.GetDirectoryName(typeof(AutocadPathProvider).Assembly.Location);
            if (Directory.Exists(appFolder)) {
                return Directory.GetFiles(appFolder, "raster*.hdi", SearchOption.AllDirectories).FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Reads an AutoCAD system variable as text. Any exception, such as one for an unknown
        /// name, becomes null, so callers fall through to their next source.
        /// </summary>
        private static string TryGetSystemVariable(string name) {
            try {
                return Convert.ToString(Application.GetSystemVariable(name));
            } catch {
                return null;
            }
        }
    }
}
