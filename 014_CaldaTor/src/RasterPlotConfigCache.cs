/*
 * Writes the pair of raster device files for a fitted size and returns the device name. The .pmp
 * goes to the temp folder and the .pc3, which points at it, to the printer config folder. Names
 * come from the size, so equal sizes reuse the same pair.
 */
using System.IO;

namespace CaldaTor {
    /// <summary>
    /// Creates one raster device per fitted dimension; files are only rewritten when their content changes.
    /// </summary>
    public sealed class RasterPlotConfigCache {
        public string Ensure(RasterPlotSize size, string rasterHdiPath, string printerConfigDir = null) {
            RasterPlotConfigName names = RasterPlotConfigName.FromSize(size);
            string tempDir = AutocadPathProvider.GetTempDir();
            string acadDir = AutocadPathProvider.GetPrinterConfigDir(printerConfigDir);
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(acadDir);

            string pmpPath = Path.Combine(tempDir, names.PmpName);
            string pc3Path = Path.Combine(acadDir, names.Pc3Name);
            string pmp = RasterPlotConfigContent.BuildPmp(size, tempDir, names.PmpName, rasterHdiPath);
            string pc3 = RasterPlotConfigContent.BuildPc3(size, tempDir, names.PmpName, rasterHdiPath);
            WriteIfChanged(pmpPath, pmp);
            WriteIfChanged(pc3Path, pc3);
            return names.Pc3Name;
        }

        /// <summary>
        /// Compares the whole text and writes only when the file is missing or different, so
        /// repeated plots at one size leave the files untouched.
        /// </summary>
        private static void WriteIfChanged(string path, string content) {
            if (!File.Exists(path) || File.ReadAllText(path) != content) {
                File.WriteAllText(path, content);
            }
        }
    }
}
