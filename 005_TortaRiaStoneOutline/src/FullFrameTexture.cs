/*
 * Matches decides whether a BGR image is one uniform texture filling the whole frame. It checks
 * global Lab statistics on a 120×120 copy, then the means of a 6×6 grid of tiles. Create builds
 * the outline result for that case: a rectangle inset from the image edges by the option insets,
 * also drawn into the caller's safe mask.
 */
namespace TortaRia.StoneOutline
{
    using System;
    using OpenCvSharp;

    internal static class FullFrameTexture
    {
        internal static bool Matches(Mat image)
        {
            // Uses the same input rules as SegmentLegacy, but answers false instead of throwing.
            if (image.Empty() || image.Type() != MatType.CV_8UC3 || image.Width < 32 || image.Height < 32) { return false; }
            using (Mat small = new Mat())
            {
                // The fixed 120×120 size ignores aspect ratio so that the 36 tiles of 20 px cover
                // the copy exactly.
                Cv2.Resize(image, small, new Size(120, 120), 0, 0, InterpolationFlags.Area);
                using (Mat lab = new Mat())
                {
                    Cv2.CvtColor(small, lab, ColorConversionCodes.BGR2Lab);
                    Cv2.MeanStdDev(lab, out Scalar mean, out Scalar deviation);
                    // Lab texture bounds: bright enough, some texture, little colour spread.
                    if (mean.Val0 < 65 || deviation.Val0 < 1.5 || deviation.Val0 > 32 || deviation.Val1 > 12 || deviation.Val2 > 12) { return false; }
                    for (int row = 0; row < 6; row++)
                    {
                        for (int column = 0; column < 6; column++)
                        {
                            // Each 20px tile must stay close to the overall mean.
                            using (Mat tile = new Mat(lab, new Rect(column * 20, row * 20, 20, 20)))
                            {
                                Scalar tileMean = Cv2.Mean(tile);
                                // A tile fails if its mean differs from the global mean by more
                                // than 22 on L, or more than 9 on either colour channel.
                                if (Math.Abs(tileMean.Val0 - mean.Val0) > 22 || Math.Abs(tileMean.Val1 - mean.Val1) > 9 || Math.Abs(tileMean.Val2 - mean.Val2) > 9) { return false; }
                            }
                        }
                    }
                    return true;
                }
            }
        }

        internal static OutlineResult Create(Mat board, Mat safe, OutlineOptions options, double elapsed)
        {
            int width = board.Width, height = board.Height;
            // Each inset must leave room on both sides. For example, a width of 1000 with InsetX
            // 500 is rejected.
            if (options.InsetX * 2 >= width || options.InsetY * 2 >= height) { throw new InvalidOperationException("内缩距离超过满屏图片的可用宽度或高度。"); }
            // Corners sit on half-pixel boundaries. With width 1000 and InsetX 10, x runs from 9.5
            // to 989.5.
            Point2d[] inner = { new Point2d(options.InsetX - 0.5, options.InsetY - 0.5), new Point2d(width - 0.5 - options.InsetX, options.InsetY - 0.5),
                new Point2d(width - 0.5 - options.InsetX, height - 0.5 - options.InsetY), new Point2d(options.InsetX - 0.5, height - 0.5 - options.InsetY) };
            // Rounding inward gives inclusive pixel columns 10 through 989, so the filled
            // rectangle is 980 px wide.
            int left = Math.Max(0, (int)Math.Ceiling(inner[0].X)), top = Math.Max(0, (int)Math.Ceiling(inner[0].Y));
            int right = Math.Min(width - 1, (int)Math.Floor(inner[2].X)), bottom = Math.Min(height - 1, (int)Math.Floor(inner[2].Y));
            if (right <= left || bottom <= top) { throw new InvalidOperationException("内缩后的图片区域过窄。"); }
            // safe is reallocated to the board size and cleared before the rectangle is filled
            // into it.
            safe.Create(board.Size(), MatType.CV_8UC1); safe.SetTo(Scalar.All(0));
            Cv2.Rectangle(safe, new Rect(left, top, right - left + 1, bottom - top + 1), Scalar.All(255), -1);
            return new OutlineResult(new[] { new Point(left, top), new Point(right, top), new Point(right, bottom), new Point(left, bottom) },
                board, safe, 0, elapsed, inner);
        }
    }
}
