// Stand-in for AutoCAD: Entity.TransformBy for the entities the stand-in holds (curves, polylines
// with bulges, texts, block references, dimensions), Point3d.IsEqualTo and an entity's visibility.
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Matrix3d
    {
        /// <summary>The determinant of the linear part; negative for a mirror.</summary>
        internal double LinearDeterminant
        {
            get
            {
                double[] v = Values;
                return v[0] * (v[5] * v[10] - v[6] * v[9]) - v[1] * (v[4] * v[10] - v[6] * v[8]) + v[2] * (v[4] * v[9] - v[5] * v[8]);
            }
        }
    }

    public partial struct Point3d
    {
        /// <summary>Equal within AutoCAD's default point tolerance (1e-10).</summary>
        public bool IsEqualTo(Point3d point) => DistanceTo(point) <= 1e-10;
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity
    {
        public bool Visible { get; set; } = true;

        /// <summary>Moves, turns, scales or mirrors the entity in place by the matrix.</summary>
        public void TransformBy(Matrix3d transform)
        {
            // Nothing here checks that the entity is open for write; AutoCAD throws for one that
            // is not.
            OwningDatabase?.Touch(this);
            Vector3d xAxis = transform.Apply(Vector3d.XAxis);
            double scale = xAxis.Length;
            double turn = Math.Atan2(xAxis.Y, xAxis.X);
            switch (this)
            {
                case Line line:
                    line.StartPoint = line.StartPoint.TransformBy(transform);
                    line.EndPoint = line.EndPoint.TransformBy(transform);
                    break;
                case Circle circle:
                    circle.Center = circle.Center.TransformBy(transform);
                    // Only the length of the X axis scales the radius here, so a non-uniform
                    // matrix goes through; AutoCAD throws for a circle.
                    circle.Radius *= scale;
                    break;
                case Arc arc:
                    arc.Center = arc.Center.TransformBy(transform);
                    arc.Radius *= scale;
                    // A mirror runs the arc the other way round, so its ends swap.
                    double start = Direction(transform, arc.StartAngle), end = Direction(transform, arc.EndAngle);
                    arc.StartAngle = transform.LinearDeterminant < 0 ? end : start;
                    arc.EndAngle = transform.LinearDeterminant < 0 ? start : end;
                    break;
                case Polyline polyline:
                    Point3d[] points = Enumerable.Range(0, polyline.NumberOfVertices).Select(i => polyline.GetPoint3dAt(i).TransformBy(transform)).ToArray();
                    polyline.Normal = transform.Apply(polyline.Normal);
                    Matrix3d toPlane = Matrix3d.WorldToPlane(polyline.Normal);
                    for (int i = 0; i < points.Length; i++)
                    {
                        Point3d local = points[i].TransformBy(toPlane);
                        polyline.SetPointAt(i, new Point2d(local.X, local.Y));
                        polyline.Elevation = local.Z;
                        if (transform.LinearDeterminant < 0) polyline.SetBulgeAt(i, -polyline.GetBulgeAt(i));
                    }
                    break;
                case Polyline2d polyline2d:
                    polyline2d.Transform(transform);
                    break;
                case AttributeReference attribute:
                    TransformText(attribute, transform, scale, turn);
                    break;
                case DBText text:
                    TransformText(text, transform, scale, turn);
                    break;
                case MText mtext:
                    mtext.Location = mtext.Location.TransformBy(transform);
                    mtext.Direction = transform.Apply(mtext.Direction).GetNormal();
                    mtext.Rotation = Angle(mtext.Rotation + turn);
                    mtext.TextHeight *= scale;
                    mtext.Width *= scale;
                    break;
                case BlockReference block:
                    block.Transform(transform);
                    break;
                case Dimension dimension:
                    dimension.DefiningPoints = dimension.DefiningPoints.Select(p => p.TransformBy(transform)).ToArray();
                    break;
                // Other entity types throw in this stub; AutoCAD transforms them as well.
                default:
                    throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "TransformBy: " + DxfName);
            }
        }

        private static void TransformText(DBText text, Matrix3d transform, double scale, double turn)
        {
            text.Position = text.Position.TransformBy(transform);
            text.AlignmentPoint = text.AlignmentPoint.TransformBy(transform);
            text.Rotation = Angle(text.Rotation + turn);
            text.Height *= scale;
        }

        /// <summary>The angle that the direction at this angle has after the matrix.</summary>
        private static double Direction(Matrix3d transform, double angle)
        {
            Vector3d v = transform.Apply(new Vector3d(Math.Cos(angle), Math.Sin(angle), 0));
            return Angle(Math.Atan2(v.Y, v.X));
        }

        /// <summary>An angle brought into [0, 2π).</summary>
        private static double Angle(double radians)
        {
            double value = radians % (2 * Math.PI);
            return value < 0 ? value + 2 * Math.PI : value;
        }
    }

    public sealed partial class Polyline2d
    {
        /// <summary>Each vertex goes to the world, through the matrix, and back into the new plane.</summary>
        internal void Transform(Matrix3d transform)
        {
            Matrix3d toWorld = Matrix3d.PlaneToWorld(Normal);
            Vector3d newNormal = transform.Apply(Normal).GetNormal();
            Matrix3d toPlane = Matrix3d.WorldToPlane(newNormal);
            foreach (Vertex2d vertex in Vertices)
            {
                Database.Touch(vertex);
                Point3d local = new Point3d(vertex.Position.X, vertex.Position.Y, Elevation).TransformBy(toWorld).TransformBy(transform).TransformBy(toPlane);
                vertex.Position = new Point3d(local.X, local.Y, 0);
                if (transform.LinearDeterminant < 0) vertex.Bulge = -vertex.Bulge;
                Elevation = local.Z;
            }
            Normal = newNormal;
        }
    }
}
