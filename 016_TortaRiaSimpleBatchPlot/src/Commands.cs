/*
 * Registers two AutoCAD commands that run the same batch plot flow. The flow shows the settings
 * dialog, collects frames either as auto-grouped geometry or as frame blocks, shows an order
 * preview and asks for confirmation. It then plots, and for PDF can merge the single pages into
 * one file and delete them. The output folder and PDF can be opened afterwards, reusing an
 * Explorer window already showing the folder when one is found. Plot style names come from
 * AutoCAD's own list plus a scan of the style search path, read through late-bound calls on the
 * preferences object. Any exception during a run ends it with a message on the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace TortaRia.SimpleBatchPlot;

public sealed class Commands : IExtensionApplication
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Win32 show command that restores a minimized or maximized window.
    /// </summary>
    private const int ShowWindowRestore = 9;

    /// <summary>
    /// Load and unload need no setup.
    /// </summary>
    public void Initialize()
    {
    }

    public void Terminate()
    {
    }

    [CommandMethod("hs_pp")]
    public void HsPp()
    {
        Run();
    }

    [CommandMethod("pp3")]
    public void Pp3()
    {
        Run();
    }

    private static void Run()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        // Without an active document there is no editor to report to, so the command just returns.
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var database = document.Database;

        try
        {
            // The form gets the style list, the drawing path and a callback it can use to fetch
            // papers for a printer.
            using var form = new PlotSettingsForm(GetPlotStyles(editor), database.Filename, PrinterPaperProvider.GetPapers);
            if (Application.ShowModalDialog(form) != DialogResult.OK)
            {
                return;
            }

            var options = form.ToOptions();
            // GroupGap matters only in auto-group mode; otherwise frames come from block
            // selection.
            var frames = options.OutputMode == PlotOutputMode.AutoGroups
                ? FrameSelector.SelectAutoGroups(editor, database, options.GroupGap)
                : FrameSelector.SelectFrameBlocks(editor, database);
            if (frames.Count == 0)
            {
                editor.WriteMessage("\nHS_PP: 没有找到可打印页面。");
                return;
            }

            // The using keeps the preview alive until Run returns, so it stays in place through
            // plotting; Regen makes it show before the confirmation box.
            using var preview = PlotOrderPreview.Create(database, frames);
            editor.Regen();
            var confirm = MessageBox.Show(
                $"已生成打印顺序预览，共 {frames.Count} 页。确认开始打印？",
                "HS_PP 打印预览",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.OK)
            {
                editor.WriteMessage("\nHS_PP: 已取消打印。");
                return;
            }

            var service = new BatchPlotService();
            // One timestamp is shared by the single-page names and the merged name so dated names
            // match.
            var jobDate = DateTime.Now;
            var createdPdfs = service.Plot(database, frames, options, database.Filename, jobDate);
            // Paper jobs return no paths, so nothing is merged or opened.
            if (options.Target == PlotTarget.Paper)
            {
                editor.WriteMessage($"\nHS_PP: 已发送 {frames.Count} 页到打印机 {options.PrinterName}。");
                return;
            }

            // Single pages are deleted only after Merge returns; if Merge throws, the catch below
            // reports it and the single PDFs remain.
            if (options.MergePdf)
            {
                var mergedPath = OutputPathService.AvoidOverwrite(
                    Path.Combine(options.OutputFolder,
                        OutputPathService.MergedName(options.BaseFileName, database.Filename, options.AddDate, jobDate)),
                    options.AddDate);
                PdfMergeService.Merge(createdPdfs, mergedPath);

                foreach (var createdPdf in createdPdfs)
                {
                    TryDelete(createdPdf);
                }

                editor.WriteMessage("\nHS_PP: 已生成合并 PDF: " + mergedPath);
                OpenOutputs(options, mergedPath);
            }
            else
            {
                editor.WriteMessage($"\nHS_PP: 已生成 {createdPdfs.Count} 个 PDF。");
                // Only the first PDF is opened; with an empty list FirstOrDefault gives null and
                // OpenOutputs skips the file.
                OpenOutputs(options, createdPdfs.FirstOrDefault());
            }
        }
        catch (Exception ex)
        {
            // Plot errors arrive here already carrying the failed stage in their message.
            editor.WriteMessage("\nHS_PP error: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads styles from two sources in separate try blocks so one failing does not lose the other;
    /// diagnostics are printed only when no style survives cleaning.
    /// </summary>
    private static IReadOnlyList<string> GetPlotStyles(Editor editor)
    {
        var diagnostics = new List<string>();
        var styles = new List<string>();
        try
        {
            var styleSheets = Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator.Current.GetPlotStyleSheetList();
            styles.AddRange(PlotStyleSource.KeepStyleSheets(styleSheets.Cast<string>()));
        }
        catch (Exception ex)
        {
            diagnostics.Add("读取 AutoCAD 打印样式列表失败: " + ex.Message);
        }

        var rawStylePath = string.Empty;
        try
        {
            var preferences = Application.Preferences;
            // Preferences is a COM object, so Files and PrinterStyleSheetPath are read by name
            // through reflection; a null Files leaves the path empty.
            var files = preferences.GetType().InvokeMember(
                "Files", System.Reflection.BindingFlags.GetProperty, null, preferences, null);
            rawStylePath = Convert.ToString(
                files?.GetType().InvokeMember(
                    "PrinterStyleSheetPath", System.Reflection.BindingFlags.GetProperty, null, files, null),
                CultureInfo.InvariantCulture) ?? string.Empty;
            styles.AddRange(PlotStyleSource.ScanFolders(
                PlotStyleSource.SplitSearchPaths(rawStylePath), diagnostics));
        }
        catch (Exception ex)
        {
            diagnostics.Add("读取打印样式表搜索路径失败: " + ex.Message);
        }

        var cleaned = PlotStyleSelector.Clean(styles);
        if (cleaned.Count == 0)
        {
            editor.WriteMessage("\nHS_PP: 未找到打印样式表(*.ctb/*.stb)。请检查 选项→文件→打印机支持文件路径→打印样式表搜索路径。");
            editor.WriteMessage("\nHS_PP: 打印样式表搜索路径 = " +
                (string.IsNullOrWhiteSpace(rawStylePath) ? "(空)" : rawStylePath));
            foreach (var item in diagnostics)
            {
                editor.WriteMessage("\nHS_PP: " + item);
            }
        }

        return cleaned;
    }

    /// <summary>
    /// A missing folder is ignored; otherwise an existing Explorer window is brought forward, and
    /// only if none matches is a new Explorer started with the path in quotes.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        if (TryActivateExistingExplorerFolder(folder))
        {
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"")
        {
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Walks the shell's open windows, reading Document.Folder.Self.Path from each; windows without
    /// that chain give a null path and never match. Any failure returns false so the caller opens a
    /// new window.
    /// </summary>
    private static bool TryActivateExistingExplorerFolder(string folder)
    {
        try
        {
            var wantedPath = NormalizeFolderPath(folder);
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null)
            {
                return false;
            }

            var shell = Activator.CreateInstance(shellType);
            var windows = shellType.InvokeMember("Windows", System.Reflection.BindingFlags.InvokeMethod, null, shell, null) as System.Collections.IEnumerable;
            if (windows == null)
            {
                return false;
            }

            foreach (var window in windows)
            {
                string? windowPath = null;
                try
                {
                    var document = window.GetType().InvokeMember("Document", System.Reflection.BindingFlags.GetProperty, null, window, null);
                    var documentFolder = document?.GetType().InvokeMember("Folder", System.Reflection.BindingFlags.GetProperty, null, document, null);
                    var self = documentFolder?.GetType().InvokeMember("Self", System.Reflection.BindingFlags.GetProperty, null, documentFolder, null);
                    windowPath = Convert.ToString(self?.GetType().InvokeMember("Path", System.Reflection.BindingFlags.GetProperty, null, self, null), CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                // Both sides are normalized and compared ignoring case, so "C:\Out\" and "c:\out"
                // match.
                if (!string.Equals(NormalizeFolderPath(windowPath), wantedPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var hwnd = window.GetType().InvokeMember("HWND", System.Reflection.BindingFlags.GetProperty, null, window, null);
                // HWND comes back as a numeric COM value and is converted through Int64 to a
                // handle.
                var handle = new IntPtr(Convert.ToInt64(hwnd, CultureInfo.InvariantCulture));
                ShowWindow(handle, ShowWindowRestore);
                SetForegroundWindow(handle);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Full path with trailing separators trimmed, so paths differing only in a final slash compare
    /// equal; blank input gives an empty string.
    /// </summary>
    private static string NormalizeFolderPath(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return string.Empty;
        }

        return Path.GetFullPath(folder).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    private static void OpenOutputs(PlotOptions options, string? pdfPath)
    {
        // The folder and the file are opened independently, so one call can do both.
        if (options.OpenOutputFolder)
        {
            OpenFolder(options.OutputFolder);
        }

        if (options.OpenPdfFile && !string.IsNullOrWhiteSpace(pdfPath) && File.Exists(pdfPath))
        {
            // Shell execute opens the PDF with whatever program is registered for the file type.
            // Mono's shell execute never reaches its xdg-open fallback for a document, so there
            // xdg-open is started by name.
            System.Diagnostics.Process.Start(Type.GetType("Mono.Runtime") == null
                ? new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true }
                : new System.Diagnostics.ProcessStartInfo("xdg-open", $"\"{pdfPath}\"") { UseShellExecute = false });
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch
        {
            // A leftover single-page PDF is preferable to losing the completed merged file.
        }
    }
}
