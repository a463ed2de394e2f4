/*
 * Builds one labelled part per text entity and asks a LISP function to find each label's outline.
 * It reads the text entities' labels and bounds, gathers visible curves near the text centres, and
 * passes the centres and curve IDs to that function through Application.Invoke. The returned
 * object IDs are matched to the parts in order, and a returned closed polyline becomes that part's
 * owner. Any entities the call adds to the current space go into a static list, which
 * EraseCollected later erases and clears, so the two methods share that state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using TortaRia.RecNest.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcadInterop { internal static class EntityPartCollector {
    public const string NumberFieldPatterns = "*编号*,*bh*";
    /// <summary>
    /// Curves on these layers are never offered as candidates; the layer name is compared
    /// case-insensitively.
    /// </summary>
    private static readonly string[] ExcludedLayers = new[]{
        App.Strings.StringTable.GetString413(),
        App.Strings.StringTable.GetString414(),
        App.Strings.StringTable.GetString415(),
        App.Strings.StringTable.GetString416()
    };
    /// <summary>
    /// Collects entities created during the LISP call; it is static, grows across CollectParts
    /// calls and is emptied only by EraseCollected.
    /// </summary>
    private static readonly List<ObjectId> CollectedIds = new List<ObjectId>();
    /// <summary>
    /// Drawing-unit margin added on every side of the box around the text centres; a curve is a
    /// candidate only if its extents overlap that enlarged box.
    /// </summary>
    private const double SearchMargin = 3000.0;

    public static IReadOnlyList<LinkedEntity> CollectParts(Document document, IReadOnlyList<ObjectId> textIds) {
        Database database = document.Database;
        List<LinkedEntity> parts = new List<LinkedEntity>();
        List<Point3d> centers = new List<Point3d>();
        List<ObjectId> curveIds = new List<ObjectId>();
        HashSet<ObjectId> existingIds;

        using (Transaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            // Duplicate IDs are dropped, and each skipped text adds to neither parts nor centers,
            // so the two lists stay index-aligned.
            foreach (ObjectId textId in textIds.Distinct())
            {
                Entity? entity = transaction.GetObject(textId, OpenMode.ForRead) as Entity;
                string? text = entity is DBText dbText ? dbText.TextString : entity is MText mText ? mText.Text : null;
                if (string.IsNullOrWhiteSpace(text)) { continue; }
                Extents3d extents;
                try { extents = entity!.GeometricExtents; } catch { continue; }
                // For example, extents from (10,20) to (40,25) give Rect2(10,20,30,5) and a centre
                // of (25,22.5).
                LinkedEntity item = new LinkedEntity { EntityId = textId, LabelText = text!.Trim(), Bounds = new Rect2(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y), OwnerId = ObjectId.Null };
                parts.Add(item);
                centers.Add(new Point3d((extents.MinPoint.X + extents.MaxPoint.X) / 2.0, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0, 0.0));
            }
            // With no usable text the method returns before the LISP call, so CollectedIds is
            // untouched.
            if (parts.Count == 0) { return parts; }
            double minX = centers.Min(point => point.X) - SearchMargin, maxX = centers.Max(point => point.X) + SearchMargin, minY = centers.Min(point => point.Y) - SearchMargin, maxY = centers.Max(point => point.Y) + SearchMargin;
            // Snapshot of the current space before the call, used to detect entities the call adds
            // and to reject returned outlines that already existed.
            existingIds = new HashSet<ObjectId>(((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>());
            foreach (ObjectId entityId in existingIds)
            {
                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Curve curve || !curve.Visible || ExcludedLayers.Contains(curve.Layer, StringComparer.OrdinalIgnoreCase)) { continue; }
                LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(curve.LayerId, OpenMode.ForRead);
                if (layer.IsOff || layer.IsFrozen) { continue; }
                Extents3d curveExtents;
                try { curveExtents = curve.GeometricExtents; } catch { continue; }
                // For example, centre X values 1000 and 5000 give an X range of -2000 to 8000.
                if (curveExtents.MaxPoint.X >= minX && curveExtents.MinPoint.X <= maxX && curveExtents.MaxPoint.Y >= minY && curveExtents.MinPoint.Y <= maxY) { curveIds.Add(entityId); }
            }
        }

        TypedValue[] result;
        List<TypedValue> arguments = new List<TypedValue>();
        // The request is the function name, then a list of centre points, then a list of candidate
        // curve IDs.
        arguments.Add(new TypedValue((int)LispDataType.Text, App.Strings.StringTable.GetString410()));
        arguments.Add(new TypedValue((int)LispDataType.ListBegin));
        foreach (Point3d center in centers) { arguments.Add(new TypedValue((int)LispDataType.Point3d, center)); }
        arguments.Add(new TypedValue((int)LispDataType.ListEnd));
        arguments.Add(new TypedValue((int)LispDataType.ListBegin));
        foreach (ObjectId curveId in curveIds) { arguments.Add(new TypedValue((int)LispDataType.ObjectId, curveId)); }
        arguments.Add(new TypedValue((int)LispDataType.ListEnd));
        try {
            // A null response becomes an empty result, so no part receives an owner.
            using (ResultBuffer request = new ResultBuffer(arguments.ToArray())) using (ResultBuffer? response = Autodesk.AutoCAD.ApplicationServices.Core.Application.Invoke(request)) { result = response == null ? Array.Empty<TypedValue>() : response.AsArray(); }
        } catch (Autodesk.AutoCAD.Runtime.Exception e) when ((int)e.ErrorStatus != 180) {
            throw new InvalidOperationException(App.Strings.StringTable.GetString411() + e.Message + App.Strings.StringTable.GetString412(), e);
        } finally {
            using Transaction tx = database.TransactionManager.StartOpenCloseTransaction();
            BlockTableRecord space = (BlockTableRecord)tx.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId addedId in space)
                if (!existingIds.Contains(addedId)) { CollectedIds.Add(addedId); }
        }

        int index = 0;
        using (Transaction tx = database.TransactionManager.StartOpenCloseTransaction()) {
            foreach (TypedValue value in result) {
                // Each value other than a list delimiter or dotted pair consumes the next part
                // slot, in the order the centres were sent.
                if (value.TypeCode is (short)LispDataType.ListBegin or (short)LispDataType.ListEnd or (short)LispDataType.DottedPair) { continue; }
                if (index >= parts.Count) { break; }
                // A value that is not an ObjectId still consumes its slot and leaves that part's
                // OwnerId null.
                if (value.Value is not ObjectId outlineId) { ++index; continue; }
                // Only polylines created by the call are accepted; a returned curve that already
                // existed is ignored.
                Polyline? outline = outlineId.IsNull || outlineId.IsErased || existingIds.Contains(outlineId) ? null : tx.GetObject(outlineId, OpenMode.ForRead) as Polyline;
                // A part gets an owner only if the polyline is closed or its start and end points
                // coincide.
                if (outline != null && (outline.Closed || outline.StartPoint.IsEqualTo(outline.EndPoint))) { parts[index].OwnerId = outlineId; }
                ++index;
            }
        }
        return parts;
    }

    /// <summary>
    /// Erases inside one committed transaction and skips IDs that are invalid or already erased;
    /// the finally clears the list even if erasing throws.
    /// </summary>
    public static void EraseCollected(Document document) {
        if (CollectedIds.Count == 0) { return; }
        try { using Transaction transaction = document.TransactionManager.StartTransaction(); foreach (ObjectId id in CollectedIds) if (id.IsValid && !id.IsErased) transaction.GetObject(id, OpenMode.ForWrite).Erase(); transaction.Commit(); }
        finally { CollectedIds.Clear(); }
    }
}}
