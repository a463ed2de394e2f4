// Stand-in for AutoCAD: raster images of Autodesk.AutoCAD.DatabaseServices (RasterImage and its
// RasterImageDef) with their file paths, pixel size, orientation, clip boundary and pixel-to-model
// transform, and the -IMAGE / IMAGEATTACH command that attaches a picture at a point with a width.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>An origin and two axes; a raster image's axes span its whole width and height.</summary>
    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
        }

        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }

    public sealed class Point2dCollection : IEnumerable<Point2d>
    {
        private readonly List<Point2d> items = new List<Point2d>();
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) { items.AddRange(points); }
        public int Count => items.Count;
        public Point2d this[int index] => items[index];
        public int Add(Point2d point) { items.Add(point); return items.Count - 1; }
        public IEnumerator<Point2d> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct Matrix3d
    {
        /// <summary>The affine map that takes (1,0,0), (0,1,0), (0,0,1) to the three columns and the origin to the translation.</summary>
        internal static Matrix3d FromColumns(Vector3d x, Vector3d y, Vector3d z, Vector3d translation) =>
            new Matrix3d(new[] { x.X, y.X, z.X, translation.X, x.Y, y.Y, z.Y, translation.Y, x.Z, y.Z, z.Z, translation.Z, 0, 0, 0, 1.0 });
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UnitsValue
    {
        Undefined = 0,
        Millimeters = 4,
    }

    public sealed partial class Database
    {
        /// <summary>INSUNITS: the unit of the drawing, kept as set.</summary>
        public UnitsValue Insunits { get; set; }
    }

    /// <summary>The definition of an attached picture: its file and its size in pixels, read from the file.</summary>
    public sealed class RasterImageDef : DBObject
    {
        /// <summary>The path as it was given when the picture was attached.</summary>
        public string SourceFileName { get; set; } = string.Empty;

        /// <summary>The full path where the picture was found when it was loaded.</summary>
        public string ActiveFileName { get; private set; } = string.Empty;

        public Vector2d Size { get; private set; }
        public bool IsLoaded { get; private set; }
        public bool IsEmbedded => false;
        public bool ImageModified => false;

        /// <summary>
        /// Reads the file's pixel size. A relative name (".\\a.jpg") is found beside the
        /// definition's drawing, or the active drawing when the definition is in none yet.
        /// </summary>
        public void Load() => Load(Database ?? AcadHost.CommandLine.Current.Document.Database);

        public void Unload(bool modifyDatabase) { }

        private const string ImageDictionaryName = "ACAD_IMAGE_DICT";

        /// <summary>The image dictionary of the named-objects dictionary, or Null when the drawing has none.</summary>
        public static ObjectId GetImageDictionary(Database database)
        {
            var named = (DBDictionary)database.Lookup(database.NamedObjectsDictionaryId);
            return named.Contains(ImageDictionaryName) ? named.GetAt(ImageDictionaryName) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database database)
        {
            ObjectId existing = GetImageDictionary(database);
            if (!existing.IsNull) return existing;
            var named = (DBDictionary)database.Lookup(database.NamedObjectsDictionaryId);
            named.UpgradeOpen();
            return named.SetAt(ImageDictionaryName, new DBDictionary());
        }

        /// <summary>Finds the source file (as given, or beside the drawing) and reads its pixel size from its header.</summary>
        internal void Load(Database drawing)
        {
            string path = SourceFileName.Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(path) && !File.Exists(path) && !string.IsNullOrEmpty(drawing.Filename))
                path = Path.Combine(Path.GetDirectoryName(drawing.Filename), path);
            if (!File.Exists(path)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Cannot find \"" + SourceFileName + "\".");
            try
            {
                using (var stream = File.OpenRead(path))
                using (var picture = System.Drawing.Image.FromStream(stream, false, false))
                    Size = new Vector2d(picture.Width, picture.Height);
            }
            catch (System.Exception)
            {
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "\"" + SourceFileName + "\" is not a valid image file.");
            }
            ActiveFileName = Path.GetFullPath(path);
            IsLoaded = true;
        }
    }

    /// <summary>An attached picture (IMAGE): the lower-left corner and the full width and height axes of its definition's pixels.</summary>
    public sealed class RasterImage : Entity
    {
        internal override string DxfName => "IMAGE";

        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; }
        public bool ShowImage { get; set; } = true;
        public bool IsClipped { get; set; }

        /// <summary>The stand-in keeps no reactors between images and their definitions.</summary>
        public static void EnableReactors(bool enable) { }

        public void AssociateRasterDef(RasterImageDef imageDef) => ImageDefId = imageDef.ObjectId;

        private Vector2d PixelSize => ((RasterImageDef)Database.Lookup(ImageDefId)).Size;

        /// <summary>The clip boundary in pixels; unclipped, it is the image frame, from (-0.5,-0.5) to (width-0.5,height-0.5), closed.</summary>
        public Point2dCollection GetClipBoundary()
        {
            Vector2d size = PixelSize;
            double right = size.X - 0.5, bottom = size.Y - 0.5;
            return new Point2dCollection(new[] { new Point2d(-0.5, -0.5), new Point2d(right, -0.5), new Point2d(right, bottom), new Point2d(-0.5, bottom), new Point2d(-0.5, -0.5) });
        }

        /// <summary>Pixel coordinates (row 0 at the top, pixel centres on whole numbers) to model coordinates.</summary>
        public Matrix3d PixelToModelTransform
        {
            get
            {
                Vector2d size = PixelSize;
                CoordinateSystem3d axes = Orientation;
                Vector3d across = axes.Xaxis * (1 / size.X), down = axes.Yaxis * (-1 / size.Y);
                Point3d topLeft = axes.Origin + axes.Yaxis + across * 0.5 + down * 0.5;
                return Matrix3d.FromColumns(across, down, axes.Xaxis.CrossProduct(axes.Yaxis).GetNormal(), topLeft - Point3d.Origin);
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                CoordinateSystem3d axes = Orientation;
                Extents3d extents = Extents3d.Empty;
                foreach (Point3d p in new[] { axes.Origin, axes.Origin + axes.Xaxis, axes.Origin + axes.Yaxis, axes.Origin + axes.Xaxis + axes.Yaxis }) extents.AddPoint(p);
                return extents;
            }
        }

        internal override IEnumerable<string> Describe()
        {
            var definition = (RasterImageDef)Database.Lookup(ImageDefId);
            CoordinateSystem3d axes = Orientation;
            yield return "Saved path: " + definition.SourceFileName;
            yield return "Active path: " + definition.ActiveFileName;
            yield return "Insertion point: " + Format.Point(axes.Origin);
            yield return "Width: " + Format.Number(axes.Xaxis.Length) + "  Height: " + Format.Number(axes.Yaxis.Length)
                + "  Rotation: " + Format.Number(Math.Atan2(axes.Xaxis.Y, axes.Xaxis.X) * 180 / Math.PI);
            yield return "Image size in pixels: width= " + definition.Size.X + ", height= " + definition.Size.Y;
        }
    }
}

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        private const string ImageDictionary = "ACAD_IMAGE_DICT";

        /// <summary>-IMAGE: only the Attach option, then as IMAGEATTACH.</summary>
        private void ImageCommand()
        {
            while (true)
            {
                string option = Ask("\nEnter image option [Attach] <Attach>: ");
                if (option.Length == 0 || "ATTACH".StartsWith(option.ToUpperInvariant(), StringComparison.Ordinal)) break;
                Write("\nInvalid option keyword.");
            }
            AttachImage();
        }

        /// <summary>
        /// IMAGEATTACH: file, insertion point (lower-left corner), scale factor and rotation. A picture
        /// without resolution is one unit wide, so the scale factor is its width in drawing units.
        /// </summary>
        private void AttachImage()
        {
            string file = Ask("\nEnter image file name to attach: ").Trim('"');
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                ObjectId definitionId;
                RasterImageDef definition;
                try
                {
                    definitionId = ImageDefinition(transaction, file);
                    definition = (RasterImageDef)transaction.GetObject(definitionId, OpenMode.ForRead);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception e)
                {
                    Write("\n" + e.Message);
                    return;
                }
                Point3d origin = AskDefaultPoint("\nSpecify insertion point <0,0>: ");
                Write("\nBase image size: Width: 1.000000, Height: " + (definition.Size.Y / definition.Size.X).ToString("F6", CultureInfo.InvariantCulture) + ", Unitless");
                double width;
                while ((width = AskNumber("\nSpecify scale factor <1>: ", 1)) <= 0) Write("\nRequires a positive number.");
                double rotation = AskNumber("\nSpecify rotation angle <0>: ", 0) * Math.PI / 180;
                double height = width * definition.Size.Y / definition.Size.X;
                var image = new RasterImage
                {
                    ImageDefId = definitionId,
                    Orientation = new CoordinateSystem3d(origin,
                        new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0) * width,
                        new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0) * height),
                };
                var space = (BlockTableRecord)transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(image);
                transaction.AddNewlyCreatedDBObject(image, true);
                transaction.Commit();
            }
        }

        private Point3d AskDefaultPoint(string prompt)
        {
            while (true)
            {
                string input = Ask(prompt);
                if (input.Length == 0) return Point3d.Origin;
                if (TryParsePoint(input, out Point3d point)) return point;
                Write("\nInvalid point.");
            }
        }

        /// <summary>The definition of a file in the drawing's image dictionary: the one already loaded from it, or a new one named after it.</summary>
        private ObjectId ImageDefinition(Transaction transaction, string file)
        {
            var named = (DBDictionary)transaction.GetObject(Database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary images;
            if (named.Contains(ImageDictionary)) images = (DBDictionary)transaction.GetObject(named.GetAt(ImageDictionary), OpenMode.ForWrite);
            else
            {
                images = new DBDictionary();
                named.UpgradeOpen();
                named.SetAt(ImageDictionary, images);
                transaction.AddNewlyCreatedDBObject(images, true);
            }
            var definition = new RasterImageDef { SourceFileName = file };
            definition.Load(Database);
            foreach (DBDictionaryEntry entry in images)
            {
                if (transaction.GetObject(entry.Value, OpenMode.ForRead) is RasterImageDef known && known.ActiveFileName == definition.ActiveFileName)
                    return entry.Value;
            }
            string name = Path.GetFileNameWithoutExtension(file), key = name;
            for (int n = 2; images.Contains(key); n++) key = name + "(" + n + ")";
            ObjectId id = images.SetAt(key, definition);
            transaction.AddNewlyCreatedDBObject(definition, true);
            return id;
        }
    }
}
