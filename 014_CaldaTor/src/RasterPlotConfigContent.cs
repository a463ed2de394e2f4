/*
 * Builds the text of two device files for the raster PNG driver. One is a .pmp model file carrying
 * a single user-defined media size. The other is a .pc3 configuration that selects that size and
 * sets PNG file output. Both embed the pmp path and the driver path with forward slashes. Sizes
 * are formatted with the invariant culture, so the text, and the change check in
 * RasterPlotConfigCache, stays the same under any locale. The media name UserDefinedRaster written
 * here is the one FastPngPlotter requests.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace CaldaTor {
    public static class RasterPlotConfigContent {
        /// <summary>
        /// For a fitted size of 800 by 600, width is "800.0" and height "600.0". The printable
        /// bounds are "799.0" and "599.0", and the printable area is 799 × 599 = "478601.0000".
        /// </summary>
        public static string BuildPmp(RasterPlotSize size, string tempDir, string pmpName, string rasterHdiPath) {
            string width = F(size.Width);
            string height = F(size.Height);
            string printableWidth = F(size.Width - 1);
            string printableHeight = F(size.Height - 1);
            string printableArea = F4((size.Width - 1.0) * (size.Height - 1.0));
            // Built from the same folder and name RasterPlotConfigCache writes the pmp to, so the
            // path recorded inside the file matches where it lands.
            string pmpWindowsPath = Path.Combine(tempDir, pmpName);
            string pmpAcadPath = ToAcadPath(pmpWindowsPath);
            string hdiAcadPath = ToAcadPath(rasterHdiPath);

            StringBuilder sb = new StringBuilder();
            // Text values are written with only a leading quote and run to the newline. Every line
            // ends with a lone \n.
            sb.Append("PIAFILEVERSION_2.0,PC3VER1\n");
            sb.Append("meta{\n");
            sb.Append(" user_defined_model_pathname=\"").Append(pmpAcadPath).Append("\n");
            sb.Append(" user_defined_model_basename=\"\n");
            sb.Append(" driver_pathname=\"").Append(hdiAcadPath).Append("\n");
            sb.Append(" driver_version=\"1.1.11.1.18.0 [a017-1]\n");
            sb.Append(" driver_tag_line=\"Raster File Formats - Autodesk\n");
            sb.Append(" toolkit_version=1\n driver_type=0\n canonical_family_name=\"Raster File Formats\n");
            sb.Append(" show_custom_first=FALSE\n truetype_as_text=TRUE\n canonical_model_name=\"png\n");
            sb.Append(" localized_family_name=\"Raster File Formats\n localized_model_name=\"Portable Network Graphics PNG (LZH Compression)\n");
            sb.Append(" file_only=TRUE\n model_abilities=\"000000055000\n");
            sb.Append(" udm_description=\"\n short_net_name=\"\n friendly_net_name=\"\n}\n");
            // The mod, del, udm and hidden sections each repeat the same media block; only udm
            // adds the size and its description.
            sb.Append("mod{\n media{\n  abilities=\"500505500500505555000005550000000550000500000500555\n");
            sb.Append("  caps_state=\"000000000000000000000000000000000000000000000000000\n");
            sb.Append("  ui_owner=\"11111111111111111111110\n  size_max_x=320000.00000\n");
            sb.Append("  size_max_y=320000.00000\n  max_roll_height=320000.00000\n }\n}\n");
            sb.Append("del{\n media{\n  abilities=\"500505500500505555000005550000000550000500000500555\n");
            sb.Append("  caps_state=\"000000000000000000000000000000000000000000000000000\n");
            sb.Append("  ui_owner=\"11111111111111111111110\n  size_max_x=320000.00000\n");
            sb.Append("  size_max_y=320000.00000\n  max_roll_height=320000.00000\n }\n}\n");
            sb.Append("udm{\n calibration{\n  _x=1.0\n  _y=1.0\n }\n");
            sb.Append(" media{\n  abilities=\"500505500500505555000005550000000550000500000500555\n");
            sb.Append("  caps_state=\"000000000000000000000000000000000000000000000000000\n");
            sb.Append("  ui_owner=\"11111111111111111111110\n  size_max_x=320000.00000\n");
            sb.Append("  size_max_y=320000.00000\n  max_roll_height=320000.00000\n");
            // Size entry 0 is named UserDefinedRaster. Its descriptions repeat the dimensions, as
            // in "UserDefinedRaster Landscape 800.0W x 600.0H".
            sb.Append("  size{\n   0{\n    caps_type=2\n    name=\"UserDefinedRaster\n");
            sb.Append("    localized_name=\"screen\n");
            sb.Append("    media_description_name=\"UserDefinedRaster Landscape ").Append(width).Append("W x ").Append(height).Append("H\n");
            sb.Append("    media_group=16\n    landscape_mode=TRUE\n   }\n  }\n");
            sb.Append("  description{\n   0{\n    caps_type=2\n");
            sb.Append("    name=\"UserDefinedRaster Landscape ").Append(width).Append("W x ").Append(height).Append("H\n");
            sb.Append("    media_bounds_urx=").Append(width).Append("\n");
            sb.Append("    media_bounds_ury=").Append(height).Append("\n");
            // The printable area starts at 0,0 and is one unit smaller than the media in each
            // direction.
            sb.Append("    printable_bounds_llx=0.0\n    printable_bounds_lly=0.0\n");
            sb.Append("    printable_bounds_urx=").Append(printableWidth).Append("\n");
            sb.Append("    printable_bounds_ury=").Append(printableHeight).Append("\n");
            sb.Append("    printable_area=").Append(printableArea).Append("\n");
            sb.Append("    dimensional=FALSE\n   }\n  }\n }\n}\n");
            sb.Append("hidden{\n media{\n  abilities=\"500505500500505555000005550000000550000500000500555\n");
            sb.Append("  caps_state=\"000000000000000000000000000000000000000000000000000\n");
            sb.Append("  ui_owner=\"11111111111111111111110\n  size_max_x=320000.00000\n");
            sb.Append("  size_max_y=320000.00000\n  max_roll_height=320000.00000\n }\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same preamble and paths as BuildPmp. The pc3 refers back to the pmp through
        /// user_defined_model_pathname, which is why it also takes the pmp folder and name.
        /// </summary>
        public static string BuildPc3(RasterPlotSize size, string tempDir, string pmpName, string rasterHdiPath) {
            string width = F(size.Width);
            string height = F(size.Height);
            string printableWidth = F(size.Width - 1);
            string printableHeight = F(size.Height - 1);
            string printableArea = F4((size.Width - 1.0) * (size.Height - 1.0));
            string pmpWindowsPath = Path.Combine(tempDir, pmpName);
            string pmpAcadPath = ToAcadPath(pmpWindowsPath);
            string hdiAcadPath = ToAcadPath(rasterHdiPath);

            StringBuilder sb = new StringBuilder();
            sb.Append("PIAFILEVERSION_2.0,PC3VER1\n");
            sb.Append("meta{\n");
            sb.Append(" user_defined_model_pathname=\"").Append(pmpAcadPath).Append("\n");
            sb.Append(" user_defined_model_basename=\"\n");
            sb.Append(" driver_pathname=\"").Append(hdiAcadPath).Append("\n");
            sb.Append(" driver_version=\"1.1.11.1.18.0 [a017-1]\n");
            sb.Append(" driver_tag_line=\"Raster File Formats - Autodesk\n");
            sb.Append(" toolkit_version=1\n driver_type=0\n canonical_family_name=\"Raster File Formats\n");
            sb.Append(" show_custom_first=FALSE\n truetype_as_text=TRUE\n canonical_model_name=\"png\n");
            sb.Append(" localized_family_name=\"Raster File Formats\n localized_model_name=\"Portable Network Graphics PNG (LZH Compression)\n");
            sb.Append(" file_only=TRUE\n model_abilities=\"000000055000\n");
            sb.Append(" udm_description=\"\n short_net_name=\"\n friendly_net_name=\"\n config_description=\"\n config_autospool=FALSE\n}\n");
            // Selects the UserDefinedRaster size with the same bounds as the pmp description. Any
            // change to how sizes are written must be made in both builders.
            sb.Append("media{\n selection_method=2\n type=\"\n dm_orientation=1\n");
            sb.Append(" actual_printable_bounds_llx=0.0\n actual_printable_bounds_lly=0.0\n");
            sb.Append(" actual_printable_bounds_urx=").Append(printableWidth).Append("\n");
            sb.Append(" actual_printable_bounds_ury=").Append(printableHeight).Append("\n");
            sb.Append(" number_of_copies=1\n size{\n  name=\"UserDefinedRaster\n");
            sb.Append("  group=16\n  landscape_mode=TRUE\n  longplot_reduction=1.0\n");
            sb.Append("  media_description{\n   printable_bounds_llx=0.0\n   printable_bounds_lly=0.0\n");
            sb.Append("   printable_bounds_urx=").Append(printableWidth).Append("\n");
            sb.Append("   printable_bounds_ury=").Append(printableHeight).Append("\n");
            sb.Append("   printable_area=").Append(printableArea).Append("\n");
            sb.Append("   dimensional=FALSE\n   media_bounds{\n    urx=").Append(width).Append("\n");
            sb.Append("    ury=").Append(height).Append("\n   }\n  }\n }\n}\n");
            // The device is file-only: plot_to_file is set and the stored pathname is empty, and
            // the real file path comes from BeginDocument.
            sb.Append("io{\n type=2\n pathname=\"\n allsysvalid=FALSE\n plot_to_file=TRUE\n}\n");
            sb.Append("res_color_mem{\n name=\"RGBA\n num_colors=16777216\n color_depth=32\n");
            sb.Append(" num_undithered_colors=16777216\n color_system=1\n dm_color=1\n");
            sb.Append(" resolution{\n  name=\"100dpi\n  addr_resolution_x=100.0\n  addr_resolution_y=100.0\n");
            sb.Append("  effective_resolution_x=100.0\n  effective_resolution_y=100.0\n }\n}\n");
            // Driver options, each with a name and value, set the file and compression type to PNG
            // and store the background colour value as written.
            sb.Append("custom{\n 0{\n  name=\"RASTER_CALS_Twist\n  value=FALSE\n }\n");
            sb.Append(" 1{\n  name=\"RASTER_CALS_Twist_Ability\n  value=FALSE\n }\n");
            sb.Append(" 2{\n  name=\"RASTER_RGB_Back_Color\n  value=16777215\n }\n");
            sb.Append(" 3{\n  name=\"RASTER_Compression_Type\n  value=\"PNG\n }\n");
            sb.Append(" 4{\n  name=\"RASTER_File_Type\n  value=\"PNG\n }\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Only swaps backslashes for forward slashes, so "dir\a.pmp" becomes "dir/a.pmp"; a null
        /// path throws NullReferenceException.
        /// </summary>
        public static string ToAcadPath(string path) {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// One decimal place in the invariant culture, so 600 becomes "600.0"; F4 gives four
        /// places, so 478601 becomes "478601.0000".
        /// </summary>
        private static string F(double value) {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string F4(double value) {
            return value.ToString("0.0000", CultureInfo.InvariantCulture);
        }
    }
}
