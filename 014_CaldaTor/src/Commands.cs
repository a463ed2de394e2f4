/*
 * Exposes two AutoLISP functions. CALDATOR_PNG plots a window of the active drawing to a PNG file
 * through FastPngPlotter. HS_OPEN_FOLDER_SELECT_FILES passes a folder and file names to
 * WindowsShellFolderSelector. Both read arguments through LispArgumentReader and return the text
 * "T" on success and null otherwise. Any exception is written to the editor instead of reaching
 * the calling script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace CaldaTor {
    public sealed class Commands : IExtensionApplication {
        /// <summary>
        /// Prints a load message when a drawing is open; any error here is swallowed, so loading
        /// the extension never depends on it.
        /// </summary>
        public void Initialize() {
            try {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null) document.Editor.WriteMessage("\nCaldaTor loaded.");
            } catch { }
        }

        public void Terminate() { }

        [LispFunction("CALDATOR_PNG")]
        public static ResultBuffer PlotPng(ResultBuffer args) {
            try {
                LispArgumentReader reader = new LispArgumentReader(args);
                // Arguments are x1, y1, x2, y2 and the output path, followed by optional driver
                // path, maximum width, maximum height, printer config folder and plot style sheet.
                // Fewer than five arguments return null with no message.
                if (reader.Count < 5) return null;

                double x1 = reader.DoubleAt(0);
                double y1 = reader.DoubleAt(1);
                double x2 = reader.DoubleAt(2);
                double y2 = reader.DoubleAt(3);
                string outputPath = reader.StringAt(4);
                string rasterHdi = reader.OptionalStringAt(5);
                int? maxWidth = reader.OptionalIntAt(6);
                int? maxHeight = reader.OptionalIntAt(7);
                string printerConfigDir = reader.OptionalStringAt(8);
                string plotStyleSheet = reader.OptionalStringAt(9);

                // A driver path that is blank or names no existing file is replaced by the
                // AutocadPathProvider.FindRasterHdi search; if that also finds nothing, the next
                // check returns null.
                if (string.IsNullOrWhiteSpace(rasterHdi) || !System.IO.File.Exists(rasterHdi)) rasterHdi = AutocadPathProvider.FindRasterHdi();
                if (string.IsNullOrWhiteSpace(outputPath) || string.IsNullOrWhiteSpace(rasterHdi)) return null;

                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document == null) return null;
                var plotter = new FastPngPlotter();
                // A new plotter is made for each call, and its boolean result is mapped to "T" or
                // null.
                return plotter.PlotWindow(document, x1, y1, x2, y2, outputPath, rasterHdi, maxWidth, maxHeight, printerConfigDir, plotStyleSheet) ? TrueResult() : null;
            } catch (Exception ex) {
                // Argument errors from LispArgumentReader and the step errors that FastPngPlotter
                // rethrows both end up here as a message on the command line.
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null) document.Editor.WriteMessage("\nHS_FAST_PLOT_PNG error: " + ex.Message);
                return null;
            }
        }

        [LispFunction("HS_OPEN_FOLDER_SELECT_FILES")]
        public static ResultBuffer OpenFolderSelectFiles(ResultBuffer args) {
            try {
                LispArgumentReader reader = new LispArgumentReader(args);
                // Needs the folder plus at least one file name; every argument after the first is
                // read as a file name.
                if (reader.Count < 2) return null;
                string folder = reader.StringAt(0);
                List<string> files = new List<string>();
                for (int i = 1; i < reader.Count; i++) files.Add(reader.StringAt(i));
                return WindowsShellFolderSelector.OpenAndSelect(folder, files) ? TrueResult() : null;
            } catch (Exception ex) {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null) document.Editor.WriteMessage("\nHS_OPEN_FOLDER_SELECT_FILES error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The value is typed as text in the result buffer, so the script receives the text "T", not the symbol T.
        /// </summary>
        private static ResultBuffer TrueResult() {
            return new ResultBuffer(new TypedValue((int)LispDataType.Text, "T"));
        }
    }
}
