/*
 * Builds closed red polylines from outline vertices given in image pixel coordinates, and prepares
 * the layers they go on. PixelMapping.Map takes each vertex into world space through the image's
 * origin and axes. The point is then converted to the 2D coordinates of a polyline lying in the
 * image plane. EnsureLayer creates a named layer with a given colour, or reuses an existing one,
 * which must be usable and has its colour reset.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using OpenCvSharp;

namespace TortaRia.StoneOutline.Cad {
public static class OutlineEntity {
    public const string LayerName = "HS_石材轮廓";
    public const string RectangleLayerName = "HS_石材外框矩形";

    public static Polyline Create(Database database, CoordinateSystem3d orientation, int width,
        int height, Point[] vertices) {
        // Integer contour points are widened to doubles and go through the same mapping.
        return Create(
            database, orientation, width, height, Array.ConvertAll(
                vertices, point => new OpenCvSharp.Point2d(point.X, point.Y)));
    }
    public static Polyline Create(Database database, CoordinateSystem3d orientation, int width,
        int height, OpenCvSharp.Point2d[] vertices) {
        // The polyline lies in the image plane: its normal is Xaxis cross Yaxis, and its elevation
        // is the origin's height along that normal.
        var normal = orientation.Xaxis.CrossProduct(orientation.Yaxis).GetNormal();
        var worldToPlane = Matrix3d.WorldToPlane(normal);
        var polyline = new Polyline(vertices.Length);
        try {
            polyline.SetDatabaseDefaults(database);
            polyline.Normal = normal;
            polyline.Elevation =
                orientation.Origin.TransformBy(worldToPlane).Z;
            polyline.ColorIndex = 1;
            polyline.ConstantWidth = 0;
            polyline.Thickness = 0;
            for (int i = 0; i < vertices.Length; i++) {
                // Preserve the exact physical boundary. Diagonal image axes must not be
                // snapped to axis-aligned pixel centres.
                var mapped = PixelMapping.Map(
                    vertices[i].X, vertices[i].Y, width, height,
                    new ImageVector(orientation.Origin.X, orientation.Origin.Y,
                        orientation.Origin.Z),
                    new ImageVector(orientation.Xaxis.X, orientation.Xaxis.Y,
                        orientation.Xaxis.Z),
                    new ImageVector(orientation.Yaxis.X, orientation.Yaxis.Y,
                        orientation.Yaxis.Z));
                var worldPoint = new Autodesk.AutoCAD.Geometry.Point3d(mapped.X, mapped.Y, mapped.Z);
                // Only X and Y of the plane coordinates are kept; height comes from Elevation.
                var local = worldPoint.TransformBy(worldToPlane);
                polyline.AddVertexAt(
                    i, new Autodesk.AutoCAD.Geometry.Point2d(local.X, local.Y), 0, 0, 0);
            }
            polyline.Closed = true;
            return polyline;
        } catch {
            // The polyline is not yet in a database, so it is disposed here on failure; on success
            // the caller owns it.
            polyline.Dispose();
            throw;
        }
    }

    public static ObjectId EnsureLayer(Database database, Transaction transaction) {
        return EnsureLayer(database, transaction, LayerName, 1);
    }
    public static ObjectId EnsureLayer(
        Database database, Transaction transaction, string name, short color) {
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layers.Has(name)) {
            var original = (LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForRead);
            // A locked, off or frozen layer throws rather than being unlocked, turned on or
            // thawed.
            if (original.IsLocked || original.IsOff || original.IsFrozen)
                throw new InvalidOperationException("请先解锁、打开并解冻 " + name + " 图层。");
            var layer = (LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForWrite);
            // An existing layer's colour is reset to the requested one on every call.
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
            return layer.ObjectId;
        }
        // The table is opened for write only when a new layer must be added.
        layers.UpgradeOpen();
        var created = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
        var id = layers.Add(created);
        transaction.AddNewlyCreatedDBObject(created, true);
        return id;
    }
}
}
