/*
 * Converts two corners of a window given in world coordinates into the display coordinate system
 * of the editor's current view. It returns them as a lower-left and upper-right pair.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace CaldaTor;

public sealed class PlotWindowDcs
{
    public PlotWindowDcs(Point2d lowerLeft, Point2d upperRight)
    {
        LowerLeft = lowerLeft;
        UpperRight = upperRight;
    }

    public Point2d LowerLeft { get; }
    public Point2d UpperRight { get; }
}

public static class ViewCoordinateTransform
{
    public static PlotWindowDcs WindowToDcs(Editor editor, double x1, double y1, double x2, double y2)
    {
        using var view = editor.GetCurrentView();
        // Builds the display-to-world matrix from the view plane, moved to the target and rotated
        // by the negative view twist. Inverting it below maps world points into display space.
        var transform = Matrix3d.PlaneToWorld(view.ViewDirection);
        transform = Matrix3d.Displacement(view.Target - Point3d.Origin) * transform;
        transform = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * transform;
        transform = transform.Inverse();

        var first = new Point3d(x1, y1, 0).TransformBy(transform);
        var second = new Point3d(x2, y2, 0).TransformBy(transform);
        // Taking the min and max makes the result independent of which corner was picked first.
        return new PlotWindowDcs(
            new Point2d(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y)),
            new Point2d(Math.Max(first.X, second.X), Math.Max(first.Y, second.Y)));
    }
}
