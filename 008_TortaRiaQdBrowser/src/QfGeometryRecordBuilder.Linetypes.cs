using Autodesk.AutoCAD.DatabaseServices;

namespace TortaRia.QdBrowser
{
    public static partial class QfGeometryRecordBuilder
    {
        /// <summary>
        /// The linetype name of the entity's layer. A layer or linetype that cannot be read gives
        /// Continuous, the linetype a layer has until one is set, so the entity is not taken for a
        /// processing line.
        /// </summary>
        private static string LayerLineType(Transaction transaction, Entity entity)
        {
            try
            {
                var layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
                var linetype = (LinetypeTableRecord)transaction.GetObject(layer.LinetypeObjectId, OpenMode.ForRead);
                return linetype.Name ?? "Continuous";
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return "Continuous";
            }
        }
    }
}
