/*
 * Runs the HS_IITP_CORE command, which places a batch of picked image files as raster images in a
 * grid in model space. Control passes from the settings dialog to a multi-select file picker and
 * then a point prompt. Next, each file's millimetre size is read and image definitions are found
 * or created. Sizes are matched to each definition's pixel orientation, InsertPlanner computes
 * positions, and one transaction adds the images and any filename texts. Cancelling any step ends
 * the command with a message, and exceptions are reported as messages rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TortaRia.ImageInsert
{
    public sealed class Commands : IExtensionApplication
    {
        public void Initialize()
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\nIITP批量插入图片核心已加载。");
        }

        public void Terminate()
        {
        }

        [CommandMethod("HS_IITP_CORE")]
        public void InsertImages()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            Editor ed = doc.Editor;
            try
            {
                using (var dialog = new IitpSettingsDialog())
                {
                    // The OK button keeps the dialog open on invalid input, so a returned OK means
                    // Settings holds validated values.
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        ed.WriteMessage("\nIITP已取消。");
                        return;
                    }

                    IReadOnlyList<string> paths = SelectImageFiles(doc.Database.Filename);
                    if (paths.Count == 0)
                    {
                        ed.WriteMessage("\n未选择图片文件。");
                        return;
                    }

                    PromptPointResult ppr = ed.GetPoint(new PromptPointOptions("\n指定插入点: "));
                    if (ppr.Status != PromptStatus.OK)
                    {
                        ed.WriteMessage("\n未指定插入点，操作取消。");
                        return;
                    }

                    // Each file is opened to read its pixel size and DPI before the drawing is
                    // touched, so an unreadable file lands in the catch below with nothing
                    // inserted.
                    var images = paths.Select(ImageDimensionReader.Read).ToList();
                    var basePoint = new CadPoint(ppr.Value.X, ppr.Value.Y, ppr.Value.Z);
                    int inserted = InsertRasterImages(doc, dialog.Settings, images, basePoint);
                    doc.TransactionManager.FlushGraphics();
                    ed.UpdateScreen();
                    ed.WriteMessage("\n完成！共插入 {0} 个图片文件。", inserted);
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nIITP运行失败：{0}", ex.Message);
            }
        }

        private static IReadOnlyList<string> SelectImageFiles(string drawingPath)
        {
            string initialDirectory = FileDialogDirectory.FromDrawingPath(
                drawingPath,
                Environment.CurrentDirectory);
            using (var openDialog = new OpenFileDialog
            {
                Title = "请选择图片文件",
                Filter = "图片文件 (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif)|" +
                    "*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif",
                Multiselect = true,
                CheckFileExists = true,
                RestoreDirectory = true,
                InitialDirectory = initialDirectory
            })
            {
                return openDialog.ShowDialog() == DialogResult.OK
                    ? openDialog.FileNames.ToList()
                    : Array.Empty<string>();
            }
        }

        private static int InsertRasterImages(
            Document doc,
            InsertSettings settings,
            IReadOnlyList<ImageInfo> images,
            CadPoint basePoint)
        {
            // Setting the drawing units to millimetres matches the millimetre sizes computed from
            // image DPI; this change is made outside the transaction below.
            Database db = doc.Database;
            db.Insunits = UnitsValue.Millimeters;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(
                    blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite);
                ObjectId layerId = EnsureLayer(db, tr, "图片");
                // The drawing's image dictionary is created only if it does not exist yet;
                // definitions are stored in it under ImageDefinitionKey keys.
                ObjectId imageDictId = RasterImageDef.GetImageDictionary(db);
                if (imageDictId.IsNull)
                {
                    imageDictId = RasterImageDef.CreateImageDictionary(db);
                }

                var imageDict = (DBDictionary)tr.GetObject(imageDictId, OpenMode.ForWrite);
                // This holds one definition id per image, in image order. A file picked twice maps
                // to one shared definition because the second lookup finds the key just added.
                var imageDefIds = images
                    .Select(image => EnsureImageDef(tr, imageDict, image.Path, db.Filename))
                    .ToList();
                // Metadata sizes are swapped when their orientation disagrees with the
                // definition's pixel size; for example, 200×100 mm against 800×1200 px becomes
                // 100×200 mm.
                var matchedImages = images
                    .Select((image, index) =>
                    {
                        var imageDef = (RasterImageDef)tr.GetObject(imageDefIds[index], OpenMode.ForRead);
                        Vector2d pixelSize = imageDef.Size;
                        return image.MatchDisplayedPixels(pixelSize.X, pixelSize.Y);
                    })
                    .ToList();
                // Build returns one plan per image in the same order, so plans[i], imageDefIds[i]
                // and images[i] all refer to the same file.
                IReadOnlyList<InsertItemPlan> plans = InsertPlanner.Build(settings, matchedImages, basePoint);

                for (int i = 0; i < plans.Count; i++)
                {
                    InsertItemPlan plan = plans[i];
                    ObjectId defId = imageDefIds[i];
                    var imageDef = (RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);

                    var raster = new RasterImage
                    {
                        ImageDefId = defId,
                        ShowImage = true,
                        LayerId = layerId
                    };
                    // The origin is the image's lower-left corner, and the U and V vectors give
                    // its drawn width along X and height along Y. The image therefore covers
                    // X..X+Width and Y..Y+Height.
                    raster.Orientation = new CoordinateSystem3d(
                        new Point3d(plan.X, plan.Y, plan.Z),
                        new Vector3d(plan.Width, 0, 0),
                        new Vector3d(0, plan.Height, 0));

                    // The image is appended and registered with the transaction before
                    // association, so it already has a database id when it is linked to its
                    // definition.
                    modelSpace.AppendEntity(raster);
                    tr.AddNewlyCreatedDBObject(raster, true);
                    RasterImage.EnableReactors(true);
                    raster.AssociateRasterDef(imageDef);

                    if (plan.ShowFilename)
                    {
                        AddFilenameText(tr, modelSpace, layerId, plan);
                    }
                }

                tr.Commit();
                return plans.Count;
            }
        }

        /// <summary>
        /// Returns the existing layer's id if there is one. Otherwise it upgrades the table to
        /// write and adds a default record, which must also be registered with the transaction to
        /// be committed.
        /// </summary>
        private static ObjectId EnsureLayer(Database db, Transaction tr, string layerName)
        {
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName))
            {
                return layerTable[layerName];
            }

            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord { Name = layerName };
            ObjectId layerId = layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return layerId;
        }

        /// <summary>
        /// Keys combine the file name with a path hash, so the same path reuses its definition. A
        /// new definition stores a drawing-relative source path when the image is under the
        /// drawing's folder, and it is loaded before it is added to the dictionary.
        /// </summary>
        private static ObjectId EnsureImageDef(
            Transaction tr,
            DBDictionary imageDict,
            string path,
            string drawingPath)
        {
            string key = ImageDefinitionKey.FromPath(path);
            if (imageDict.Contains(key))
            {
                return imageDict.GetAt(key);
            }

            var imageDef = new RasterImageDef
            {
                SourceFileName = ImageSourcePath.ForImageDef(path, drawingPath)
            };
            imageDef.Load();
            ObjectId imageDefId = imageDict.SetAt(key, imageDef);
            tr.AddNewlyCreatedDBObject(imageDef, true);
            return imageDefId;
        }

        /// <summary>
        /// The label starts at the image's left edge, BaseWidth/20 below its origin, with height
        /// BaseWidth/30 but at least 1. For BaseWidth 3000 that is 150 below and 100 tall.
        /// </summary>
        private static void AddFilenameText(
            Transaction tr,
            BlockTableRecord modelSpace,
            ObjectId layerId,
            InsertItemPlan plan)
        {
            var text = new DBText
            {
                Position = new Point3d(plan.X, plan.Y - plan.BaseWidth / 20, plan.Z),
                Height = Math.Max(1.0, plan.BaseWidth / 30),
                TextString = Path.GetFileNameWithoutExtension(plan.Path),
                LayerId = layerId
            };
            modelSpace.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
        }
    }
}
