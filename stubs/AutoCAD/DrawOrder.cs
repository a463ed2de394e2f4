// Stand-in for AutoCAD: the draw order of a block's entities (DrawOrderTable, kept in the block's
// extension dictionary under ACAD_SORTENTS as AutoCAD keeps it).
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class BlockTableRecord
    {
        /// <summary>The block's draw order table, made on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (ExtensionDictionary.IsNull) CreateExtensionDictionary();
                var dictionary = (DBDictionary)Database.Lookup(ExtensionDictionary);
                if (dictionary.Contains("ACAD_SORTENTS")) return dictionary.GetAt("ACAD_SORTENTS");
                return dictionary.SetAt("ACAD_SORTENTS", new DrawOrderTable());
            }
        }
    }

    /// <summary>The entities moved in the draw order, bottom first; entities never moved keep their place below them.</summary>
    public sealed class DrawOrderTable : DBObject
    {
        private List<ObjectId> moved = new List<ObjectId>();

        public void MoveToTop(ObjectIdCollection objectIds)
        {
            Database.Touch(this);
            foreach (ObjectId id in objectIds)
            {
                moved.Remove(id);
                moved.Add(id);
            }
        }
    }
}
