/*
 * Moves the AutoCAD view to the drawing objects behind a browser record and selects them.
 * JumpToRecord resolves the record's linked handles, or its own handle when it has none, to object
 * ids and keeps those that open as entities. Under a document lock and one transaction it computes
 * their combined extents, a centre point and a view radius. After commit it sets a square view on
 * that centre and tries to make the entities the implied selection. WorldToDisplayCenter projects
 * the world centre into the view's own plane, and the record's stored centre serves as fallback
 * when extents cannot be computed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public static class CadViewNavigator
    {
        /// <summary>
        /// A non-positive radius falls back to 2000 drawing units. When no handle resolves, or none
        /// opens as an entity, a message is written and the view is left unchanged.
        /// </summary>
        public static void JumpToRecord(Document document, QdRecord record, double radius)
        {
            Editor editor = document.Editor;
            Database database = document.Database;
            IReadOnlyList<ObjectId> ids = GetObjectIds(database, record);
            if (ids.Count == 0)
            {
                editor.WriteMessage("\n未找到该编号文字，可能已经删除。");
                return;
            }

            // The document lock covers both the reads and the later view change and selection.
            using (document.LockDocument())
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                IReadOnlyList<ObjectId> entityIds = GetReadableEntityIds(tr, ids);
                if (entityIds.Count == 0)
                {
                    editor.WriteMessage("\n未找到可跳转的图元，可能已经删除。");
                    // Committed even on the early exit so the transaction ends normally before
                    // returning.
                    tr.Commit();
                    return;
                }
                Extents3d? selectionExtents = GetSelectionExtents(tr, entityIds);
                Point3d target = GetSelectionCenter(tr, entityIds, record, selectionExtents);
                double viewRadius = CalculateViewRadius(radius, selectionExtents);
                tr.Commit();

                // View and selection are set after commit but still inside the document lock.
                SetCenteredView(editor, target, viewRadius);
                TrySetImpliedSelection(editor, entityIds);
            }
        }

        /// <summary>
        /// Linked handles take precedence over the record's own handle. Handles that fail to parse
        /// or resolve are skipped, and repeated ids are reduced to one.
        /// </summary>
        private static IReadOnlyList<ObjectId> GetObjectIds(Database database, QdRecord record)
        {
            var result = new List<ObjectId>();
            IReadOnlyList<string> handles = record.LinkedHandles.Count > 0
                ? record.LinkedHandles
                : new[] { record.Handle };
            foreach (string handle in handles)
            {
                if (TryGetObjectId(database, handle, out ObjectId id))
                {
                    result.Add(id);
                }
            }
            return result
                .Where(id => !id.IsNull)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Ids whose opening throws, for example erased objects, are left out instead of failing
        /// the jump.
        /// </summary>
        private static IReadOnlyList<ObjectId> GetReadableEntityIds(
            Transaction tr,
            IReadOnlyList<ObjectId> ids)
        {
            var result = new List<ObjectId>();
            foreach (ObjectId id in ids)
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity)
                    {
                        result.Add(id);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
                catch (System.ArgumentException) { }
            }
            return result;
        }

        /// <summary>
        /// Width and height are both twice the radius, so the requested view is a square centred on
        /// the projected point.
        /// </summary>
        private static void SetCenteredView(Editor editor, Point3d center, double radius)
        {
            using (ViewTableRecord view = editor.GetCurrentView())
            {
                (double displayCenterX, double displayCenterY) =
                    WorldToDisplayCenter(
                        center.X, center.Y, center.Z,
                        view.ViewDirection.X, view.ViewDirection.Y, view.ViewDirection.Z,
                        view.Target.X, view.Target.Y, view.Target.Z,
                        view.ViewTwist);
                view.CenterPoint = new Point2d(displayCenterX, displayCenterY);
                view.Height = radius * 2.0;
                view.Width = radius * 2.0;
                editor.SetCurrentView(view);
            }
        }

        /// <summary>
        /// Builds the view's screen axes from its direction. When the direction is within 1/64 of
        /// the Z axis in both X and Y, the X axis is (dirZ, 0, -dirX); otherwise it is (-dirY,
        /// dirX, 0). The Y axis is the cross product of the direction and the X axis. Example: a
        /// plan view (0,0,1) with target (100,50,0), point (150,80,0) and zero twist gives axes
        /// (1,0,0) and (0,1,0), so the result is (50, 30).
        /// </summary>
        public static (double X, double Y) WorldToDisplayCenter(
            double worldX, double worldY, double worldZ,
            double viewDirectionX, double viewDirectionY, double viewDirectionZ,
            double targetX, double targetY, double targetZ,
            double viewTwist)
        {
            double length = Math.Sqrt(
                viewDirectionX * viewDirectionX
                + viewDirectionY * viewDirectionY
                + viewDirectionZ * viewDirectionZ);
            double dirX = viewDirectionX / length;
            double dirY = viewDirectionY / length;
            double dirZ = viewDirectionZ / length;

            double xAxisX;
            double xAxisY;
            double xAxisZ;
            if (Math.Abs(dirX) < 0.015625 && Math.Abs(dirY) < 0.015625)
            {
                xAxisX = dirZ;
                xAxisY = 0.0;
                xAxisZ = -dirX;
            }
            else
            {
                xAxisX = -dirY;
                xAxisY = dirX;
                xAxisZ = 0.0;
            }

            double xAxisLength = Math.Sqrt(xAxisX * xAxisX + xAxisY * xAxisY + xAxisZ * xAxisZ);
            xAxisX /= xAxisLength;
            xAxisY /= xAxisLength;
            xAxisZ /= xAxisLength;

            double yAxisX = dirY * xAxisZ - dirZ * xAxisY;
            double yAxisY = dirZ * xAxisX - dirX * xAxisZ;
            double yAxisZ = dirX * xAxisY - dirY * xAxisX;

            double dx = worldX - targetX;
            double dy = worldY - targetY;
            double dz = worldZ - targetZ;

            // Projecting onto the two axis vectors gives the display X and Y. Twist then rotates
            // that pair.
            double screenX = dx * xAxisX + dy * xAxisY + dz * xAxisZ;
            double screenY = dx * yAxisX + dy * yAxisY + dz * yAxisZ;
            // With a twist of π/2, the pair (50, 30) turns into (-30, 50).
            double cosine = Math.Cos(viewTwist);
            double sine = Math.Sin(viewTwist);

            return (
                screenX * cosine - screenY * sine,
                screenX * sine + screenY * cosine);
        }

        /// <summary>
        /// Takes the larger of the base radius and 0.62 times the longer selection side. Example:
        /// requested 0 and a 5000×3000 selection give max(2000, 3100) = 3100.
        /// </summary>
        public static double CalculateViewRadius(
            double requestedRadius,
            double selectionWidth,
            double selectionHeight)
        {
            double baseRadius = requestedRadius > 0.0 ? requestedRadius : 2000.0;
            double selectionRadius = Math.Max(selectionWidth, selectionHeight) * 0.62;
            return Math.Max(baseRadius, selectionRadius);
        }

        /// <summary>
        /// Without extents only the base radius counts; with extents only X and Y spans are used,
        /// so depth never widens the view.
        /// </summary>
        private static double CalculateViewRadius(double requestedRadius, Extents3d? extents)
        {
            if (!extents.HasValue)
            {
                return CalculateViewRadius(requestedRadius, 0.0, 0.0);
            }
            Extents3d value = extents.Value;
            return CalculateViewRadius(
                requestedRadius,
                Math.Abs(value.MaxPoint.X - value.MinPoint.X),
                Math.Abs(value.MaxPoint.Y - value.MinPoint.Y));
        }

        /// <summary>
        /// If the entity's extents throw, the record's stored centre is used instead.
        /// </summary>
        private static Point3d GetEntityCenter(Entity entity, QdRecord record)
        {
            try
            {
                Extents3d extents = entity.GeometricExtents;
                return new Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                    (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return new Point3d(record.CenterX, record.CenterY, record.CenterZ);
            }
        }

        /// <summary>
        /// Joins the extents of all entities that report them; those whose extents throw are left
        /// out, and null means none reported extents.
        /// </summary>
        private static Extents3d? GetSelectionExtents(Transaction tr, IReadOnlyList<ObjectId> ids)
        {
            Extents3d? result = null;
            foreach (ObjectId id in ids)
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null)
                {
                    continue;
                }
                try
                {
                    Extents3d extents = entity.GeometricExtents;
                    if (!result.HasValue)
                    {
                        result = extents;
                    }
                    else
                    {
                        Extents3d current = result.Value;
                        current.AddExtents(extents);
                        result = current;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            return result;
        }

        /// <summary>
        /// A single entity without extents gets one more try through GetEntityCenter. Any other
        /// case without extents uses the record's stored centre, otherwise the midpoint of the
        /// joined extents.
        /// </summary>
        private static Point3d GetSelectionCenter(
            Transaction tr,
            IReadOnlyList<ObjectId> ids,
            QdRecord record,
            Extents3d? extents)
        {
            if (!extents.HasValue && ids.Count == 1)
            {
                var entity = tr.GetObject(ids[0], OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    return GetEntityCenter(entity, record);
                }
            }
            if (!extents.HasValue)
            {
                return new Point3d(record.CenterX, record.CenterY, record.CenterZ);
            }
            Extents3d value = extents.Value;
            return new Point3d(
                (value.MinPoint.X + value.MaxPoint.X) / 2.0,
                (value.MinPoint.Y + value.MaxPoint.Y) / 2.0,
                (value.MinPoint.Z + value.MaxPoint.Z) / 2.0);
        }

        /// <summary>
        /// A failed selection is ignored, so the view change still stands.
        /// </summary>
        private static void TrySetImpliedSelection(Editor editor, IReadOnlyList<ObjectId> ids)
        {
            try
            {
                editor.SetImpliedSelection(ids.ToArray());
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            catch (System.ArgumentException) { }
        }

        /// <summary>
        /// Handle text is parsed as base 16; parse, overflow, argument and AutoCAD errors all give
        /// false with ObjectId.Null.
        /// </summary>
        private static bool TryGetObjectId(Database database, string handleText, out ObjectId objectId)
        {
            objectId = ObjectId.Null;
            try
            {
                var handle = new Handle(Convert.ToInt64(handleText, 16));
                objectId = database.GetObjectId(false, handle, 0);
                return !objectId.IsNull;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            catch (System.FormatException) { }
            catch (System.OverflowException) { }
            catch (System.ArgumentException) { }
            return false;
        }
    }
}
