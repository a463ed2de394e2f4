/*
 * Defines the input records for nesting. A part has a fixed positive size, a rotation flag,
 * optional grouping and identifier strings, and an optional convex outline that lies inside its
 * bounding box. WithOutline changes the outline on the same instance and returns that instance.
 * Area switches from the box area to the hull area whenever an outline is present. A board has a
 * positive size and may carry a usable polygon; CanFit treats a board without one as fully usable
 * inside the margin.
 */
using System;
using System.Collections.Generic;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    public sealed class NestingPart
    {
        /// <summary>
        /// Meaningful only while Outline is non-null; WithOutline sets it.
        /// </summary>
        private double shapeArea;

        public NestingPart(string sourceId, int sourceIndex, double width, double height, bool canRotate,
            string spacingGroupId = null, string identifier = null)
        {
            if (sourceId == null) throw new ArgumentNullException("sourceId");
            ValidateDimensions(width, height);
            SourceId = sourceId;
            SourceIndex = sourceIndex;
            Width = width;
            Height = height;
            CanRotate = canRotate;
            SpacingGroupId = spacingGroupId;
            // A null identifier is stored as an empty string.
            Identifier = identifier ?? string.Empty;
        }

        /// <summary>
        /// Parts made with this overload cannot rotate.
        /// </summary>
        public NestingPart(string sourceId, int sourceIndex, double width, double height) : this(sourceId, sourceIndex, width, height, false) { }

        public string SourceId { get; }
        public int SourceIndex { get; }
        public double Width { get; }
        public double Height { get; }
        public bool CanRotate { get; }
        public string SpacingGroupId { get; }
        public string Identifier { get; }
        /// <summary>
        /// Can be set from inside the assembly after construction.
        /// </summary>
        internal IReadOnlyList<Placement> ToolpathMembers { get; set; }
        public IReadOnlyList<Point2> Outline { get; private set; }

        public double Area
        {
            get { return Outline == null ? Width * Height : shapeArea; }
        }

        public NestingPart WithOutline(IReadOnlyList<Point2> outline, double clearance = 0)
        {
            // Clearance is checked before the null test, so an invalid clearance throws even when
            // the outline is being cleared.
            if (double.IsNaN(clearance) || double.IsInfinity(clearance) || clearance < 0)
                throw new ArgumentOutOfRangeException("clearance");
            // Clearing the outline leaves shapeArea stale, but Area ignores it once Outline is
            // null.
            if (outline == null) { Outline = null; return this; }
            // Only the convex hull is kept, so concave outlines become their hull.
            List<Point2> normalized = SharedEdgeGeometry.ConvexHull(outline, 1.0e-9);
            // Tolerance scales with the larger side. Example: a 2000 by 500 part gives max(1e-6,
            // 0.002) = 0.002.
            double tolerance = Math.Max(1.0e-6, Math.Max(Width, Height) * 1.0e-6);
            if (normalized.Count < 3) throw new ArgumentException("零件轮廓至少需要三个不共线的点。", "outline");
            for (int index = 0; index < normalized.Count; index++) {
                Point2 point = normalized[index];
                if (point.X < -tolerance || point.Y < -tolerance
                    || point.X > Width + tolerance || point.Y > Height + tolerance)
                    throw new ArgumentException("零件轮廓超出了零件包围盒。", "outline");
            }
            // Area comes from the hull before inflation, so clearance never changes Area.
            shapeArea = SharedEdgeGeometry.Area(normalized);
            // With clearance, the hull is grown outward and then cut back to the bounding box, so
            // the stored outline still fits the box.
            Outline = clearance > 0 ? Array.AsReadOnly(SharedEdgeGeometry.ClipToBox(SharedEdgeGeometry.Inflate(normalized, clearance), Width, Height)) : normalized.AsReadOnly();
            return this;
        }

        /// <summary>
        /// Shared with NestingBoard; it rejects NaN, infinite, zero and negative sizes.
        /// </summary>
        internal static void ValidateDimensions(double width, double height)
        {
            if (double.IsNaN(width) || double.IsInfinity(width) || double.IsNaN(height) || double.IsInfinity(height)
                || width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("width", "Dimensions must be finite and positive.");
        }
    }

    public sealed class NestingBoard
    {
        /// <summary>
        /// A null usablePolygon is allowed and means the whole rectangle is usable.
        /// </summary>
        public NestingBoard(string sourceId, double width, double height, SimplePolygonRegion usablePolygon)
        {
            if (sourceId == null) throw new ArgumentNullException("sourceId");
            NestingPart.ValidateDimensions(width, height);
            SourceId = sourceId;
            Width = width;
            Height = height;
            UsablePolygon = usablePolygon;
        }

        public NestingBoard(string sourceId, double width, double height) : this(sourceId, width, height, null) { }

        public string SourceId { get; }
        public double Width { get; }
        public double Height { get; }
        public SimplePolygonRegion UsablePolygon { get; }
    }
}
