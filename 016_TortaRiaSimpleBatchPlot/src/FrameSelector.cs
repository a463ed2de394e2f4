/*
 * Lets the user pick objects in the drawing editor and turns them into named plot regions.
 * SelectFrameBlocks keeps only block references whose definition name contains "TK" or the keyword
 * constant, measures each one's extents, and hands the list to FrameOrdering.Sort for ordering.
 * SelectAutoGroups measures any picked entities and lets AutoGroupService.Group merge them with
 * the given gap, then names the results Group-1, Group-2 and so on. Both methods read objects
 * inside one transaction and return an empty list when the prompt is cancelled or fails.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.SimpleBatchPlot
{
    public static class FrameSelector
    {
        private const string ChineseFrameKeyword = "图框";

        public static IReadOnlyList<FrameInfo> SelectFrameBlocks(Editor editor, Database database)
        {
            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择名称含 图框 或 TK 的图框块: "
            };

            // The DXF start filter limits the pick to block inserts, so the editor drops lines,
            // text and other entities before any of them are opened.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") });
            PromptSelectionResult result = editor.GetSelection(options, filter);
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return Array.Empty<FrameInfo>();
            }

            var frames = new List<FrameInfo>();
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId objectId in result.Value.GetObjectIds())
                {
                    // The as-cast still guards against any other object type, and such ids are
                    // skipped silently.
                    var block = tr.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                    if (block == null)
                    {
                        continue;
                    }

                    string name = GetEffectiveName(block, tr);
                    if (!IsFrameBlockName(name))
                    {
                        continue;
                    }

                    // Frames with no measurable extents, or with zero width or height, are dropped
                    // without any report.
                    if (TryGetBounds(block, out GeometryBounds bounds))
                    {
                        frames.Add(new FrameInfo(name, bounds));
                    }
                }

                // Committing a transaction that only read objects changes nothing in the drawing.
                // The ordered list is built before the transaction is disposed.
                tr.Commit();
                return FrameOrdering.Sort(frames);
            }
        }

        public static IReadOnlyList<FrameInfo> SelectAutoGroups(Editor editor, Database database, double gap)
        {
            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择要自动分组打印的对象: "
            };

            PromptSelectionResult result = editor.GetSelection(options);
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return Array.Empty<FrameInfo>();
            }

            var objectBounds = new List<GeometryBounds>();
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId objectId in result.Value.GetObjectIds())
                {
                    var entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (entity != null && TryGetBounds(entity, out GeometryBounds bounds))
                    {
                        objectBounds.Add(bounds);
                    }
                }

                tr.Commit();
                // The order returned by AutoGroupService sets the numbering, so its first region
                // becomes Group-1.
                return AutoGroupService.Group(objectBounds, gap)
                    .Select((bounds, index) => new FrameInfo($"Group-{index + 1}", bounds))
                    .ToArray();
            }
        }

        public static bool IsFrameBlockName(string name)
        {
            // Matching is a case-insensitive substring test, so a name such as "title_tk_a3"
            // counts as a frame.
            return name.IndexOf("TK", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf(ChineseFrameKeyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetEffectiveName(BlockReference block, Transaction tr)
        {
            // Instances of a dynamic block point at an anonymous definition.
            // DynamicBlockTableRecord leads back to the definition the user named, so the keyword
            // test sees that name.
            ObjectId blockId = block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord;
            var blockDefinition = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            return blockDefinition.Name;
        }

        private static bool TryGetBounds(Entity entity, out GeometryBounds bounds)
        {
            try
            {
                // Reading GeometricExtents can throw for entities that have no measurable
                // geometry. The catch turns that into a false result, so one such entity does not
                // abort the whole selection.
                Extents3d extents = entity.GeometricExtents;
                bounds = FromExtents(extents);
                return bounds.IsValid;
            }
            catch
            {
                bounds = default;
                return false;
            }
        }

        /// <summary>
        /// Only X and Y are kept, and the Z range of the extents is dropped.
        /// </summary>
        private static GeometryBounds FromExtents(Extents3d extents)
        {
            return new GeometryBounds(
                extents.MinPoint.X,
                extents.MinPoint.Y,
                extents.MaxPoint.X,
                extents.MaxPoint.Y);
        }
    }
}
