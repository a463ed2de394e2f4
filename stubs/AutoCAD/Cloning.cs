// Stand-in for AutoCAD: Database.DeepCloneObjects and its IdMapping. A clone is a copy of the
// object's data (XData included) appended to the owner block; the vertices of a 2D polyline and
// the attributes of a block reference are cloned with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct IdPair
    {
        internal IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> pairs = new Dictionary<ObjectId, IdPair>();

        public IdPair this[ObjectId key] => pairs.TryGetValue(key, out IdPair pair) ? pair : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);

        internal void Add(IdPair pair) => pairs[pair.Key] = pair;

        public IEnumerator<IdPair> GetEnumerator() => pairs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public partial class DBObject
    {
        /// <summary>A copy of this object's data that belongs to no database yet.</summary>
        internal DBObject CloneData()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.RestoreState(CaptureState());
            copy.OwningDatabase = null;
            copy.HandleValue = 0;
            copy.Erased = false;
            copy.OwnerId = ObjectId.Null;
            copy.extensionDictionary = ObjectId.Null;
            return copy;
        }
    }

    public sealed partial class Database
    {
        /// <summary>Clones each entity into the owner block (model space) and records original and clone in the mapping.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = Lookup(id) as BlockTableRecord ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "DeepCloneObjects: the owner is not a block.");
            foreach (ObjectId source in identifiers)
            {
                var entity = Lookup(source) as Entity ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);
                var clone = (Entity)entity.CloneData();
                ObjectId cloneId = owner.AppendEntity(clone);
                if (clone is Polyline2d polyline) polyline.CloneVertices();
                if (clone is BlockReference block) block.CloneAttributes();
                mapping.Add(new IdPair(source, cloneId, true));
            }
        }
    }

    public sealed partial class Polyline2d
    {
        /// <summary>A cloned polyline still lists its source's vertices; it gets copies of its own.</summary>
        internal void CloneVertices()
        {
            List<ObjectId> sources = vertexIds;
            vertexIds = new List<ObjectId>();
            foreach (ObjectId source in sources) vertexIds.Add(Database.AddObject(Database.Lookup(source).CloneData(), ObjectId));
        }
    }
}
