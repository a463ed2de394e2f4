/*
 * Turns an image into an outline result. Detect segments the board into a mask and optionally
 * intersects it with a clip polygon; it then either takes the full-frame path or insets, contours
 * and simplifies the mask. Visible skips segmentation and builds the mask from the clip alone. On
 * success the board and safe masks go into the result, and they are disposed here only when an
 * exception escapes. Optional timing callbacks receive step names with milliseconds.
 */
using System;
using System.Diagnostics;
using System.Linq;
using OpenCvSharp;

namespace TortaRia.StoneOutline
{
    public static class StoneDetector
    {
        public static OutlineResult Detect(Mat image, OutlineOptions options)
        {
            return Detect(image, options, null);
        }

        public static OutlineResult Detect(Mat image, OutlineOptions options, Action<string, double> timing)
        {
            return Detect(image, options, timing, null);
        }

        /// <summary>
        /// Clip points are in image pixels. Any clip, even one covering the whole image, forces the
        /// outline path by clearing fullFrame, and a clip that leaves no board pixels throws.
        /// </summary>
        public static OutlineResult Detect(Mat image, OutlineOptions options, Action<string, double> timing, Point2d[] clip)
        {
            if (options == null) throw new ArgumentNullException("options");
            Stopwatch timer = Stopwatch.StartNew();
            Stopwatch segmentTimer = Stopwatch.StartNew();
            double threshold;
            bool fullFrame;
            Mat board = BoardSegmentation.Segment(image, out threshold, out fullFrame);
            Mat safe = new Mat();
            try
            {
                if (clip != null)
                {
                    using (Mat visible = VisibleMask(image.Size(), clip))
                    {
                        // The AND writes in place, so board becomes the segmented pixels inside
                        // the clip.
                        Cv2.BitwiseAnd(board, visible, board);
                        if (Cv2.CountNonZero(board) == 0) throw new InvalidOperationException("图片裁剪范围内没有识别到板面。");
                        fullFrame = false;
                    }
                }
                if (fullFrame)
                {
                    if (timing != null) timing("fullFrameMs", timer.Elapsed.TotalMilliseconds);
                    return FullFrameTexture.Create(board, safe, options, timer.Elapsed.TotalMilliseconds);
                }
                // segmentMs covers segmentation plus the clip step, while the full-frame branch
                // reports total time instead.
                if (timing != null) timing("segmentMs", segmentTimer.Elapsed.TotalMilliseconds);
                return Outline(board, safe, options, timing, timer, threshold);
            }
            catch
            {
                board.Dispose();
                safe.Dispose();
                throw;
            }
        }

        public static OutlineResult Visible(int width, int height, OutlineOptions options, Point2d[] clip)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException("width");
            Stopwatch timer = Stopwatch.StartNew();
            Size size = new Size(width, height);
            Mat board = clip == null ? new Mat(size, MatType.CV_8UC1, Scalar.All(255)) : VisibleMask(size, clip);
            Mat safe = new Mat();
            try
            {
                if (clip == null) return FullFrameTexture.Create(board, safe, options, timer.Elapsed.TotalMilliseconds);
                if (Cv2.CountNonZero(board) == 0) throw new InvalidOperationException("图片裁剪范围为空。");
                // With no inset the clip polygon itself is the outline: it is rounded to whole
                // pixels for the point list, while the exact clip vertices are copied into the
                // result.
                if (options.InsetX == 0.0 && options.InsetY == 0.0)
                {
                    board.CopyTo(safe);
                    Point[] whole = clip.Select(point => new Point((int)Math.Round(point.X), (int)Math.Round(point.Y))).ToArray();
                    return new OutlineResult(whole, board, safe, 0.0, timer.Elapsed.TotalMilliseconds, clip.ToArray());
                }
                return Outline(board, safe, options, null, timer, 0.0);
            }
            catch
            {
                board.Dispose();
                safe.Dispose();
                throw;
            }
        }

        private static OutlineResult Outline(Mat board, Mat safe, OutlineOptions options, Action<string, double> timing, Stopwatch timer, double threshold)
        {
            Stopwatch step = Stopwatch.StartNew();
            // Fractional insets round up, so an inset of 2.3 pixels erodes 3.
            int xOffset = (int)Math.Ceiling(options.InsetX);
            int yOffset = (int)Math.Ceiling(options.InsetY);
            InsetMask.Erode(board, safe, xOffset, yOffset);
            if (timing != null) timing("insetMs", step.Elapsed.TotalMilliseconds);
            step.Restart();

            BoardSegmentation.DominantContour(safe, 0.01);
            using (Mat insetMask = new Mat())
            using (Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)))
            {
                // A further 5x5 erosion with a zero border removes two more pixels per side and
                // clears anything within two pixels of the image edge before the contour is taken.
                Cv2.Erode(safe, insetMask, kernel, null, 1, BorderTypes.Constant, Scalar.All(0));
                Point[] polygon = BoardSegmentation.DominantContour(insetMask, 0.01);
                if (timing != null) timing("contourMs", step.Elapsed.TotalMilliseconds);
                step.Restart();
                // The simplifier receives safe, the mask from before the extra 5x5 erosion,
                // together with the tolerance from options.
                Point[] simple = ContourSimplifier.Simplify(polygon, safe, options.Tolerance);
                if (timing != null) timing("simplifyMs", step.Elapsed.TotalMilliseconds);
                return new OutlineResult(simple, board, safe, threshold, timer.Elapsed.TotalMilliseconds, null);
            }
        }

        private static Mat VisibleMask(Size size, Point2d[] clip)
        {
            if (clip.Length < 3) throw new ArgumentException("图片裁剪边界至少需要三个顶点。", "clip");
            // FillPoly with shift 4 reads coordinates as fixed point with four fractional bits, so
            // scaling by 16 keeps sixteenth-pixel precision: 10.3 becomes 165.
            Point[] polygon = clip.Select(point => new Point((int)Math.Round(point.X * 16.0), (int)Math.Round(point.Y * 16.0))).ToArray();
            Mat visible = new Mat(size, MatType.CV_8UC1, Scalar.All(0));
            try { Cv2.FillPoly(visible, new[] { polygon }, Scalar.All(255), LineTypes.Link8, 4); return visible; }
            catch { visible.Dispose(); throw; }
        }
    }
}
