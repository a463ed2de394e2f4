/*
 * Draws temporary markers showing the order in which frames will plot: a closed red rectangle
 * around each frame, with its 1-based sequence number centred inside, all on a non-plotting layer.
 * Create draws everything in one committed transaction and records the id of each entity added.
 * Dispose erases exactly those entities in a second transaction, so the markers stay until Dispose
 * is called. The layer itself remains in the drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TortaRia.SimpleBatchPlot
{
    public sealed class PlotOrderPreview : IDisposable
    {
        /// <summary>
        /// All preview entities go on this layer, and EnsureLayer reuses it if the drawing already
        /// has one by this name.
        /// </summary>
        public const string PreviewLayerName = "HS_PP_PREVIEW";

        private readonly Database database;
        /// <summary>
        /// Ids of every entity this instance added; these are the only objects EraseCreatedObjects
        /// touches.
        /// </summary>
        private readonly List<ObjectId> objectIds = new List<ObjectId>();
        private bool disposed;

        private PlotOrderPreview(Database database)
        {
            this.database = database;
        }

        /// <summary>
        /// Construction and drawing happen together, so a returned instance already has its
        /// entities in the current space.
        /// </summary>
        public static PlotOrderPreview Create(Database database, IReadOnlyList<FrameInfo> frames)
        {
            var result = new PlotOrderPreview(database);
            result.Draw(frames);
            return result;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            EraseCreatedObjects();
        }

        private void Draw(IReadOnlyList<FrameInfo> frames)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                ObjectId layerId = EnsureLayer(database, transaction);
                var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                for (int index = 0; index < frames.Count; index++)
                {
                    AddFrameBoundary(space, transaction, layerId, frames[index]);
                    // index + 1 makes the labels 1-based, so the first frame in the list is
                    // labelled 1.
                    AddPageNumber(space, transaction, layerId, frames[index], index + 1);
                }

                transaction.Commit();
            }
        }

        private static ObjectId EnsureLayer(Database database, Transaction transaction)
        {
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // An existing layer is reset to red (colour index 1) and non-plotting, so edits made
            // to it in the drawing cannot make the preview print.
            if (layerTable.Has(PreviewLayerName))
            {
                var existing = (LayerTableRecord)transaction.GetObject(layerTable[PreviewLayerName], OpenMode.ForWrite);
                existing.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                existing.IsPlottable = false;
                return existing.ObjectId;
            }

            // The table was opened for read and must be upgraded to write before a record can be
            // added.
            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord
            {
                Name = PreviewLayerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 1),
                IsPlottable = false
            };
            ObjectId id = layerTable.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        private void AddFrameBoundary(BlockTableRecord space, Transaction transaction, ObjectId layerId, FrameInfo frame)
        {
            // The vertices run counter-clockwise from the frame's lower-left corner. Setting
            // Closed adds the edge back to the start.
            var polyline = new Polyline(4);
            polyline.AddVertexAt(0, new Point2d(frame.MinX, frame.MinY), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(frame.MaxX, frame.MinY), 0, 0, 0);
            polyline.AddVertexAt(2, new Point2d(frame.MaxX, frame.MaxY), 0, 0, 0);
            polyline.AddVertexAt(3, new Point2d(frame.MinX, frame.MaxY), 0, 0, 0);
            polyline.Closed = true;
            polyline.LayerId = layerId;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
            polyline.LineWeight = LineWeight.LineWeight050;
            ObjectId id = space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            objectIds.Add(id);
        }

        private void AddPageNumber(BlockTableRecord space, Transaction transaction, ObjectId layerId, FrameInfo frame, int pageNumber)
        {
            // Text height equals the frame height with a floor of 10 units. A 297-high frame gets
            // 297-high digits, and a 4-high frame gets 10.
            double height = Math.Max(frame.Height, 10.0);
            var text = new DBText
            {
                TextString = pageNumber.ToString(CultureInfo.InvariantCulture),
                Height = height,
                LayerId = layerId,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 1),
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = new Point3d(frame.Bounds.CenterX, frame.Bounds.CenterY, 0),
                Position = new Point3d(frame.Bounds.CenterX, frame.Bounds.CenterY, 0)
            };
            ObjectId id = space.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            objectIds.Add(id);
        }

        private void EraseCreatedObjects()
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                foreach (var id in objectIds)
                {
                    // Ids that became invalid or erased after drawing, for example a marker the
                    // user deleted, are skipped rather than opened.
                    if (!id.IsValid || id.IsErased)
                    {
                        continue;
                    }

                    DBObject dbObject = transaction.GetObject(id, OpenMode.ForWrite, false);
                    if (dbObject is not null && !dbObject.IsErased)
                    {
                        dbObject.Erase();
                    }
                }

                transaction.Commit();
                objectIds.Clear();
            }
        }
    }
}
