/*
 * Refines a binary board mask in place using GrabCut on a downscaled image. The dominant contour
 * of the classified mask is filled, closed and refilled to give a candidate region. The
 * candidate's erosion, the candidate itself and its dilation become the GrabCut seed labels.
 * GrabCut's foreground is refilled as one contour, scaled back up, and merged into the
 * classification except near its edge.
 */
using System;
using System.Linq;
using OpenCvSharp;

namespace TortaRia.StoneOutline;

internal static class GrayBackgroundRefinement
{
    public static void Refine(Mat image, Mat classified, Size reducedSize)
    {
        using var reduced = new Mat();
        Cv2.Resize(image, reduced, reducedSize, 0, 0, InterpolationFlags.Area);
        // The contour points are in the coordinates of classified and are scaled by the ratio of
        // reduced to full image size, so classified is expected to match the image's dimensions.
        var reducedReference = BoardSegmentation.DominantContour(classified, 0.2).Select(point =>
            new Point((int)Math.Round((double)(point.X * reducedSize.Width) / image.Width),
                      (int)Math.Round((double)(point.Y * reducedSize.Height) / image.Height))).ToArray();
        using var candidate = new Mat(reducedSize, MatType.CV_8UC1, Scalar.All(0));
        Cv2.FillPoly(candidate, new[] { reducedReference }, Scalar.All(255));
        // The radius scales with the smaller reduced side and is at least 4. For example, a
        // 1000-pixel side gives round(12) = 12, which makes a 25x25 ellipse.
        var closingRadius = Math.Max(4, (int)Math.Round(Math.Min(reducedSize.Width, reducedSize.Height) * 0.012));
        using var structure = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(closingRadius * 2 + 1, closingRadius * 2 + 1));
        Cv2.MorphologyEx(candidate, candidate, MorphTypes.Close, structure, iterations: 1, borderValue: Scalar.All(0));
        var reference = BoardSegmentation.DominantContour(candidate, 0.2);
        candidate.SetTo(Scalar.All(0));
        Cv2.FillPoly(candidate, new[] { reference }, Scalar.All(255));

        using var interior = new Mat();
        using var erodeElement = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(closingRadius * 2 + 5, closingRadius * 2 + 5));
        Cv2.Erode(candidate, interior, erodeElement, iterations: 1, borderValue: Scalar.All(0));
        if (Cv2.CountNonZero(interior) == 0)
            throw new InvalidOperationException("灰底图缺少可靠的板面内部区域。");

        using var possible = new Mat();
        Cv2.Dilate(candidate, possible, structure, iterations: 1, borderValue: Scalar.All(0));
        using var mask = new Mat(reducedSize, MatType.CV_8UC1, Scalar.All(0));
        // These are GrabCut labels. 0 is definite background, 2 is probable background in the
        // dilated band, 3 is probable foreground in the candidate, and 1 is definite foreground in
        // the eroded interior. Each later call overwrites the earlier ones.
        mask.SetTo(Scalar.All(2), possible);
        mask.SetTo(Scalar.All(3), candidate);
        mask.SetTo(Scalar.All(1), interior);
        using var background = new Mat();
        using var foreground = new Mat();
        // The global RNG state is saved, then fixed so the GrabCut result repeats between runs. It
        // is restored even if GrabCut throws.
        var seed = Cv2.GetTheRNG().State;
        try
        {
            Cv2.SetTheRNG(123456);
            Cv2.GrabCut(reduced, mask, new Rect(), background, foreground, 2, GrabCutModes.InitWithMask);
        }
        finally
        {
            Cv2.SetTheRNG(seed);
        }
        using var definite = new Mat();
        using var probable = new Mat();
        Cv2.InRange(mask, Scalar.All(1), Scalar.All(1), definite);
        Cv2.InRange(mask, Scalar.All(3), Scalar.All(3), probable);
        Cv2.BitwiseOr(definite, probable, definite);
        var segmented = BoardSegmentation.DominantContour(definite, 0.2);
        definite.SetTo(Scalar.All(0));
        Cv2.FillPoly(definite, new[] { segmented }, Scalar.All(255));

        using var fullSizeMask = new Mat();
        Cv2.Resize(definite, fullSizeMask, image.Size(), 0, 0, InterpolationFlags.Nearest);
        // This is the band width in full-size pixels, at least 2. A 4000-wide image reduced to
        // 1000 gives ceil(8) = 8, which makes a 17x17 square.
        var tolerance = Math.Max(2, (int)Math.Ceiling((double)image.Width / reducedSize.Width * 2));
        using var tolerant = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(tolerance * 2 + 1, tolerance * 2 + 1));
        using var shrunk = new Mat();
        using var grown = new Mat();
        Cv2.Erode(fullSizeMask, shrunk, tolerant, iterations: 1, borderValue: Scalar.All(0));
        Cv2.Dilate(fullSizeMask, grown, tolerant, iterations: 1, borderValue: Scalar.All(0));
        // Pixels outside the grown mask are cleared and pixels inside the shrunk mask are set.
        // Only the band around the refined edge keeps the original classification.
        Cv2.BitwiseAnd(classified, grown, classified);
        Cv2.BitwiseOr(classified, shrunk, classified);
    }
}
