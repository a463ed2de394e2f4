/*
 * Holds validated packing settings. PackingOptions offers a chain of constructors in which each
 * shorter one fills one more default and forwards to the next. The full constructor checks that
 * the numbers are finite and non-negative, that the enums are defined, that the toolpath loss is
 * in range and that the restriction bits are valid. After construction, only the three trimming
 * and cut flags can be set. NestingJobOptions wraps a PackingOptions with layout, grain and
 * quality policies and a polygon safety margin. FromLegacy derives those policies from the packing
 * mode alone.
 */
using System;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    public sealed class NestingJobOptions {
        /// <summary>
        /// Each enum must be a defined member, and polygonSafety must be finite and zero or more.
        /// </summary>
        public NestingJobOptions(PackingOptions packing, LayoutPolicy layout, GrainPolicy grain,
            SearchQuality quality, double polygonSafety) {
            if (packing == null) throw new ArgumentNullException("packing");
            if (!Enum.IsDefined(typeof(LayoutPolicy), layout)) throw new ArgumentOutOfRangeException("layout");
            if (!Enum.IsDefined(typeof(GrainPolicy), grain)) throw new ArgumentOutOfRangeException("grain");
            if (!Enum.IsDefined(typeof(SearchQuality), quality)) throw new ArgumentOutOfRangeException("quality");
            if (!Finite(polygonSafety) || polygonSafety < 0) throw new ArgumentOutOfRangeException("polygonSafety");
            Packing = packing; Layout = layout; Grain = grain; Quality = quality; PolygonSafety = polygonSafety;
        }
        public PackingOptions Packing { get; }
        public LayoutPolicy Layout { get; }
        public GrainPolicy Grain { get; }
        public SearchQuality Quality { get; }
        public double PolygonSafety { get; }
        /// <summary>
        /// Settable after construction and not validated; it starts at the enum's default value.
        /// </summary>
        public BoardShapePolicy BoardShape { get; set; }
        public static NestingJobOptions FromLegacy(PackingOptions packingOptions) {
            if (packingOptions == null) throw new ArgumentNullException("packingOptions");
            // Only Grain mode keeps the grain. Quality maps Quick to Quick and Optimal to Optimal,
            // and every other mode, Grain included, to Optimized.
            GrainPolicy grain = packingOptions.Mode == PackingMode.Grain ? GrainPolicy.Preserve : GrainPolicy.None;
            SearchQuality quality = packingOptions.Mode == PackingMode.Quick ? SearchQuality.Quick
                : (packingOptions.Mode == PackingMode.Optimal ? SearchQuality.Optimal : SearchQuality.Optimized);
            // Legacy jobs always get automatic layout and zero polygon safety.
            return new NestingJobOptions(packingOptions, LayoutPolicy.Auto, grain, quality, 0);
        }
        private static bool Finite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
    public sealed class PackingOptions
    {
        /// <summary>
        /// Defaults along the chain: remnant area 0.2, optimizeToolpath false, loss 0, restriction
        /// None.
        /// </summary>
        public PackingOptions(double processEdge, double spacing, PartOrdering ordering,
            PackingMode mode, bool allowRotation)
            : this(processEdge, spacing, ordering, mode, allowRotation, 0.2)
        {
        }

        public PackingOptions(double processEdge, double spacing, PartOrdering ordering,
            PackingMode mode, bool allowRotation, double minimumReusableRemnantAreaSquareMeters)
            : this(processEdge, spacing, ordering, mode, allowRotation,
                   minimumReusableRemnantAreaSquareMeters, false)
        {
        }

        public PackingOptions(double processEdge, double spacing, PartOrdering ordering,
            PackingMode mode, bool allowRotation, double minimumReusableRemnantAreaSquareMeters,
            bool optimizeToolpath)
            : this(processEdge, spacing, ordering, mode, allowRotation,
                   minimumReusableRemnantAreaSquareMeters, optimizeToolpath, 0)
        {
        }

        public PackingOptions(double processEdge, double spacing, PartOrdering ordering,
            PackingMode mode, bool allowRotation, double minimumReusableRemnantAreaSquareMeters,
            bool optimizeToolpath, int toolpathLossPercent)
            : this(processEdge, spacing, ordering, mode, allowRotation,
                   minimumReusableRemnantAreaSquareMeters, optimizeToolpath,
                   toolpathLossPercent, ToolpathRestriction.None)
        {
        }

        public PackingOptions(double processEdge, double spacing, PartOrdering ordering,
            PackingMode mode, bool allowRotation, double minimumReusableRemnantAreaSquareMeters,
            bool optimizeToolpath, int toolpathLossPercent, ToolpathRestriction toolpathRestriction)
        {
            // Both processEdge and spacing may be zero but not negative or non-finite.
            if (!Finite(processEdge) || processEdge < 0) throw new ArgumentOutOfRangeException("processEdge");
            if (!Finite(spacing) || spacing < 0) throw new ArgumentOutOfRangeException("spacing");
            if (!Enum.IsDefined(typeof(PartOrdering), ordering)) throw new ArgumentOutOfRangeException("ordering");
            if (!Enum.IsDefined(typeof(PackingMode), mode)) throw new ArgumentOutOfRangeException("mode");
            if (!Finite(minimumReusableRemnantAreaSquareMeters) || minimumReusableRemnantAreaSquareMeters < 0)
                throw new ArgumentOutOfRangeException("minimumReusableRemnantAreaSquareMeters");
            ProcessEdge = processEdge;
            Spacing = spacing;
            Ordering = ordering;
            Mode = mode;
            AllowRotation = allowRotation;
            MinimumReusableRemnantAreaSquareMeters = minimumReusableRemnantAreaSquareMeters;
            OptimizeToolpath = optimizeToolpath;
            // The loss percent must lie in 0 through 30 inclusive. A throw here discards the
            // partly assigned object.
            if (toolpathLossPercent < 0 || toolpathLossPercent > 30)
                throw new ArgumentOutOfRangeException("toolpathLossPercent");
            ToolpathLossPercent = toolpathLossPercent;
            // Only the two lowest bits may be set, so raw values 0 to 3 pass and 4 throws.
            if (((int)toolpathRestriction & ~3) != 0)
                throw new ArgumentOutOfRangeException("toolpathRestriction");
            Restriction = toolpathRestriction;
        }

        public double ProcessEdge { get; }
        public double Spacing { get; }
        public PartOrdering Ordering { get; }
        public PackingMode Mode { get; }
        public bool AllowRotation { get; }
        public double MinimumReusableRemnantAreaSquareMeters { get; }
        public bool OptimizeToolpath { get; }
        public int ToolpathLossPercent { get; }
        public ToolpathRestriction Restriction { get; }
        /// <summary>
        /// These three flags default to false and are not validated.
        /// </summary>
        public bool AllowStripTrimming { get; set; }
        public bool AllowGuillotineCuts { get; set; }
        public bool SharedEdgeBoardOnly { get; set; }
        public bool HasToolpathRestriction
        {
            // The restriction counts only while toolpath optimization is on; otherwise it is
            // ignored even when set.
            get { return OptimizeToolpath && Restriction != ToolpathRestriction.None; }
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
