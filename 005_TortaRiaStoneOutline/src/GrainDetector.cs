/*
 * Estimates the main line orientation of a color image inside a foreground region. Detect shrinks
 * the image, converts it to gray, and takes either the caller's mask or one built by Foreground.
 * It then calls Measure at three blur scales; each call returns structure-tensor samples on a
 * 4-pixel grid, which Detect clips, weights and pools into one 180-bin orientation histogram. A
 * windowed peak search and a doubled-angle vector mean turn the histogram into an angle. That
 * angle is mapped back to the original image's proportions and reported only when the confidence
 * and peak-share thresholds pass.
 */
namespace TortaRia.StoneOutline;

using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>测量纹路线条方向；不把角度解释为刀片或加工动作。</summary>
public static class GrainDetector
{
    /// <summary>在原始图片坐标系中估计一个线性纹路角。</summary>
    public static GrainResult Detect(Mat image) => Detect(image, new GrainDetectionOptions());

    /// <summary>在指定前景掩膜内估计线性纹路方向。</summary>
    public static GrainResult Detect(
        Mat image,
        GrainDetectionOptions options,
        Mat? validMask = null,
        CancellationToken cancellation = default)
    {
        options.Validate();
        cancellation.ThrowIfCancellationRequested();
        // Images that are empty, not three-channel 8-bit, or under 32 pixels on a side are
        // rejected before any work is done.
        if (image.Empty() || image.Type() != MatType.CV_8UC3 || Math.Min(image.Width, image.Height) < 32)
        {
            throw new ArgumentException("纹理识别需要至少 32×32 像素的彩色图片。", nameof(image));
        }

        // 识别只改变方向估计输入；原始组合图保持不变。
        var scale = Math.Min(1.0, (double)options.MaximumDimension / Math.Max(image.Width, image.Height));
        using var work = new Mat();
        // Scale never exceeds 1, so images are only shrunk: if MaximumDimension were 800, a
        // 1600×1200 image would become 800×600, and each side is still kept at 32 pixels or more.
        Cv2.Resize(
            image,
            work,
            new Size(Math.Max(32, (int)Math.Round(image.Width * scale)), Math.Max(32, (int)Math.Round(image.Height * scale))),
            0,
            0,
            InterpolationFlags.Area);
        using var gray = new Mat();
        Cv2.CvtColor(work, gray, ColorConversionCodes.BGR2GRAY);

        using var support = new Mat();
        if (validMask is null)
        {
            // Foreground returns a new Mat, which is copied into support and disposed here.
            using var foreground = Foreground(gray);
            foreground.CopyTo(support);
        }
        else
        {
            // A caller mask must match the original image size; nearest-neighbour resizing keeps
            // only values already in the mask, with no blended edge values.
            if (validMask.Type() != MatType.CV_8UC1 || validMask.Size() != image.Size())
            {
                throw new ArgumentException("纹路分析掩膜尺寸无效。");
            }

            Cv2.Resize(validMask, support, gray.Size(), 0, 0, InterpolationFlags.Nearest);
        }

        // The histogram sums the per-scale normalized histograms; directional holds one mean
        // coherence per contributing scale; coverage keeps the best scale's fraction.
        var histogram = new double[180];
        var directional = new List<double>();
        var coverage = 0.0;
        foreach (var sigma in new[] { 1.0, 2.5, 5.0 })
        {
            cancellation.ThrowIfCancellationRequested();
            var samples = Measure(gray, support, sigma, out var validCount);
            if (samples.Count == 0 || validCount == 0)
            {
                continue;
            }

            // 用直线段上的能量分位点抑制硬边和过曝；不要把它解释为物理应力。
            var sorted = samples.Select(sample => sample.Energy).OrderBy(value => value).ToArray();
            // The cap is the 70th-percentile energy: with 11 samples the index is (int)(10×0.7)=7.
            // Stronger samples count only this much, so a few hard edges or blown-out areas cannot
            // dominate.
            var lineEnergy = sorted[(int)((sorted.Length - 1) * 0.70)];
            var scaleHistogram = new double[180];
            var usedEnergy = 0.0;
            var aligned = 0.0;
            foreach (var sample in samples)
            {
                // 画面角 θ 的双向二阶方向等价于 2θ。
                // 这样 0°/180° 不会因数学取整抵消。
                var usable = Math.Min(sample.Energy, lineEnergy);
                usedEnergy += usable;
                aligned += usable * sample.Coherence;
                // Angles lie in [0,180); rounding 179.6 gives 180, which the modulo folds into bin
                // 0, the same orientation.
                var bin = (int)Math.Round(sample.Angle) % 180;
                // Squared coherence lets well-defined line directions outweigh isotropic texture
                // in the histogram.
                scaleHistogram[bin] += usable * sample.Coherence * sample.Coherence;
            }

            if (usedEnergy < 1e-8)
            {
                continue;
            }

            // Energy-weighted mean coherence of this scale, in [0,1]; it scales this scale's
            // histogram and enters the confidence average.
            var currentCoverage = aligned / usedEnergy;
            directional.Add(currentCoverage);
            // Coverage is the share of in-mask grid points that passed Measure's energy threshold,
            // taking the best of the three scales.
            coverage = Math.Max(coverage, (double)samples.Count / validCount);
            var scaleTotal = scaleHistogram.Sum();
            if (scaleTotal > 0.0)
            {
                for (var bin = 0; bin < 180; bin++)
                {
                    // Each scale's histogram is normalized to sum 1 before weighting, so a scale
                    // with more or stronger samples does not outweigh the others; only its mean
                    // coherence does.
                    histogram[bin] += (scaleHistogram[bin] / scaleTotal) * currentCoverage;
                }
            }
        }

        var total = histogram.Sum();
        // Low coverage or an empty histogram returns no angle and confidence 0, but still reports
        // the measured coverage.
        if (total < 1e-8 || coverage < options.MinimumCoverage)
        {
            return new GrainResult(double.NaN, 0, coverage);
        }

        // 长直纹路会拆出多个短段；同一角度的连续窗口共享证据。
        var peak = 0;
        var peakSum = -1.0;
        // The 31-bin window (±15°) wraps across 0/180; the strict comparison keeps the first
        // center when windows tie.
        for (var center = 0; center < 180; center++)
        {
            var window = 0.0;
            for (var offset = -15; offset <= 15; offset++)
            {
                window += histogram[(center + offset + 180) % 180];
            }

            if (window > peakSum)
            {
                peakSum = window;
                peak = center;
            }
        }

        var x = 0.0;
        var y = 0.0;
        var allX = 0.0;
        var allY = 0.0;
        for (var bin = 0; bin < 180; bin++)
        {
            // bin·π/90 is twice the bin angle, so 10° and 170° map to vectors at 20° and 340° and
            // average to 0° instead of 90°.
            var radians = bin * Math.PI / 90.0;
            allX += histogram[bin] * Math.Cos(radians);
            allY += histogram[bin] * Math.Sin(radians);
            var delta = Math.Abs(bin - peak);
            // The angle uses only bins within 20° of the peak, so a secondary orientation cannot
            // pull it, while concentration uses all bins.
            if (Math.Min(delta, 180 - delta) <= 20)
            {
                x += histogram[bin] * Math.Cos(radians);
                y += histogram[bin] * Math.Sin(radians);
            }
        }

        // Concentration is the length of the mean doubled-angle vector: 1 when all weight sits in
        // one bin, near 0 when weight is spread evenly.
        var concentration = Math.Sqrt(allX * allX + allY * allY) / total;
        var confidence = concentration * directional.Average();
        // 二阶方向是双向量：vector(x,y) 的画面角是 atan2(y,x)/2。
        var smoothedAngle = GrainDirection.Normalize(Math.Atan2(y, x) * 90 / Math.PI);
        // 分析图的宽高比可能因取整略有变化，把角度换回原始图片坐标。
        var angleRadians = smoothedAngle * Math.PI / 180;
        // The sine is scaled by the height ratio and the cosine by the width ratio, so any small
        // difference between the two ratios, caused by rounding, bends the angle back to the
        // source's proportions.
        var imageAngle = GrainDirection.Normalize(
            Math.Atan2(
                Math.Sin(angleRadians) * image.Height / work.Height,
                Math.Cos(angleRadians) * image.Width / work.Width) * 180 / Math.PI);
        cancellation.ThrowIfCancellationRequested();

        // An angle is reported only if confidence reaches the option threshold and the ±15° peak
        // window holds at least 38% of the histogram weight; confidence and coverage are returned
        // either way.
        return new GrainResult(
            confidence >= options.MinimumConfidence && peakSum / total >= 0.38 ? imageAngle : double.NaN,
            confidence,
            coverage);
    }

