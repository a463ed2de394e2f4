/*
 * Builds PDF file names and output folders for a plot run from the drawing's path and the user's
 * options. A name comes from a base file name or from the drawing's file stem, is made file-system
 * safe and can carry a date. Per-page files also get a three-digit page number. The folder follows
 * OutputFolderMode and falls back to the drawing's folder or the desktop, and AvoidOverwrite
 * adjusts a target path when something already exists there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TortaRia.SimpleBatchPlot
{
    public static class OutputPathService
    {
        public static string DefaultOutputFolder(string drawingPath)
        {
            // An unsaved drawing has no directory, so output goes to the desktop.
            string? directory = string.IsNullOrWhiteSpace(drawingPath) ? null : Path.GetDirectoryName(drawingPath);
            return string.IsNullOrWhiteSpace(directory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : directory;
        }

        public static string DrawingStem(string drawingPath)
        {
            // A blank path, or a path with no file stem, yields "Drawing".
            string stem = string.IsNullOrWhiteSpace(drawingPath) ? "Drawing" : Path.GetFileNameWithoutExtension(drawingPath);
            return MakeSafeFileStem(string.IsNullOrWhiteSpace(stem) ? "Drawing" : stem);
        }

        public static string SinglePageName(string drawingPath, int pageNumber)
        {
            // Pages are padded to three digits, so drawing "Plan.dwg" with page 7 gives
            // "Plan_007.pdf", while page 1000 gives four digits.
            return $"{DrawingStem(drawingPath)}_{pageNumber:000}.pdf";
        }

        public static string SinglePageName(string? baseFileName, string drawingPath, int pageNumber)
        {
            return $"{ResolveBaseFileName(baseFileName, drawingPath)}_{pageNumber:000}.pdf";
        }

        public static string SinglePageName(string? baseFileName, string drawingPath, int pageNumber, bool addDate, DateTime printDate)
        {
            return $"{DatedFileStem(baseFileName, drawingPath, addDate, printDate)}_{pageNumber:000}.pdf";
        }

        public static string MergedName(string drawingPath)
        {
            return $"{DrawingStem(drawingPath)}_merged.pdf";
        }

        public static string MergedName(string? baseFileName, string drawingPath)
        {
            // Unlike MergedName(drawingPath), this overload adds no _merged suffix.
            return $"{ResolveBaseFileName(baseFileName, drawingPath)}.pdf";
        }

        public static string MergedName(string? baseFileName, string drawingPath, bool addDate, DateTime printDate)
        {
            return $"{DatedFileStem(baseFileName, drawingPath, addDate, printDate)}.pdf";
        }

        private static string DatedFileStem(string? baseFileName, string drawingPath, bool addDate, DateTime printDate)
        {
            string stem = ResolveBaseFileName(baseFileName, drawingPath);
            // With addDate, the print date is appended as yyyyMMdd in the invariant culture, ahead
            // of any page number.
            return addDate
                ? $"{stem}_{printDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}"
                : stem;
        }

        public static string ResolveOutputFolder(OutputFolderMode mode, string? customFolder, string drawingPath)
        {
            return mode switch
            {
                OutputFolderMode.DrawingFolder => DefaultOutputFolder(drawingPath),
                OutputFolderMode.DrawingPdfFolder => Path.Combine(DefaultOutputFolder(drawingPath), "PDF"),
                OutputFolderMode.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                OutputFolderMode.Custom => string.IsNullOrWhiteSpace(customFolder)
                    ? DefaultOutputFolder(drawingPath)
                    : customFolder!,
                _ => DefaultOutputFolder(drawingPath)
            };
        }

        public static string AvoidOverwrite(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // The existing file is left alone, and the new name adds the local time to the second,
            // as in stem_yyyyMMdd_HHmmss.pdf.
            return Path.Combine(directory, $"{stem}_{DateTime.Now:yyyyMMdd_HHmmss}{extension}");
        }

        public static string AvoidOverwrite(string path, bool numericSuffix)
        {
            if (!numericSuffix)
            {
                return AvoidOverwrite(path);
            }

            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string candidate = path;
            int suffix = 1;
            // Both files and folders block a name, so with out.pdf and out_1.pdf taken the loop
            // returns out_2.pdf. The original path is returned when nothing exists there.
            while (File.Exists(candidate) || Directory.Exists(candidate))
            {
                candidate = Path.Combine(directory, $"{stem}_{suffix.ToString(CultureInfo.InvariantCulture)}{extension}");
                suffix++;
            }

            return candidate;
        }

        public static string MakeSafeFileStem(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes '_' and the ends are trimmed, so "A/B "
            // becomes "A_B". A result that ends up blank becomes "Drawing".
            string safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(safe) ? "Drawing" : safe;
        }

        private static string ResolveBaseFileName(string? baseFileName, string drawingPath)
        {
            // A base name supplied by the caller is sanitised too, so a user-typed name containing
            // slashes still gives a valid file name.
            return MakeSafeFileStem(string.IsNullOrWhiteSpace(baseFileName) ? DrawingStem(drawingPath) : baseFileName!);
        }

    }
}
