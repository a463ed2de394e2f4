/*
 * Maps each source image path to its output path before any compression runs, with
 * case-insensitive lookups on the source path. The folder-based modes create their target folders
 * while planning. The tp_ prefix mode only checks which names are free, so its results reflect the
 * file system at planning time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TortaRia.ImageCompress;

public static class CompressionOutputPlanner
{
    /// <summary>
    /// OverwriteOriginal maps each path to itself. An enum value outside the three modes throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Plan(
        IReadOnlyList<string> sourcePaths,
        CompressionOutputMode mode,
        string customFolder)
    {
        return mode switch
        {
            CompressionOutputMode.OverwriteOriginal =>
                sourcePaths.ToDictionary(path => path, path => path, StringComparer.OrdinalIgnoreCase),
            CompressionOutputMode.CompressedFolder =>
                PlanCompressedFolderOutputs(sourcePaths),
            CompressionOutputMode.CustomFolder =>
                PlanCustomFolderOutputs(sourcePaths, customFolder),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
    }

    /// <summary>
    /// The bool overload maps false to tp_-prefixed sibling files, not to overwriting.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Plan(
        IReadOnlyList<string> sourcePaths,
        bool useCompressedFolder)
    {
        return useCompressedFolder
            ? PlanCompressedFolderOutputs(sourcePaths)
            : PlanWithPrefix(sourcePaths);
    }

    public static IReadOnlyDictionary<string, string> PlanWithPrefix(
        IReadOnlyList<string> sourcePaths)
    {
        return sourcePaths.ToDictionary(
            path => path,
            GetNextPrefixOutputPath,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: for C:\img\a.jpg it returns C:\img\tp_a.jpg if that name is free. Otherwise it
    /// tries tp1_a.jpg, tp2_a.jpg and so on up to tp9999_a.jpg, then throws IOException.
    /// </summary>
    public static string GetNextPrefixOutputPath(string sourcePath)
    {
        string directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        string fileName = Path.GetFileName(sourcePath);
        string firstCandidate = Path.Combine(directory, "tp_" + fileName);
        if (!File.Exists(firstCandidate))
        {
            return firstCandidate;
        }

        for (int index = 1; index < 10000; index++)
        {
            string candidateName =
                "tp" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" + fileName;
            string candidatePath = Path.Combine(directory, candidateName);
            if (!File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new IOException("无法生成可用的 tp_ 输出文件名。");
    }

    private static IReadOnlyDictionary<string, string> PlanCompressedFolderOutputs(
        IReadOnlyList<string> sourcePaths)
    {
        Dictionary<string, string> outputs = new(StringComparer.OrdinalIgnoreCase);
        // Grouping by directory, ignoring case, gives each directory exactly one new folder shared
        // by its files. A file listed twice simply maps again to the same target.
        foreach (var groupedPaths in sourcePaths.GroupBy(
            path => Path.GetDirectoryName(path) ?? string.Empty,
            StringComparer.OrdinalIgnoreCase))
        {
            string targetDirectory = CreateNextCompressedFolder(groupedPaths.Key);
            foreach (string sourcePath in groupedPaths)
            {
                outputs[sourcePath] = Path.Combine(targetDirectory, Path.GetFileName(sourcePath));
            }
        }

        return outputs;
    }

    private static IReadOnlyDictionary<string, string> PlanCustomFolderOutputs(
        IReadOnlyList<string> sourcePaths,
        string customFolder)
    {
        // A blank folder throws here, and CreateDirectory does nothing if the folder already
        // exists. Files from different directories with the same name map to the same target path.
        if (string.IsNullOrWhiteSpace(customFolder))
        {
            throw new IOException("自定义导出位置不能为空。");
        }

        Directory.CreateDirectory(customFolder);
        return sourcePaths.ToDictionary(
            path => path,
            path => Path.Combine(customFolder, Path.GetFileName(path)),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the base name, then the base name with 1, 2 and so on appended, and creates the first
    /// folder that does not exist. With the base and base1 present, it creates base2; after 10000
    /// tries it throws IOException.
    /// </summary>
    private static string CreateNextCompressedFolder(string sourceDirectory)
    {
        for (int index = 0; index < 10000; index++)
        {
            string folderName = index == 0
                ? "压缩图片"
                : "压缩图片" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string folderPath = Path.Combine(sourceDirectory, folderName);
            if (Directory.Exists(folderPath))
            {
                continue;
            }

            Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        throw new IOException("无法生成可用的压缩图片输出文件夹。");
    }
}
