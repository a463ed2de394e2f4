// Stand-in for AutoCAD: block references and SymbolUtilityServices of
// Autodesk.AutoCAD.DatabaseServices.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An insert of a block definition at a point; the stand-in has no dynamic blocks.</summary>
    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        internal override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public bool IsDynamicBlock => false;
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public string Name => ((BlockTableRecord)BlockTableRecord.Database?.Lookup(BlockTableRecord))?.Name ?? string.Empty;

        internal override IEnumerable<string> Describe()
        {
            yield return "Block name: \"" + Name + "\"";
            yield return "at point " + Format.Point(Position);
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database) =>
            ((BlockTable)database.Lookup(database.BlockTableId))[BlockTableRecord.ModelSpace];
    }
}
