/*
 * Holds grain-analysis limits with their defaults and the range check in Validate.
 */
namespace TortaRia.StoneOutline
{
    using System;

    /// <summary>User-tunable grain analysis parameters.</summary>
    public sealed class GrainDetectionOptions
    {
        public int MaximumDimension { get; set; } = 1200;
        public double MinimumConfidence { get; set; } = 0.28;
        public double MinimumCoverage { get; set; } = 0.08;

        internal void Validate()
        {
            // NaN is tested explicitly because it fails every comparison and would otherwise pass
            // the range checks.
            if (MaximumDimension < 128 || MaximumDimension > 2400
                || double.IsNaN(MinimumConfidence) || MinimumConfidence < 0.01 || MinimumConfidence > 1
                || double.IsNaN(MinimumCoverage) || MinimumCoverage < 0.01 || MinimumCoverage > 1)
            {
                throw new ArgumentException("纹路分析精度须为128至2400，可信度及覆盖率须为0.01至1。");
            }
        }
    }
}
