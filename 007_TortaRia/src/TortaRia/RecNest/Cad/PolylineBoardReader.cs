/*
 * Turns closed polylines from a drawing, or raw vertex lists, into nesting boards. Read opens the
 * entity in the caller's transaction and takes XY vertices and bulges from an LWPolyline or a
 * simple 2D polyline. Convert rejects open, non-planar or curved outlines, builds a polygon
 * region, insets it by the process edge and records both bounding boxes in a BoardReadResult.
 * ConvertAll splits a batch into successes and failures, SortForNesting orders results, and
 * CreateNestingBoard rebuilds a board whose usable outline is shifted to the origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad
{
    /// <summary>
    /// Vertex data already pulled from a source and fed to Convert by ConvertAll; a null Bulges
    /// list skips the arc check.
    /// </summary>
    public sealed class RawBoardInput
    {
        public RawBoardInput(string sourceId, IReadOnlyList<Point2> vertices, IReadOnlyList<double> bulges, bool closed, bool planar)
        {
            SourceId = sourceId;
            Vertices = vertices;
            Bulges = bulges;
            Closed = closed;
            Planar = planar;
        }

        public string SourceId { get; private set; }
        public IReadOnlyList<Point2> Vertices { get; private set; }
        public IReadOnlyList<double> Bulges { get; private set; }
        public bool Closed { get; private set; }
        public bool Planar { get; private set; }
    }

    public sealed class BoardReadResult
    {
        private BoardReadResult() { }
        /// <summary>
        /// Succeed never assigns Error, so a successful result depends on the default value of
        /// Error counting as None.
        /// </summary>
        public bool Success { get { return Error == BoardReadError.None; } }
        public BoardReadError Error { get; private set; }
        public string Message { get; private set; }
        public string SourceId { get; private set; }
        public object SourceIdentity { get; private set; }
        public NestingBoard Board { get; private set; }
        public SimplePolygonRegion OriginalPolygon { get; private set; }
        public SimplePolygonRegion UsablePolygon { get; private set; }
        public double OriginalArea { get; private set; }
        public double MinimumX { get; private set; }
        public double MinimumY { get; private set; }
        public double MaximumX { get; private set; }
        public double MaximumY { get; private set; }
        public double UsableMinimumX { get; private set; }
        public double UsableMinimumY { get; private set; }
        public double UsableMaximumX { get; private set; }
        public double UsableMaximumY { get; private set; }
        public bool IsRectangleFastPath { get; private set; }

        internal static BoardReadResult Fail(string sourceId, BoardReadError error, string message)
        {
            return new BoardReadResult { SourceId = sourceId, Error = error, Message = message };
        }

        /// <summary>
        /// OriginalArea is read from original.Area, so original must not be null.
        /// </summary>
        internal static BoardReadResult Succeed(string sourceId, SimplePolygonRegion original, SimplePolygonRegion usable, NestingBoard board, double minX, double minY, double maxX, double maxY, double usableMinX, double usableMinY, double usableMaxX, double usableMaxY, bool fastPath)
        {
            return new BoardReadResult { SourceId = sourceId, OriginalPolygon = original, UsablePolygon = usable, OriginalArea = original.Area, Board = board, MinimumX = minX, MinimumY = minY, MaximumX = maxX, MaximumY = maxY, UsableMinimumX = usableMinX, UsableMinimumY = usableMinY, UsableMaximumX = usableMaxX, UsableMaximumY = usableMaxY, IsRectangleFastPath = fastPath };
        }

        /// <summary>
        /// Mutates and returns the same instance so it can be chained onto Fail or Convert results;
        /// Read attaches the ObjectId this way.
        /// </summary>
        internal BoardReadResult WithSourceIdentity(object sourceIdentity)
        {
            SourceIdentity = sourceIdentity;
            return this;
        }
    }

    /// <summary>
    /// The ReadOnlyCollection wrappers present the lists passed in as read-only views rather than
    /// copies of them.
    /// </summary>
    public sealed class BoardReadBatch
    {
        internal BoardReadBatch(IList<BoardReadResult> boards, IList<BoardReadResult> errors)
        {
            Boards = new System.Collections.ObjectModel.ReadOnlyCollection<BoardReadResult>(boards);
            Errors = new System.Collections.ObjectModel.ReadOnlyCollection<BoardReadResult>(errors);
        }
        public IReadOnlyList<BoardReadResult> Boards { get; private set; }
        public IReadOnlyList<BoardReadResult> Errors { get; private set; }
    }

    public static class PolylineBoardReader
    {
        /// <summary>
        /// Width and height come from the usable bounds. For a result without the fast path, the
        /// usable polygon is translated so its box starts at (0, 0). For example, a usable minimum
        /// of (12, 7) moves vertex (12, 9) to (0, 2). Fast-path results, or results with no usable
        /// polygon, pass a null polygon.
        /// </summary>
        internal static NestingBoard CreateNestingBoard(BoardReadResult result, double tolerance)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            if (!result.Success)
            {
                throw new ArgumentException("Board reader result has failed.", "result");
            }

            SimplePolygonRegion normalized = null;
            string error;
            if (!result.IsRectangleFastPath && result.UsablePolygon != null &&
                !SimplePolygonRegion.TryCreate(
                    result.UsablePolygon.Points
                        .Select(point => new Point2(point.X - result.UsableMinimumX, point.Y - result.UsableMinimumY))
                        .ToArray(),
                    tolerance,
                    out normalized,
                    out error))
            {
                // A translated outline that fails validation is thrown as an exception instead of
                // being returned as a failed result.
                throw new InvalidOperationException(error);
            }

            return new NestingBoard(
                result.SourceId,
                result.UsableMaximumX - result.UsableMinimumX,
                result.UsableMaximumY - result.UsableMinimumY,
                normalized);
        }

        /// <summary>
        /// Orders results by top edge descending, then left edge ascending, then SourceId compared
        /// ordinally, and returns a new list. For example, two boards both topping at Y 100 with
        /// MinimumX 0 and 50 keep that order. Failed results carry zero bounds, and a null element
        /// throws.
        /// </summary>
        public static IReadOnlyList<BoardReadResult> SortForNesting(IEnumerable<BoardReadResult> boards)
        {
            if (boards == null)
            {
                throw new ArgumentNullException("boards");
            }

            return new System.Collections.ObjectModel.ReadOnlyCollection<BoardReadResult>(boards
                .OrderByDescending(b => b.MaximumY)
                .ThenBy(b => b.MinimumX)
                .ThenBy(b => b.SourceId, StringComparer.Ordinal)
                .ToList());
        }

        /// <summary>
        /// Only Heavy legacy polylines reach Convert; any other kind fails at once with the Arc
        /// error.
        /// </summary>
        public static BoardReadResult ConvertLegacy(
            string sourceId,
            IReadOnlyList<Point2> vertices,
            IReadOnlyList<double> bulges,
            bool closed,
            bool planar,
            LegacyPolylineKind kind,
            double processEdge,
            double tolerance)
        {
            if (kind != LegacyPolylineKind.Heavy)
            {
                return Fail(sourceId, BoardReadError.Arc);
            }

            return Convert(sourceId, vertices, bulges, closed, planar, processEdge, tolerance);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: open, then non-planar, then any
        /// curved segment, then an invalid polygon, then an inset that collapses. On success the
        /// result carries both the outline bounds and the usable bounds in drawing coordinates.
        /// </summary>
        public static BoardReadResult Convert(
            string sourceId,
            IReadOnlyList<Point2> vertices,
            IReadOnlyList<double> bulges,
            bool closed,
            bool planar,
            double processEdge,
            double tolerance)
        {
            if (!closed)
            {
                return Fail(sourceId, BoardReadError.Open);
            }

            if (!planar)
            {
                return Fail(sourceId, BoardReadError.NonPlanar);
            }

            if (bulges != null)
            {
                for (int i = 0; i < bulges.Count; i++)
                {
                    // Bulge is the tangent of a quarter of a segment's arc angle, so any magnitude
                    // above tolerance means a curved segment. For example, with tolerance 1e-6 a
                    // bulge of 0.0001 fails. Every vertex's bulge is checked, including the one on
                    // the closing segment.
                    if (Math.Abs(bulges[i]) > tolerance)
                    {
                        return Fail(sourceId, BoardReadError.Arc);
                    }
                }
            }

            SimplePolygonRegion original = null;
            string error;
            if (!SimplePolygonRegion.TryCreate(vertices, tolerance, out original, out error))
            {
                // Only the region's self-intersection text maps to SelfIntersecting. Any other
                // TryCreate error becomes Degenerate.
                return Fail(sourceId, error == "Polygon self-intersects." ? BoardReadError.SelfIntersecting : BoardReadError.Degenerate);
            }

            SimplePolygonRegion usable = null;
            // processEdge is the inset distance. Whatever reason TryOffsetInward puts in error is
            // dropped and reported as OffsetCollapsed.
            if (!original.TryOffsetInward(processEdge, tolerance, out usable, out error))
            {
                return Fail(sourceId, BoardReadError.OffsetCollapsed);
            }

            double minX;
            double minY;
            double maxX;
            double maxY;
            Bounds(original.Points, out minX, out minY, out maxX, out maxY);
            double usableMinX;
            double usableMinY;
            double usableMaxX;
            double usableMaxY;
            Bounds(usable.Points, out usableMinX, out usableMinY, out usableMaxX, out usableMaxY);

            // The rectangle test looks at the original outline, while the board size comes from
            // the inset bounds.
            bool fastPath = RectangleWithinTolerance(original, tolerance);
            // A fast-path board gets a null polygon and keeps only its width and height. Other
            // boards keep the usable polygon still in drawing coordinates.
            NestingBoard board = fastPath
                ? new NestingBoard(sourceId, usableMaxX - usableMinX, usableMaxY - usableMinY, null)
                : new NestingBoard(sourceId, usableMaxX - usableMinX, usableMaxY - usableMinY, usable);
            return BoardReadResult.Succeed(
                sourceId,
                original,
                usable,
                board,
                minX,
                minY,
                maxX,
                maxY,
                usableMinX,
                usableMinY,
                usableMaxX,
                usableMaxY,
                fastPath);
        }

        /// <summary>
        /// Null inputs give an empty batch, and a null entry in inputs throws. Each result keeps
        /// its input order within whichever list it joins.
        /// </summary>
        public static BoardReadBatch ConvertAll(IReadOnlyList<RawBoardInput> inputs, double processEdge, double tolerance)
        {
            List<BoardReadResult> boards = new List<BoardReadResult>();
            List<BoardReadResult> errors = new List<BoardReadResult>();
            if (inputs != null)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    RawBoardInput input = inputs[i];
                    BoardReadResult result = Convert(input.SourceId, input.Vertices, input.Bulges, input.Closed, input.Planar, processEdge, tolerance);
                    (result.Success ? boards : errors).Add(result);
                }
            }
            return new BoardReadBatch(boards, errors);
        }

        /// <summary>
        /// Maps each error code to a fixed message. Any code without its own case, Degenerate
        /// included, gets the degenerate text.
        /// </summary>
        private static BoardReadResult Fail(string sourceId, BoardReadError error)
        {
            string message;
            switch (error)
            {
                case BoardReadError.UnsupportedEntity:
                    message = "Selected entity is not a supported LWPolyline or Polyline2D.";
                    break;
                case BoardReadError.Open:
                    message = "Board polyline is not closed.";
                    break;
                case BoardReadError.NonPlanar:
                    message = "Board polyline is not planar in the current XY plane.";
                    break;
                case BoardReadError.Arc:
                    message = "Board polyline contains an arc segment.";
                    break;
                case BoardReadError.Concave:
                    message = "v1 supports only convex board outlines.";
                    break;
                case BoardReadError.SelfIntersecting:
                    message = "Board outline has self-intersecting edges.";
                    break;
                case BoardReadError.OffsetCollapsed:
                    message = "Processing edge removes the entire usable board.";
                    break;
                default:
                    message = "Selected geometry is degenerate or non-finite.";
                    break;
            }
            return BoardReadResult.Fail(sourceId, error, message);
        }

        /// <summary>
        /// Accepts exactly four vertices where every edge, including the closing edge from the
        /// fourth vertex back to the first, is nearly horizontal or nearly vertical. For example,
        /// with tolerance 0.01, edge (0,0)-(10,0.005) passes because its Y change is within
        /// tolerance, while (0,0)-(10,1) fails.
        /// </summary>
        private static bool RectangleWithinTolerance(SimplePolygonRegion region, double tolerance)
        {
            if (region.Points.Count != 4)
            {
                return false;
            }

            for (int i = 0; i < 4; i++)
            {
                Point2 a = region.Points[i];
                Point2 b = region.Points[(i + 1) % 4];
                if (Math.Abs(a.X - b.X) > tolerance && Math.Abs(a.Y - b.Y) > tolerance)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires at least one point, because points[0] seeds the bounds before the loop.
        /// </summary>
        private static void Bounds(IReadOnlyList<Point2> points, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = maxX = points[0].X;
            minY = maxY = points[0].Y;
            for (int i = 1; i < points.Count; i++)
            {
                minX = Math.Min(minX, points[i].X);
                minY = Math.Min(minY, points[i].Y);
                maxX = Math.Max(maxX, points[i].X);
                maxY = Math.Max(maxY, points[i].Y);
            }
        }

        /// <summary>
        /// The transaction must stay open while vertices are read. An id that cannot be opened, or
        /// is not an Entity or a supported polyline, fails as UnsupportedEntity with the id's text
        /// as SourceId and no SourceIdentity. Later outcomes carry the ObjectId as SourceIdentity.
        /// </summary>
        public static BoardReadResult Read(ObjectId id, Transaction transaction, double processEdge, double tolerance)
        {
            Entity entity;
            try { entity = transaction.GetObject(id, OpenMode.ForRead) as Entity; }
            catch { return Fail(id.ToString(), BoardReadError.UnsupportedEntity); }
            if (entity == null)
            {
                return Fail(id.ToString(), BoardReadError.UnsupportedEntity);
            }

            List<Point2> vertices = new List<Point2>();
            List<double> bulges = new List<double>();
            bool closed;

            Polyline polyline = entity as Polyline;
            bool planar = true;
            if (polyline != null)
            {
                closed = polyline.Closed;
                Vector3d normal = polyline.Normal;
                // The outline counts as flat in XY when the magnitude of its normal's Z is within
                // tolerance of 1, so a downward normal (Z = -1) also passes. Vertex Z values are
                // dropped.
                planar = Math.Abs(Math.Abs(normal.Z) - 1.0) <= tolerance;
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    Point3d point = polyline.GetPoint3dAt(i);
                    vertices.Add(new Point2(point.X, point.Y));
                    bulges.Add(polyline.GetBulgeAt(i));
                }
            }
            else
            {
                Polyline2d polyline2d = entity as Polyline2d;
                if (polyline2d == null)
                {
                    return Fail(id.ToString(), BoardReadError.UnsupportedEntity);
                }
                // Fit-curve and spline 2D polylines fail as Arc before any vertex is read.
                if (polyline2d.PolyType != Poly2dType.SimplePoly)
                {
                    return Fail(id.ToString(), BoardReadError.Arc).WithSourceIdentity(id);
                }
                closed = polyline2d.Closed;
                planar = Math.Abs(Math.Abs(polyline2d.Normal.Z) - 1.0) <= tolerance;
                // Enumerating a Polyline2d yields its vertex ObjectIds, and each one is opened in
                // the same transaction to read its position and bulge.
                foreach (ObjectId childId in polyline2d)
                {
                    Vertex2d vertex = (Vertex2d)transaction.GetObject(childId, OpenMode.ForRead);
                    Point3d point = vertex.Position;
                    vertices.Add(new Point2(point.X, point.Y));
                    bulges.Add(vertex.Bulge);
                }
            }

            return Convert(id.ToString(), vertices, bulges, closed, planar, processEdge, tolerance).WithSourceIdentity(id);
        }
    }
}