    /// <summary>
    /// Builds a binary mask of the main subject in the analysis image; the caller owns the returned
    /// Mat.
    /// </summary>
    private static Mat Foreground(Mat gray)
    {
        using var threshold = new Mat();
        // Pixels above 32 become foreground. darkFraction is the fraction at or below 32.
        Cv2.Threshold(gray, threshold, 32, 255, ThresholdTypes.Binary);
        var darkFraction = 1.0 - (Cv2.CountNonZero(threshold) / (double)(gray.Rows * gray.Cols));
        // With under 12% dark pixels there is no dark backdrop to separate, so Otsu's threshold
        // replaces the fixed one, and the inverted mask gets a second attempt.
        if (darkFraction < 0.12)
        {
            Cv2.Threshold(gray, threshold, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
        }

        var result = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.All(0));
        // The bands are 1/30 of the width or height, at least 2 pixels: a 300×150 image clears
        // 10-column side bands and 5-row top and bottom bands.
        var border = Math.Max(2, gray.Cols / 30);
        var bottomTransition = Math.Max(2, gray.Rows / 30);
        for (var attempt = 0; attempt < (darkFraction < 0.12 ? 2 : 1); attempt++)
        {
            using var candidate = new Mat();
            if (attempt == 0)
            {
                threshold.CopyTo(candidate);
            }
            else
            {
                // 再用反色版本寻找连续石头外形。
                // 这个补救步骤不改变图片本身。
                Cv2.BitwiseNot(threshold, candidate);
            }
            // 四周边缘成排的像素通常是 UI、阴影或背景边界。
            Cv2.Rectangle(candidate, new Rect(0, 0, gray.Cols, bottomTransition), Scalar.All(0), -1);
            Cv2.Rectangle(candidate, new Rect(0, gray.Rows - bottomTransition, gray.Cols, bottomTransition), Scalar.All(0), -1);
            Cv2.Rectangle(candidate, new Rect(0, 0, border, gray.Rows), Scalar.All(0), -1);
            Cv2.Rectangle(candidate, new Rect(gray.Cols - border, 0, border, gray.Rows), Scalar.All(0), -1);
            Cv2.FindContours(candidate, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            // Only the largest external contour is judged; if it fails the tests, the attempt ends
            // without trying smaller ones.
            var best = contours
                .Where(contour => contour.Length >= 3)
                .OrderByDescending(contour => Math.Abs(Cv2.ContourArea(contour)))
                .ToArray();
            if (best.Length == 0) continue;
            var contour = best[0];
            var area = Math.Abs(Cv2.ContourArea(contour));
            var extent = Cv2.BoundingRect(contour);
            var ratio = area / (gray.Rows * (double)gray.Cols);
            // Since the bands are cleared, a contour reaching a band has its edge exactly at
            // border or cols−border (Right and Bottom are exclusive), and these comparisons count
            // that as touching.
            var touches = (extent.Left <= border ? 1 : 0)
                + (extent.Top <= bottomTransition ? 1 : 0)
                + (extent.Right >= gray.Cols - border ? 1 : 0)
                + (extent.Bottom >= gray.Rows - bottomTransition ? 1 : 0);
            // Fill compares the contour's area with its bounding box: a solid rectangle gives
            // about 1, a thin diagonal shape much less.
            var fill = area / Math.Max(1, extent.Width * extent.Height);
            // 背景外接矩形通常包含四边。
            // 已有投影背景时，不让这种背景抢先成为识别面。
            if (ratio < 0.15 || ratio > 0.92 || touches > 1 && darkFraction < 0.12 || fill < 0.65)
            {
                // Rejection reasons: area below 15% or above 92% of the image, fill under 0.65,
                // or, only in the Otsu case because && binds tighter than ||, touching more than
                // one band.
                continue;
            }

            Cv2.FillPoly(result, [contour], Scalar.All(255));
            break;
        }

        // The fallback keeps the central 60%: for a 200×100 image, insets of 40 and 20 give a
        // 120×60 rectangle at (40,20).
        if (Cv2.CountNonZero(result) == 0)
        {
            // 找不到可靠轮廓时只用中间区域的宽容置信度。
            var horizontalInset = Math.Max(4, gray.Cols / 5);
            var verticalInset = Math.Max(4, gray.Rows / 5);
            Cv2.Rectangle(
                result,
                new Rect(horizontalInset, verticalInset, gray.Cols - 2 * horizontalInset, gray.Rows - 2 * verticalInset),
                Scalar.All(255),
                -1);
        }

        // The final erosion pulls the mask in by the shorter side/40, at least 3 pixels, so
        // outline pixels are left out.
        var inset = Math.Max(3, Math.Min(gray.Cols, gray.Rows) / 40);
        using var structuringElement = Cv2.GetStructuringElement(
            MorphShapes.Ellipse,
            new Size(2 * inset + 1, 2 * inset + 1));
        Cv2.Erode(result, result, structuringElement, borderValue: Scalar.All(0));
        return result;
    }

    /// <summary>
    /// Angle is the line orientation in degrees in [0,180), Energy the RMS gradient magnitude, and
    /// Coherence lies in [0,1].
    /// </summary>
    private readonly struct DirectionSample(double angle, double energy, double coherence)
    {
        internal double Angle { get; } = angle;

        internal double Energy { get; } = energy;

        internal double Coherence { get; } = coherence;
    }

    /// <summary>
    /// validCount counts every in-mask grid point, including those too weak to produce a sample, so
    /// flat regions lower coverage.
    /// </summary>
    private static List<DirectionSample> Measure(Mat gray, Mat mask, double sigma, out int validCount)
    {
        using var analysisMask = new Mat();
        // Erosion drops points whose gradient and tensor blurs would reach past the mask: radius
        // 15, 23 and 45 for sigma 1, 2.5 and 5, capped at a tenth of the shorter side (51 for a
        // 512-pixel side).
        var erosionRadius = Math.Min(
            (int)Math.Ceiling(3 * (sigma + Math.Max(4, sigma * 2))),
            Math.Max(1, Math.Min(gray.Rows, gray.Cols) / 10));
        using var structuringElement = Cv2.GetStructuringElement(
            MorphShapes.Ellipse,
            new Size(2 * erosionRadius + 1, 2 * erosionRadius + 1));
        Cv2.Erode(mask, analysisMask, structuringElement, borderValue: Scalar.All(0));
        using var blurred = new Mat();
        using var floatGray = new Mat();
        gray.ConvertTo(floatGray, MatType.CV_32F);
        Cv2.GaussianBlur(floatGray, blurred, new Size(0, 0), sigma, 0, BorderTypes.Reflect101);
        using var gx = new Mat();
        using var gy = new Mat();
        // Scale 1/8 makes the 3×3 Sobel return gray levels per pixel: a ramp of slope s gives a
        // raw response of 8s, scaled down to s.
        Cv2.Sobel(blurred, gx, MatType.CV_32F, 1, 0, 3, scale: 1.0 / 8.0, borderType: BorderTypes.Reflect101);
        Cv2.Sobel(blurred, gy, MatType.CV_32F, 0, 1, 3, scale: 1.0 / 8.0, borderType: BorderTypes.Reflect101);
        using var xx = new Mat();
        using var yy = new Mat();
        using var xy = new Mat();
        Cv2.Multiply(gx, gx, xx);
        Cv2.Multiply(gy, gy, yy);
        Cv2.Multiply(gx, gy, xy);
        foreach (var component in new[] { xx, yy, xy })
        {
            // Smoothing the gradient products forms the local structure tensor [a b; b c] over a
            // neighbourhood of at least sigma 4.
            Cv2.GaussianBlur(component, component, new Size(0, 0), Math.Max(4, sigma * 2), 0, BorderTypes.Reflect101);
        }

        var count = gray.Rows * gray.Cols;
        var validBytes = new byte[count];
        var xxValues = new float[count];
        var yyValues = new float[count];
        var xyValues = new float[count];
        // Each copy reads rows·cols contiguous elements, matching these freshly allocated
        // single-channel Mats.
        Marshal.Copy(analysisMask.Data, validBytes, 0, count);
        Marshal.Copy(xx.Data, xxValues, 0, count);
        Marshal.Copy(yy.Data, yyValues, 0, count);
        Marshal.Copy(xy.Data, xyValues, 0, count);
        var samples = new List<DirectionSample>();
        validCount = 0;
        for (var y = 4; y < gray.Rows - 4; y += 4)
        {
            for (var x = 4; x < gray.Cols - 4; x += 4)
            {
                var index = y * gray.Cols + x;
                if (validBytes[index] == 0) continue;
                validCount++;
                var a = xxValues[index];
                var c = yyValues[index];
                var b = xyValues[index];
                var energy = a + c;
                // A trace below 0.035 marks a flat area: the point still counts as valid but adds
                // no sample.
                if (energy < 0.035) continue;
                // 二阶方向场要使用双向量，否则边界线会变成空间矢量。
                var coherence = Math.Sqrt((a - c) * (a - c) + 4 * b * b) / energy;
                // Vertical stripes give a>0 and b=c=0, so atan2 is 0 and the +90 turns the
                // gradient orientation into a 90° line.
                var angle = GrainDirection.Normalize(Math.Atan2(2 * b, a - c) * 90 / Math.PI + 90);
                samples.Add(new DirectionSample(angle, Math.Sqrt(energy), Math.Min(1, coherence)));
            }
        }

        return samples;
    }
}
