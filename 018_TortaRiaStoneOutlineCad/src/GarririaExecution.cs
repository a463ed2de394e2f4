/*
 * For each selected raster image, this code finds a stone outline in pixel space and draws it as a
 * closed polyline in the current space. It can then refine the outline through a Lisp-side
 * optimizer and a local repair step. Run drives each image in order: snapshot the image, detect
 * the outline, append the original polyline, invoke the optimizer, read its polyline back into
 * pixels, and then either replace the original or keep it. A candidate entity that is not adopted
 * is erased in the finally block. Depending on the output setting, an inscribed rectangle is added
 * afterwards. An image counts as generated once its original outline is committed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using OpenCvSharp;
using Exception = System.Exception;

#nullable disable
namespace TortaRia.StoneOutline.Cad;

internal static class GarririaExecution
{
    /// <summary>
    /// Each image is processed inside its own try, so a failure on one image is recorded in its
    /// trace and the loop moves on to the next image.
    /// </summary>
    internal static void Run(Document document, ObjectId[] images, GarririaSettings settings)
    {
        var diagnostics = new GarririaDiagnostics();
        int generated = 0, failed = 0;
        foreach (var imageId in images)
        {
            using var trace = diagnostics.Begin(imageId.Handle.ToString());
            // Becomes true as soon as the original polyline is committed. From then on the image
            // counts as generated, and a later failure is reported as "original-retained" rather
            // than "failed".
            bool committed = false;
            ObjectId candidate = ObjectId.Null, currentId = ObjectId.Null;
            Point2d[] currentVertices = null;
            ImageSnapshot currentSnapshot = null;
            // Set only once the optimizer's candidate has become the final outline; until then the
            // finally block erases the candidate.
            bool retained = false;
            try
            {
                ImageSnapshot snapshot;
                // The open-close transaction ends before decoding and detection, so no transaction
                // is held during image processing.
                using (var read = document.Database.TransactionManager.StartOpenCloseTransaction())
                    snapshot = ImageSnapshot.Read(document.Database, read, imageId, allowClip: true);
                trace.Value("file", Path.GetFileName(snapshot.Path));
                trace.Value("mode", settings.WholeImage ? "whole" : "scan");
                trace.Value("clipVertices", snapshot.Clip?.Length ?? 0);
                var clip = snapshot.Clip?.Select(point => new Point2d(point.X, point.Y)).ToArray();
                // Drawing units per pixel. For example, an X axis 200 units long over 1000 pixels
                // gives 0.2, so an inset of 1 unit becomes 5 pixels in the scan options.
                var xScale = snapshot.Orientation.Xaxis.Length / snapshot.Width;
                var yScale = snapshot.Orientation.Yaxis.Length / snapshot.Height;
                var options = settings.WholeImage
                    ? new OutlineOptions(0, 0, 20)
                    : new OutlineOptions(settings.Inset / xScale, settings.Inset / yScale, 20);
                using var result = settings.WholeImage
                    ? StoneDetector.Visible(snapshot.Width, snapshot.Height, options, clip)
                    : DetectScan(snapshot, options, clip, trace);
                trace.Mark("detect");
                trace.Value("sourceVertices", result.Vertices.Length);
                var original = AppendOriginal(document.Database, snapshot, result);
                committed = true;
                currentId = original;
                currentSnapshot = snapshot;
                // Exact vertices are preferred when present; otherwise the integer pixel vertices
                // are converted. These are the vertices the rectangle step uses unless a
                // replacement is adopted.
                currentVertices = result.ExactVertices ?? Pixels(result.Vertices);
                trace.Mark("writeOriginal");
                if (result.IsFullFrame)
                {
                    trace.Value("finalVertices", result.ExactVertices.Length);
                    trace.Value("outcome", settings.WholeImage ? "visible-boundary" : "full-frame");
                }
                else
                {
                    // Yields ObjectId.Null unless the Lisp call returns exactly one ObjectId.
                    candidate = InvokeOptimization(original, settings.OptimizationTolerance);
                    trace.Mark("xxu");
                    trace.Value("requestedTolerance", settings.OptimizationTolerance);
                    if (candidate == original)
                    {
                        // The candidate is cleared before throwing so the finally block does not
                        // erase the committed original.
                        candidate = ObjectId.Null;
                        throw new InvalidOperationException("XXU returned its source entity.");
                    }
                    // An empty array means no candidate came back, and null means the candidate
                    // was unusable. With null, the final outline is the detector's own vertices,
                    // so the original is kept.
                    var optimized = ReadCandidate(document.Database, candidate, snapshot);
                    trace.Value("xxuVertices", optimized?.Length ?? 0);
                    var final = optimized == null
                        ? result.Vertices
                        : LocalOutlineRepair.Repair(result.Vertices, optimized, result.SafeMask,
                            settings.OptimizationTolerance, xScale, yScale);
                    trace.Mark("repair");
                    trace.Value("finalVertices", final.Length);
                    // Repair signals "no change" by returning the same array instance, so only a
                    // different array triggers a replacement.
                    if (!ReferenceEquals(final, result.Vertices))
                    {
                        // Erases the original and returns the entity that now carries the outline;
                        // retained stops the finally block from erasing it.
                        currentId = FinalizeReplacement(document.Database, original, candidate, snapshot, final);
                        currentVertices = Pixels(final);
                        retained = true;
                        trace.Value("outcome", "optimized");
                    }
                    else trace.Value("outcome", "original-retained");
                }
                trace.Mark("writeFinal");
            }
            catch (Exception ex)
            {
                trace.Value("error", ex.ToString());
                trace.Value("outcome", committed ? "original-retained" : "failed");
            }
            finally
            {
                // Erase ignores null or already-erased ids, so it runs whether or not a candidate
                // was produced. A cleanup failure is only traced.
                if (!retained)
                {
                    try { Erase(document.Database, candidate); }
                    catch (Exception cleanupException) { trace.Value("cleanupError", cleanupException.ToString()); }
                }
            }
            // Runs after the outline work, with its own catch, so a rectangle failure never
            // changes the generated count.
            if (committed && settings.Output != GarririaOutput.Outline && currentSnapshot != null && currentVertices != null)
            {
                try
                {
                    var rectangle = AppendRectangle(document.Database, currentSnapshot, currentVertices);
                    trace.Value("rectangle", rectangle.IsNull ? "none" : "written");
                    // With no inscribed rectangle, the outline is kept even in rectangle-only
                    // output. Otherwise rectangle-only output erases the outline and leaves just
                    // the rectangle.
                    if (rectangle.IsNull)
                        document.Editor.WriteMessage($"\n图片 {imageId.Handle} 的轮廓求不出内接矩形，已保留轮廓。");
                    else if (settings.Output == GarririaOutput.Rectangle) Erase(document.Database, currentId);
                }
                catch (Exception rectangleException)
                {
                    trace.Value("rectangleError", rectangleException.ToString());
                }
            }
            if (committed) generated++; else failed++;
        }
        document.Editor.WriteMessage($"\n图像边界成功生成 {generated} 张,未成功 {failed} 张。");
    }

    /// <summary>
    /// The pixel size check matters because detected pixel coordinates are mapped into the drawing
    /// using the snapshot's width and height, not the decoded file's. Stage timings are stored with
    /// one decimal in invariant culture.
    /// </summary>
    private static OutlineResult DetectScan(ImageSnapshot snapshot, OutlineOptions options, Point2d[] clip, GarririaDiagnostics.ImageTrace trace)
    {
        using var source = ImageFiles.Read(snapshot.Path);
        if (snapshot.Width != source.Width || snapshot.Height != source.Height)
            throw new InvalidOperationException("源图像素尺寸与 CAD 图片定义不一致，请重新加载图片。");
        trace.Mark("decode");
        return StoneDetector.Detect(source, options,
            (stage, elapsed) => trace.Value(stage, elapsed.ToString("F1", CultureInfo.InvariantCulture)),
            clip);
    }

    private static ObjectId AppendOriginal(Database database, ImageSnapshot snapshot, OutlineResult result)
    {
        // Layer lookup, append, draw order and commit share one transaction, so either the whole
        // entity is written or nothing is.
        using var transaction = database.TransactionManager.StartTransaction();
        ObjectId layer = OutlineEntity.EnsureLayer(database, transaction);
        BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        using Polyline polyline = result.ExactVertices != null
            ? OutlineEntity.Create(database, snapshot.Orientation, snapshot.Width, snapshot.Height, result.ExactVertices)
            : OutlineEntity.Create(database, snapshot.Orientation, snapshot.Width, snapshot.Height, result.Vertices);
        polyline.LayerId = layer;
        // Color index 256 is ByLayer, so the outline takes the outline layer's color.
        polyline.ColorIndex = 256;
        var id = space.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
        polyline.Linetype = "ByLayer";
        ((DrawOrderTable)transaction.GetObject(space.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(new ObjectIdCollection(new[] { id }));
        transaction.Commit();
        return id;
    }

    private static Point2d[] Pixels(OpenCvSharp.Point[] vertices) =>
        Array.ConvertAll(vertices, point => new Point2d(point.X, point.Y));

    private static ObjectId AppendRectangle(Database database, ImageSnapshot snapshot, Point2d[] pixels)
    {
        // Per-pixel scales are passed so the rectangle is sized in drawing proportions even when
        // pixels are not square. A null result means no rectangle, and nothing is written.
        var inscribed = OutlineRectangle.InscribedPixels(pixels,
            snapshot.Orientation.Xaxis.Length / snapshot.Width,
            snapshot.Orientation.Yaxis.Length / snapshot.Height);
        if (inscribed == null) return ObjectId.Null;
        using var transaction = database.TransactionManager.StartTransaction();
        // The rectangle goes on its own layer, created with color 3 when needed.
        ObjectId layer = OutlineEntity.EnsureLayer(database, transaction, OutlineEntity.RectangleLayerName, 3);
        BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        using Polyline polyline = OutlineEntity.Create(database, snapshot.Orientation, snapshot.Width, snapshot.Height, inscribed);
        polyline.LayerId = layer;
        polyline.ColorIndex = 256;
        var id = space.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
        polyline.Linetype = "ByLayer";
        ((DrawOrderTable)transaction.GetObject(space.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(new ObjectIdCollection(new[] { id }));
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Calls the Lisp function hs-garriria-optimize with the outline and tolerance; anything but a
    /// single ObjectId result yields ObjectId.Null.
    /// </summary>
    private static ObjectId InvokeOptimization(ObjectId source, double tolerance)
    {
        // The first element names the Lisp function, followed by the source entity and the
        // tolerance as its arguments.
        using var arguments = new ResultBuffer(
            new TypedValue((int)LispDataType.Text, "hs-garriria-optimize"),
            new TypedValue((int)LispDataType.ObjectId, source),
            new TypedValue((int)LispDataType.Double, tolerance));
        using var result = Autodesk.AutoCAD.ApplicationServices.Core.Application.Invoke(arguments);
        var values = result?.AsArray();
        return values != null && values.Length == 1 && values[0].TypeCode == (int)LispDataType.ObjectId && values[0].Value is ObjectId id
            ? id : ObjectId.Null;
    }

    /// <summary>
    /// Returns an empty array when there is no candidate and null when the candidate is unusable. A
    /// candidate is accepted only as a closed polyline in the current space with at least three
    /// vertices, no width, thickness or arcs, and every vertex on the image plane inside the image.
    /// </summary>
    private static OpenCvSharp.Point[] ReadCandidate(Database database, ObjectId candidate, ImageSnapshot snapshot)
    {
        if (candidate.IsNull) return Array.Empty<OpenCvSharp.Point>();
        if (!candidate.IsValid || candidate.IsErased || candidate.Database != database) return null;
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            var polyline = transaction.GetObject(candidate, OpenMode.ForRead) as Polyline;
            if (polyline == null || polyline.OwnerId != database.CurrentSpaceId || !polyline.Closed ||
                polyline.NumberOfVertices < 3 || polyline.ConstantWidth != 0 || polyline.Thickness != 0) return null;
            var coordinates = snapshot.Orientation;
            // The plane normal comes from the image axes, so a vertex more than 1e-7 off the plane
            // rejects the whole candidate.
            var normal = (coordinates.Xaxis.CrossProduct(coordinates.Yaxis)).GetNormal();
            var vertices = new OpenCvSharp.Point[polyline.NumberOfVertices];
            for (int index = 0; index < polyline.NumberOfVertices; index++)
            {
                if (polyline.GetBulgeAt(index) != 0 || polyline.GetStartWidthAt(index) != 0 ||
                    polyline.GetEndWidthAt(index) != 0) return null;
                var relative = polyline.GetPoint3dAt(index) - coordinates.Origin;
                if (Math.Abs(relative.DotProduct(normal)) > 1e-7) return null;
                // Dividing by the squared axis length gives the fraction 0..1 across the image;
                // values outside that range or NaN reject the candidate.
                double xCoordinate = relative.DotProduct(coordinates.Xaxis) / coordinates.Xaxis.LengthSqrd;
                double yCoordinate = relative.DotProduct(coordinates.Yaxis) / coordinates.Yaxis.LengthSqrd;
                if (double.IsNaN(xCoordinate) || double.IsNaN(yCoordinate) || xCoordinate < 0 || xCoordinate > 1 ||
                    yCoordinate < 0 || yCoordinate > 1) return null;
                // Row numbers count from the top, so Y is flipped. For example, with width 1000 an
                // X fraction of 0.2503 gives 250.3 − 0.5 = 249.8, which rounds to 250.
                vertices[index] = new OpenCvSharp.Point(
                    (int)Math.Round(xCoordinate * snapshot.Width - 0.5),
                    (int)Math.Round((1 - yCoordinate) * snapshot.Height - 0.5));
            }
            return vertices;
        }
    }

    /// <summary>
    /// The original is erased in the same transaction that writes the replacement, so both commit
    /// together. A null replacement gets a freshly built polyline; otherwise the optimizer's
    /// polyline is reshaped in place.
    /// </summary>
    private static ObjectId FinalizeReplacement(Database database, ObjectId original, ObjectId replacement, ImageSnapshot snapshot, OpenCvSharp.Point[] vertices)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        using var geometry = OutlineEntity.Create(database, snapshot.Orientation, snapshot.Width, snapshot.Height, vertices);
        Polyline polyline;
        if (replacement.IsNull)
        {
            polyline = geometry;
            replacement = space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }
        else
        {
            polyline = (Polyline)transaction.GetObject(replacement, OpenMode.ForWrite);
            while (polyline.NumberOfVertices > vertices.Length) polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
            for (int index = 0; index < vertices.Length; index++)
                if (index >= polyline.NumberOfVertices) polyline.AddVertexAt(index, geometry.GetPoint2dAt(index), 0, 0, 0);
                else polyline.SetPointAt(index, geometry.GetPoint2dAt(index));
            // Normal and elevation are copied so the reshaped polyline lies in the image plane,
            // like the built geometry.
            polyline.Normal = geometry.Normal;
            polyline.Elevation = geometry.Elevation;
            polyline.Closed = true;
        }
        polyline.LayerId = OutlineEntity.EnsureLayer(database, transaction);
        polyline.ColorIndex = 256;
        polyline.Linetype = "ByLayer";
        ((DrawOrderTable)transaction.GetObject(space.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(new ObjectIdCollection(new[] { replacement }));
        transaction.GetObject(original, OpenMode.ForWrite).Erase();
        transaction.Commit();
        return replacement;
    }

    /// <summary>
    /// Returns without doing anything for null, invalid, already-erased or other-database ids, so
    /// callers can pass any id.
    /// </summary>
    private static void Erase(Database database, ObjectId id)
    {
        if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database) return;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            transaction.GetObject(id, OpenMode.ForWrite).Erase();
            transaction.Commit();
        }
    }
}
