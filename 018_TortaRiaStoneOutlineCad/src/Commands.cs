/*
 * A Lisp call parses image handles and trace settings, stores them as one pending request for the
 * active document and queues the HS_GARRIRIA_CORE command. That command later takes the request
 * back out, checks its age and a Lisp handshake, loads the native image library and passes the
 * images to GarririaExecution. The request table is the only state shared between the two steps,
 * so the command does nothing unless a Lisp call came first in the same document. ImageSnapshot
 * reads one raster image without native code. It checks ownership, visibility, the external file
 * and the axes, and turns any accepted clip boundary into image pixel coordinates.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TortaRia.StoneOutline.Cad {
/// <summary>
/// Entry points for the GARRIRIA flow: a Lisp call queues a request per document, and the queued
/// command then consumes and runs it.
/// </summary>
public sealed class Commands : IExtensionApplication {
    /// <summary>
    /// Immutable record of one queued call; Created is stamped in UTC at construction so Trace can
    /// reject requests older than 30 seconds.
    /// </summary>
    private sealed class Request {
        public ObjectId[] Images { get; }
        public GarririaSettings Settings { get; }
        public DateTime Created { get; } = DateTime.UtcNow;
        public Request(ObjectId[] images, GarririaSettings settings) {
            Images = images;
            Settings = settings;
        }
    }

    /// <summary>
    /// Keys are held weakly, so an entry does not keep a closed document alive; Queue refuses a
    /// second entry, so each document has at most one request.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, Request> pending = new ConditionalWeakTable<Document, Request>();

    public void Initialize() { }
    public void Terminate() { }

    [LispFunction("hs-garriria-start")]
    public static bool Queue(ResultBuffer arguments) {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return false;
        try {
            var values = arguments?.AsArray();
            // Expects 3 to 5 values: comma-separated hex handles as text, two numbers for the
            // settings, then an optional placeholder flag and an optional output mode; any other
            // shape returns false without queuing.
            if (values == null || values.Length < 3 || values.Length > 5 || values[0].TypeCode != (int)LispDataType.Text) return false;
            // Only the integer 1 turns the placeholder flag on; 0, 2 or any other number leave it
            // off.
            bool placeholder = values.Length >= 4 &&
                Convert.ToInt32(values[3].Value, CultureInfo.InvariantCulture) == 1;
            // Output mode defaults to 0 when omitted and must lie in 0..2, so it always maps onto
            // a GarririaOutput value.
            int output = values.Length == 5
                ? Convert.ToInt32(values[4].Value, CultureInfo.InvariantCulture)
                : 0;
            if (output < 0 || output > 2) return false;
            var settings = new GarririaSettings(
                Convert.ToDouble(values[1].Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(values[2].Value, CultureInfo.InvariantCulture),
                placeholder) { Output = (GarririaOutput)output };
            // Empty pieces from stray commas are dropped and repeated handles collapse through
            // Distinct, so "2A1,,2A1" yields one ObjectId; a piece that is not hex makes
            // long.Parse throw into the catch below.
            var images = ((string)values[0].Value)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(handle => document.Database.GetObjectId(
                    false,
                    new Handle(long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
                    0))
                .Distinct()
                .ToArray();
            // A second call while a request is still waiting for its command is refused rather
            // than overwriting the waiting one.
            if (images.Length == 0 || pending.TryGetValue(document, out _)) return false;
            pending.Add(document, new Request(images, settings));
            // The trailing space submits the command, which runs after this Lisp call returns and
            // then reads the stored request.
            document.SendStringToExecute("HS_GARRIRIA_CORE ", true, false, false);
            return true;
        } catch (System.Exception ex) {
            // Any parse or lookup failure removes the document's entry and reports the message,
            // returning false instead of letting the exception reach Lisp.
            pending.Remove(document);
            document.Editor.WriteMessage("\n图像边界参数：" + ex.Message);
            return false;
        }
    }
    [CommandMethod("HS_GARRIRIA_CORE"), CommandMethod("HS_STONEOUTLINE")]
    public void Trace() {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        Request request;
        // Running the command directly, with no prior Queue in this document, only prints
        // guidance.
        if (!pending.TryGetValue(document, out request)) {
            document.Editor.WriteMessage("\n请先加载 garriria.lsp，并通过 GARRIRIA 命令使用图像边界。");
            return;
        }
        // Removed before any check, so a request runs at most once even when the handshake or the
        // run fails.
        pending.Remove(document);
        try {
            // A request created more than 30 seconds earlier, say 31 seconds, is rejected the same
            // way as a failed handshake.
            if ((DateTime.UtcNow - request.Created).TotalSeconds > 30 || !Handshake()) {
                document.Editor.WriteMessage("\nGARRIRIA 握手未通过，请重新运行 GARRIRIA。");
                return;
            }
            NativeBootstrap.Ensure();
            Run(document, request);
        } catch (System.Exception ex) {
            document.Editor.WriteMessage("\n图像边界：" + ex.Message);
        } finally {
            // The Lisp finish function is always called, whatever happened above; its own failures
            // are swallowed so they do not replace an earlier error message.
            try {
                using (var finish = new ResultBuffer(new TypedValue((int)LispDataType.Text, "hs-garriria-finish")))
                using (Application.Invoke(finish)) {
                }
            } catch {
            }
        }
    }
    private static bool Handshake() {
        try {
            // Sends the challenge's nonce to the Lisp auth-check function and passes the reply to
            // challenge.Complete, counting it only when the reply is exactly one text value.
            var challenge = new GarririaChallenge();
            using (var message = new ResultBuffer(
                new TypedValue((int)LispDataType.Text, "hs-garriria-auth-check"),
                new TypedValue((int)LispDataType.Text, challenge.Nonce)))
            using (var result = Application.Invoke(message)) {
                var value = result?.AsArray();
                return value != null && value.Length == 1 &&
                    value[0].TypeCode == (int)LispDataType.Text &&
                    challenge.Complete(value[0].Value as string);
            }
        } catch {
            // Any exception during the exchange counts as a failed handshake.
            return false;
        }
    }
    /// <summary>
    /// Kept out of line so the image-library types referenced by GarririaExecution are not needed until
    /// after NativeBootstrap.Ensure has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(Document document, Request request) {
        GarririaExecution.Run(document, request.Images, request.Settings);
    }
}

/// <summary>Database-neutral image metadata used before any native image load.</summary>
public sealed class ImageSnapshot {
    public ObjectId ImageId { get; }
    /// <summary>Resolved physical source path of the current image version.</summary>
    public string Path { get; }
    public CoordinateSystem3d Orientation { get; }
    public int Width { get; }
    public int Height { get; }
    public ImageVector[] Clip { get; }
    private ImageSnapshot(ObjectId imageId, string path, CoordinateSystem3d orientation, int width,
        int height, ImageVector[] clip) {
        ImageId = imageId; Path = path; Orientation = orientation; Width = width; Height = height; Clip = clip;
    }

    /// <summary>Read and validate an image without requiring native OpenCV.</summary>
    public static ImageSnapshot Read(Database database, Transaction transaction, ObjectId imageId) {
        return Read(database, transaction, imageId, false);
    }

    /// <summary>Read an image and optionally accept an active external raster clip.</summary>
    public static ImageSnapshot Read(Database database, Transaction transaction, ObjectId imageId,
        bool allowClip) {
        // Only raster images owned directly by the current space are accepted; an image elsewhere,
        // or an id that is not a raster image, throws.
        var raster = transaction.GetObject(imageId, OpenMode.ForRead) as RasterImage;
        if (raster == null || raster.OwnerId != database.CurrentSpaceId)
            throw new InvalidOperationException("仅处理当前空间直接插入的栅格图片。");
        if (!raster.ShowImage) throw new InvalidOperationException("图片当前未显示。");
        var def = (RasterImageDef)transaction.GetObject(raster.ImageDefId, OpenMode.ForRead);
        // An enabled clip counts as clipped only when WholeImageBoundary.Matches says the boundary
        // is not the whole image at its rounded pixel size.
        bool clipped = raster.IsClipped && !WholeImageBoundary.Matches(
            raster.GetClipBoundary().Cast<Point2d>()
                .Select(point => new ImageVector(point.X, point.Y, 0)).ToArray(),
            (int)Math.Round(def.Size.X),
            (int)Math.Round(def.Size.Y));
        if (clipped && !allowClip) throw new InvalidOperationException("图片已裁剪，请使用完整图片。");
        // Only unembedded, unmodified external images pass, because the path resolved below is
        // read from disk.
        if (def.IsEmbedded || def.ImageModified)
            throw new InvalidOperationException("请使用未嵌入且未修改的外部图片文件。");
        string path = null;
        // The loaded active file is preferred; otherwise the source path is used as is when
        // rooted, or joined to the drawing's folder when relative. A relative source in a drawing
        // with an empty Filename leaves path null and throws below.
        if (def.IsLoaded && File.Exists(def.ActiveFileName)) path = def.ActiveFileName;
        if (path == null) {
            string source = def.SourceFileName;
            if (string.IsNullOrWhiteSpace(source)) throw new FileNotFoundException("图片没有外部源路径。");
            if (System.IO.Path.IsPathRooted(source))
                path = source;
            else if (!string.IsNullOrEmpty(database.Filename))
                path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(database.Filename), source);
        }
        if (path == null || !File.Exists(path))
            throw new FileNotFoundException("图片源文件不存在，请重新指定图片路径。", path);
        var orientation = raster.Orientation;
        // Both axes must be non-zero and perpendicular within 1e-8 on the normalised dot product;
        // rotation and unequal axis lengths pass, shear does not.
        if (orientation.Xaxis.Length < 1e-10 || orientation.Yaxis.Length < 1e-10 ||
            Math.Abs(orientation.Xaxis.GetNormal().DotProduct(
                orientation.Yaxis.GetNormal())) > 1e-8)
            throw new InvalidOperationException("图片坐标轴退化或存在剪切变形。");
        // Pixel size comes from the image definition rounded to whole pixels; Clip stays null when
        // the image is not clipped.
        int width = (int)Math.Round(def.Size.X), height = (int)Math.Round(def.Size.Y);
        return new ImageSnapshot(
            imageId, System.IO.Path.GetFullPath(path), orientation, width, height,
            clipped ? ClipPixels(raster, orientation, width, height) : null);
    }
    /// <summary>
    /// Returns the clip polygon in pixel coordinates where pixel centres are integers, y grows
    /// downward, and the image spans -0.5 to width-0.5 and -0.5 to height-0.5.
    /// </summary>
    private static ImageVector[] ClipPixels(RasterImage raster, CoordinateSystem3d orientation,
        int width, int height) {
        var boundary = raster.GetClipBoundary().Cast<Point2d>().ToList();
        // A closing point equal to the first is dropped so the polygon is handled open.
        if (boundary.Count > 2 && boundary[0].GetDistanceTo(boundary[boundary.Count - 1]) < 1e-8)
            boundary.RemoveAt(boundary.Count - 1);
        // Two points are opposite corners of a rectangle, expanded here to its four corners.
        if (boundary.Count == 2) {
            var start = boundary[0]; var end = boundary[1];
            boundary = new List<Point2d> {
                start, new Point2d(end.X, start.Y), end, new Point2d(start.X, end.Y)
            };
        }
        if (boundary.Count < 3) throw new InvalidOperationException("图片裁剪边界无效，请重新裁剪。");
        var pixelToModel = raster.PixelToModelTransform;
        var clip = new List<ImageVector>();
        foreach (var pixelPoint in boundary) {
            // Each boundary point is taken to model space and projected onto the image axes,
            // giving u and v as fractions of the image: 0 at the origin, 1 at the far edge.
            var model = new Point3d(pixelPoint.X, pixelPoint.Y, 0).TransformBy(pixelToModel);
            var relative = model - orientation.Origin;
            double u = relative.DotProduct(orientation.Xaxis) / orientation.Xaxis.LengthSqrd;
            double v = relative.DotProduct(orientation.Yaxis) / orientation.Yaxis.LengthSqrd;
            // Example: width 200 and u 0.25 give x 49.5, and v 1 gives y -0.5, the top edge,
            // because rows run against the Y axis; points outside the image are clamped to its
            // edges.
            double x = Math.Max(-0.5, Math.Min(width - 0.5, u * width - 0.5));
            double y = Math.Max(-0.5, Math.Min(height - 0.5, (1.0 - v) * height - 0.5));
            // Points within 1e-7 of the previous one are skipped, removing repeats that clamping
            // can create.
            if (clip.Count > 0 && Math.Abs(clip[clip.Count - 1].X - x) <= 1e-7 &&
                Math.Abs(clip[clip.Count - 1].Y - y) <= 1e-7) continue;
            clip.Add(new ImageVector(x, y, 0));
        }
        // Dropping a closing repeat can leave fewer than three points, which is rejected below.
        if (clip.Count > 1 && Math.Abs(clip[0].X - clip[clip.Count - 1].X) < 1e-7 &&
            Math.Abs(clip[0].Y - clip[clip.Count - 1].Y) < 1e-7) clip.RemoveAt(clip.Count - 1);
        if (clip.Count < 3) throw new InvalidOperationException("图片裁剪边界无效，请重新裁剪。");
        return clip.ToArray();
    }
}
}
