/*
 * Holds validated outline settings: inset and optimization tolerance are fixed at construction,
 * whole-image mode is a flag, and the output choice can still be changed afterwards.
 */
using System;

namespace TortaRia.StoneOutline
{
    public sealed class GarririaSettings
    {
        public const double DetectionTolerance = 20;
        public double Inset { get; }
        public double OptimizationTolerance { get; }
        public bool WholeImage { get; }
        public GarririaOutput Output { get; set; }
        public GarririaSettings(double inset = 10, double optimizationTolerance = 50, bool wholeImage = false)
        {
            if (!Finite(inset) || inset < 0) throw new ArgumentOutOfRangeException("inset", "内缩距离必须是大于或等于零的有限数值。");
            // Zero inset is accepted, but tolerance must be strictly positive; NaN and infinities
            // fail both checks through Finite.
            if (!Finite(optimizationTolerance) || optimizationTolerance <= 0) throw new ArgumentOutOfRangeException("optimizationTolerance", "容差优化必须是大于零的有限数值。");
            Inset = inset;
            OptimizationTolerance = optimizationTolerance;
            WholeImage = wholeImage;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
