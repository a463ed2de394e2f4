using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace TortaRia.QdSettings
{
    public sealed partial class Commands
    {
        /// <summary>
        /// The layer names of the active drawing, for the layer lists of the strip dialog. Without a
        /// drawing the list is empty.
        /// </summary>
        private static IReadOnlyList<string> ReadLayerNames()
        {
            var names = new List<string>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return names;
            }
            Database db = doc.Database;
            // Reading needs no document lock, so this also works from the form outside a command.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    names.Add(layer.Name);
                }
                tr.Commit();
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }
}
