/*
 * Decides whether a model file may be used for the current drawing. When both drawing paths are
 * known, they must resolve to the same file, compared case-insensitively, or the model must be at
 * most 2 minutes old. When either path is missing, any model up to 30 minutes old is accepted.
 */
using System;
using System.IO;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Decides whether an exported model may be used for the current drawing, based on the
    /// drawing paths and how recently the model was written.
    /// </summary>
    public static class QdModelImportPolicy
    {
        private static readonly TimeSpan MissingDrawingWindow = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan MismatchedDrawingWindow = TimeSpan.FromMinutes(2);

        public static bool CanUse(
            string? modelDrawing,
            string? currentDrawing,
            DateTime modelWriteUtc,
            DateTime nowUtc)
        {
            if (!string.IsNullOrWhiteSpace(modelDrawing) && !string.IsNullOrWhiteSpace(currentDrawing))
            {
                return SameFullPath(modelDrawing!, currentDrawing!) ||
                       IsWithinWindow(modelWriteUtc, nowUtc, MismatchedDrawingWindow);
            }
            return IsWithinWindow(modelWriteUtc, nowUtc, MissingDrawingWindow);
        }

        private static bool SameFullPath(string left, string right)
        {
            // GetFullPath can throw on malformed paths, so the raw strings are compared instead.
            try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
        }

        private static bool IsWithinWindow(DateTime modelWriteUtc, DateTime nowUtc, TimeSpan window)
        {
            var age = nowUtc - modelWriteUtc;
            // A write time later than now gives a negative age and is rejected. For example, a
            // write at 10:00 checked at 10:01:30 has an age of 90 seconds, which passes the
            // 2-minute window.
            return age >= TimeSpan.Zero && age <= window;
        }
    }
}
