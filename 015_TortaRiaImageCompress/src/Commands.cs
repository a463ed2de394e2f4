/*
 * Runs one AutoCAD command that compresses JPEG and PNG images the user picks. It shows
 * CompressionSettingsDialog and then a multi-select file picker that opens near the active
 * drawing. It asks CompressionOutputPlanner for every output path up front and compresses each
 * file through ImageCompressor. Each outcome comes back as an ImageCompressionResult and is
 * printed to the command line, followed by the success and failure counts.
 */
namespace TortaRia.ImageCompress;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;

public sealed class Commands : IExtensionApplication
{
    public void Initialize()
    {
    }

    public void Terminate()
    {
    }

    [CommandMethod("HS_TXYS_CORE")]
    public void CompressImages()
    {
        // With no drawing open, document and editor are null. The null-conditional calls then skip
        // every message, and the file picker starts from the fallback folder.
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor? editor = document?.Editor;

        try
        {
            using CompressionSettingsDialog dialog = new();
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                editor?.WriteMessage("\nTXYS已取消。");
                return;
            }

            IReadOnlyList<string> sourcePaths = SelectImageFiles(document?.Database.Filename ?? string.Empty);
            if (sourcePaths.Count == 0)
            {
                editor?.WriteMessage("\n未选择图片文件。");
                return;
            }

            // The two 75 values become FallbackDpiX and FallbackDpiY. The other settings come from
            // the dialog, whose properties are set only after its validation passed.
            ImageCompressionOptions options = new(
                dialog.PixelPercent,
                dialog.JpegQuality,
                75,
                75,
                dialog.OutputMode,
                dialog.CustomOutputFolder);
            // Planning runs before any compression. In the compressed-folder and custom-folder
            // modes, the target folders are therefore created even if every file then fails.
            IReadOnlyDictionary<string, string> outputPaths =
                CompressionOutputPlanner.Plan(sourcePaths, options.OutputMode, options.CustomOutputFolder);
            // Every source path is a key of the case-insensitive plan, so this lookup finds it,
            // and files are compressed in picker order.
            List<ImageCompressionResult> results = sourcePaths.Select(path =>
                CompressWithOutputMode(path, outputPaths[path], options)).ToList();

            foreach (ImageCompressionResult result in results)
            {
                if (result.Success)
                {
                    // Sizes are whole kilobytes by integer division, so 1536 bytes prints as 1KB.
                    // The DPI format drops trailing zeros, so 96.0 prints as 96 and 72.5 as 72.5.
                    editor?.WriteMessage(
                        "\n{0} -> {1}，{2}KB -> {3}KB，DPI {4:0.##}x{5:0.##}",
                        Path.GetFileName(result.SourcePath),
                        Path.GetFileName(result.OutputPath),
                        result.SourceBytes / 1024,
                        result.OutputBytes / 1024,
                        result.DpiX,
                        result.DpiY);
                    editor?.WriteMessage(
                        "，像素 {0}x{1} -> {2}x{3}",
                        result.SourceWidth,
                        result.SourceHeight,
                        result.OutputWidth,
                        result.OutputHeight);
                }
                else
                {
                    editor?.WriteMessage("\n{0} 压缩失败：{1}", Path.GetFileName(result.SourcePath), result.ErrorMessage);
                }
            }

            int successCount = results.Count(r => r.Success);
            editor?.WriteMessage("\nTXYS完成：成功 {0} 个，失败 {1} 个。", successCount, results.Count - successCount);
        }
        catch (System.Exception ex)
        {
            editor?.WriteMessage("\nTXYS运行失败：{0}", ex.Message);
        }
    }

    private static IReadOnlyList<string> SelectImageFiles(string drawingPath)
    {
        string initialDirectory = FileDialogDirectory.FromDrawingPath(
            drawingPath,
            Environment.CurrentDirectory);
        using OpenFileDialog dialog = new()
        {
            Title = "选择要压缩的图片",
            Filter = "图片文件 (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            Multiselect = true,
            CheckFileExists = true,
            RestoreDirectory = true,
            InitialDirectory = initialDirectory
        };

        return dialog.ShowDialog() == DialogResult.OK
            ? dialog.FileNames.ToList()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Modes other than overwrite compress straight to the planned path. For overwrite, the image
    /// is written to a sibling file named from the source name, a marker, a 32-digit GUID and the
    /// original extension. That file is copied over the source only after compression succeeds, so
    /// a failed compression leaves the original untouched.
    /// </summary>
    private static ImageCompressionResult CompressWithOutputMode(
        string sourcePath,
        string outputPath,
        ImageCompressionOptions options)
    {
        if (options.OutputMode != CompressionOutputMode.OverwriteOriginal)
        {
            return ImageCompressor.Compress(sourcePath, outputPath, options);
        }

        string temporaryDirectory = Path.GetDirectoryName(sourcePath) ?? Environment.CurrentDirectory;
        string temporaryPath = Path.Combine(
            temporaryDirectory,
            Path.GetFileNameWithoutExtension(sourcePath) + ".hs_txys_tmp_" + Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath));
        ImageCompressionResult result = ImageCompressor.Compress(sourcePath, temporaryPath, options);

        if (!result.Success)
        {
            DeleteIfExists(temporaryPath);
            return result;
        }

        try
        {
            File.Copy(temporaryPath, sourcePath, overwrite: true);
            // The reported output size is measured from the overwritten source, and the result's
            // output path is the source path rather than the temporary one.
            long overwrittenBytes = new FileInfo(sourcePath).Length;
            DeleteIfExists(temporaryPath);
            return ImageCompressionResult.Ok(
                sourcePath,
                sourcePath,
                result.SourceBytes,
                overwrittenBytes,
                result.SourceWidth,
                result.SourceHeight,
                result.OutputWidth,
                result.OutputHeight,
                result.DpiX,
                result.DpiY);
        }
        catch (System.Exception ex)
        {
            // If the copy fails, the temporary file is still removed and the error is reported
            // against the source path.
            DeleteIfExists(temporaryPath);
            return ImageCompressionResult.Fail(sourcePath, ex.Message);
        }
    }

    private static void DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup failures should not mask the main compression result.
        }
    }
}
