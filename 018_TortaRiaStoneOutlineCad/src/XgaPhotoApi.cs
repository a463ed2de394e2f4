/*
 * Exposes a Lisp function that analyzes one raster image and returns a list of "ok", a list of
 * outline points in drawing coordinates, a grain class code, and a grain angle or nil. Analyze
 * checks and converts the five arguments, prepares native support, and hands off to Run; any
 * exception becomes ("error" message). Run reads the image snapshot, requires its axes to be
 * parallel to world XY, and checks the file's pixel size. It then runs outline detection and grain
 * detection only when each is requested.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace TortaRia.StoneOutline.Cad;

public static class XgaPhotoApi
{
    [LispFunction("hs-xga-photo-info")]
    public static ResultBuffer Analyze(ResultBuffer arguments)
    {
        try
        {
            var values = arguments?.AsArray();
            // Exactly five values are required, the first being the image's ObjectId. Values 1 and
            // 2 are converted as invariant-culture numbers; values 3 and 4 are flags where any
            // nonzero integer means true.
            if (values == null || values.Length != 5 || values[0].Value is not ObjectId imageId)
                throw new ArgumentException("照片识别参数无效。");
            var settings = new GarririaSettings(
                Convert.ToDouble(values[1].Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(values[2].Value, CultureInfo.InvariantCulture), false);
            bool outline = Convert.ToInt32(values[3].Value, CultureInfo.InvariantCulture) != 0;
            bool texture = Convert.ToInt32(values[4].Value, CultureInfo.InvariantCulture) != 0;
            NativeBootstrap.Ensure();
            return Run(imageId, settings, outline, texture);
        }
        catch (Exception ex)
        {
            return new ResultBuffer(
                new TypedValue((int)LispDataType.ListBegin),
                new TypedValue((int)LispDataType.Text, "error"),
                new TypedValue((int)LispDataType.Text, ex.Message),
                new TypedValue((int)LispDataType.ListEnd));
        }
    }

    /// <summary>
    /// NoInlining keeps Run a separate method that is compiled only when called, which is after
    /// NativeBootstrap.Ensure has run in Analyze.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ResultBuffer Run(ObjectId imageId, GarririaSettings settings, bool outline, bool texture)
    {
        var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        ImageSnapshot snapshot;
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            snapshot = ImageSnapshot.Read(database, transaction, imageId);
        var coordinates = snapshot.Orientation;
        // Each axis may have a Z component of at most 1e-8 of its length. For example, an X axis
        // of (100, 0, 0.001) has length about 100, allowing 1e-6, so 0.001 is rejected.
        if (Math.Abs(coordinates.Xaxis.Z) > coordinates.Xaxis.Length * 1e-8 ||
            Math.Abs(coordinates.Yaxis.Z) > coordinates.Yaxis.Length * 1e-8)
            throw new InvalidOperationException("请使用平行于世界 XY 平面的图片。");

        using var source = ImageFiles.Read(snapshot.Path);
        if (snapshot.Width != source.Width || snapshot.Height != source.Height)
            throw new InvalidOperationException("源图尺寸已改变，请重新加载图片。");
        // The reply opens the outer list and the outline point list. The point list stays empty
        // when no outline is requested.
        var values = new List<TypedValue>
        {
            new((int)LispDataType.ListBegin),
            new((int)LispDataType.Text, "ok"),
            new((int)LispDataType.ListBegin)
        };
        if (outline)
        {
            var xScale = coordinates.Xaxis.Length / source.Width;
            var yScale = coordinates.Yaxis.Length / source.Height;
            using var result = StoneDetector.Detect(source, new OutlineOptions(settings.Inset / xScale, settings.Inset / yScale, 20));
            // No optimizer runs here, so Repair gets an empty candidate array; a full-frame result
            // is used as detected.
            var vertices = result.IsFullFrame ? result.Vertices
                : LocalOutlineRepair.Repair(result.Vertices, Array.Empty<OpenCvSharp.Point>(), result.SafeMask,
                    settings.OptimizationTolerance, xScale, yScale);
            // Building the polyline converts pixel vertices into drawing coordinates, which are
            // then returned one Point3d per vertex.
            using var outline2d = OutlineEntity.Create(database, coordinates, source.Width, source.Height, vertices);
            for (int index = 0; index < outline2d.NumberOfVertices; index++)
                values.Add(new TypedValue((int)LispDataType.Point3d, outline2d.GetPoint3dAt(index)));
        }
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        // NaN stands for "no direction", both when grain detection is off and when it finds none.
        // It is sent as nil after the class code.
        double angle = double.NaN;
        if (texture)
        {
            var result = GrainDetector.Detect(source);
            if (result.HasDirection)
                angle = GrainDirection.MapToDrawing(
                    result.AngleDegrees, source.Width, source.Height,
                    coordinates.Xaxis.X, coordinates.Xaxis.Y, coordinates.Yaxis.X, coordinates.Yaxis.Y);
        }
        values.Add(new TypedValue((int)LispDataType.Int16, (short)GrainDirection.Classify(angle)));
        values.Add(double.IsNaN(angle)
            ? new TypedValue((int)LispDataType.Nil)
            : new TypedValue((int)LispDataType.Double, angle));
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer(values.ToArray());
    }
}
