/*
 * Writes a finished nesting plan into the active AutoCAD drawing in one database transaction.
 * Write moves or deep-clones each part's source entities onto its placed position and checks the
 * result against the placement bounds. WriteGenerated draws only a labelled rectangle per
 * placement. Both methods validate the plan before opening the transaction, then ensure their
 * layers and text style and add board labels, optional board outlines, part tables and the remnant
 * table. Write also adds rejected-part circles. Tables are built as string rows and drawn by
 * AddTable as grid lines plus centred single-line text. Any exception aborts the transaction and
 * is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadInterop;
using App.Strings;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad
{
    /// <summary>
    /// Stateless drawing writer: every helper takes the model space and the open transaction as
    /// arguments, so nothing is kept between calls.
    /// </summary>
    public sealed class ResultWriter
    {
        private const string
            LayerName = "套料外框",
            ListLayerName = "套料清单",
            RemnantLayerName = "大板余料";

        /// <summary>
        /// Places existing drawing entities according to the plan; isClone chooses between
        /// deep-cloning the sources and transforming the originals in place. quantityLabel, when
        /// given, rewrites the text of label entities, meaning the part entities that are not
        /// listed as geometry. boardMerge switches the lists to display-board numbering and copy
        /// counts.
        /// </summary>
        public void Write(
            Autodesk.AutoCAD.ApplicationServices.Document document,
            NestingPlan plan,
            IReadOnlyList<ResultBoardRegion> boards,
            IReadOnlyDictionary<string, PartReadResult> sources,
            bool isClone,
            double spacing,
            bool drawBoardOutlines,
            IReadOnlyList<string> information,
            IReadOnlyList<RejectedPart> rejected,
            NestingListReport lists,
            bool outputBoardList,
            bool outputTotalList,
            IReadOnlyList<RemnantPiece> remnants,
            IReadOnlyList<RemnantGroup> remnantGroups,
            Func<string, string> quantityLabel = null,
            bool actualArea = false,
            bool mergeTotalList = false,
            bool mergeBoardList = false,
            BoardMergeResult boardMerge = null)
        {
            if (document == null) throw new ArgumentNullException(StringTable.GetString509());
            // The plan is checked against the ids of the sources actually supplied, so a placement
            // that names an unknown source is expected to fail validation before anything is
            // written.
            var sourceIds = new List<string>(sources.Keys);
            var tolerance = GeometryTolerance.ForPlan(plan, boards, spacing);
            PlanValidator.Validate(plan, boards, sourceIds, spacing, tolerance);
            // Shared across all placements: in move mode an entity may belong to only one
            // placement, because transforming the same original twice would stack two transforms
            // on it.
            var movedSources = new HashSet<ObjectId>();
            // Runs every source check before the transaction starts, so a bad source id, an erased
            // entity or a duplicate is rejected before the drawing is opened for writing.
            for (var placementIndex = 0; placementIndex < plan.Placements.Count; placementIndex++)
            {
                PartReadResult source;
                if (!sources.TryGetValue(plan.Placements[placementIndex].Part.SourceId, out source))
                    throw new InvalidOperationException(StringTable.GetString510());
                // Only a PartSource identity with at least one object id is accepted; anything
                // else has nothing that could be placed.
                var identity = source.SourceIdentity as PartSource;
                if (identity == null || identity.ObjectIds.Count == 0)
                    throw new InvalidOperationException(StringTable.GetString510());
                var sourceObjects = new HashSet<ObjectId>();
                for (var i = 0; i < identity.ObjectIds.Count; i++)
                {
                    var id = identity.ObjectIds[i];
                    // A null or erased id cannot be opened or cloned later, so it is rejected here
                    // rather than failing halfway through the transaction.
                    if (id.IsNull || id.IsErased) throw new InvalidOperationException(StringTable.GetString511());
                    // The same id listed twice in one part would be transformed twice, so
                    // duplicates within a single part fail in both modes.
                    if (!sourceObjects.Add(id)) throw new InvalidOperationException(StringTable.GetString512());
                    // In clone mode the same originals may be reused by many placements, so the
                    // cross-placement check applies only when moving.
                    if (!isClone && !movedSources.Add(id)) throw new InvalidOperationException(StringTable.GetString513());
                }
            }

            var database = document.Database;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    // Shared layer for board labels, part tables and generated outlines, set to
                    // ACI colour 7; EnsureLayer also recolours it if it already exists.
                    var layerId = EnsureLayer(database, transaction, StringTable.GetString514(), 7);
                    var textStyleId = EnsureBoardTextStyle(database, transaction);
                    var boardOutlineLayerId = drawBoardOutlines
                        ? EnsureLayer(database, transaction, StringTable.GetString515(), 1)
                        : ObjectId.Null;
                    // The remnant layer is created only when there are remnant pieces, which
                    // matches AddRemnantList returning early for a null or empty piece list.
                    var remnantLayerId = remnants != null && remnants.Count > 0
                        ? EnsureLayer(database, transaction, StringTable.GetString516(), 5)
                        : ObjectId.Null;
                    for (var placementIndex = 0; placementIndex < plan.Placements.Count; placementIndex++)
                    {
                        var placement = plan.Placements[placementIndex];
                        // The lookup and the PartSource cast are not checked again here because
                        // the pre-pass above already proved both for every placement.
                        var source = sources[placement.Part.SourceId];
                        var identity = source.SourceIdentity as PartSource;
                        // Ids in this set are measured part geometry; every other id of the part
                        // is treated as a label and may be rewritten and turned upright.
                        var geometryIds = new HashSet<ObjectId>(identity.GeometryObjectIds);
                        // One matrix per placement maps the source part's drawing position onto
                        // its placed position on the board.
                        var matrix = PartTransform.Create(source.Part, placement).ToMatrix();
                        var transformedEntities = new List<Entity>(identity.ObjectIds.Count);
                        if (isClone)
                        {
                            var ids = new ObjectId[identity.ObjectIds.Count];
                            for (var i = 0; i < identity.ObjectIds.Count; i++) ids[i] = identity.ObjectIds[i];
                            var mapping = new IdMapping();
                            // Clones all of the part's objects into model space in one call; the
                            // mapping relates each original id to its clone, and the originals are
                            // left where they are.
                            database.DeepCloneObjects(new ObjectIdCollection(ids), modelSpace.ObjectId, mapping, false);
                            for (var i = 0; i < ids.Length; i++)
                            {
                                var id = ids[i];
                                var pair = mapping[id];
                                // Every original must yield a usable clone, otherwise the placed
                                // part would be missing pieces.
                                if (!pair.IsCloned || pair.Value.IsNull) throw new InvalidOperationException(StringTable.GetString517());
                                var entity = transaction.GetObject(pair.Value, OpenMode.ForWrite) as Entity;
                                if (entity == null) throw new InvalidOperationException(StringTable.GetString518());
                                // The clone is transformed, not the original, so clone mode leaves
                                // the source drawing untouched.
                                entity.TransformBy(matrix);
                                if (!geometryIds.Contains(id)) TransformLabel(entity, quantityLabel);
                                // For a half-turned placement, label text gets a further half turn
                                // about its own centre. Its position stays where the matrix put it
                                // while its orientation flips back.
                                if (placement.Rotated180 && !geometryIds.Contains(id)) RotateText(entity);
                                // Only geometry entities, plus the visible attributes of geometry
                                // block references, go into the extents check; labels are ignored
                                // there.
                                if (geometryIds.Contains(id)) AddTransformedEntity(entity, transaction, transformedEntities);
                            }
                        }
                        else
                        {
                            // Move mode opens the originals for write and transforms them in
                            // place, which is why the pre-pass forbids sharing them between
                            // placements.
                            for (var i = 0; i < identity.ObjectIds.Count; i++)
                            {
                                var id = identity.ObjectIds[i];
                                var entity = transaction.GetObject(id, OpenMode.ForWrite) as Entity;
                                if (entity == null) throw new InvalidOperationException(StringTable.GetString511());
                                entity.TransformBy(matrix);
                                if (!geometryIds.Contains(id)) TransformLabel(entity, quantityLabel);
                                if (placement.Rotated180 && !geometryIds.Contains(id)) RotateText(entity);
                                if (geometryIds.Contains(id))
                                    AddTransformedEntity(entity, transaction, transformedEntities);
                            }
                        }
                        // Checked per placement after all its entities are transformed; a failure
                        // throws inside the try and aborts the whole write.
                        EnsureExtentsFitPlacement(transformedEntities, placement.Bounds, boards[placement.BoardIndex], tolerance);
                    }
                    // Board texts, outlines, rejected markers and lists are added after all parts,
                    // so they never take part in the extents checks.
                    AddBoardLabels(modelSpace, transaction, boards, information, layerId, textStyleId);
                    if (drawBoardOutlines)
                    {
                        for (var boardIndex = 0; boardIndex < boards.Count; boardIndex++)
                            AddBoardOutline(modelSpace, transaction, boards[boardIndex], boardOutlineLayerId);
                    }
                    AddRejectedMarkers(database, modelSpace, transaction, rejected);
                    AddNestingLists(modelSpace, transaction, plan, boards, lists, outputBoardList, outputTotalList,
                        actualArea, mergeTotalList, mergeBoardList, boardMerge, layerId, textStyleId);
                    AddRemnantList(modelSpace, transaction, boards, remnants, remnantGroups, boardMerge,
                        remnantLayerId, textStyleId);
                    // Commit is reached only when every placement and every annotation step
                    // succeeded.
                    transaction.Commit();
                }
                catch { transaction.Abort(); throw; }
            }
        }

        /// <summary>
        /// Variant for parts that exist only as rectangles in the plan: each placement becomes an
        /// outline with its identifier. Nothing is moved or cloned, there is no extents check, and
        /// no rejected markers are drawn.
        /// </summary>
        public void WriteGenerated(
            Autodesk.AutoCAD.ApplicationServices.Document document,
            NestingPlan plan,
            IReadOnlyList<ResultBoardRegion> boards,
            IReadOnlyDictionary<string, GeneratedPartSource> sources,
            double spacing,
            bool drawBoardOutlines,
            IReadOnlyList<string> information,
            NestingListReport lists,
            bool outputBoardList,
            bool outputTotalList,
            IReadOnlyList<RemnantPiece> remnants,
            IReadOnlyList<RemnantGroup> remnantGroups,
            bool actualArea = false,
            bool mergeTotalList = false,
            bool mergeBoardList = false,
            BoardMergeResult boardMerge = null)
        {
            if (document == null) throw new ArgumentNullException(StringTable.GetString509());
            var tolerance = GeometryTolerance.ForPlan(plan, boards, spacing);
            // Validates against the generated source ids before the transaction opens, the same
            // order as in Write.
            PlanValidator.Validate(plan, boards, new List<string>(sources.Keys), spacing, tolerance);

            var database = document.Database;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    var modelSpace = (BlockTableRecord)transaction.GetObject(
                        blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    var layerId = EnsureLayer(database, transaction, StringTable.GetString514(), 7);
                    var textStyleId = EnsureBoardTextStyle(database, transaction);
                    var boardOutlineLayerId = drawBoardOutlines
                        ? EnsureLayer(database, transaction, StringTable.GetString515(), 1)
                        : ObjectId.Null;
                    var remnantLayerId = remnants != null && remnants.Count > 0
                        ? EnsureLayer(database, transaction, StringTable.GetString516(), 5)
                        : ObjectId.Null;
                    for (var placementIndex = 0; placementIndex < plan.Placements.Count; placementIndex++)
                    {
                        var placement = plan.Placements[placementIndex];
                        // The identifier comes from the generated source, not from the placed
                        // part, and the rectangle is the placement bounds themselves.
                        AddGeneratedPartOutline(modelSpace, transaction, placement.Bounds,
                            sources[placement.Part.SourceId].Identifier, layerId, textStyleId);
                    }
                    AddBoardLabels(modelSpace, transaction, boards, information, layerId, textStyleId);
                    if (drawBoardOutlines)
                    {
                        for (var boardIndex = 0; boardIndex < boards.Count; boardIndex++)
                            AddBoardOutline(modelSpace, transaction, boards[boardIndex], boardOutlineLayerId);
                    }
                    AddNestingLists(modelSpace, transaction, plan, boards, lists, outputBoardList, outputTotalList,
                        actualArea, mergeTotalList, mergeBoardList, boardMerge, layerId, textStyleId);
                    AddRemnantList(modelSpace, transaction, boards, remnants, remnantGroups, boardMerge,
                        remnantLayerId, textStyleId);
                    transaction.Commit();
                }
                catch { transaction.Abort(); throw; }
            }
        }

        /// <summary>
        /// Attribute references are separate objects from their block reference, so the visible
        /// ones are added one by one to be measured with the block. Invisible ones are skipped
        /// because they do not show in the drawing.
        /// </summary>
        private static void AddTransformedEntity(
            Entity transformedEntity,
            Transaction transaction,
            ICollection<Entity> transformedEntities)
        {
            transformedEntities.Add(transformedEntity);
            var blockReference = transformedEntity as BlockReference;
            if (blockReference == null) return;
            foreach (ObjectId attributeId in blockReference.AttributeCollection)
            {
                var attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                if (attribute != null && !attribute.Invisible) transformedEntities.Add(attribute);
            }
        }

        /// <summary>
        /// Combines the geometric extents of all measured entities into one XY box and asks
        /// EmittedTransformValidator.ContainsBounds whether it agrees with the placement bounds on
        /// that board within the tolerance; a false result throws.
        /// </summary>
        private static void EnsureExtentsFitPlacement(IReadOnlyList<Entity> transformed, Rect2 bounds, ResultBoardRegion board, double tolerance)
        {
            // A placement with no measured geometry cannot be checked, so an empty list is an
            // error, not a pass.
            if (transformed == null || transformed.Count == 0) throw new InvalidOperationException(StringTable.GetString519());
            var minX = double.PositiveInfinity; var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity; var maxY = double.NegativeInfinity;
            for (var i = 0; i < transformed.Count; i++)
            {
                Extents3d extents;
                // GeometricExtents can throw for entities without valid extents; the error is
                // rethrown with a message and the original exception kept as inner exception.
                try { extents = transformed[i].GeometricExtents; }
                catch (Exception ex) { throw new InvalidOperationException(StringTable.GetString520(), ex); }
                minX = Math.Min(minX, extents.MinPoint.X); minY = Math.Min(minY, extents.MinPoint.Y);
                maxX = Math.Max(maxX, extents.MaxPoint.X); maxY = Math.Max(maxY, extents.MaxPoint.Y);
            }
            if (!EmittedTransformValidator.ContainsBounds(minX, minY, maxX, maxY, bounds, board, tolerance))
                throw new InvalidOperationException(StringTable.GetString521());
        }
        /// <summary>
        /// Applies the caller's label function to single-line and multi-line text only; other
        /// entity types pass through unchanged.
        /// </summary>
        private static void TransformLabel(Entity entity, Func<string, string> labelTransform)
        {
            if (labelTransform == null)
                return;
            var text = entity as DBText;
            if (text != null)
            {
                var transformed = labelTransform(text.TextString);
                // A null result from the function means keep the existing text.
                if (transformed != null)
                    text.TextString = transformed;
                return;
            }
            var multiline = entity as MText;
            if (multiline != null)
            {
                // Reads MText.Text, the text without format codes, and writes the result to
                // Contents, so any inline formatting is replaced by the returned string.
                var transformed = labelTransform(multiline.Text);
                if (transformed != null)
                    multiline.Contents = transformed;
            }
        }

        /// <summary>
        /// Turns a text entity a half turn about the centre of its extents box; the Z of the
        /// minimum point is used as the pivot height.
        /// </summary>
        private static void RotateText(Entity entity)
        {
            if (!(entity is DBText || entity is MText)) return;
            Extents3d extents;
            // Text whose extents cannot be computed is left as transformed rather than failing the
            // write.
            try { extents = entity.GeometricExtents; }
            catch { return; }
            var center = new Point3d((extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0, extents.MinPoint.Z);
            entity.TransformBy(Matrix3d.Rotation(Math.PI, Vector3d.ZAxis, center));
        }

        /// <summary>
        /// information[0] is a summary placed under the first board at five times the normal
        /// height; information[i] for i ≥ 1 goes to board i-1 at its inner top.
        /// </summary>
        private static void AddBoardLabels(BlockTableRecord modelSpace, Transaction transaction,
            IReadOnlyList<ResultBoardRegion> boards, IReadOnlyList<string> information,
            ObjectId layerId, ObjectId textStyleId)
        {
            if (information == null || information.Count == 0 || boards.Count == 0) return;
            for (var boardIndex = 1; boardIndex < information.Count && boardIndex - 1 < boards.Count; boardIndex++)
                AddBoardText(modelSpace, transaction, boards[boardIndex - 1], information[boardIndex], OutlineMetrics.InnerTopY(boards[boardIndex - 1]), layerId, textStyleId);
            AddBoardText(modelSpace, transaction, boards[0], information[0], OutlineMetrics.OuterBottomY(boards[0]), layerId, textStyleId, 5.0);
        }

        /// <summary>
        /// Draws one parts table per drawn board and one total table for the whole job. When
        /// boardMerge is set, drawn boards stand for groups of identical source boards: the total
        /// list counts and numbers source boards, while each board list shows the parts of the
        /// group's first physical board with copy counts.
        /// </summary>
        private static void AddNestingLists(BlockTableRecord modelSpace, Transaction transaction,
            NestingPlan plan, IReadOnlyList<ResultBoardRegion> actualBoards, NestingListReport lists,
            bool outputBoardList, bool outputTotalList, bool actualArea, bool mergeTotalList, bool mergeBoardList,
            BoardMergeResult boardMerge, ObjectId layerId, ObjectId textStyleId)
        {
            if (lists == null || actualBoards == null || actualBoards.Count == 0 || (!outputBoardList && !outputTotalList)) return;
            // Number of boards the total list reports: the drawn boards, or with a merge the
            // original source board count.
            var visualBoards = boardMerge == null
                ? actualBoards.Count
                : boardMerge.SourceBoardCount;
            // Maps a source-board index to the drawn board that represents it, so the total list
            // can show that board's outline size.
            Func<int, ResultBoardRegion> displayBoard = index => actualBoards[boardMerge == null
                ? index
                : boardMerge.DisplayIndexOf(index)];
            // With a merge the piece count and nominal part area come from the plan before
            // merging, so totals cover every copy.
            var reportPlan = boardMerge == null
                ? plan
                : boardMerge.SourcePlan;
            Func<int, double> planArea = index => displayBoard(index).OriginalArea;
            if (outputBoardList)
            {
                for (var boardIndex = 0; boardIndex < actualBoards.Count; boardIndex++)
                {
                    // A fourth header column is added whenever rows can carry a count, either
                    // merged identical rows or merged boards.
                    var forceSeparateColumns = mergeBoardList || boardMerge != null;
                    var boardRows = new List<string[]>
                    {
                        forceSeparateColumns
                            ? new[] { StringTable.GetString522(), StringTable.GetString93(), StringTable.GetString94(), StringTable.GetString523() }
                            : new[] { StringTable.GetString522(), StringTable.GetString93(), StringTable.GetString94() }
                    };
                    // With a merge, the parts of a drawn board are read from the first physical
                    // board of its group, and the group's copy count is passed to BoardListMerger.
                    var physicalBoardIndex = boardMerge == null ? boardIndex : boardMerge.Groups[boardIndex][0];
                    var boardPartRows = lists.BoardRows.Where(row => row.BoardIndex == physicalBoardIndex)
                        .Select(row => new[] { LabelText(row.Identifier), Value(row.Width), Value(row.Height) })
                        .ToList();
                    if (boardMerge != null)
                        boardRows.AddRange(BoardListMerger.WithCopies(boardPartRows, mergeBoardList, boardMerge.CopiesOf(boardIndex)));
                    else
                        boardRows.AddRange(mergeBoardList ? BoardListMerger.Merge(boardPartRows) : boardPartRows);
                    var actualBoard = actualBoards[boardIndex];
                    // Text height follows the board's stroke unit, so tables scale with the board
                    // size.
                    var textHeight = OutlineMetrics.StrokeUnit(actualBoard);
                    // Each board table hangs from the board's outer top at its left outline edge.
                    AddTable(modelSpace, transaction,
                        new Point3d(actualBoard.OutlineX, OutlineMetrics.OuterTopY(actualBoard), 0),
                        boardRows, textHeight, layerId, textStyleId);
                }
            }
            if (outputTotalList)
            {
                // The whole total table uses the first drawn board's stroke unit as text height.
                var textHeight = OutlineMetrics.StrokeUnit(actualBoards[0]);
                var rows = new List<string[]>
                {
                    mergeTotalList
                        ? new[] { StringTable.GetString524(), StringTable.GetString525(), StringTable.GetString526(), StringTable.GetString522(), StringTable.GetString93(), StringTable.GetString94(), StringTable.GetString523() }
                        : new[] { StringTable.GetString524(), StringTable.GetString525(), StringTable.GetString526(), StringTable.GetString522(), StringTable.GetString93(), StringTable.GetString94() }
                };
                var totalLines = new List<TotalListLine>();
                // Board numbers in the table are 1-based; only rows whose BoardIndex equals the
                // source-board index are listed under it.
                for (var boardIndex = 0; boardIndex < visualBoards; boardIndex++)
                {
                    var isFirstRowOfBoard = true;
                    var actualBoard = displayBoard(boardIndex);
                    foreach (var row in lists.TotalRows.Where(row => row.BoardIndex == boardIndex))
                    {
                        if (mergeTotalList)
                        {
                            totalLines.Add(new TotalListLine(
                                boardIndex + 1,
                                Value(actualBoard.OutlineWidth),
                                Value(actualBoard.OutlineHeight),
                                LabelText(row.Identifier),
                                Value(row.Width),
                                Value(row.Height)));
                        }
                        else
                        {
                            // Board number, width and height appear only on a board's first row;
                            // later rows of the same board leave those cells blank.
                            rows.Add(new[]
                            {
                                isFirstRowOfBoard ? (boardIndex + 1).ToString() : string.Empty,
                                isFirstRowOfBoard ? Value(actualBoard.OutlineWidth) : string.Empty,
                                isFirstRowOfBoard ? Value(actualBoard.OutlineHeight) : string.Empty,
                                LabelText(row.Identifier),
                                Value(row.Width),
                                Value(row.Height)
                            });
                        }
                        isFirstRowOfBoard = false;
                    }
                }
                // Merged lines are appended after the header; in non-merge mode the list passed
                // here is empty.
                rows.AddRange(TotalListMerger.Merge(totalLines));
                // Sum of the original areas of the reported boards, used as the denominator of the
                // usage percentage.
                var originalArea = Enumerable.Range(0, visualBoards).Sum(planArea);
                // Part area is either the summed ActualArea of the total rows or the nominal area
                // of every placement in the report plan.
                var partArea = actualArea
                    ? lists.TotalRows.Sum(row => row.ActualArea)
                    : reportPlan.Placements.Sum(placement => placement.Part.Area);
                // Summary rows fill only the second and third of six columns; the others get the
                // same fixed table string.
                rows.Add(new[] { StringTable.GetString527(), StringTable.GetString528(), Value(partArea, originalArea), StringTable.GetString527(), StringTable.GetString527(), StringTable.GetString527() });
                rows.Add(new[] { StringTable.GetString527(), StringTable.GetString529(), visualBoards.ToString(), StringTable.GetString527(), StringTable.GetString527(), StringTable.GetString527() });
                // Areas are divided by one million before formatting, e.g. 2,880,000 square units
                // shows as 2.88 with a format such as 0.00.
                rows.Add(new[] { StringTable.GetString527(), StringTable.GetString530(), (originalArea * 1e-6).ToString(StringTable.GetString531()), StringTable.GetString527(), StringTable.GetString527(), StringTable.GetString527() });
                rows.Add(new[] { StringTable.GetString527(), StringTable.GetString532(), reportPlan.Placements.Count.ToString(), StringTable.GetString527(), StringTable.GetString527(), StringTable.GetString527() });
                rows.Add(new[] { StringTable.GetString527(), StringTable.GetString533(), (partArea * 1e-6).ToString(StringTable.GetString531()), StringTable.GetString527(), StringTable.GetString527(), StringTable.GetString527() });
                // The width is computed first so the table can be placed with its right edge 500
                // units left of the first board.
                var tableWidth = TableWidth(rows, textHeight);
                var firstBoard = actualBoards[0];
                var tableTop = firstBoard.OutlineY + firstBoard.OutlineHeight;
                AddTable(modelSpace, transaction,
                    new Point3d(firstBoard.OutlineX - 500.0 - tableWidth, tableTop, 0),
                    rows, textHeight, layerId, textStyleId);
            }
        }

        private static void AddTable(BlockTableRecord modelSpace, Transaction transaction,
            Point3d topLeft, IReadOnlyList<string[]> rows, double textHeight,
            ObjectId layerId, ObjectId textStyleId)
        {
            var columns = ColumnWidths(rows, textHeight);
            var columnCount = columns.Length;
            var right = topLeft.X + columns.Sum();
            // The table top is topLeft.Y and the table grows downward.
            var tableHeight = rows.Count * textHeight * 2;
            var bottom = topLeft.Y - tableHeight;
            var x = topLeft.X;
            // Draws the left edge, then one vertical line after each column, giving columnCount +
            // 1 vertical lines.
            AddLine(modelSpace, transaction, x, topLeft.Y, x, bottom, layerId);
            for (var column = 0; column < columnCount; column++)
            {
                x += columns[column];
                AddLine(modelSpace, transaction, x, topLeft.Y, x, bottom, layerId);
            }
            var y = topLeft.Y;
            // Draws the top line, then one line below each row, giving rows.Count + 1 horizontal
            // lines.
            AddLine(modelSpace, transaction, topLeft.X, y, right, y, layerId);
            for (var row = 0; row < rows.Count; row++)
            {
                y -= textHeight * 2;
                AddLine(modelSpace, transaction, topLeft.X, y, right, y, layerId);
            }
            // The first text mid-line lies one text height below the top, the vertical middle of
            // the first row.
            y = topLeft.Y - textHeight;
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                x = topLeft.X;
                for (var column = 0; column < columnCount; column++)
                {
                    // Rows shorter than the widest row are padded with empty cells, and empty
                    // cells get no text entity.
                    var cell = column < rows[rowIndex].Length ? rows[rowIndex][column] : string.Empty;
                    if (!string.IsNullOrEmpty(cell))
                        AddText(modelSpace, transaction, cell, x + columns[column] / 2.0, y, textHeight, layerId, textStyleId);
                    x += columns[column];
                }
                y -= textHeight * 2;
            }
        }
        private static double TableWidth(IReadOnlyList<string[]> rows, double textHeight)
        {
            return ColumnWidths(rows, textHeight).Sum();
        }

        /// <summary>
        /// Each column is as wide as its longest cell in display units plus two, times the text
        /// height. Example: text height 10 and a longest cell of one wide character plus "12"
        /// (display length 4) give 60.
        /// </summary>
        private static double[] ColumnWidths(IReadOnlyList<string[]> rows, double textHeight)
        {
            // The column count is the longest row's length; the callers always include a header
            // row.
            var columnCount = rows.Max(row => row.Length);
            var columns = new double[columnCount];
            for (var column = 0; column < columnCount; column++)
            {
                var longest = 0;
                for (var row = 0; row < rows.Count; row++)
                    longest = Math.Max(longest, DisplayLength(column < rows[row].Length ? rows[row][column] : string.Empty));
                columns[column] = (longest + 2) * textHeight;
            }
            return columns;
        }

        private static void AddLine(BlockTableRecord modelSpace, Transaction transaction,
            double fromX, double fromY, double toX, double toY, ObjectId layerId)
        {
            var line = new Line(new Point3d(fromX, fromY, 0), new Point3d(toX, toY, 0))
            { LayerId = layerId, ColorIndex = 256 };
            modelSpace.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        private static void AddText(BlockTableRecord modelSpace, Transaction transaction, string value,
            double x, double y, double height, ObjectId layerId, ObjectId textStyleId)
        {
            // With centre and middle modes the text is placed by AlignmentPoint, which makes it
            // centred on the given point.
            var text = new DBText { TextString = value, Height = height,
                HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = new Point3d(x, y, 0), LayerId = layerId, TextStyleId = textStyleId, ColorIndex = 256 };
            modelSpace.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// Outlines each remnant piece with its identifier, then draws a table of remnant groups
        /// with length, height, count and a total row. The table goes 500 units right of the
        /// rightmost board among those whose top is highest. With a merge, each piece counts as
        /// many times as its board has copies.
        /// </summary>
        private static void AddRemnantList(BlockTableRecord modelSpace, Transaction transaction,
            IReadOnlyList<ResultBoardRegion> boards,
            IReadOnlyList<RemnantPiece> pieces, IReadOnlyList<RemnantGroup> groups, BoardMergeResult boardMerge,
            ObjectId regionLayerId, ObjectId textStyleId)
        {
            // A null group list or no boards skip the whole remnant output, pieces included.
            if (pieces == null || pieces.Count == 0 || groups == null || boards == null || boards.Count == 0) return;
            foreach (var piece in pieces)
            {
                AddRectangle(modelSpace, transaction, piece.Bounds, regionLayerId);
                // Label height is a fifth of the piece's shorter side, held between 20 and 100. A
                // 300×800 piece gets 60, a 50×80 piece gets 20, a 1000×2000 piece gets 100.
                var height = Math.Max(20.0, Math.Min(100.0, Math.Min(piece.Bounds.Width, piece.Bounds.Height) / 5.0));
                AddText(modelSpace, transaction, piece.Identifier,
                    piece.Bounds.X + piece.Bounds.Width / 2.0, piece.Bounds.Y + piece.Bounds.Height / 2.0,
                    height, regionLayerId, textStyleId);
            }
            var rows = new List<string[]> { new[] { StringTable.GetString522(), StringTable.GetString93(), StringTable.GetString534(), StringTable.GetString523() } };
            foreach (var group in groups)
                rows.Add(new[] { group.Identifier, Value(group.Length), Value(group.Height),
                    (boardMerge == null ? group.Quantity : group.Pieces.Sum(piece => boardMerge.CopiesOf(piece.BoardIndex))).ToString() });
            var totalCount = groups.Sum(group =>
                boardMerge == null ? group.Quantity : group.Pieces.Sum(piece => boardMerge.CopiesOf(piece.BoardIndex)));
            // Total area is length × height × count summed over groups, then divided by one
            // million.
            var totalMetric = groups.Sum(group => group.Length * group.Height *
                (boardMerge == null ? group.Quantity : group.Pieces.Sum(piece => boardMerge.CopiesOf(piece.BoardIndex)))) * 1e-6;
            // The total row is formatted with the invariant culture, unlike the other cells, which
            // use the current culture.
            rows.Add(new[] { StringTable.GetString535(), StringTable.GetString536(), totalMetric.ToString(StringTable.GetString537(), CultureInfo.InvariantCulture), totalCount.ToString(CultureInfo.InvariantCulture) });
            // The highest board top is the table top; among boards within 1e-6 of that top, the
            // rightmost outline edge sets the left side.
            var previousTop = boards.Max(board => board.OutlineY + board.OutlineHeight);
            var previousColumnLeft = boards.Where(board => Math.Abs(board.OutlineY + board.OutlineHeight - previousTop) <= 1e-6)
                .Max(board => board.OutlineX + board.OutlineWidth);
            // Row height scales with the first board's width, one fortieth of it but at least 2.5;
            // a 2440-wide board gives 61.
            var rowHeight = Math.Max(2.5, boards[0].OutlineWidth / 40.0);
            AddTable(modelSpace, transaction, new Point3d(previousColumnLeft + 500.0, previousTop, 0), rows, rowHeight,
                regionLayerId, textStyleId);
        }
        /// <summary>
        /// Closed four-vertex polyline going counter-clockwise from the lower-left corner of the
        /// bounds, with zero bulge and width.
        /// </summary>
        private static void AddRectangle(BlockTableRecord modelSpace, Transaction transaction, Rect2 bounds,
            ObjectId layerId)
        {
            var rectangle = new Polyline(4);
            rectangle.AddVertexAt(0, new Point2d(bounds.X, bounds.Y), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(bounds.X + bounds.Width, bounds.Y), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(bounds.X + bounds.Width, bounds.Y + bounds.Height), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(bounds.X, bounds.Y + bounds.Height), 0, 0, 0);
            rectangle.Closed = true; rectangle.LayerId = layerId; rectangle.ColorIndex = 256;
            modelSpace.AppendEntity(rectangle); transaction.AddNewlyCreatedDBObject(rectangle, true);
        }

        /// <summary>
        /// Counts characters above code 255 as two units and all others as one, so wide characters
        /// get wider columns; "板A1" counts 4 and null counts 0.
        /// </summary>
        private static int DisplayLength(string value)
        {
            var chars = value ?? string.Empty;
            var displayLength = 0;
            for (var index = 0; index < chars.Length; index++)
                displayLength += chars[index] > 255 ? 2 : 1;
            return displayLength;
        }

        /// <summary>
        /// Blank or whitespace identifiers are shown as one fixed text from StringTable so the cell
        /// is not empty.
        /// </summary>
        private static string LabelText(string value) { return string.IsNullOrWhiteSpace(value) ? StringTable.GetString538() : value; }
        /// <summary>
        /// Uses the current culture, so the decimal separator depends on the machine's settings.
        /// </summary>
        private static string Value(double value) { return value.ToString(StringTable.GetString69()); }
        /// <summary>
        /// Usage percentage with a guard: a non-positive original area gives 0 instead of dividing
        /// by zero. 2,160,000 of 2,880,000 gives 75 before formatting and the suffix.
        /// </summary>
        private static string Value(double actual, double original)
        {
            return (original <= 0 ? 0 : actual * 100 / original).ToString(StringTable.GetString537()) + StringTable.GetString539();
        }

        /// <summary>
        /// Returns the layer's id, creating it if absent; an existing layer is opened for write and
        /// given the requested ACI colour each time.
        /// </summary>
        private static ObjectId EnsureLayer(Database database, Transaction transaction, string name, short colorIndex)
        {
            var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layers.Has(name))
            {
                var existing = (LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForWrite);
                existing.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                return existing.ObjectId;
            }
            // The layer table is opened for read, so it must be upgraded to write before a new
            // record can be added.
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex) };
            var id = layers.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        /// <summary>
        /// Returns the board text style, creating it if needed; an existing style has its font file
        /// reset on every write.
        /// </summary>
        private static ObjectId EnsureBoardTextStyle(Database database, Transaction transaction)
        {
            var styles = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
            if (styles.Has(StringTable.GetString540()))
            {
                var existing = (TextStyleTableRecord)transaction.GetObject(styles[StringTable.GetString540()], OpenMode.ForWrite);
                existing.FileName = StringTable.GetString541();
                return existing.ObjectId;
            }

            styles.UpgradeOpen();
            var style = new TextStyleTableRecord { Name = StringTable.GetString540(), FileName = StringTable.GetString541() };
            var id = styles.Add(style);
            transaction.AddNewlyCreatedDBObject(style, true);
            return id;
        }

        /// <summary>
        /// Draws one circle per rejected part at its centre and radius on a dedicated layer with
        /// ACI colour 2. The layer is created or recoloured only when there is at least one
        /// rejected part.
        /// </summary>
        private static void AddRejectedMarkers(Database database, BlockTableRecord modelSpace,
            Transaction transaction, IReadOnlyList<RejectedPart> rejected)
        {
            if (rejected == null || rejected.Count == 0) return;
            var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            ObjectId layerId;
            if (!layers.Has(StringTable.GetString542()))
            {
                layers.UpgradeOpen();
                var layer = new LayerTableRecord { Name = StringTable.GetString542(),
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 2) };
                layerId = layers.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
            }
            else
            {
                layerId = layers[StringTable.GetString542()];
                ((LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForWrite)).Color =
                    Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 2);
            }
            for (var i = 0; i < rejected.Count; i++)
            {
                var item = rejected[i];
                var circle = new Circle(new Point3d(item.Center.X, item.Center.Y, 0),
                    Vector3d.ZAxis, item.Radius) { LayerId = layerId, ColorIndex = 256 };
                modelSpace.AppendEntity(circle);
                transaction.AddNewlyCreatedDBObject(circle, true);
            }
        }

        /// <summary>
        /// Left-aligned text whose position is at the board's left outline edge and the given y.
        /// Height is the board's stroke unit times scale.
        /// </summary>
        private static void AddBoardText(BlockTableRecord modelSpace, Transaction transaction,
            ResultBoardRegion board, string value, double y, ObjectId layerId, ObjectId textStyleId,
            double scale = 1)
        {
            var height = OutlineMetrics.StrokeUnit(board) * scale;
            var text = new DBText { TextString = value, Height = height,
                Position = new Point3d(board.OutlineX, y, 0), LayerId = layerId,
                TextStyleId = textStyleId, ColorIndex = 256 };
            modelSpace.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// The outline polyline gets no layer assignment; its text label uses the shared layer.
        /// </summary>
        private static void AddGeneratedPartOutline(BlockTableRecord modelSpace,
            Transaction transaction, Rect2 bounds, string identifier,
            ObjectId layerId, ObjectId textStyleId)
        {
            var outline = new Polyline(4);
            outline.AddVertexAt(0, new Point2d(bounds.X, bounds.Y), 0, 0, 0);
            outline.AddVertexAt(1, new Point2d(bounds.X + bounds.Width, bounds.Y), 0, 0, 0);
            outline.AddVertexAt(2, new Point2d(bounds.X + bounds.Width, bounds.Y + bounds.Height), 0, 0, 0);
            outline.AddVertexAt(3, new Point2d(bounds.X, bounds.Y + bounds.Height), 0, 0, 0);
            outline.Closed = true;
            modelSpace.AppendEntity(outline);
            transaction.AddNewlyCreatedDBObject(outline, true);

            // Label height is 8% of the shorter side, at least 2.5; a 600×400 rectangle gets 32.
            var height = Math.Max(2.5, Math.Min(bounds.Width, bounds.Height) * 0.08);
            var text = new DBText
            {
                TextString = identifier,
                Height = height,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = new Point3d(
                    bounds.X + bounds.Width / 2.0, bounds.Y + bounds.Height / 2.0, 0),
                LayerId = layerId,
                TextStyleId = textStyleId,
                ColorIndex = 256
            };
            modelSpace.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// Draws the board's outer outline rectangle, starting at (OutlineX, OutlineY) and going
        /// counter-clockwise, on the outline layer.
        /// </summary>
        private static void AddBoardOutline(BlockTableRecord modelSpace, Transaction transaction,
            ResultBoardRegion board, ObjectId layerId)
        {
            var outline = new Polyline(4);
            outline.AddVertexAt(0, new Point2d(board.OutlineX, board.OutlineY), 0, 0, 0);
            outline.AddVertexAt(1, new Point2d(board.OutlineX + board.OutlineWidth, board.OutlineY), 0, 0, 0);
            outline.AddVertexAt(2, new Point2d(board.OutlineX + board.OutlineWidth, board.OutlineY + board.OutlineHeight), 0, 0, 0);
            outline.AddVertexAt(3, new Point2d(board.OutlineX, board.OutlineY + board.OutlineHeight), 0, 0, 0);
            outline.Closed = true;
            outline.LayerId = layerId;
            outline.ColorIndex = 256;
            modelSpace.AppendEntity(outline);
            transaction.AddNewlyCreatedDBObject(outline, true);
        }
    }
}
