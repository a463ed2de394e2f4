/*
 * Holds the ring filter settings. The constructor stores them as given, and Validate must be
 * called to reject bad ones.
 */
using System;

namespace DalviRio.GetInRings.Geometry
{
    internal readonly struct RingLimits
    {
        internal RingLimits(double tolerance, double minArea, double maxArea, double minWidth, double maxLength)
        {
            Tolerance = tolerance;
            MinArea = minArea;
            MaxArea = maxArea;
            MinWidth = minWidth;
            MaxLength = maxLength;
        }

        internal double Tolerance { get; }
        internal double MinArea { get; }
        internal double MaxArea { get; }
        internal double MinWidth { get; }
        internal double MaxLength { get; }

        internal void Validate()
        {
            // Written as !(Tolerance > 0.0) so that NaN fails too. Tolerance must be positive, the
            // other limits non-negative, MaxArea at least MinArea, and every value finite.
            if (!(Tolerance > 0.0) || !IsFinite(Tolerance) || MinArea < 0.0 || !IsFinite(MinArea) || MaxArea < MinArea || !IsFinite(MaxArea) || MinWidth < 0.0 || !IsFinite(MinWidth) || MaxLength < 0.0 || !IsFinite(MaxLength))
                throw new ArgumentOutOfRangeException(nameof(RingLimits), "环筛选参数无效，请检查容差、面积、宽度和长度范围。");
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
