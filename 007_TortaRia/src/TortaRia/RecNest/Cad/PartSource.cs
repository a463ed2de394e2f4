/*
 * Holds two read-only snapshots of object ids for one part: the full set of objects and the set
 * used for geometry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace TortaRia.RecNest.Cad
{
    public sealed class PartSource
    {
        /// <summary>
        /// Uses the same sequence for both lists, so it is enumerated twice, once per copy.
        /// </summary>
        public PartSource(IEnumerable<ObjectId> objectIds)
            : this(objectIds, objectIds)
        {
        }

        public PartSource(IEnumerable<ObjectId> objectIds, IEnumerable<ObjectId> geometryObjectIds)
        {
            // Copying into new lists keeps later changes to the caller's collections from reaching
            // these properties.
            ObjectIds = new ReadOnlyCollection<ObjectId>(new List<ObjectId>(objectIds));
            GeometryObjectIds = new ReadOnlyCollection<ObjectId>(new List<ObjectId>(geometryObjectIds));
        }

        public IReadOnlyList<ObjectId> ObjectIds { get; private set; }
        public IReadOnlyList<ObjectId> GeometryObjectIds { get; private set; }
    }
}
