/*
 * Derives the device file names from a fitted size. A size of 800 by 600 gives the base
 * hs_fast_png_800x600 plus matching .pc3 and .pmp names.
 */
namespace CaldaTor {
    public sealed class RasterPlotConfigName {
        public RasterPlotConfigName(string baseName, string pc3Name, string pmpName) {
            BaseName = baseName;
            Pc3Name = pc3Name;
            PmpName = pmpName;
        }

        public string BaseName { get; }
        public string Pc3Name { get; }
        public string PmpName { get; }

        public static RasterPlotConfigName FromSize(RasterPlotSize size) {
            string baseName = string.Format("hs_fast_png_{0}x{1}", size.Width, size.Height);
            return new RasterPlotConfigName(baseName, baseName + ".pc3", baseName + ".pmp");
        }
    }
}
