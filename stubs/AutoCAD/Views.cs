// Stand-in for AutoCAD: the current view of the editor (the command line shows the plan view of the
// world coordinate system) and the matrix operations that carry points between world and display.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A view: the direction it looks from, the point it looks at and its twist.</summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; } = Point3d.Origin;
        public double ViewTwist { get; set; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        /// <summary>The plan view of the world coordinate system: the command line shows no other.</summary>
        public DatabaseServices.ViewTableRecord GetCurrentView() => new DatabaseServices.ViewTableRecord();
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Matrix3d
    {
        /// <summary>A rotation by angle (radians, counter-clockwise seen from the axis' tip) about an axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var rotation = new Matrix3d(new[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1.0,
            });
            Vector3d offset = center - Point3d.Origin;
            return Displacement(offset) * rotation * Displacement(-offset);
        }

        /// <summary>A scaling about the origin by its own factor along each axis.</summary>
        internal static Matrix3d Scaling(double x, double y, double z) =>
            new Matrix3d(new[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1.0 });

        /// <summary>This matrix applied after the given one: leftSide * this.</summary>
        public Matrix3d PreMultiplyBy(Matrix3d leftSide) => leftSide * this;

        /// <summary>The inverse, by Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix3d Inverse()
        {
            double[] a = (double[])Values.Clone();
            double[] r = Identity.Values;
            for (int column = 0; column < 4; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row * 4 + column]) > Math.Abs(a[pivot * 4 + column])) pivot = row;
                }
                if (Math.Abs(a[pivot * 4 + column]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: the matrix is singular");
                for (int k = 0; k < 4; k++)
                {
                    double swap = a[column * 4 + k]; a[column * 4 + k] = a[pivot * 4 + k]; a[pivot * 4 + k] = swap;
                    swap = r[column * 4 + k]; r[column * 4 + k] = r[pivot * 4 + k]; r[pivot * 4 + k] = swap;
                }
                double scale = a[column * 4 + column];
                for (int k = 0; k < 4; k++)
                {
                    a[column * 4 + k] /= scale;
                    r[column * 4 + k] /= scale;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row == column) continue;
                    double factor = a[row * 4 + column];
                    if (factor == 0) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        a[row * 4 + k] -= factor * a[column * 4 + k];
                        r[row * 4 + k] -= factor * r[column * 4 + k];
                    }
                }
            }
            return new Matrix3d(r);
        }
    }
}
