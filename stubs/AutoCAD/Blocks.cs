// Stand-in for AutoCAD: block definitions and block references (inserts) of
// Autodesk.AutoCAD.DatabaseServices, and the commands that make them: -BLOCK and -INSERT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class BlockTableRecord
    {
        /// <summary>The base point of the block, which a reference's position stands for.</summary>
        public Point3d Origin { get; set; }
    }

    /// <summary>An insert of a block: its entities moved from the block's origin to the position, scaled, then turned.</summary>
    public sealed class BlockReference : Entity
    {
        private double scaleX = 1;
        private double scaleY = 1;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        internal override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public double Rotation { get; set; }

        /// <summary>The drawing holds no dynamic blocks, so a reference's dynamic definition is its own block.</summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;

        public string Name => Block?.Name ?? string.Empty;

        private BlockTableRecord Block => Database?.Lookup(BlockTableRecord) as BlockTableRecord;

        internal void SetScale(double x, double y)
        {
            scaleX = x;
            scaleY = y;
        }

        /// <summary>A point of the block's own coordinates where this reference shows it.</summary>
        internal Point3d Transform(Point3d point)
        {
            Point3d origin = Block.Origin;
            double x = (point.X - origin.X) * scaleX, y = (point.Y - origin.Y) * scaleY;
            double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
            return new Point3d(Position.X + x * cos - y * sin, Position.Y + x * sin + y * cos, Position.Z + point.Z - origin.Z);
        }

        /// <summary>The entities of the block, in its own coordinates.</summary>
        internal IEnumerable<Entity> BlockEntities() => Block.EntityIds.Select(Database.Lookup).OfType<Entity>().Where(e => !e.IsErased);

        /// <summary>The box around the block's entities as this reference shows them.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = Extents3d.Empty;
                foreach (Entity entity in BlockEntities())
                {
                    Extents3d box;
                    try
                    {
                        box = entity.GeometricExtents;
                    }
                    catch (Runtime.Exception)
                    {
                        continue;
                    }
                    foreach (Point3d corner in new[] { box.MinPoint, box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MinPoint.Z), new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MaxPoint.Z) })
                        extents.AddPoint(Transform(corner));
                }
                if (extents.MinPoint.X > extents.MaxPoint.X) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
                return extents;
            }
        }

        internal override IEnumerable<string> Describe()
        {
            yield return "Block Name: \"" + Name + "\"";
            yield return "at point, " + Format.Point(Position);
            yield return "X scale factor: " + Format.Number(scaleX) + "  Y scale factor: " + Format.Number(scaleY);
            yield return "rotation angle: " + Format.Number(Rotation * 180 / Math.PI);
        }
    }
}

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>-BLOCK: name, base point, objects; the objects move from model space into the new block.</summary>
        private void BlockCommand()
        {
            string name = Ask("\nEnter block name or [?]: ");
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForWrite);
                if (name.Length == 0 || blocks.Has(name))
                {
                    Write(name.Length == 0 ? "\nInvalid block name." : "\nBlock \"" + name + "\" already exists.");
                    return;
                }
                Point3d origin = AskPoint("\nSpecify insertion base point: ");
                List<ObjectId> ids = ReadSelection();
                var block = new BlockTableRecord { Name = name, Origin = origin };
                blocks.Add(block);
                var model = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (ObjectId id in ids)
                {
                    model.EntityIds.Remove(id);
                    block.EntityIds.Add(id);
                    transaction.GetObject(id, OpenMode.ForWrite).OwnerId = block.ObjectId;
                }
                transaction.Commit();
            }
        }

        /// <summary>-INSERT: block name, insertion point, X and Y scale (Enter: 1 and as X), rotation in degrees.</summary>
        private void InsertCommand()
        {
            string name = Ask("\nEnter block name or [?]: ");
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForRead);
                if (!blocks.Has(name) || name.StartsWith("*", StringComparison.Ordinal))
                {
                    Write("\nBlock \"" + name + "\" not found.");
                    return;
                }
                Point3d position = AskPoint("\nSpecify insertion point: ");
                double x = AskNumber("\nEnter X scale factor <1>: ", 1);
                double y = AskNumber("\nEnter Y scale factor <use X scale factor>: ", x);
                double rotation = AskNumber("\nSpecify rotation angle <0>: ", 0);
                var reference = new BlockReference(position, blocks[name]) { Rotation = rotation * Math.PI / 180 };
                reference.SetScale(x, y);
                var space = (BlockTableRecord)transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, true);
                transaction.Commit();
            }
        }
    }
}
