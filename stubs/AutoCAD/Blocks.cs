// Stand-in for AutoCAD: block definitions and block references (INSERT) of
// Autodesk.AutoCAD.DatabaseServices, line weights and plottable layers, and the command line's
// -BLOCK and -INSERT commands in their usual prompt order.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLayer = -1,
        LineWeight050 = 50,
    }

    public abstract partial class Entity
    {
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
    }

    public sealed partial class LayerTableRecord
    {
        public bool IsPlottable { get; set; } = true;
    }

    public sealed partial class BlockTableRecord
    {
        /// <summary>The base point: the point of the definition that lands on a reference's position.</summary>
        internal Point3d Origin { get; set; }
    }

    /// <summary>A reference to a block definition, placed at a position with scales and a rotation.</summary>
    public sealed partial class BlockReference : Entity
    {
        private ObjectId blockId;
        private Vector3d scale = new Vector3d(1, 1, 1);

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            blockId = blockTableRecord;
        }

        internal override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public ObjectId BlockTableRecord => blockId;

        /// <summary>The stand-in has no dynamic blocks: every reference names its own definition.</summary>
        public bool IsDynamicBlock => false;
        public ObjectId DynamicBlockTableRecord => blockId;

        public string Name => (Database?.Lookup(blockId) as BlockTableRecord)?.Name ?? string.Empty;

        internal Vector3d Scale
        {
            get => scale;
            set => scale = value;
        }

        /// <summary>Definition coordinates to world: off the base point, scaled, turned, onto the position.</summary>
        internal Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = (Database?.Lookup(blockId) as BlockTableRecord)?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(scale.X, scale.Y, scale.Z)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        /// <summary>The entities of the definition, in the order they were added.</summary>
        internal IEnumerable<Entity> DefinitionEntities()
        {
            var definition = Database?.Lookup(blockId) as BlockTableRecord;
            return definition == null
                ? Enumerable.Empty<Entity>()
                : definition.EntityIds.Select(Database.Lookup).OfType<Entity>().Where(e => !e.IsErased);
        }

        /// <summary>The box around the definition's strokes and text boxes, carried into the world.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = Extents3d.Empty;
                AcadHost.PlotDrawing.Walk(new Entity[] { this }, Matrix3d.Identity, null,
                    (stroke, layer) => { foreach (Point3d p in stroke) extents.AddPoint(p); },
                    (text, layer) => { foreach (Point3d p in text.Corners) extents.AddPoint(p); });
                if (extents.MinPoint.X > extents.MaxPoint.X) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
                return extents;
            }
        }

        internal override IEnumerable<string> Describe()
        {
            yield return "Block name: \"" + Name + "\"";
            yield return "at point " + Format.Point(Position);
            yield return "X scale factor " + Format.Number(scale.X) + "  Y scale factor " + Format.Number(scale.Y);
            yield return "rotation angle " + Format.Number(Rotation * 180 / Math.PI);
        }
    }
}

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>-BLOCK: name, base point, objects; the objects move from the drawing into the new definition.</summary>
        private void BlockCommand()
        {
            string name = Ask("\nEnter block name or [?]: ");
            if (name.Length == 0) return;
            Point3d basePoint = AskPoint("\nSpecify insertion base point: ");
            List<ObjectId> ids = ReadSelection();
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForWrite);
                if (blocks.Has(name))
                {
                    Write("\nBlock \"" + name + "\" already exists.");
                    return;
                }
                var definition = new BlockTableRecord { Name = name, Origin = basePoint };
                blocks.Add(definition);
                var space = (BlockTableRecord)transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (ObjectId id in ids)
                {
                    Entity entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
                    space.EntityIds.Remove(id);
                    definition.EntityIds.Add(id);
                    entity.OwnerId = definition.ObjectId;
                }
                transaction.Commit();
            }
        }

        /// <summary>-INSERT: name, insertion point, X and Y scale (Enter: 1, then the X scale), rotation in degrees.</summary>
        private void InsertCommand()
        {
            string name = Ask("\nEnter block name or [?]: ");
            if (name.Length == 0) return;
            ObjectId blockId;
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForRead);
                if (!blocks.Has(name) || name.StartsWith("*", StringComparison.Ordinal))
                {
                    Write("\nBlock \"" + name + "\" not found.");
                    return;
                }
                blockId = blocks[name];
            }
            Point3d position = AskPoint("\nSpecify insertion point or [Basepoint/Scale/X/Y/Z/Rotate]: ");
            double x = AskNumber("\nEnter X scale factor, specify opposite corner, or [Corner/XYZ] <1>: ", 1);
            double y = AskNumber("\nEnter Y scale factor <use X scale factor>: ", x);
            double rotation = AskNumber("\nSpecify rotation angle <0>: ", 0);
            Append(new BlockReference(position, blockId) { Scale = new Vector3d(x, y, 1), Rotation = rotation * Math.PI / 180 });
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database) =>
            ((BlockTable)database.Lookup(database.BlockTableId))[BlockTableRecord.ModelSpace];
    }
}
