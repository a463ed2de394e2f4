/*
 * Holds the part data used for nesting: a 2D affine transform, a tree of geometry nodes that each
 * carry a transform, part metadata with its allowed packing orientations, and a read result. Leaf
 * nodes hold points and group nodes hold child nodes. A PartReadResult pairs optional metadata
 * with a message, and its With methods change the instance in place and return it for chaining.
 */
namespace TortaRia.RecNest.Cad;
using System;
using System.Collections.Generic;
using Geometry;

/// <summary>Applies the explicit placement transform needed by packed group nodes.</summary>
public sealed class PartGeometryTransform {
    /// <summary>
    /// The 2x2 matrix is stored by rows; Apply computes (M00·x + M01·y + OffsetX, M10·x + M11·y +
    /// OffsetY).
    /// </summary>
    private PartGeometryTransform(double m00, double m01, double m10, double m11, double x, double y) { M00 = m00; M01 = m01; M10 = m10; M11 = m11; OffsetX = x; OffsetY = y; }
    private double M00, M01, M10, M11, OffsetX, OffsetY;
    public static PartGeometryTransform Identity => new PartGeometryTransform(1, 0, 0, 1, 0, 0);
    /// <summary>
    /// Counter-clockwise rotation in radians, as Math.Cos expects; an angle of π/2 maps (1,0) to
    /// (0,1).
    /// </summary>
    public static PartGeometryTransform Rotation(double angle) => new PartGeometryTransform(Math.Cos(angle), -Math.Sin(angle), Math.Sin(angle), Math.Cos(angle), 0, 0);
    /// <summary>
    /// The rotation is applied first, then the offset is added.
    /// </summary>
    public static PartGeometryTransform RotationTranslation(double angle, double x, double y) => new PartGeometryTransform(Math.Cos(angle), -Math.Sin(angle), Math.Sin(angle), Math.Cos(angle), x, y);
    public static PartGeometryTransform Translation(double x, double y) => new PartGeometryTransform(1, 0, 0, 1, x, y);
    /// <summary>
    /// For example, Translation(5,3) maps (1,2) to (6,5).
    /// </summary>
    public Point2 Apply(Point2 point) => new Point2(M00 * point.X + M01 * point.Y + OffsetX, M10 * point.X + M11 * point.Y + OffsetY);
}

/// <summary>Immutable nested CAD geometry node.</summary>
public sealed class PartGeometryNode {
    /// <summary>
    /// A null transform becomes Identity; a leaf has points and null children, and a group has the
    /// reverse.
    /// </summary>
    private PartGeometryNode(IReadOnlyList<Point2>? points, IReadOnlyList<PartGeometryNode>? children, PartGeometryTransform transform) { Points = points; Children = children; Transform = transform ?? PartGeometryTransform.Identity; }
    public static PartGeometryNode Leaf(IReadOnlyList<Point2> points, PartGeometryTransform transform) => new PartGeometryNode(points, null, transform);
    public static PartGeometryNode Group(IReadOnlyList<PartGeometryNode> children, PartGeometryTransform transform) => new PartGeometryNode(null, children, transform);
    public IReadOnlyList<Point2>? Points { get; private set; }
    public IReadOnlyList<PartGeometryNode>? Children { get; private set; }
    public PartGeometryTransform Transform { get; private set; }
}

/// <summary>One legal axis-aligned packing orientation and its rendered dimensions.</summary>
public sealed class PartPackingSize {
    /// <summary>
    /// Used by PartMetadata with 0 or 90 degrees.
    /// </summary>
    internal PartPackingSize(double width, double height, int rotation) { Width = width; Height = height; RotationDegrees = rotation; }
    public double Width { get; private set; }
    public double Height { get; private set; }
    public int RotationDegrees { get; private set; }
}

/// <summary>Frozen two-coordinate part metadata.</summary>
public sealed class PartMetadata {
    /// <summary>
    /// The ID list is copied, so later changes to the caller's list do not show through SourceIds.
    /// </summary>
    internal PartMetadata(IList<string> sourceIds, double normalization, double width, double height, Point2 pivot, Point2 origin, bool canRotate, Rect2? sourceBounds = null) {
        SourceIds = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string>(sourceIds));
        NormalizationAngleDegrees = normalization; Width = width; Height = height; Pivot = pivot; Origin = origin; CanRotate = canRotate; SourceBounds = sourceBounds ?? new Rect2(origin.X, origin.Y, width, height);
        var sizes = new List<PartPackingSize> { new PartPackingSize(width, height, 0) };
        // A 90° entry is added only for rotatable parts whose sides differ by more than 1e-12. For
        // example, 200×100 gives (200,100,0) and (100,200,90), while a square gives only the first
        // entry.
        if (canRotate && Math.Abs(width - height) > 1e-12) { sizes.Add(new PartPackingSize(height, width, 90)); }
        PackingSizes = new System.Collections.ObjectModel.ReadOnlyCollection<PartPackingSize>(sizes);
    }
    public IReadOnlyList<string> SourceIds { get; private set; }
    public double NormalizationAngleDegrees { get; private set; }
    public double Width { get; private set; }
    public double Height { get; private set; }
    public Point2 Pivot { get; private set; }
    public Point2 Origin { get; private set; }
    public bool CanRotate { get; private set; }
    /// <summary>Bounding box of the source entity or group; defaults to the origin, width and height.</summary>
    public Rect2 SourceBounds { get; private set; }
    public IReadOnlyList<PartPackingSize> PackingSizes { get; private set; }
}

/// <summary>Result of reading a part from the drawing.</summary>
public sealed class PartReadResult {
    internal PartReadResult(PartMetadata? part, string message) { Part = part; Message = message; AssociatedTexts = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string>()); }
    /// <summary>
    /// Success depends only on Part being non-null; Message is kept in both cases.
    /// </summary>
    public bool Success => Part != null;
    public PartMetadata? Part { get; private set; }
    public string Message { get; private set; }
    /// <summary>
    /// Stays null until WithSourceIdentity or WithSourceObjects sets it.
    /// </summary>
    public object? SourceIdentity { get; private set; }
    public IReadOnlyList<string> AssociatedTexts { get; private set; }

    /// <summary>Attaches resolved text values as immutable side metadata.</summary>
    internal PartReadResult WithAssociatedTexts(IEnumerable<string> texts) { AssociatedTexts = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string>(texts ?? throw new ArgumentNullException(App.Strings.StringTable.GetString251()))); return this; }
    /// <summary>Replaces the source object IDs, keeping the existing geometry IDs.</summary>
    internal PartReadResult WithSourceObjects(IList<Autodesk.AutoCAD.DatabaseServices.ObjectId> sourceObjectIds) {
        // Requires SourceIdentity to already be a PartSource, otherwise it throws; the new
        // PartSource keeps the old GeometryObjectIds.
        if (SourceIdentity is not PartSource source) { throw new System.InvalidOperationException(App.Strings.StringTable.GetString417()); }
        SourceIdentity = new PartSource(sourceObjectIds, source.GeometryObjectIds);
        return this;
    }
    /// <summary>
    /// Accepts any object, so a later WithSourceObjects call works only if a PartSource was passed
    /// here.
    /// </summary>
    internal PartReadResult WithSourceIdentity(object identity) { SourceIdentity = identity; return this; }
}
