/*
 * Builds a 0/255 mask of the main flat object in a BGR image by trying several strategies in turn,
 * and returns null when none passes its checks. TrySegment first measures how much of the image is
 * near-black. Dark images go through ScannerBed, then WithoutRulers and FlatBlackBackground.
 * Lighter images try ScannerBed and WithoutRulers only when they have bright edge bands and a dark
 * rim, and otherwise use the GrabCut-based Photograph path. Bands measures bright strips along
 * each edge, and every strategy masks those strips out. Most strategies work on a thumbnail, keep
 * the dominant contour from BoardSegmentation.DominantContour, reject outlines that touch the
 * frame or are too small, and scale the filled outline back to full size for the caller to own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OpenCvSharp;

namespace TortaRia.StoneOutline
{
    /// <summary>
    /// The constants below are the only fields. Each method works on the Mats passed to it, and
    /// PeelColoredRim and WithoutRulers write into the Mats they receive.
    /// </summary>
    internal static class SegmentationFallback
    {
        /// <summary>
        /// Gray level at or below which a rim sample counts as flat black in FlatBlackBackground;
        /// 90% of the sampled rim pixels must meet it.
        /// </summary>
        private const int FlatBlackLevel = 2;
        /// <summary>
        /// Minimum a/b distance, in 8-bit Lab units, from the mean colour of the mask interior for
        /// a rim pixel to count as coloured in PeelColoredRim.
        /// </summary>
        private const double RimChroma = 5;
        /// <summary>
        /// Fewest candidate pixels a row or column needs before BedColorSplit gives it a reference
        /// colour; Band also uses it as the minimum number of lines it scans.
        /// </summary>
        private const int BedLineSamples = 3;
        /// <summary>
        /// Lower bound on BedColorSplit's colour tolerance, measured as a Euclidean distance in
        /// BGR.
        /// </summary>
        private const double BedColorLevel = 8;
        /// <summary>
        /// Gray level a thumbnail pixel must exceed to count as lit in ScannerBed. Band also
        /// divides the line count by it, so it scans at most one twelfth of the lines from each
        /// edge, and at least three.
        /// </summary>
        private const int BedBlackLevel = 12;
        /// <summary>
        /// Box-filter size, in thumbnail pixels, used to average the Sobel magnitudes in
        /// ScannerBed.
        /// </summary>
        private const int BedTextureWindow = 7;
        /// <summary>
        /// Threshold on the smaller of the two averaged gradient magnitudes; a thumbnail pixel
        /// above it counts as textured.
        /// </summary>
        private const double BedTextureLevel = 5;
        /// <summary>
        /// Shared 15% fraction with three uses: the minimum lit share of the ScannerBed ring, the
        /// largest share of the mask PeelColoredRim may remove, and the smallest area ratio a
        /// photograph candidate may have.
        /// </summary>
        private const double BedRingFraction = 0.15;
        /// <summary>
        /// Tries the strategies in order and returns the first mask that survives, or null. The
        /// input must be 3-channel BGR because of the colour conversion. Each returned Mat is newly
        /// allocated, and a losing candidate is disposed here.
        /// </summary>
        internal static Mat TrySegment(Mat image)
        {
            using (var gray = new Mat())
            {
                Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
                using (var black = new Mat())
                {
                    // Pixels above 40 become 255, so the zero count of this mask is the share of
                    // near-black pixels. The same mask is later handed to WithoutRulers as the
                    // object classification.
                    Cv2.Threshold(gray, black, 40, 255, ThresholdTypes.Binary);
                    // Example: with 800,000 pixels of which 500,000 are brighter than 40, the dark
                    // share is 1 - 0.625 = 0.375. That reaches 0.35, so the dark-background branch
                    // is taken.
                    bool mostlyFlatBlack = 1.0 - Cv2.CountNonZero(black) /
                        (double)(image.Width * image.Height) >= 0.35;
                    if (mostlyFlatBlack)
                    {
                        // These bands are measured only for ScannerBed; WithoutRulers and
                        // FlatBlackBackground recompute them from the same gray image.
                        byte[] values0 = Pixels(gray);
                        // ScannerBed runs first even when no bright band was found; in that case
                        // it masks no edge out.
                        Mat bed = ScannerBed(image, gray, Bands(values0, gray.Width,
                            gray.Height));
                        if (bed != null)
                        {
                            return bed;
                        }
                        // WithoutRulers paints the band rectangles into black in place.
                        // FlatBlackBackground reads only gray and image, so it is not affected.
                        Mat ruled = WithoutRulers(gray, black);
                        Mat flat = FlatBlackBackground(image, gray);
                        // When there is no ruler-based outline, the flat-black result is returned
                        // as it is, and it may itself be null.
                        if (ruled == null)
                        {
                            return flat;
                        }
                        // The flat-black outline wins when the ruler-based one covers less than
                        // half as many pixels, for example 40,000 against 100,000 (below 50,000).
                        // Otherwise the ruler-based mask wins and the other is disposed.
                        if (flat != null && Cv2.CountNonZero(ruled) <
                            Cv2.CountNonZero(flat) * 0.5)
                        {
                            ruled.Dispose();
                            return flat;
                        }
                        flat?.Dispose();
                        return ruled;
                    }
                    // On the lighter-image branch, the band test and the rim test share one copy
                    // of the pixels.
                    byte[] values = Pixels(gray);
                    int[] bands = Bands(values, gray.Width, gray.Height);
                    // The band-based strategies are tried only when at least one edge has a bright
                    // band and the band-free edges are mostly dark. Otherwise, or when both
                    // strategies fail, the image is treated as a photograph.
                    if (bands.Sum() > 0 && DarkRim(values, gray.Width, gray.Height, bands))
                    {
                        Mat bed = ScannerBed(image, gray, bands);
                        if (bed != null)
                        {
                            return bed;
                        }
                        // This overload reuses values and bands, so the gray pixels are not copied
                        // a second time.
                        Mat ruled = WithoutRulers(gray, black, values, bands);
                        if (ruled != null)
                        {
                            return ruled;
                        }
                    }
                    // Photograph may also return null, and that null is then the overall result.
                    return Photograph(image);
                }
            }
        }
        /// <summary>
        /// Copies the 8-bit single-channel gray pixels row by row into a managed array of width ×
        /// height bytes. The copy assumes the rows are stored contiguously, as they are for the
        /// gray Mats this class creates.
        /// </summary>
        private static byte[] Pixels(Mat gray)
        {
            var result = new byte[gray.Width * gray.Height];
            System.Runtime.InteropServices.Marshal.Copy(gray.Data, result, 0, result.Length);
            return result;
        }
        /// <summary>
        /// Returns the bright-band depths in the order left, right, top, bottom. Every consumer
        /// indexes the array in that order, so reordering it would change which edge gets masked.
        /// </summary>
        private static int[] Bands(byte[] pixels, int width, int height)
        {
            return new int[]
            {
                Band(pixels, width, height, true, false),
                Band(pixels, width, height, true, true),
                Band(pixels, width, height, false, false),
                Band(pixels, width, height, false, true)
            };
        }
        /// <summary>
        /// Returns true when at least 80% of the sampled strip along every band-free edge is at
        /// gray 40 or below. Edges that have a band are skipped; if all four have one, nothing is
        /// sampled and the result is false.
        /// </summary>
        private static bool DarkRim(byte[] pixels, int width, int height,
            int[] bands)
        {
            // Strip width is 1% of the shorter side and at least 2 pixels; a 2000×3000 image gives
            // 20.
            int rim = Math.Max(2, Math.Min(width, height) / 100);
            long dark = 0;
            long total = 0;
            // Samples every second row and column of the given half-open rectangle, so only about
            // a quarter of the strip is read.
            void Count(int x0, int y0, int x1, int y1)
            {
                for (int y = y0; y < y1; y += 2)
                {
                    for (int x = x0; x < x1; x += 2)
                    {
                        total++;
                        if (pixels[y * width + x] <= 40) dark++;
                    }
                }
            }
            if (bands[0] == 0) Count(0, 0, rim, height);
            if (bands[1] == 0) Count(width - rim, 0, width, height);
            if (bands[2] == 0) Count(0, 0, width, rim);
            if (bands[3] == 0) Count(0, height - rim, width, height);
            return total > 0 && dark >= total * 0.8;
        }
        /// <summary>
        /// Outlines a bright object on a near-pure-black background. It checks that the band-free
        /// edges are flat black, thresholds everything brighter than 4, erases the bands and cleans
        /// the mask. It then keeps the dominant contour if it lies inside the frame and is large
        /// enough, and trims a coloured rim with PeelColoredRim. Returns null when any check fails.
        /// </summary>
        private static Mat FlatBlackBackground(Mat image, Mat gray)
        {
            byte[] pixels = Pixels(gray);
            int[] bands = Bands(pixels, gray.Width, gray.Height);
            int width = gray.Width;
            int height = gray.Height;
            // Uses the same strip geometry as DarkRim, but the test is stricter: gray at most 2 on
            // 90% of the samples.
            int rim = Math.Max(2, Math.Min(width, height) / 100);
            long flat = 0;
            long total = 0;
            void Count(int x0, int y0, int x1, int y1)
            {
                for (int y = y0; y < y1; y += 2)
                {
                    for (int x = x0; x < x1; x += 2)
                    {
                        total++;
                        if (pixels[y * width + x] <= FlatBlackLevel) flat++;
                    }
                }
            }
            if (bands[0] == 0) Count(0, 0, rim, height);
            if (bands[1] == 0) Count(width - rim, 0, width, height);
            if (bands[2] == 0) Count(0, 0, width, rim);
            if (bands[3] == 0) Count(0, height - rim, width, height);
            // This also rejects the image when every edge has a band, because total then stays at
            // zero.
            if (total == 0 || flat < total * 0.9) return null;
            using (var objects = new Mat())
            {
                // Anything brighter than 4 counts as object; the rim test above found the
                // background at 2 or below.
                Cv2.Threshold(gray, objects, 4, 255, ThresholdTypes.Binary);
                // Adds an extra margin beyond each band so that pixels just past the measured band
                // are cleared too. The margin is 4 pixels, or 1/400 of the shorter side when that
                // is larger.
                int inset = Math.Max(4, Math.Min(width, height) / 400);
                if (bands[0] > 0) Cv2.Rectangle(objects,
                    new Rect(0, 0, bands[0] + inset, height), Scalar.All(0), -1);
                if (bands[1] > 0) Cv2.Rectangle(objects,
                    new Rect(width - bands[1] - inset, 0, bands[1] + inset,
                        height), Scalar.All(0), -1);
                if (bands[2] > 0) Cv2.Rectangle(objects,
                    new Rect(0, 0, width, bands[2] + inset), Scalar.All(0), -1);
                if (bands[3] > 0) Cv2.Rectangle(objects,
                    new Rect(0, height - bands[3] - inset, width, bands[3] + inset),
                    Scalar.All(0), -1);
                // Closing fills small gaps and opening removes specks. The radius is 1/600 of the
                // shorter side and at least 2, so a 3000×2000 image uses a 7×7 ellipse. The zero
                // border value treats pixels beyond the frame as background.
                int radius = Math.Max(2, Math.Min(width, height) / 600);
                using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse,
                    new Size(radius * 2 + 1, radius * 2 + 1)))
                {
                    Cv2.MorphologyEx(objects, objects, MorphTypes.Close, kernel,
                        borderValue: Scalar.All(0));
                    Cv2.MorphologyEx(objects, objects, MorphTypes.Open, kernel,
                        borderValue: Scalar.All(0));
                }
                Point[] outline;
                // An InvalidOperationException from DominantContour is treated as having no usable
                // outline.
                try
                {
                    outline = BoardSegmentation.DominantContour(objects, 0.2);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
                Rect bounds = Cv2.BoundingRect(outline);
                // Rect.Right and Rect.Bottom are exclusive, so Right >= width means the outline
                // reaches the last column. An outline that touches any edge, or covers less than
                // 2% of the image, is rejected.
                if (bounds.Left <= 0 || bounds.Top <= 0 || bounds.Right >= width ||
                    bounds.Bottom >= height || Math.Abs(Cv2.ContourArea(outline)) <
                    (double)width * height * 0.02)
                {
                    return null;
                }
                Mat result = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.All(0));
                // The freshly allocated result is disposed if filling or peeling throws, so it
                // does not escape to the caller half-built.
                try
                {
                    Cv2.FillPoly(result, new[] { outline }, Scalar.All(255));
                    // PeelColoredRim can only clear pixels of result; it never adds any.
                    PeelColoredRim(image, result);
                    return result;
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
            }
        }
        /// <summary>
        /// Entry point for the flat-black strategy on its own. It skips the dark-share test and the
        /// other strategies, and returns null or a mask owned by the caller.
        /// </summary>
        internal static Mat FlatBlackBoard(Mat image)
        {
            using (var gray = new Mat())
            {
                Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
                return FlatBlackBackground(image, gray);
            }
        }
        /// <summary>
        /// Shrinks mask in place by removing a coloured ring around its edge that can be reached
        /// from outside. It compares thumbnail Lab colours with the mean of the mask's eroded
        /// interior and marks ring pixels whose a/b chroma differs by more than RimChroma. It then
        /// flood-fills from the corner through the background and those marked pixels, and
        /// subtracts whatever the fill reached. The mask is left untouched if the interior
        /// vanishes, if nothing or too much would be peeled, or if no dominant contour remains.
        /// </summary>
        private static void PeelColoredRim(Mat image, Mat mask)
        {
            // Works with at most 1600 pixels on the long side; a 4000×3000 image becomes
            // 1600×1200.
            double miniScale = Math.Min(1, 1600.0 / Math.Max(image.Width, image.Height));
            Size miniSize = new Size(
                Math.Max(1, (int)Math.Round(image.Width * miniScale)),
                Math.Max(1, (int)Math.Round(image.Height * miniScale)));
            using (Mat small = new Mat())
            using (Mat smallMask = new Mat())
            {
                Cv2.Resize(image, small, miniSize, 0, 0, InterpolationFlags.Area);
                // Nearest-neighbour scaling keeps the small mask strictly 0 or 255.
                Cv2.Resize(mask, smallMask, miniSize, 0, 0, InterpolationFlags.Nearest);
                // The interior is the mask eroded by 3% of the shorter thumbnail side, at least 4
                // pixels; 1600×1200 gives radius 36, a 73×73 ellipse. The band between the mask
                // and its interior is the ring that may be peeled.
                int erodeRadius = Math.Max(4, (int)Math.Round(
                    Math.Min(miniSize.Width, miniSize.Height) * 0.03));
                using (var erodeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse,
                    new Size(erodeRadius * 2 + 1, erodeRadius * 2 + 1)))
                using (var interior = new Mat())
                {
                    Cv2.Erode(smallMask, interior, erodeKernel, borderValue: Scalar.All(0));
                    if (Cv2.CountNonZero(interior) == 0) return;
                    using (var labColor = new Mat())
                    {
                        Cv2.CvtColor(small, labColor, ColorConversionCodes.BGR2Lab);
                        // The mean Lab colour of the interior is the reference. Only its a and b
                        // channels (Val1, Val2) are used, so a change in lightness alone never
                        // marks a pixel as coloured.
                        Scalar interiorColor = Cv2.Mean(labColor, interior);
                        using (var blurred = new Mat())
                        {
                            // A 5×5 box blur before the comparison suppresses single-pixel colour
                            // noise.
                            Cv2.Blur(labColor, blurred, new Size(5, 5), default, BorderTypes.Default);
                            var planes = Cv2.Split(blurred);
                            try
                            {
                                using (var aDeviation = new Mat())
                                using (var bDeviation = new Mat())
                                {
                                    // The differences go to 32-bit float so that negative
                                    // deviations are kept rather than clipped at 0.
                                    Cv2.Subtract(planes[1], Scalar.All(interiorColor.Val1),
                                        aDeviation, null, MatType.CV_32F);
                                    Cv2.Subtract(planes[2], Scalar.All(interiorColor.Val2),
                                        bDeviation, null, MatType.CV_32F);
                                    using (var chroma = new Mat())
                                    {
                                        // Chroma distance is sqrt(da² + db²). For example, da = 3
                                        // and db = 4 give 5, which does not exceed RimChroma, so
                                        // the pixel is not marked.
                                        Cv2.Magnitude(aDeviation, bDeviation,
                                            chroma);
                                        using (var coloredCandidates = new Mat())
                                        {
                                            Cv2.Threshold(chroma, coloredCandidates, RimChroma,
                                                255, ThresholdTypes.Binary);
                                            coloredCandidates.ConvertTo(coloredCandidates,
                                                MatType.CV_8UC1);
                                            using (var outsideInterior = new Mat())
                                            {
                                                // Restricts the coloured candidates to the ring,
                                                // meaning mask pixels that are not in the eroded
                                                // interior.
                                                Cv2.Subtract(smallMask, interior,
                                                    outsideInterior);
                                                Cv2.BitwiseAnd(coloredCandidates,
                                                    outsideInterior, coloredCandidates);
                                                using (var background = new Mat())
                                                {
                                                    // background is everything outside the mask plus the
                                                    // coloured ring pixels; the flood fill may travel
                                                    // only through these.
                                                    Cv2.BitwiseNot(smallMask, background);
                                                    Cv2.BitwiseOr(background,
                                                        coloredCandidates, background);
                                                // FloodFill needs a mask two pixels larger than the
                                                // image in each dimension. The barrier (mask pixels
                                                // that are not coloured ring) is copied into its
                                                // inside with a one-pixel offset, so the fill cannot
                                                // cross it.
                                                using (var foregroundBorder =
                                                    new Mat(miniSize.Height + 2,
                                                        miniSize.Width + 2,
                                                        MatType.CV_8UC1, Scalar.All(0)))
                                                using (var barrier = new Mat())
                                                {
                                                    Cv2.BitwiseNot(background, barrier);
                                                    barrier.CopyTo(new Mat(foregroundBorder,
                                                        new Rect(1, 1, miniSize.Width,
                                                            miniSize.Height)));
                                                    using (var peeled = background.Clone())
                                                    {
                                                        // The fill is seeded at the thumbnail corner with
                                                        // zero tolerance and 4-connectivity, so it covers
                                                        // pixels equal to the corner's value that connect to
                                                        // it without crossing the barrier. For masks from
                                                        // FlatBlackBackground, whose outline never touches
                                                        // the top or left edge, that corner lies outside the
                                                        // mask. MaskOnly leaves peeled unchanged and writes
                                                        // 255, the value held in bits 8 to 15 of the flags,
                                                        // into foregroundBorder.
                                                        Cv2.FloodFill(
                                                            peeled,
                                                            foregroundBorder,
                                                            new Point(0, 0),
                                                            Scalar.All(128),
                                                            out Rect _,
                                                            Scalar.All(0),
                                                            Scalar.All(0),
                                                            FloodFillFlags.Link4 |
                                                                FloodFillFlags.MaskOnly |
                                                                (FloodFillFlags)(255 << 8));
                                                        using (var peeledOnly =
                                                            new Mat(foregroundBorder,
                                                                new Rect(1, 1, miniSize.Width,
                                                                    miniSize.Height)))
                                                        {
                                                            // Both the barrier and the filled pixels hold 255 in
                                                            // the fill mask. ANDing with coloredCandidates drops
                                                            // the barrier, which never overlaps them, and leaves
                                                            // only the coloured ring pixels connected to the
                                                            // outside.
                                                            Cv2.Threshold(peeledOnly,
                                                                peeledOnly, 254, 255,
                                                                ThresholdTypes.Binary);
                                                            Cv2.BitwiseAnd(peeledOnly,
                                                                coloredCandidates, peeledOnly);

                                                            int peeledPixels =
                                                                Cv2.CountNonZero(peeledOnly);
                                                            // Peeling is skipped if the fill reached nothing, or
                                                            // if it would remove more than 15% of the mask, for
                                                            // example over 15,000 pixels from a 100,000-pixel
                                                            // thumbnail mask.
                                                            if (peeledPixels == 0 ||
                                                                peeledPixels > Cv2.CountNonZero(
                                                                    smallMask) * BedRingFraction)
                                                            {
                                                                return;
                                                            }

                                                            using (var boardMask =
                                                                new Mat())
                                                            {
                                                                // Removes the peeled ring; the 3×3 opening that
                                                                // follows drops one-pixel threads left between the
                                                                // remaining parts.
                                                                Cv2.Subtract(smallMask,
                                                                    peeledOnly, boardMask);
                                                                using (var removalKernel =
                                                                    Cv2.GetStructuringElement(
                                                                        MorphShapes.Ellipse,
                                                                        new Size(3, 3)))
                                                                {
                                                                    Cv2.MorphologyEx(boardMask,
                                                                        boardMask,
                                                                        MorphTypes.Open,
                                                                        removalKernel,
                                                                        borderValue:
                                                                            Scalar.All(0));
                                                                }
                                                                Point[] board;
                                                                try
                                                                {
                                                                    // Only the dominant remaining outline is kept, and
                                                                    // filling it solid closes any holes left by the
                                                                    // peeling.
                                                                    board =
                                                                        BoardSegmentation
                                                                            .DominantContour(
                                                                                boardMask, 0.2);
                                                                }
                                                                catch (InvalidOperationException)
                                                                {
                                                                    return;
                                                                }
                                                                boardMask.SetTo(Scalar.All(0));
                                                                Cv2.FillPoly(boardMask,
                                                                    new[] { board },
                                                                    Scalar.All(255));
                                                                using (var restored =
                                                                    new Mat())
                                                                {
                                                                    Cv2.Resize(boardMask,
                                                                    restored, mask.Size(), 0, 0,
                                                                    InterpolationFlags.Nearest);
                                                                    // The peeled outline is scaled back to full size and
                                                                    // ANDed into the mask, so the mask can only lose
                                                                    // pixels.
                                                                    Cv2.BitwiseAnd(mask, restored,
                                                                        mask);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Split allocates one Mat per channel; they are disposed here even
                                // on the early returns.
                                foreach (var plane in planes)
                                {
                                    plane.Dispose();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds a region that is textured in both directions and confirms that a ring just outside
        /// it is mostly lit. It then grows the region with ring pixels whose colour departs from
        /// the typical colour of their row or column, as found by BedColorSplit. The union is
        /// cleaned and reduced to its dominant contour, which is accepted only if it covers at
        /// least 98% of the textured pixels. Any failed check returns null.
        /// </summary>
        private static Mat ScannerBed(Mat image, Mat gray, int[] bands)
        {
            // The working space is a thumbnail; every returned mask is resized back
            // to the caller's full-resolution image afterward.
            int width = gray.Width;
            int height = gray.Height;
            // The scale caps the long side at 1600; images that are already smaller keep a scale
            // of 1.
            double scale = Math.Min(1, 1600.0 / Math.Max(width, height));
            // Converts a full-size band depth to thumbnail pixels with 3 pixels to spare; 31 at
            // scale 0.4 gives ceil(12.4) + 3 = 16. A zero band stays zero, so that edge is not
            // masked.
            int Scaled(int band)
            {
                return band == 0 ? 0 : (int)Math.Ceiling(band * scale) + 3;
            }
            Size smallSize = new Size(Math.Max(1, (int)Math.Round(width * scale)),
                Math.Max(1, (int)Math.Round(height * scale)));
            // Thumbnails under 64 pixels on either side are rejected outright.
            if (smallSize.Width < 64 || smallSize.Height < 64)
            {
                return null;
            }
            using (var small = new Mat())
            using (var smallGray = new Mat())
            {
                Cv2.Resize(image, small, smallSize, 0, 0, InterpolationFlags.Area);
                Cv2.Resize(gray, smallGray, smallSize, 0, 0, InterpolationFlags.Area);
                // outside starts at 255 everywhere and has each edge band zeroed, so it marks the
                // area not covered by bright bands.
                using (var outside = new Mat(smallSize, MatType.CV_8UC1,
                    Scalar.All(255)))
                {
                    int left = Scaled(bands[0]);
                    int right = Scaled(bands[1]);
                    int top = Scaled(bands[2]);
                    int bottom = Scaled(bands[3]);
                    if (left > 0)
                        Cv2.Rectangle(outside, new Rect(0, 0, left, smallSize.Height),
                            Scalar.All(0), -1);
                    if (right > 0)
                        Cv2.Rectangle(outside,
                            new Rect(smallSize.Width - right, 0, right, smallSize.Height),
                            Scalar.All(0), -1);
                    if (top > 0)
                        Cv2.Rectangle(outside, new Rect(0, 0, smallSize.Width, top),
                            Scalar.All(0), -1);
                    if (bottom > 0)
                        Cv2.Rectangle(outside,
                            new Rect(0, smallSize.Height - bottom, smallSize.Width, bottom),
                            Scalar.All(0), -1);
                    using (var lit = new Mat())
                    {
                        // Lit pixels are brighter than 12 in the thumbnail and lie outside every
                        // band.
                        Cv2.Threshold(smallGray, lit, BedBlackLevel, 255,
                            ThresholdTypes.Binary);
                        Cv2.BitwiseAnd(lit, outside, lit);
                        using (var grayFloat = new Mat())
                        using (var sobelX = new Mat())
                        using (var sobelY = new Mat())
                        {
                            // The local minimum of horizontal and vertical luma
                            // gradients is high only where the bed is textured in
                            // both directions.
                            smallGray.ConvertTo(grayFloat, MatType.CV_32FC1);
                            Cv2.Sobel(grayFloat, sobelX, MatType.CV_32F, 1, 0, 3);
                            Cv2.Sobel(grayFloat, sobelY, MatType.CV_32F, 0, 1, 3);
                            // Absdiff against zero gives the absolute gradient, so edges of
                            // opposite sign do not cancel out in the blur.
                            Cv2.Absdiff(sobelX, Scalar.All(0), sobelX);
                            Cv2.Absdiff(sobelY, Scalar.All(0), sobelY);
                            Size window = new Size(BedTextureWindow, BedTextureWindow);
                            using (var blurredX = new Mat())
                            using (var blurredY = new Mat())
                            {
                                // Averaging over the 7×7 window turns per-pixel gradients into
                                // local texture strength, so isolated edges weigh less.
                                Cv2.Blur(sobelX, blurredX, window);
                                Cv2.Blur(sobelY, blurredY, window);
                                using (var localTexture = new Mat())
                                {
                                    Cv2.Min(blurredX, blurredY, localTexture);
                                    using (var texture = new Mat())
                                    {
                                        Cv2.Threshold(localTexture, texture,
                                            BedTextureLevel, 255, ThresholdTypes.Binary);
                                        texture.ConvertTo(texture, MatType.CV_8UC1);
                                        Cv2.BitwiseAnd(texture, lit, texture);
                                        // The closing radius is 1/200 of the shorter thumbnail
                                        // side and at least 2; it joins nearby textured spots
                                        // before the contour is taken.
                                        int removeRadius = Math.Max(2,
                                            Math.Min(smallSize.Width, smallSize.Height) / 200);
                                        using (var removeKernel = Cv2.GetStructuringElement(
                                            MorphShapes.Ellipse,
                                            new Size(removeRadius * 2 + 1,
                                                removeRadius * 2 + 1)))
                                        {
                                            Cv2.MorphologyEx(texture, texture,
                                                MorphTypes.Close, removeKernel);
                                            Point[] managedArea;
                                            try
                                            {
                                                managedArea =
                                                    BoardSegmentation.DominantContour(
                                                        texture, 0.2);
                                            }
                                            catch (InvalidOperationException)
                                            {
                                                return null;
                                            }
                                            Rect areaBounds = Cv2.BoundingRect(managedArea);
                                            // Applies the same acceptance rule as the other
                                            // strategies, in thumbnail coordinates: no contact
                                            // with the frame and at least 2% of the thumbnail's
                                            // area.
                                            if (areaBounds.Left <= 0 || areaBounds.Top <= 0 ||
                                                areaBounds.Right >= smallSize.Width ||
                                                areaBounds.Bottom >= smallSize.Height ||
                                                Math.Abs(Cv2.ContourArea(managedArea)) <
                                                (double)smallSize.Width *
                                                smallSize.Height * 0.02)
                                            {
                                                return null;
                                            }
                                            using (var managed = new Mat(smallSize,
                                                MatType.CV_8UC1, Scalar.All(0)))
                                            {
                                                Cv2.FillPoly(managed, new[] { managedArea },
                                                    Scalar.All(255));
                                                // The ring is the dilation of the filled area minus
                                                // the area itself, clipped to outside the bands. Its
                                                // width is 1% of the shorter side and at least 4;
                                                // for 1600×1200 that is radius 12 with a 25×25
                                                // square kernel.
                                                int dilateRadius = Math.Max(4, Math.Min(
                                                    smallSize.Width,
                                                    smallSize.Height) / 100);
                                                using (var dilateKernel =
                                                    Cv2.GetStructuringElement(
                                                        MorphShapes.Rect,
                                                        new Size(dilateRadius * 2 + 1,
                                                            dilateRadius * 2 + 1)))
                                                using (var border = new Mat())
                                                {
                                                    Cv2.Dilate(managed, border, dilateKernel);
                                                    Cv2.Subtract(border, managed, border);
                                                    Cv2.BitwiseAnd(border, outside, border);
                                                    using (var litBorder = new Mat())
                                                    {
                                                        Cv2.BitwiseAnd(border, lit, litBorder);
                                                        int borderPixels = Cv2.CountNonZero(
                                                            border);
                                                        // Share of the ring that is lit. An empty ring gives
                                                        // 0 and so fails the 15% test.
                                                        double litFraction = borderPixels == 0
                                                            ? 0 : Cv2.CountNonZero(
                                                                litBorder) /
                                                                (double)borderPixels;
                                                        // Diagnostic trace of the lit share; it does not
                                                        // affect the result.
                                                        Trace.WriteLine(string.Format(
                                                            "GARRIRIA scanner bed fraction={0:F3}",
                                                            litFraction));
                                                        if (litFraction < BedRingFraction)
                                                        {
                                                            return null;
                                                        }
                                                        // Compares the mean absolute x and y gradients over
                                                        // the lit ring. When the x gradients are not
                                                        // stronger, intensity changes least along rows, so
                                                        // BedColorSplit builds its reference per row;
                                                        // otherwise it builds it per column.
                                                        bool chromaIsVertical =
                                                            Cv2.Mean(sobelX, litBorder).Val0 <=
                                                            Cv2.Mean(sobelY, litBorder).Val0;
                                                    using (var candidates = new Mat())
                                                    {
                                                        // Candidates are lit pixels outside the textured
                                                        // area; they supply the reference colours for each
                                                        // row or column.
                                                        Cv2.Subtract(lit, managed,
                                                            candidates);
                                                        using (var colored = BedColorSplit(
                                                            small, candidates, border, lit,
                                                            chromaIsVertical))
                                                        {
                                                            if (colored == null)
                                                            {
                                                                return null;
                                                            }
                                                            // Ring pixels flagged as off-colour are added to the
                                                            // textured area before cleaning.
                                                            Cv2.BitwiseOr(colored, texture,
                                                                colored);
                                                            using (var closeKernel =
                                                                Cv2.GetStructuringElement(
                                                                    MorphShapes.Ellipse,
                                                                    new Size(5, 5)))
                                                            {
                                                                // Closing and then opening with a 5×5 ellipse merges
                                                                // the flagged ring pixels into the area and removes
                                                                // isolated ones.
                                                                Cv2.MorphologyEx(colored, colored,
                                                                    MorphTypes.Close,
                                                                    closeKernel);
                                                                Cv2.MorphologyEx(colored, colored,
                                                                    MorphTypes.Open, closeKernel);
                                                                Point[] board;
                                                                try
                                                                {
                                                                    board = BoardSegmentation.
                                                                        DominantContour(
                                                                            colored, 0.2);
                                                                }
                                                                catch (InvalidOperationException)
                                                                {
                                                                    return null;
                                                                }
                                                                // The final outline must enclose at least 98% as
                                                                // much area as there are textured pixels; for
                                                                // example, 50,000 textured pixels need a contour
                                                                // area of at least 49,000.
                                                                if (Math.Abs(Cv2.ContourArea(board)) <
                                                                    Cv2.CountNonZero(texture) * 0.98)
                                                                {
                                                                    return null;
                                                                }
                                                                colored.SetTo(Scalar.All(0));
                                                                Cv2.FillPoly(colored,
                                                                    new[] { board },
                                                                    Scalar.All(255));
                                                                // Scales back to the full input size with
                                                                // nearest-neighbour so the mask stays binary, and
                                                                // disposes it if resizing throws.
                                                                Mat mask = new Mat();
                                                                try
                                                                {
                                                                    Cv2.Resize(colored, mask,
                                                                        image.Size(), 0, 0,
                                                                        InterpolationFlags.Nearest);
                                                                    return mask;
                                                                }
                                                                catch
                                                                {
                                                                    mask.Dispose();
                                                                    throw;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Flags ring pixels that are lit but do not match the typical bed colour of their row or
        /// column. For each line, the reference is the per-channel median BGR of the candidate
        /// pixels set in outside. A single tolerance comes from how far all candidates lie from
        /// their own line medians. Returns a 0/255 mask of flagged pixels from the ring in outer,
        /// or null if no line had enough candidates.
        /// </summary>
        private static Mat BedColorSplit(Mat small, Mat outside, Mat outer, Mat lit,
            bool byRow)
        {
            int width = small.Width;
            int height = small.Height;
            Vec3b[] values;
            // GetArray copies each Mat into a flat row-major array. All four Mats share the
            // thumbnail size, so one index addresses the same pixel in each of them.
            small.GetArray(out values);
            byte[] managed;
            outside.GetArray(out managed);
            byte[] border;
            outer.GetArray(out border);
            byte[] litPixels;
            lit.GetArray(out litPixels);
            // With byRow, each profile is a row scanned along x; otherwise each profile is a
            // column scanned along y.
            int profiles = byRow ? height : width;
            int scan = byRow ? width : height;
            Vec3b?[] reference = new Vec3b?[profiles];
            var lines = new List<byte>[] { new List<byte>(), new List<byte>(),
                new List<byte>() };
            var distances = new List<double>();
            for (int profile = 0; profile < profiles; profile++)
            {
                foreach (List<byte> line in lines) line.Clear();
                for (int along = 0; along < scan; along++)
                {
                    int index = byRow ? profile * width + along : along * width + profile;
                    if (managed[index] != 0)
                    {
                        Vec3b pixel = values[index];
                        lines[0].Add(pixel.Item0);
                        lines[1].Add(pixel.Item1);
                        lines[2].Add(pixel.Item2);
                    }
                }
                // Lines with fewer than 3 candidate pixels get no reference colour, and every lit
                // ring pixel on such a line is later flagged.
                if (lines[0].Count < BedLineSamples) continue;
                // Each channel is sorted separately, so the median colour combines per-channel
                // medians and need not match any single pixel. With an even count, the upper of
                // the two middle values is taken.
                foreach (List<byte> line in lines) line.Sort();
                int middle = lines[0].Count / 2;
                Vec3b color = new Vec3b(lines[0][middle], lines[1][middle],
                    lines[2][middle]);
                reference[profile] = color;
                for (int along = 0; along < scan; along++)
                {
                    int index = byRow ? profile * width + along : along * width + profile;
                    if (managed[index] != 0)
                    {
                        distances.Add(Distance(values[index], color));
                    }
                }
            }
            if (distances.Count == 0) return null;
            distances.Sort();
            // The tolerance is 1.5 times the 90th-percentile distance, but never below 8. With
            // 1,000 distances and distances[900] = 6, it is max(8, 9) = 9.
            double tolerance = Math.Max(BedColorLevel,
                distances[distances.Count * 9 / 10] * 1.5);
            Trace.WriteLine(string.Format("GARRIRIA scanner bed byRow={0} tolerance={1:F2}",
                byRow, tolerance));
            // Pixels default to 0; only lit ring pixels can be set to 255.
            var gap = new byte[values.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    if (border[index] == 0 || litPixels[index] == 0) continue;
                    Vec3b? profileColor = reference[byRow ? y : x];
                    if (profileColor == null ||
                        Distance(values[index], profileColor.Value) > tolerance)
                    {
                        gap[index] = 255;
                    }
                }
            }
            Mat result = new Mat(height, width, MatType.CV_8UC1);
            result.SetArray(gap);
            return result;
        }
        /// <summary>
        /// Euclidean distance between two BGR colours; opposite corners of the 8-bit colour cube
        /// are about 441.7 apart.
        /// </summary>
        private static double Distance(Vec3b a, Vec3b b)
        {
            double db = a.Item0 - b.Item0;
            double dg = a.Item1 - b.Item1;
            double dr = a.Item2 - b.Item2;
            return Math.Sqrt(db * db + dg * dg + dr * dr);
        }
        /// <summary>
        /// Convenience overload that copies the gray pixels and measures the bands itself before
        /// delegating.
        /// </summary>
        private static Mat WithoutRulers(Mat gray, Mat classified)
        {
            byte[] pixels = Pixels(gray);
            return WithoutRulers(gray, classified, pixels,
                Bands(pixels, gray.Width, gray.Height));
        }

        /// <summary>
        /// Removes the bright edge bands from classified, in place, and outlines the dominant
        /// remaining object. classified is expected to be 0/255 with the objects set, as
        /// TrySegment's threshold at 40 produces. Returns null when no band exists, when no contour
        /// is found, or when the outline touches the frame or covers less than 2% of the image.
        /// </summary>
        private static Mat WithoutRulers(Mat gray, Mat classified, byte[] pixels,
            int[] bands)
        {
            int left = bands[0];
            int right = bands[1];
            int top = bands[2];
            int bottom = bands[3];
            // Without any band, this strategy returns null and the caller moves on.
            if (left + right + top + bottom == 0) return null;
            if (left > 0) Cv2.Rectangle(classified, new Rect(0, 0, left, gray.Height),
                Scalar.All(0), -1);
            if (right > 0) Cv2.Rectangle(classified, new Rect(gray.Width - right, 0, right,
                gray.Height), Scalar.All(0), -1);
            if (top > 0) Cv2.Rectangle(classified, new Rect(0, 0, gray.Width, top),
                Scalar.All(0), -1);
            if (bottom > 0) Cv2.Rectangle(classified, new Rect(0, gray.Height - bottom,
                gray.Width, bottom), Scalar.All(0), -1);
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
            {
                // A 3×3 opening removes specks and one-pixel lines before the contour is taken.
                Cv2.MorphologyEx(classified, classified, MorphTypes.Open, kernel);
            }
            Point[] outline;
            try
            {
                outline = BoardSegmentation.DominantContour(classified, 0.2);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            Rect bounds = Cv2.BoundingRect(outline);
            if (bounds.Left <= 0 || bounds.Top <= 0 || bounds.Right >= gray.Width ||
                bounds.Bottom >= gray.Height || Math.Abs(Cv2.ContourArea(outline)) <
                (double)gray.Width * gray.Height * 0.02)
            {
                return null;
            }
            Mat result = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.All(0));
            try
            {
                Cv2.FillPoly(result, new[] { outline }, Scalar.All(255));
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Measures how far a bright band reaches in from one edge. vertical scans columns (left
        /// and right edges) and otherwise rows (top and bottom); reverse starts from the far edge.
        /// A line is bright when at least 60% of its pixels exceed 180. The result is the index of
        /// the last bright line plus 2, or 0 if no bright line was found.
        /// </summary>
        private static int Band(byte[] pixels, int width, int height, bool vertical, bool reverse)
        {
            int profiles = vertical ? width : height;
            int along = vertical ? height : width;
            int accepted = -1;
            // Scans at most one twelfth of the lines, but no fewer than three; 1200 columns allow
            // 100 steps, and 20 columns allow 3.
            for (int step = 0; step < Math.Max(BedLineSamples, profiles / BedBlackLevel); step++)
            {
                int profile = reverse ? profiles - 1 - step : step;
                int bright = 0;
                for (int offset = 0; offset < along; offset++)
                {
                    int index = vertical ? offset * width + profile : profile * width + offset;
                    if (pixels[index] > 180) bright++;
                }
                if (bright >= along * 0.6) accepted = step;
                // Scanning stops after four non-bright lines in a row past the last bright one, so
                // gaps of up to three dull lines inside a band are bridged. Because accepted
                // starts at -1, four dull lines at the very edge end the scan with no band.
                // Example: bright columns 0 to 29 followed by dull ones end the loop at step 33,
                // which returns 31.
                if (step - accepted > 3) break;
            }
            return accepted < 0 ? 0 : accepted + 2;
        }
        /// <summary>
        /// Handles ordinary photographs with GrabCut on a thumbnail of at most 1000 pixels on the
        /// long side. It first checks that the centre third differs enough in Lab colour from the
        /// outer 10% frame. It then tries candidates in order: a colour-restricted cut when a
        /// coarse cut runs into the frame, an unrestricted cut, and a colour-restricted cut as the
        /// last resort. Returns null if all of them fail.
        /// </summary>
        private static Mat Photograph(Mat image)
        {
            double scale = Math.Min(1, 1000.0 / Math.Max(image.Width, image.Height));
            using (var small = new Mat())
            {
                Cv2.Resize(image, small, new Size((int)Math.Round(image.Width * scale),
                    (int)Math.Round(image.Height * scale)), 0, 0, InterpolationFlags.Area);
                using (var lab = new Mat())
                {
                    Cv2.CvtColor(small, lab, ColorConversionCodes.BGR2Lab);
                    // subject is the centre third of the thumbnail. colorFrame marks the outer 10%
                    // band on each side, because its inner 80% rectangle is zeroed.
                    using (var subject = new Mat(lab, new Rect(small.Width / 3, small.Height / 3,
                        small.Width / 3, small.Height / 3)))
                    using (var colorFrame = new Mat(small.Size(), MatType.CV_8UC1,
                        Scalar.All(255)))
                    {
                        Cv2.Rectangle(colorFrame, new Rect(small.Width / 10, small.Height / 10,
                            small.Width * 8 / 10, small.Height * 8 / 10), Scalar.All(0), -1);
                        Scalar subjectLab = Cv2.Mean(subject);
                        Scalar outsideLab = Cv2.Mean(lab, colorFrame);
                        // Contrast is the sum of the absolute Lab mean differences. For example,
                        // subject (150, 140, 160) against frame (100, 128, 128) gives 50 + 12 + 32
                        // = 94, well above the cut-off of 18.
                        double labContrast = Math.Abs(subjectLab.Val0 - outsideLab.Val0) +
                            Math.Abs(subjectLab.Val1 - outsideLab.Val1) +
                            Math.Abs(subjectLab.Val2 - outsideLab.Val2);
                        Trace.WriteLine(string.Format("GARRIRIA photo contrast={0:F2}",
                            labContrast));
                        if (labContrast < 18) return null;
                        bool restrictedCutTried = false;
                        // The chromatic distance ignores lightness; the same example gives
                        // sqrt(12² + 32²) ≈ 34.2, which is enough for the coarse pre-check.
                        double chromatic = Math.Sqrt(Math.Pow(subjectLab.Val1 - outsideLab.Val1, 2) +
                            Math.Pow(subjectLab.Val2 - outsideLab.Val2, 2));
                        // The long side reaches 1000 only when the input's long side does, because
                        // the scale never exceeds 1.
                        if (Math.Max(small.Width, small.Height) >= 1000 && chromatic >= 24)
                        {
                            using (var blurSource = new Mat())
                            using (var blurLab = new Mat())
                            {
                                // The coarse cut runs on a 32% copy with at least 32 pixels per
                                // side, so 1000×750 becomes 320×240. It adds a 3% guard, so
                                // outlines near the frame count as touching.
                                Cv2.Resize(small, blurSource, new Size(
                                    Math.Max(32, (int)Math.Round(small.Width * 0.32)),
                                    Math.Max(32, (int)Math.Round(small.Height * 0.32))),
                                    0, 0, InterpolationFlags.Area);
                                Cv2.CvtColor(blurSource, blurLab, ColorConversionCodes.BGR2Lab);
                                var photographCut = BuildPhotographCandidate(
                                    blurSource, blurSource, blurLab, subjectLab,
                                    false, out bool blurCutFrame, 0.03);
                                // The coarse mask itself is discarded; only its touchesBoundary
                                // flag is used.
                                using (photographCut)
                                {
                                    // touchesBoundary stays false when the coarse cut was rejected
                                    // before its contour check, so only a contour found near the
                                    // frame triggers the restricted cut here.
                                    if (blurCutFrame)
                                    {
                                        restrictedCutTried = true;
                                        Mat area = PhotographCandidate(image, small, lab,
                                            subjectLab, true);
                                        if (area != null) return area;
                                    }
                                }
                            }
                        }
                        // The unrestricted cut comes first. If it fails, the restricted cut
                        // follows unless it was already tried above.
                        return PhotographCandidate(image, small, lab, subjectLab,
                            false) ?? (
                            restrictedCutTried ? (Mat)null : PhotographCandidate(
                                image, small, lab, subjectLab, true));
                    }
                }
            }
        }
        /// <summary>
        /// Runs BuildPhotographCandidate without a boundary guard and ignores whether the outline
        /// touched the frame.
        /// </summary>
        private static Mat PhotographCandidate(Mat image, Mat small, Mat lab,
            Scalar subjectColor, bool restrictColor)
        {
            return BuildPhotographCandidate(image, small, lab, subjectColor,
                restrictColor, out _);
        }

        /// <summary>
        /// Runs one GrabCut on small and returns a mask sized like image, or null. The starting
        /// mask marks a thin frame as definite background, the rest as probable foreground, and
        /// pixels in the middle third near the subject's Lab colour as definite foreground.
        /// restrictColor also forces pixels far from the subject's a/b colour to background. The
        /// resulting outline must cover 15–94% of the thumbnail and stay clear of the frame plus
        /// boundaryGuard.
        /// </summary>
        private static Mat BuildPhotographCandidate(Mat image, Mat small, Mat lab,
            Scalar subjectColor, bool restrictColor, out bool touchesBoundary,
            double boundaryGuard = 0)
        {
            touchesBoundary = false;
            // The frame width is 2% of each side and at least 2 pixels; 1000×750 gives 20 and 15.
            int fixedMarginX = Math.Max(2, small.Width / 50),
                fixedMarginY = Math.Max(2, small.Height / 50);
            using (var fixedMask = new Mat(small.Size(), MatType.CV_8UC1, Scalar.All(0)))
            {
                // Values follow GrabCut's mask codes: 0 for definite background, 1 for definite
                // foreground and 3 for probable foreground.
                Cv2.Rectangle(fixedMask, new Rect(fixedMarginX, fixedMarginY,
                    small.Width - 2 * fixedMarginX, small.Height - 2 * fixedMarginY),
                    Scalar.All(3), -1);
                using (var colorCandidates = new Mat())
                using (var notColorCandidate = new Mat())
                {
                    // colorCandidates accepts a and b within ±24 of the subject mean, at any
                    // lightness.
                    Cv2.InRange(lab, new Scalar(0, subjectColor.Val1 - 24,
                        subjectColor.Val2 - 24), new Scalar(255, subjectColor.Val1 + 24,
                            subjectColor.Val2 + 24), colorCandidates);
                    Cv2.BitwiseNot(colorCandidates, notColorCandidate);
                    if (restrictColor)
                    {
                        fixedMask.SetTo(Scalar.All(0), notColorCandidate);
                    }
                    using (var lightCandidates = new Mat())
                    {
                        // The seed test is tighter: lightness within ±40, clamped to 0–255, and a
                        // and b within ±16.
                        Cv2.InRange(lab, new Scalar(Math.Max(0, subjectColor.Val0 - 40),
                            subjectColor.Val1 - 16, subjectColor.Val2 - 16),
                            new Scalar(Math.Min(255, subjectColor.Val0 + 40),
                                subjectColor.Val1 + 16, subjectColor.Val2 + 16),
                            lightCandidates);
                        using (var subjectSeed = new Mat(small.Size(), MatType.CV_8UC1,
                            Scalar.All(0)))
                        {
                            // A photographed square is not necessarily the frame centre,
                            // but it overlaps the middle third much more often than the
                            // table/margin contamination this color pass is meant to drop.
                            Rect middle = new Rect(small.Width / 3, small.Height / 3,
                                small.Width / 3, small.Height / 3);
                            Cv2.Rectangle(subjectSeed, middle, Scalar.All(255), -1);
                            Cv2.BitwiseAnd(subjectSeed, lightCandidates, subjectSeed);
                            // A small seed can make GrabCut expand into the surrounding
                            // background, so no contour is returned for it.
                            if (Cv2.CountNonZero(subjectSeed) < middle.Width * middle.Height *
                                0.2)
                            {
                                return null;
                            }
                            // Seed pixels become definite foreground. They lie inside the middle
                            // third and within the ±24 colour band, so neither the frame nor
                            // restrictColor has zeroed them.
                            fixedMask.SetTo(Scalar.All(1), subjectSeed);
                            using (var backgroundModel = new Mat())
                            using (var foregroundModel = new Mat())
                            {
                                // GrabCut draws on OpenCV's global random generator. Seeding it
                                // fixes the result for a given input, and restoring the saved
                                // state afterwards leaves other users of the generator
                                // undisturbed, even if GrabCut throws.
                                ulong savedRandomState = Cv2.GetTheRNG().State;
                                try
                                {
                                    Cv2.SetTheRNG(123456);
                                    // Runs three iterations initialised from fixedMask; the empty
                                    // Rect is ignored in this mode.
                                    Cv2.GrabCut(small, fixedMask, default(Rect),
                                        backgroundModel, foregroundModel, 3,
                                        GrabCutModes.InitWithMask);
                                }
                                finally
                                {
                                    Cv2.SetTheRNG(savedRandomState);
                                }
                                using (var foreground = new Mat())
                                using (var probableForeground = new Mat())
                                {
                                    // Foreground is every pixel GrabCut left as definite or
                                    // probable foreground, codes 1 and 3.
                                    Cv2.InRange(fixedMask, Scalar.All(1), Scalar.All(1),
                                        foreground);
                                    Cv2.InRange(fixedMask, Scalar.All(3), Scalar.All(3),
                                        probableForeground);
                                    Cv2.BitwiseOr(foreground, probableForeground, foreground);
                                    Point[] candidate;
                                    try
                                    {
                                        candidate = BoardSegmentation.DominantContour(
                                            foreground, 0.2);
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        return null;
                                    }
                                    Rect bounds = Cv2.BoundingRect(candidate);
                                    double ratio = Math.Abs(Cv2.ContourArea(candidate)) /
                                        ((double)small.Width * small.Height);
                                    Trace.WriteLine(string.Format(
                                        "GARRIRIA photo ratio={0:F3} bounds={1} image={2} margin={3},{4}",
                                        ratio, bounds, small.Size(), fixedMarginX, fixedMarginY));
                                    int guardX = (int)Math.Ceiling(small.Width *
                                        boundaryGuard), guardY = (int)Math.Ceiling(
                                        small.Height * boundaryGuard);
                                    // An outline counts as touching when its bounding box reaches
                                    // the fixed frame plus the guard. At 320×240 with a 0.03
                                    // guard, the margins are 6 and 4 and the guards 10 and 8, so a
                                    // left edge at x 16 or less touches.
                                    touchesBoundary =
                                        bounds.Left <= fixedMarginX + guardX ||
                                        bounds.Top <= fixedMarginY + guardY ||
                                        bounds.Right >= small.Width - fixedMarginX -
                                            guardX ||
                                        bounds.Bottom >= small.Height - fixedMarginY -
                                            guardY;
                                    // Outlines under 15% or over 94% of the thumbnail are rejected
                                    // too, but touchesBoundary keeps its value for the caller.
                                    if (ratio < BedRingFraction || ratio > 0.94 ||
                                        touchesBoundary)
                                    {
                                        return null;
                                    }
                                    foreground.SetTo(Scalar.All(0));
                                    Cv2.FillPoly(foreground, new[] { candidate },
                                        Scalar.All(255));
                                    using (var dotKernel = Cv2.GetStructuringElement(
                                        MorphShapes.Rect, new Size(3, 3)))
                                    {
                                        // A 3×3 erosion pulls the filled outline in by one
                                        // thumbnail pixel before it is scaled up.
                                        Cv2.Erode(foreground, foreground, dotKernel);
                                    }
                                    Mat mask = new Mat();
                                    try
                                    {
                                        // Nearest-neighbour scaling to image's size keeps the mask
                                        // 0/255, and the mask is disposed if resizing throws.
                                        Cv2.Resize(foreground, mask, image.Size(), 0, 0,
                                            InterpolationFlags.Nearest);
                                        return mask;
                                    }
                                    catch
                                    {
                                        mask.Dispose();
                                        throw;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
