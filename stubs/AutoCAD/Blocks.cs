// Stand-in for AutoCAD: block references (INSERT) with their attributes. A reference places the
// entities of its block definition by its block transform; its extents are theirs, carried by it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public int Count => owner.AttributeIds.Count;

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            owner.Database.Touch(owner);
            ObjectId id = owner.Database.AddObject(attribute, owner.ObjectId);
            owner.AttributeIds.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => owner.AttributeIds.Where(id => !id.IsErased).ToList().GetEnumerator();
    }

    public partial class AttributeReference
    {
        public bool Invisible { get; set; }
    }

    public sealed class BlockReference : Entity
    {
        internal List<ObjectId> AttributeIds = new List<ObjectId>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position - Point3d.Origin);
        }

        internal override string DxfName => "INSERT";
        public ObjectId BlockTableRecord { get; set; }
        public Matrix3d BlockTransform { get; set; }
        public Point3d Position => Point3d.Origin.TransformBy(BlockTransform);
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>The corners of each definition entity's box, carried by the block transform (attributes are entities of their own).</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = Extents3d.Empty;
                foreach (Entity entity in ((BlockTableRecord)Database.Lookup(BlockTableRecord)).Select(Database.Lookup).OfType<Entity>())
                {
                    Extents3d box = entity.GeometricExtents;
                    foreach (double x in new[] { box.MinPoint.X, box.MaxPoint.X })
                        foreach (double y in new[] { box.MinPoint.Y, box.MaxPoint.Y })
                            foreach (double z in new[] { box.MinPoint.Z, box.MaxPoint.Z })
                                extents.AddPoint(new Point3d(x, y, z).TransformBy(BlockTransform));
                }
                if (extents.MinPoint.X > extents.MaxPoint.X) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
                return extents;
            }
        }

        /// <summary>The block transform and the attributes go through the matrix together.</summary>
        internal void Transform(Matrix3d transform)
        {
            BlockTransform = transform * BlockTransform;
            foreach (ObjectId id in AttributeIds) ((Entity)Database.Lookup(id)).TransformBy(transform);
        }

        internal void CloneAttributes()
        {
            List<ObjectId> sources = AttributeIds;
            AttributeIds = new List<ObjectId>();
            foreach (ObjectId source in sources) AttributeIds.Add(Database.AddObject(Database.Lookup(source).CloneData(), ObjectId));
        }

        internal override IEnumerable<string> Describe()
        {
            yield return "block " + ((SymbolTableRecord)Database.Lookup(BlockTableRecord)).Name;
            yield return "at point " + Format.Point(Position);
        }
    }
}
