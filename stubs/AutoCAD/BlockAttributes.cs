// Stand-in for AutoCAD: the attributes of a block reference, and a block reference carried by a
// matrix (its position, rotation and scales follow the matrix; its attributes go with it).
using System;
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

    public sealed partial class BlockReference
    {
        internal List<ObjectId> AttributeIds = new List<ObjectId>();

        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>The reference's axes go through the matrix; a mirror shows as a negative Y scale.</summary>
        internal void Transform(Matrix3d transform)
        {
            Vector3d xAxis = transform.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0) * Scale.X);
            Vector3d yAxis = transform.Apply(new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0) * Scale.Y);
            double sign = xAxis.X * yAxis.Y - xAxis.Y * yAxis.X < 0 ? -1 : 1;
            Position = Position.TransformBy(transform);
            Rotation = Math.Atan2(xAxis.Y, xAxis.X);
            Scale = new Vector3d(xAxis.Length, sign * yAxis.Length, Scale.Z);
            foreach (ObjectId id in AttributeIds) ((Entity)Database.Lookup(id)).TransformBy(transform);
        }

        /// <summary>A cloned reference still lists its source's attributes; it gets copies of its own.</summary>
        internal void CloneAttributes()
        {
            List<ObjectId> sources = AttributeIds;
            AttributeIds = new List<ObjectId>();
            foreach (ObjectId source in sources) AttributeIds.Add(Database.AddObject(Database.Lookup(source).CloneData(), ObjectId));
        }
    }
}
