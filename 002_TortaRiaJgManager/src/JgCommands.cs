using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace TortaRia.JgManager
{
    /// <summary>
    /// 加工管理器的入口：hs_jg 打开窗口，方案从图纸读出、改了写回图纸；窗口要到图中拾取时，
    /// 由 hs_jgpick 命令替它拾取，再把结果交回窗口。
    /// </summary>
    public sealed class JgCommands
    {
        private const string PickCommand = "hs_jgpick";
        private const string BlockLayer = "加工图块";
        private const string DetailFolder = "节点大样";
        /// <summary>
        /// Number texts are single-line TEXT on layers whose name holds 编号 or bh, as the ITK
        /// dialog tells the user.
        /// </summary>
        private static readonly TypedValue[] NumberFilter =
        {
            new TypedValue(0, "TEXT"), new TypedValue(8, "*编号*,*bh*,*BH*")
        };
        private static JgForm form;
        // The drawing the form's model was read from; every change is written back to it.
        private static Document boundDocument;
        private static JgPickRequest pending;

        /// <summary>The block table that QD reads, in the folder of the plug-in.</summary>
        private static string CsvPath => Path.Combine(
            Path.GetDirectoryName(typeof(JgCommands).Assembly.Location) ?? string.Empty, "hs_用户自定义命令", JgBlockTable.FileName);

        [CommandMethod("hs_jg")]
        public void ShowManager()
        {
            Guard("hs_jg", ShowManagerCore);
        }

        [CommandMethod(PickCommand, CommandFlags.Modal | CommandFlags.NoHistory)]
        public void Pick()
        {
            // The request is taken and cleared first, so a failing pick is not run again.
            JgPickRequest request = pending;
            pending = null;
            if (request != null && form != null && boundDocument != null)
            {
                Guard(PickCommand, () => PickCore(boundDocument, request));
            }
        }

        private static void Guard(string where, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                JgLog.Write(where, ex);
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n加工管理器出错(" + where + ")：" + ex.GetType().Name + ": " + ex.Message
                    + "\n详细信息已记录到 " + JgLog.FilePath);
            }
        }

        private static string DrawingDirectory()
        {
            return Convert.ToString(Application.GetSystemVariable("DWGPREFIX")) ?? string.Empty;
        }

        private static void ShowManagerCore()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // The form only hides when the user closes it, so it is made once and its handlers
            // are hooked once.
            if (form == null || form.IsDisposed)
            {
                form = new JgForm();
                form.Control.DirectoryProvider = DrawingDirectory;
                form.Control.ModelChanged += OnModelChanged;
                form.Control.PickRequested += OnPickRequested;
            }

            // Every start reads the model again, so the form shows what the drawing holds.
            boundDocument = doc;
            JgDocumentModel model = JgDrawingStore.Read(doc.Database) ?? JgDocumentModel.CreateDefault();
            form.Control.LoadModel(model, ReadLinetypes(doc.Database), DrawingDirectory(), form.Control.CurrentSchemeIndex);
            form.Control.Blocks.SetCsvPath(CsvPath);
            if (form.Visible)
            {
                form.Activate();
                return;
            }
            Application.ShowModelessDialog(form);
        }

        private static List<JgLinetypeInfo> ReadLinetypes(Database db)
        {
            var linetypes = new List<JgLinetypeInfo>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var record = (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    var dashes = new List<JgDash>();
                    for (int i = 0; i < record.NumDashes; i++)
                    {
                        Vector2d offset = record.ShapeOffsetAt(i);
                        dashes.Add(new JgDash
                        {
                            Length = record.DashLengthAt(i),
                            Text = record.TextAt(i) ?? string.Empty,
                            HasShape = record.ShapeNumberAt(i) != 0,
                            Scale = record.ShapeScaleAt(i),
                            OffsetX = offset.X,
                            OffsetY = offset.Y,
                            Rotation = record.ShapeRotationAt(i),
                        });
                    }
                    linetypes.Add(new JgLinetypeInfo(record.Name, dashes, record.Comments ?? string.Empty));
                }
                tr.Commit();
            }
            return linetypes;
        }

        private static void OnModelChanged(object sender, JgDocumentModel model)
        {
            Document doc = boundDocument;
            if (doc == null)
            {
                return;
            }
            Guard("写入图纸", () =>
            {
                // The lock is needed because most changes come from the form, outside any command.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    JgDrawingStore.Write(doc.Database, tr, model);
                    tr.Commit();
                }
            });
        }

        private static void OnPickRequested(object sender, JgPickRequest request)
        {
            Document doc = boundDocument;
            if (doc == null)
            {
                return;
            }
            // The request is handed over through a static field because SendStringToExecute only
            // carries text; the pick runs as a command, where prompts and other commands may run.
            pending = request;
            // Two cancels end any command in progress, so the pick starts from the command prompt.
            string cancel = doc.CommandInProgress.Length > 0 ? "\x03\x03" : string.Empty;
            doc.SendStringToExecute(cancel + PickCommand + " ", true, false, false);
            Utils.SetFocusToDwgView();
        }

        private static void PickCore(Document doc, JgPickRequest request)
        {
            JgControl control = form.Control;
            // The ITK options are asked while the form is still showing, since it owns the dialog.
            JgItkOptions itk = null;
            if (request.Kind == JgPickKind.BlockItk)
            {
                itk = JgItkDialog.Ask(form, control.Blocks.NameAt(request.RowIndex));
                if (itk == null)
                {
                    return;
                }
            }

            // Scanning asks nothing in the drawing, so the form stays.
            bool hide = form.Visible && control.HideDuringPick && request.Kind != JgPickKind.BlockScan;
            if (hide)
            {
                form.Hide();
            }
            Action apply;
            try
            {
                apply = Collect(doc, control, request, itk);
            }
            finally
            {
                if (hide)
                {
                    Application.ShowModelessDialog(form);
                }
            }
            // The result goes to the form once it shows again, since applying may open a dialog.
            apply?.Invoke();
        }

        /// <summary>
        /// Asks in the drawing what the request needs. Returns what hands the result to the form,
        /// or null when there is nothing to hand over (the pick was ended, or its work is done).
        /// </summary>
        private static Action Collect(Document doc, JgControl control, JgPickRequest request, JgItkOptions itk)
        {
            switch (request.Kind)
            {
                case JgPickKind.NameText:
                {
                    string text = PickText(doc);
                    return text == null ? (Action)null : () => control.ApplyPickResult(request, text);
                }
                case JgPickKind.Linetype:
                {
                    string[] picked = PickLinetype(doc);
                    return picked == null ? (Action)null : () => control.ApplyLinetypePick(request, picked[0], picked[1]);
                }
                case JgPickKind.Region:
                {
                    List<JgRect> regions = PickRegions(doc.Editor);
                    return regions.Count == 0 ? (Action)null : () => control.ApplyRegions(request.SchemeIndex, regions);
                }
                case JgPickKind.ShowRegion:
                    ShowRegions(doc.Editor, control.Model, request.SchemeIndex);
                    return null;
                case JgPickKind.ApplyLayers:
                    ApplyLayers(doc, control.Model);
                    return null;
                case JgPickKind.Detail:
                {
                    string detail = ExportDetail(doc, control, request);
                    return detail == null ? (Action)null : () => control.ApplyPickResult(request, detail);
                }
                case JgPickKind.BlockName:
                {
                    string name = PickBlockName(doc);
                    return name == null ? (Action)null : () => control.Blocks.ApplyPickedName(request.RowIndex, name);
                }
                case JgPickKind.BlockScan:
                {
                    List<string> names = BlockNamesInDrawing(doc.Database);
                    return () => control.Blocks.ApplyScan(names);
                }
                case JgPickKind.BlockInsert:
                    InsertBlock(doc, control.Blocks.NameAt(request.RowIndex));
                    return null;
                case JgPickKind.BlockItk:
                    InsertBesideNumbers(doc, control.Blocks.NameAt(request.RowIndex), itk);
                    return null;
            }
            return null;
        }

        // Picks a text and returns what it reads.
        private static string PickText(Document doc)
        {
            var options = new PromptEntityOptions("\n选择文字(回车返回):") { AllowNone = true };
            options.SetRejectMessage("\n请选择文字。");
            options.AddAllowedClass(typeof(DBText), false);
            options.AddAllowedClass(typeof(MText), false);
            PromptEntityResult result = doc.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                DBObject entity = tr.GetObject(result.ObjectId, OpenMode.ForRead);
                string text = entity is DBText single ? single.TextString : ((MText)entity).Text;
                tr.Commit();
                return text;
            }
        }

        // Picks a processing line and returns its linetype and layer; a solid line is asked again.
        private static string[] PickLinetype(Document doc)
        {
            var options = new PromptEntityOptions("\n选择加工线(回车返回):") { AllowNone = true };
            options.SetRejectMessage("\n请选择线。");
            options.AddAllowedClass(typeof(Curve), false);
            while (true)
            {
                PromptEntityResult result = doc.Editor.GetEntity(options);
                if (result.Status != PromptStatus.OK)
                {
                    return null;
                }
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var curve = (Curve)tr.GetObject(result.ObjectId, OpenMode.ForRead);
                    string linetype = LinetypeOf(tr, curve);
                    string layer = curve.Layer;
                    tr.Commit();
                    if (!JgResolver.IsContinuousLinetype(linetype))
                    {
                        return new[] { linetype, layer };
                    }
                    doc.Editor.WriteMessage("\n这条线是实线，不是加工线，请重新选择。");
                }
            }
        }

        // The linetype the entity is drawn with: ByLayer stands for its layer's linetype.
        private static string LinetypeOf(Transaction tr, Entity entity)
        {
            string linetype = entity.Linetype;
            if (!string.Equals(linetype, "ByLayer", StringComparison.OrdinalIgnoreCase))
            {
                return linetype;
            }
            var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
            return ((LinetypeTableRecord)tr.GetObject(layer.LinetypeObjectId, OpenMode.ForRead)).Name;
        }

        // Windows by two corners, one after another, until Enter; in world coordinates.
        private static List<JgRect> PickRegions(Editor editor)
        {
            var regions = new List<JgRect>();
            Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            while (true)
            {
                PromptPointResult first = editor.GetPoint(new PromptPointOptions(
                    "\n指定范围的第一个角点(已框 " + regions.Count + " 个，回车结束):") { AllowNone = true });
                if (first.Status != PromptStatus.OK)
                {
                    return regions;
                }
                PromptPointResult second = editor.GetCorner(new PromptCornerOptions("\n指定对角点:", first.Value));
                if (second.Status != PromptStatus.OK)
                {
                    return regions;
                }
                Point3d a = first.Value.TransformBy(ucs);
                Point3d b = second.Value.TransformBy(ucs);
                regions.Add(new JgRect(a.X, a.Y, b.X, b.Y));
            }
        }

        // Draws the scheme's rectangles over the drawing, highlighted, and lists them.
        private static void ShowRegions(Editor editor, JgDocumentModel model, int schemeIndex)
        {
            if (schemeIndex < 0 || schemeIndex >= model.Schemes.Count)
            {
                return;
            }
            JgScheme scheme = model.Schemes[schemeIndex];
            for (int i = 0; i < scheme.Regions.Count; i++)
            {
                JgRect rect = scheme.Regions[i];
                var corners = new[]
                {
                    new Point3d(rect.MinX, rect.MinY, 0), new Point3d(rect.MaxX, rect.MinY, 0),
                    new Point3d(rect.MaxX, rect.MaxY, 0), new Point3d(rect.MinX, rect.MaxY, 0),
                };
                for (int side = 0; side < 4; side++)
                {
                    editor.DrawVector(corners[side], corners[(side + 1) % 4], 1, true);
                }
                editor.WriteMessage(string.Format(CultureInfo.InvariantCulture, "\n{0} 范围 {1}: ({2:0.###},{3:0.###}) - ({4:0.###},{5:0.###})",
                    scheme.Name, i + 1, rect.MinX, rect.MinY, rect.MaxX, rect.MaxY));
            }
        }

        /// <summary>
        /// Moves each selected processing line to the layer named after its processing, as the
        /// schemes resolve it by region, linetype and layer.
        /// </summary>
        private static void ApplyLayers(Document doc, JgDocumentModel model)
        {
            PromptSelectionResult result = doc.Editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\n选择要按加工名称改图层的加工线:" });
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return;
            }
            int changed = 0;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in result.Value.GetObjectIds())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve)
                        || ((LayerTableRecord)tr.GetObject(curve.LayerId, OpenMode.ForRead)).IsLocked)
                    {
                        continue;
                    }
                    string linetype = LinetypeOf(tr, curve);
                    if (JgResolver.IsContinuousLinetype(linetype))
                    {
                        continue;
                    }
                    // The line's place is the centre of its box, as QD takes it.
                    Extents3d box = curve.GeometricExtents;
                    string name = JgResolver.Resolve(model.Schemes, linetype, curve.Layer,
                        (box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2, null);
                    string layerName = JgResolver.ToLayerName(name);
                    if (layerName.Length == 0 || string.Equals(layerName, curve.Layer, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!layers.Has(layerName))
                    {
                        layers.UpgradeOpen();
                        var layer = new LayerTableRecord { Name = layerName };
                        layers.Add(layer);
                        tr.AddNewlyCreatedDBObject(layer, true);
                    }
                    curve.UpgradeOpen();
                    // A ByLayer line keeps its linetype on the new layer.
                    curve.Linetype = linetype;
                    curve.Layer = layerName;
                    changed++;
                }
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n已把 " + changed + " 条加工线改到加工名称的图层。");
        }

        /// <summary>
        /// Writes the picked entities as the row's detail picture, a metafile in the detail folder
        /// beside the drawing, and returns its path relative to the drawing's folder.
        /// </summary>
        private static string ExportDetail(Document doc, JgControl control, JgPickRequest request)
        {
            JgRow row = control.RowAt(request.SchemeIndex, request.RowIndex);
            if (row == null)
            {
                return null;
            }
            PromptSelectionResult result = doc.Editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\n选择节点大样的图元:" });
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return null;
            }
            string name = string.IsNullOrWhiteSpace(row.Name) ? "大样" + (request.RowIndex + 1) : row.Name.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            string relative = Path.Combine(DetailFolder, name + ".wmf");
            string path = control.DetailFullPath(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A new picture of the same row replaces the old one.
            File.Delete(path);
            doc.Editor.Command("_.WMFOUT", path, result.Value, string.Empty);
            return File.Exists(path) ? relative : null;
        }

        private static string PickBlockName(Document doc)
        {
            var options = new PromptEntityOptions("\n选择图块(回车返回):") { AllowNone = true };
            options.SetRejectMessage("\n请选择图块。");
            options.AddAllowedClass(typeof(BlockReference), false);
            PromptEntityResult result = doc.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                string name = BlockName(tr, (BlockReference)tr.GetObject(result.ObjectId, OpenMode.ForRead));
                tr.Commit();
                return name;
            }
        }

        // The name users see: a dynamic block's references show its definition's name.
        private static string BlockName(Transaction tr, BlockReference reference)
        {
            return ((BlockTableRecord)tr.GetObject(reference.DynamicBlockTableRecord, OpenMode.ForRead)).Name;
        }

        // The names of the blocks inserted in model space.
        private static List<string> BlockNamesInDrawing(Database db)
        {
            var names = new List<string>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in model)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference reference)
                    {
                        names.Add(BlockName(tr, reference));
                    }
                }
                tr.Commit();
            }
            return names;
        }

        private static ObjectId FindBlock(Document doc, string name)
        {
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                ObjectId id = blocks.Has(name) ? blocks[name] : ObjectId.Null;
                tr.Commit();
                if (id.IsNull)
                {
                    doc.Editor.WriteMessage("\n图中没有图块“" + name + "”。");
                }
                return id;
            }
        }

        // A null layer leaves the reference on the current layer.
        private static void AddReference(Transaction tr, Database db, ObjectId blockId, Point3d position, ObjectId layerId)
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var reference = new BlockReference(position, blockId);
            reference.SetDatabaseDefaults(db);
            if (!layerId.IsNull)
            {
                reference.LayerId = layerId;
            }
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
        }

        // Inserts the row's block at one point after another until Enter.
        private static void InsertBlock(Document doc, string name)
        {
            ObjectId blockId = FindBlock(doc, name);
            if (blockId.IsNull)
            {
                return;
            }
            while (true)
            {
                PromptPointResult point = doc.Editor.GetPoint(new PromptPointOptions("\n指定 " + name + " 的插入点(回车结束):") { AllowNone = true });
                if (point.Status != PromptStatus.OK)
                {
                    return;
                }
                // Each insert is kept at once, so ending the prompt keeps the blocks placed so far.
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    AddReference(tr, doc.Database, blockId, point.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem), ObjectId.Null);
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts the block beside each picked number text, on the layer 加工图块. The first block
        /// sits the text gap away from the text's box, above, below, left or right of its middle;
        /// further blocks follow a block gap apart in the order chosen, away from the number when
        /// they line up with it, else downwards (上下) or to the right (左右).
        /// </summary>
        private static void InsertBesideNumbers(Document doc, string name, JgItkOptions options)
        {
            ObjectId blockId = FindBlock(doc, name);
            if (blockId.IsNull)
            {
                return;
            }
            PromptSelectionResult result = doc.Editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\n选择编号:" }, new SelectionFilter(NumberFilter));
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return;
            }
            Database db = doc.Database;
            bool vertical = options.Order != "zy";
            var step = vertical
                ? new Vector3d(0, options.Position == "s" ? options.BlockGap : -options.BlockGap, 0)
                : new Vector3d(options.Position == "z" ? -options.BlockGap : options.BlockGap, 0, 0);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(BlockLayer))
                {
                    layers.UpgradeOpen();
                    var layer = new LayerTableRecord { Name = BlockLayer };
                    layers.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                ObjectId layerId = layers[BlockLayer];
                foreach (ObjectId id in result.Value.GetObjectIds())
                {
                    Extents3d box = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                    double midX = (box.MinPoint.X + box.MaxPoint.X) / 2, midY = (box.MinPoint.Y + box.MaxPoint.Y) / 2;
                    Point3d first =
                        options.Position == "s" ? new Point3d(midX, box.MaxPoint.Y + options.TextGap, 0)
                        : options.Position == "x" ? new Point3d(midX, box.MinPoint.Y - options.TextGap, 0)
                        : options.Position == "y" ? new Point3d(box.MaxPoint.X + options.TextGap, midY, 0)
                        : new Point3d(box.MinPoint.X - options.TextGap, midY, 0);
                    for (int i = 0; i < options.Count; i++)
                    {
                        AddReference(tr, db, blockId, first + step * i, layerId);
                    }
                }
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n已在 " + result.Value.Count + " 个编号旁插入 " + name + "。");
        }
    }
}
