/*
 * Decides whether a frame plots on landscape media and whether it must turn 90 degrees to fit. It
 * compares the frame's shape with the paper's shape, taken either from measured dimensions or from
 * a size parsed out of the media name. RotationDegrees is only ever 0 or 90.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TortaRia.SimpleBatchPlot
{
    public readonly struct PlotOrientation
    {
        private PlotOrientation(bool useLandscapeMedia, int rotationDegrees)
        {
            UseLandscapeMedia = useLandscapeMedia;
            RotationDegrees = rotationDegrees;
        }

        public bool UseLandscapeMedia { get; }

        public int RotationDegrees { get; }

        public static PlotOrientation FromFrame(FrameInfo frame)
        {
            return new PlotOrientation(frame.IsLandscape, 0);
        }

        public static PlotOrientation FromFrameAndPaperSize(FrameInfo frame, double width, double height)
        {
            // Zero, negative, NaN or infinite sizes are rejected with ArgumentOutOfRangeException
            // before any comparison is made.
            if (width <= 0 || height <= 0 || double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height))
            {
                throw new ArgumentOutOfRangeException(nameof(width), "打印机返回的纸张尺寸无效。");
            }

            // Square paper counts as landscape. For example, a landscape frame on 210 by 297 paper
            // does not match, so it gets 90 degrees.
            bool paperIsLandscape = width >= height;
            return frame.IsLandscape == paperIsLandscape
                ? new PlotOrientation(frame.IsLandscape, 0)
                : new PlotOrientation(frame.IsLandscape, 90);
        }

        public static PlotOrientation FromFrameAndMedia(FrameInfo frame, string mediaName, bool assumeUnknownMediaPortrait = false)
        {
            // If the name yields no size, unknown media is assumed to match the frame, which means
            // no rotation. With assumeUnknownMediaPortrait set, unknown media is treated as
            // portrait instead, so a landscape frame is rotated.
            bool? mediaIsLandscape = TryGetMediaLandscape(mediaName) ?? (!assumeUnknownMediaPortrait && frame.IsLandscape);
            if (mediaIsLandscape == frame.IsLandscape)
            {
                return new PlotOrientation(frame.IsLandscape, 0);
            }

            return new PlotOrientation(frame.IsLandscape, 90);
        }

        private static bool? TryGetMediaLandscape(string mediaName)
        {
            if (string.IsNullOrWhiteSpace(mediaName))
            {
                return null;
            }

            // The "_x_" form is tried first, then a plain "x". For example,
            // "Paper_210.00_x_297.00_MM" parses to 210 by 297, which is portrait.
            Match match = Regex.Match(mediaName, @"(\d+(?:\.\d+)?)\s*_x_\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                match = Regex.Match(mediaName, @"(\d+(?:\.\d+)?)\s*x\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            }

            if (!match.Success ||
                !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double width) ||
                !double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
            {
                return null;
            }

            return width >= height;
        }
    }
}
