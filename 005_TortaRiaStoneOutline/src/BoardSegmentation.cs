/*
 * Builds a single-channel 0/255 mask of the board in a BGR image and reports the gray threshold
 * behind it. Segment first runs the Otsu-based SegmentLegacy, then compares that mask with the
 * flat-black mask from SegmentationFallback. It keeps the flat mask only when the legacy one
 * covers clearly less and the extra pixels are bright enough to be stone. If the try block throws
 * InvalidOperationException, the image is tested as a full-frame texture, then passed to
 * SegmentationFallback.TrySegment, and otherwise the exception is rethrown. The returned Mat
 * belongs to the caller, and the candidate not returned is disposed.
 */
namespace TortaRia.StoneOutline
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using OpenCvSharp;

    internal static class BoardSegmentation
    {
        /// <summary>
        /// The legacy mask is kept without further checks only if it has at least 90% of the flat
        /// mask's pixel count. For example, flat 100000 and legacy 85000 falls below 90000, so the
        /// missed pixels are examined.
        /// </summary>
        private const double FlatBlackCoverage = 0.9;
        /// <summary>
        /// Median gray level, on the 0 to 255 scale, that the pixels covered only by the flat mask
        /// must reach for the flat mask to win.
        /// </summary>
        private const int MissedStoneLevel = 50;

        /// <summary>
        /// Same as the three-output overload, with the full-frame flag discarded.
        /// </summary>
        public static Mat Segment(Mat image, out double threshold)
        {
            bool ignored;
            return Segment(image, out threshold, out ignored);
        }

        public static Mat Segment(Mat image, out double threshold, out bool isFullFrame)
        {
            // isFullFrame stays false on every path except the full-frame texture case in the
            // catch block.
            isFullFrame = false;
            threshold = 0;
            try
            {
                Mat legacy = SegmentLegacy(image, out threshold);
                Mat flat = SegmentationFallback.FlatBlackBoard(image);
                // With no flat-black candidate, the legacy mask is returned unchanged.
                if (flat == null)
                {
                    return legacy;
                }
                // Because of the short-circuit, MissedIsStone runs only when the coverage test has
                // already failed.
                if (Cv2.CountNonZero(legacy) < Cv2.CountNonZero(flat) * FlatBlackCoverage && MissedIsStone(image, legacy, flat))
                {
                    Trace.WriteLine("GARRIRIA legacy mask lost dark veins, using flat black board");
                    legacy.Dispose();
                    // Reported as 0 because the returned mask does not come from the Otsu
                    // threshold.
                    threshold = 0;
                    return flat;
                }

                flat.Dispose();
                return legacy;
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is caught, for example from the contour checks in
                // SegmentLegacy. The ArgumentException for empty, non-BGR or too-small input
                // propagates.
                if (FullFrameTexture.Matches(image))
                {
                    isFullFrame = true;
                    // A full-frame texture counts as board everywhere, so every pixel of the mask
                    // is 255.
                    return new Mat(image.Size(), MatType.CV_8UC1, Scalar.All(255));
                }

                Mat fallback = SegmentationFallback.TrySegment(image);
                if (fallback != null) { return fallback; }
                // Rethrows the original exception with its stack when no fallback produced a mask.
                throw;
            }
        }

        /// <summary>
        /// Returns true when the median grayscale brightness of the pixels set in flat but not in
        /// legacy is at least MissedStoneLevel.
        /// </summary>
        private static bool MissedIsStone(Mat image, Mat legacy, Mat flat)
        {
            using (Mat missed = new Mat())
            {
                // Saturating 8-bit subtraction leaves nonzero values only where flat exceeds
                // legacy, which is the area the flat mask adds.
                Cv2.Subtract(flat, legacy, missed);
                using (Mat gray = new Mat())
                {
                    Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
                    using (Mat histogram = new Mat())
                    {
                        // 256-bin histogram of grayscale values, counted only under the missed
                        // mask.
                        Cv2.CalcHist(new[] { gray }, new[] { 0 }, missed, histogram, 1, new[] { 256 }, new[] { new Rangef(0, 256) });
                        histogram.GetArray(out float[] values);
                        float total = values.Sum();
                        // An empty difference region means there is nothing to judge, so the
                        // legacy mask is kept.
                        if (total <= 0)
                        {
                            return false;
                        }
                        double running = 0;
                        int median = 0;
                        // Walks the cumulative counts up to the first bin that reaches half the
                        // total. If 40% of the pixels sit at level 30 and 20% at level 55, the
                        // running share passes one half at 55, so the result is true.
                        for (; median < 256; median++)
                        {
                            running += values[median];
                            if (running >= total / 2)
                            {
                                break;
                            }
                        }
                        Trace.WriteLine(string.Format("GARRIRIA flat black missed median={0}", median));
                        return median >= MissedStoneLevel;
                    }
                }
            }
        }

        /// <summary>
        /// Otsu-thresholds the grayscale image and keeps the single dominant outer contour, filled,
        /// as the mask. It throws InvalidOperationException when that contour is too small, not
        /// dominant, or touches the image edge.
        /// </summary>
        private static Mat SegmentLegacy(Mat image, out double threshold)
        {
            if (image.Empty() || image.Type() != MatType.CV_8UC3 || image.Width < 32 || image.Height < 32)
            {
                throw new ArgumentException("需要至少 32×32 像素的 BGR 彩色图片。", "image");
            }

            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
                // Limits the longer side to 1600 for the Otsu estimate. For example, 4000×3000
                // gives scale 0.4 and 1600×1200, while smaller images keep scale 1.
                double scale = Math.Min(1.0, 1600.0 / Math.Max(image.Width, image.Height));
                using (Mat small = new Mat())
                {
                    Cv2.Resize(gray, small, new Size(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale))), 0, 0, InterpolationFlags.Area);
                    using (Mat unused = new Mat())
                    {
                        // Only Otsu's returned level is used, and it is raised to at least 32. The
                        // binary output of this call is discarded.
                        threshold = Math.Max(32, Cv2.Threshold(small, unused, 0, 255, ThresholdTypes.Otsu));
                    }

                    using (Mat mask = new Mat())
                    using (Mat elliptical = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
                    {
                        // The full-resolution gray image is thresholded at that level, so pixels
                        // strictly above it become 255.
                        Cv2.Threshold(gray, mask, threshold, 255, ThresholdTypes.Binary);
                        // Opening with a 3×3 ellipse removes isolated bright specks. The zero
                        // border value keeps the image edge from adding foreground.
                        Cv2.MorphologyEx(mask, mask, MorphTypes.Open, elliptical, iterations: 1, borderValue: Scalar.All(0));
                        if (threshold > 128) { GrayBackgroundRefinement.Refine(image, mask, small.Size()); }
                        // The second-largest region must have less than 20% of the largest
                        // region's area.
                        Point[] contour = DominantContour(mask, 0.2);
                        Rect bounds = Cv2.BoundingRect(contour);
                        // For a 1000×800 image the contour needs an area of at least 16000 px²,
                        // and bounds at least 100 wide and 80 tall.
                        if (Math.Abs(Cv2.ContourArea(contour)) < (double)image.Width * image.Height * 0.02 || bounds.Width < image.Width * 0.1 || bounds.Height < image.Height * 0.1)
                        {
                            throw new InvalidOperationException("未找到足够完整的板面主体。");
                        }
                        // Rect.Right and Bottom are exclusive, so Right equal to Width means the
                        // region reaches the last column.
                        if (bounds.Left <= 0 || bounds.Top <= 0 || bounds.Right >= image.Width || bounds.Bottom >= image.Height)
                        {
                            throw new InvalidOperationException("主体接触图像边界或连接到标尺，请使用板面完整且背景分离的图片。");
                        }

                        // On success, ownership passes to the caller. The mat is disposed here
                        // only if FillPoly throws.
                        Mat filled = new Mat(image.Size(), MatType.CV_8UC1, Scalar.All(0));
                        try
                        {
                            Cv2.FillPoly(filled, new[] { contour }, Scalar.All(255));
                            return filled;
                        }
                        catch
                        {
                            filled.Dispose();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the largest outer contour of the mask by area. It throws when there is none, or
        /// when the runner-up reaches secondaryRatio of it; with ratio 0.2, areas 10000 and 2500
        /// are rejected because 2500 ≥ 2000.
        /// </summary>
        public static Point[] DominantContour(Mat mask, double secondaryRatio)
        {
            Cv2.FindContours(mask, out Point[][] contours, out HierarchyIndex[] _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            // Contours with fewer than three points or zero area are dropped before ranking.
            var ranked = contours.Where(contour => contour.Length >= 3).Select(contour => new { Contour = contour, Area = Math.Abs(Cv2.ContourArea(contour)) }).Where(item => item.Area > 0).OrderByDescending(item => item.Area).ToArray();
            if (ranked.Length == 0) { throw new InvalidOperationException("未检测到有效板面；请检查图片或减小内缩量。"); }
            if (ranked.Length > 1 && ranked[1].Area >= ranked[0].Area * secondaryRatio)
            {
                throw new InvalidOperationException("存在多个显著区域；请检查板面分割或减小内缩量。");
            }
            return ranked[0].Contour;
        }
    }
}
