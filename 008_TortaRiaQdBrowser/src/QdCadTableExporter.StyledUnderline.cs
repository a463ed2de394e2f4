using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TortaRia.QdBrowser
{
    public static partial class QdCadTableExporter
    {
        /// <summary>
        /// Draws an underline in a stored JG style: on the style's layer, created if missing, with
        /// its linetype and colour, at a linetype scale that fits three pattern repeats into the
        /// line. Returns false, drawing nothing, when the style's linetype is not loaded, so the
        /// caller draws the plain line instead.
        /// </summary>
        private static bool TryAppendStyledUnderline(
            Transaction transaction,
            BlockTableRecord modelSpace,
            ObjectIdCollection created,
            Point3d start,
            Point3d end,
            QdJgLineStyle style)
        {
            var database = modelSpace.Database;
            var linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
            if (string.IsNullOrWhiteSpace(style.Linetype) || !linetypes.Has(style.Linetype))
            {
                return false;
            }

            var linetype = (LinetypeTableRecord)transaction.GetObject(linetypes[style.Linetype], OpenMode.ForRead);
            EnsureLayer(transaction, database, style.Layer, style.ColorIndex ?? TableLayerColorIndex, false);
            var line = new Line(start, end) { Layer = style.Layer, Linetype = linetype.Name };
            if (style.ColorIndex.HasValue)
            {
                line.ColorIndex = style.ColorIndex.Value;
            }
            var scale = QdJgLineStyles.UnderlineScale(start.DistanceTo(end), linetype.PatternLength, database.Ltscale, style.LinetypeScale);
            if (scale.HasValue && scale.Value > 0)
            {
                line.LinetypeScale = scale.Value;
            }
            created.Add(AppendEntity(transaction, modelSpace, line));
            return true;
        }
    }
}
