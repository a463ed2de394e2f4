/*
 * Builds an immutable 2D affine transform, made of a 2x2 linear part plus a translation. It
 * rotates a part by its normalization angle about its pivot and can add a quarter turn. It then
 * shifts the part so its transformed origin corner lands on a target point. The placement overload
 * can further add a half turn about the placement bounds' centre. Points are mapped with Apply,
 * and ToMatrix turns the result into an AutoCAD Matrix3d.
 */
using System;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Cad
{
    public sealed class PartTransform
    {
        private readonly double m11;
        private readonly double m12;
        private readonly double m21;
        private readonly double m22;
        private readonly double tx;
        private readonly double ty;

        private PartTransform(double m11, double m12, double m21, double m22, double tx, double ty)
        {
            this.m11 = m11;
            this.m12 = m12;
            this.m21 = m21;
            this.m22 = m22;
            this.tx = tx;
            this.ty = ty;
        }

        public static PartTransform Create(PartMetadata source, bool rotate90, double targetX, double targetY)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            double theta = source.NormalizationAngleDegrees * Math.PI / 180.0;
            double cos = Math.Cos(theta);
            double sin = Math.Sin(theta);
            // Translation part of a rotation by theta about the pivot, t = P - R·P, which keeps
            // the pivot fixed.
            double pivotXRotation = source.Pivot.X - cos * source.Pivot.X + sin * source.Pivot.Y;
            double pivotYRotation = source.Pivot.Y - sin * source.Pivot.X - cos * source.Pivot.Y;
            // rotatedOrigin is where the source origin lands after the normalization rotation
            // alone.
            Point2 rotatedOrigin = Rotate(cos, -sin, sin, cos, pivotXRotation, pivotYRotation, source.Origin);

            double linearA = cos;
            double linearB = -sin;
            double linearC = sin;
            double linearD = cos;
            double offsetX = pivotXRotation;
            double offsetY = pivotYRotation;
            if (rotate90)
            {
                // Linear part is a 90 degree turn composed with the normalization rotation. The
                // offset makes that quarter turn pivot about rotatedOrigin, since R90(p - O) + O
                // adds (Ox + Oy, Oy - Ox).
                linearA = -sin;
                linearB = -cos;
                linearC = cos;
                linearD = -sin;
                offsetX = rotatedOrigin.X + rotatedOrigin.Y - pivotYRotation;
                offsetY = rotatedOrigin.Y - rotatedOrigin.X + pivotXRotation;
            }

            // A quarter turn about the origin corner swings the height to the left. For example,
            // with origin (5, 2) and Height 3, the box now spans X 2..5, so its minimum X is 2.
            double transformedBoundsMinX = rotate90 ? rotatedOrigin.X - source.Height : rotatedOrigin.X;
            return new PartTransform(
                linearA, linearB, linearC, linearD,
                offsetX + targetX - transformedBoundsMinX,
                offsetY + targetY - rotatedOrigin.Y);
        }

        public static PartTransform Create(PartMetadata source, TortaRia.RecNest.Packing.Placement placement)
        {
            if (placement == null)
            {
                throw new ArgumentNullException("placement");
            }

            PartTransform transform = Create(source, placement.Rotated, placement.X, placement.Y);
            return placement.Rotated180
                ? transform.Rotate180Within(placement.Bounds)
                : transform;
        }

        public PartTransform Rotate180Within(Rect2 bounds)
        {
            if (bounds == null)
            {
                throw new ArgumentNullException("bounds");
            }

            // A half turn about the centre maps q to 2C - q, so the whole linear part is negated
            // and the translation becomes 2C - t. For example, with bounds X 0 and Width 10, the
            // centre is 5, so a point that mapped to X 1 now maps to 9.
            double centerX = bounds.X + bounds.Width / 2.0;
            double centerY = bounds.Y + bounds.Height / 2.0;
            return new PartTransform(
                -m11, -m12, -m21, -m22,
                2.0 * centerX - tx,
                2.0 * centerY - ty);
        }

        public Point2 Apply(Point2 point)
        {
            return Rotate(m11, m12, m21, m22, tx, ty, point);
        }

        private static Point2 Rotate(double m11, double m12, double m21, double m22, double tx, double ty, Point2 p)
        {
            return new Point2(m11 * p.X + m12 * p.Y + tx, m21 * p.X + m22 * p.Y + ty);
        }

        internal Autodesk.AutoCAD.Geometry.Matrix3d ToMatrix()
        {
            // Values are given row by row, with the translation in the fourth column and Z passed
            // through unchanged.
            return new Autodesk.AutoCAD.Geometry.Matrix3d(new double[]
            {
                m11, m12, 0, tx,
                m21, m22, 0, ty,
                0, 0, 1, 0,
                0, 0, 0, 1
            });
        }
    }
}
