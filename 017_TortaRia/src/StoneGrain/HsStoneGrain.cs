/*
 * Labels AutoCAD raster images with the direction of their stone grain. The command takes the
 * images in the current pick set, or prompts for some, and analyses each image's source file once
 * per path. It turns the detected angle into a drawing angle and a GrainKind, then writes or
 * updates an MText label under each image. The image and its label point at each other through
 * extension-dictionary Xrecords, so running the command again updates the same label instead of
 * adding another. Each image is handled in its own try block, and each label write commits
 * separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using TortaRia.StoneOutline;
using TortaRia.StoneOutline.Cad;

namespace TortaRia.StoneGrain
{
    public sealed class GrainCommands
    {
        /// <summary>
        /// Both command names run this method, and UsePickSet lets it read the objects selected
        /// before the command started.
        /// </summary>
        [CommandMethod("WLFX", CommandFlags.UsePickSet)]
        [CommandMethod("HS_GRAIN", CommandFlags.UsePickSet)]
        public void Recognize()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            Editor editor = document.Editor;
            PromptSelectionResult selected = editor.SelectImplied();
            ObjectId[] images = Array.Empty<ObjectId>();
            // Non-image entities in the preselection are dropped; if no images remain, the user is
            // prompted instead.
            if (selected.Status == PromptStatus.OK)
                using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
                images = selected.Value.GetObjectIds().Where(id => transaction.GetObject(id, OpenMode.ForRead) is RasterImage).ToArray();
            if (images.Length == 0)
            {
                // The DXF start-type filter restricts the prompt to IMAGE entities.
                selected = editor.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\n选择需要识别纹路的图片: ",
                    AllowDuplicates = false
                }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "IMAGE") }));
                if (selected.Status != PromptStatus.OK)
                    return;
                images = selected.Value.GetObjectIds();
            }
            // Clears the pick set so the same objects are not treated as preselected by the next
            // command.
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
            try
            {
                // Runs inside the try, so a failure here is reported through the same message as
                // analysis errors.
                NativeBootstrap.Ensure();
                // Distinct guards against the same image id appearing twice, which would analyse
                // and label it twice.
                Execute(document.Database, editor, images.Distinct().ToArray());
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage("\n纹路分析：" + ex.Message);
            }
        }

        /// <summary>
        /// Without inlining, Execute's body is JIT-compiled only when it is first called, which is
        /// after NativeBootstrap.Ensure has returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Execute(Database database, Editor editor, ObjectId[] images)
        {
            // A None result counts as labelled and also as undecided; skipped counts images that
            // threw.
            int labelled = 0, skipped = 0, undecided = 0;
            // Cache keyed by file path, ignoring case, so several images that reference one file
            // run detection once; it also keeps the file's pixel size for the check below.
            var analysis = new Dictionary<string, (GrainResult Result, int Width, int Height)>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId imageId in images)
                try
                {
                    // Esc throws a UserBreak, which the catch below turns into a stop; labels
                    // already committed for earlier images stay.
                    if (HostApplicationServices.Current.UserBreak()) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.UserBreak);
                    ImageSnapshot image;
                    using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
                        image = ImageSnapshot.Read(database, transaction, imageId);
                    var axes = image.Orientation;
                    // Rejects images whose X or Y axis has a Z component above 1e-8 of its length;
                    // e.g. axis (1000, 0, 0.001) fails because 0.001 > 0.00001.
                    if (Math.Abs(axes.Xaxis.Z) > axes.Xaxis.Length * 1e-8 || Math.Abs(axes.Yaxis.Z) > axes.Yaxis.Length * 1e-8)
                        throw new InvalidOperationException("请使用平行于世界 XY 平面的图片。");
                    if (!analysis.TryGetValue(image.Path, out var result))
                    {
                        using (var source = ImageFiles.Read(image.Path))
                            result = (GrainDetector.Detect(source), source.Width, source.Height);
                        analysis.Add(image.Path, result);
                    }
                    // If the file's current pixel size differs from the size recorded for the
                    // image, the image is skipped rather than mapped with the wrong dimensions.
                    if (image.Width != result.Width || image.Height != result.Height)
                        throw new InvalidOperationException("源文件尺寸已改变，请重新加载 CAD 图片。");
                    // The image axes' X and Y components carry the image's rotation and scale in
                    // the drawing; NaN goes to Classify when the detector found no direction.
                    double angle = result.Result.HasDirection
                        ? GrainDirection.MapToDrawing(result.Result.AngleDegrees, result.Width, result.Height,
                            axes.Xaxis.X, axes.Xaxis.Y, axes.Yaxis.X, axes.Yaxis.Y)
                        : double.NaN;
                    GrainKind kind = GrainDirection.Classify(angle);
                    // Each write commits its own transaction, so a later failure or cancel does
                    // not undo earlier labels.
                    GrainLabel.Write(database, imageId, kind);
                    labelled++;
                    if (kind == GrainKind.None) undecided++;
                    // The WCS angle is printed only when a direction was decided.
                    editor.WriteMessage("\n" + System.IO.Path.GetFileName(image.Path) + "：" + GrainDirection.Label(kind)
                        + (kind == GrainKind.None ? "" : string.Format("（WCS角度 {0:F1}°）", angle)));
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.UserBreak)
                {
                    editor.WriteMessage("\n已取消剩余图片分析。");
                    break;
                }
                catch (System.Exception ex)
                {
                    // Any other error skips just this image, and the loop continues.
                    skipped++;
                    editor.WriteMessage($"\n图片 {imageId.Handle} 跳过：{ex.Message}");
                }
            // The quoted height of 100 matches the TextHeight set in GrainLabel.Write.
            editor.WriteMessage($"\n纹路分析完成：标注 {labelled} 张（无明显方向 {undecided} 张），失败 {skipped} 张。文字高度 100，角度容差 10°。");
        }
    }

    /// <summary>
    /// LabelKey on the image points to its label, and SourceKey on the label points back to the
    /// image.
    /// </summary>
    internal static class GrainLabel
    {
        internal const string LayerName = "HS_石材纹路";
        internal const string LabelKey = "HS_GRAIN_LABEL";
        internal const string SourceKey = "HS_GRAIN_SOURCE";

        internal static void Write(Database database, ObjectId imageId, GrainKind kind)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
            var image = (RasterImage)transaction.GetObject(imageId, OpenMode.ForWrite);
            var orientation = image.Orientation;
            // Corners of the image parallelogram; their X and Y ranges give its axis-aligned
            // bounding box.
            var corners = new[] { orientation.Origin, orientation.Origin + orientation.Xaxis,
                orientation.Origin + orientation.Yaxis, orientation.Origin + orientation.Xaxis + orientation.Yaxis };
            // Centred on the box and 100 units below its bottom edge; e.g. origin (0,0), X axis
            // (2000,0), Y axis (0,1000) gives (1000, -100), and with TopCenter attachment the text
            // hangs below that point.
            var location = new Point3d(
                (corners.Min(point => point.X) + corners.Max(point => point.X)) / 2,
                corners.Min(point => point.Y) - 100, orientation.Origin.Z);
            ObjectId priorId = ReadReference(transaction, image, LabelKey);
            MText text = null;
            // The old label is reused only if it still exists in this database and current space
            // and its back-reference names this image. A copied image whose dictionary still
            // points to another image's label therefore gets a new label.
            if (!priorId.IsNull && priorId.IsValid && !priorId.IsErased && priorId.Database == database &&
                transaction.GetObject(priorId, OpenMode.ForRead) is MText prior && prior.OwnerId == database.CurrentSpaceId &&
                ReadReference(transaction, prior, SourceKey) == imageId)
            {
                prior.UpgradeOpen();
                text = prior;
            }
            if (text == null)
            {
                text = new MText();
                text.SetDatabaseDefaults(database);
                ((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite))
                    .AppendEntity(text);
                transaction.AddNewlyCreatedDBObject(text, true);
            }
            // EnsureLayer can throw; the transaction is then disposed without Commit, which
            // discards any new MText as well.
            text.LayerId = EnsureLayer(database, transaction);
            text.TextStyleId = EnsureStyle(database, transaction);
            // ACI 256 means ByLayer.
            text.ColorIndex = 256;
            text.Normal = Vector3d.ZAxis;
            text.Rotation = 0;
            text.TextHeight = 100;
            // Zero width stops the MText from wrapping.
            text.Width = 0;
            text.Contents = GrainDirection.Label(kind);
            text.Attachment = AttachmentPoint.TopCenter;
            text.Location = location;
            // References are rewritten on every run, so both directions stay consistent after a
            // new label is created.
            WriteReference(transaction, image, LabelKey, text.ObjectId);
            WriteReference(transaction, text, SourceKey, imageId);
            var owner = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
            var order = (DrawOrderTable)transaction.GetObject(owner.DrawOrderTableId, OpenMode.ForWrite);
            // Moves the label to the top of the draw order so it draws above the image.
            order.MoveToTop(new ObjectIdCollection(new[] { text.ObjectId }));
            transaction.Commit();
            }
        }

        /// <summary>
        /// An existing layer is reused only if it is unlocked, on and thawed; otherwise a new layer
        /// is created with ACI colour 7.
        /// </summary>
        private static ObjectId EnsureLayer(Database database, Transaction transaction)
        {
            var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (table.Has(LayerName))
            {
                var existing = (LayerTableRecord)transaction.GetObject(table[LayerName], OpenMode.ForRead);
                if (existing.IsLocked || existing.IsOff || existing.IsFrozen)
                    throw new InvalidOperationException("请先解锁、打开并解冻 HS_石材纹路 图层。");
                return existing.ObjectId;
            }
            table.UpgradeOpen();
            var layer = new LayerTableRecord { Name = LayerName, Color = Color.FromColorIndex(ColorMethod.ByAci, 7) };
            var id = table.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        private static ObjectId EnsureStyle(Database database, Transaction transaction)
        {
            var table = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
            // TextSize 0 on a new style leaves the height to each MText.
            if (table.Has("HS_GRAIN_TEXT")) return table["HS_GRAIN_TEXT"];
            table.UpgradeOpen();
            var style = new TextStyleTableRecord
            {
                Name = "HS_GRAIN_TEXT", TextSize = 0, XScale = 1,
                Font = new FontDescriptor("SimSun", false, false, 134, 2)
            };
            var id = table.Add(style);
            transaction.AddNewlyCreatedDBObject(style, true);
            return id;
        }

        /// <summary>
        /// Returns ObjectId.Null when there is no dictionary or key, the entry is not an Xrecord,
        /// or its data is not exactly one ObjectId.
        /// </summary>
        private static ObjectId ReadReference(Transaction transaction, DBObject owner, string key)
        {
            ObjectId dictionaryId = owner.ExtensionDictionary;
            if (dictionaryId.IsNull) return ObjectId.Null;
            var dictionary = (DBDictionary)transaction.GetObject(owner.ExtensionDictionary, OpenMode.ForRead);
            if (!dictionary.Contains(key)) return ObjectId.Null;
            using (var data = (transaction.GetObject(dictionary.GetAt(key), OpenMode.ForRead) as Xrecord)?.Data)
            {
                var values = data?.AsArray();
                return values != null && values.Length == 1 && values[0].Value is ObjectId id
                    ? id : ObjectId.Null;
            }
        }

        private static void WriteReference(Transaction transaction, DBObject owner, string key, ObjectId target)
        {
            // Creating the dictionary needs the owner open for write; both callers pass an image
            // opened ForWrite or a label that is new or upgraded.
            if (owner.ExtensionDictionary.IsNull) owner.CreateExtensionDictionary();
            var dictionary = (DBDictionary)transaction.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord item;
            if (dictionary.Contains(key))
                item = (Xrecord)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
            else
            {
                item = new Xrecord();
                dictionary.SetAt(key, item);
                transaction.AddNewlyCreatedDBObject(item, true);
            }
            // Stored as a soft pointer, a reference that does not own its target, and it replaces
            // any earlier data under the key.
            using (var data = new ResultBuffer(new TypedValue((int)DxfCode.SoftPointerId, target)))
                item.Data = data;
        }
    }
}
