// Stand-in for AutoCAD: raster images of Autodesk.AutoCAD.DatabaseServices (RasterImage, its
// RasterImageDef and the image dictionary), the drawing's insertion units, and the coordinate system
// that places an image. Loading a definition reads the pixel size stored in the file (no EXIF turn
// is applied).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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

    public class RasterImageDef : DBObject
    {
        private const string ImageDictionaryName = "ACAD_IMAGE_DICT";

        public string SourceFileName { get; set; } = string.Empty;

        /// <summary>The full path where the picture was found when it was loaded.</summary>
        public string ActiveFileName { get; private set; } = string.Empty;

        public Vector2d Size { get; private set; }

        /// <summary>
        /// Reads the file's pixel size. A relative name (".\\a.jpg") is found from the folder of the
        /// definition's drawing, or of the active drawing when the definition is in none yet.
        /// </summary>
        public void Load()
        {
            string name = SourceFileName.Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(name))
            {
                string drawing = (Database ?? AcadHost.CommandLine.Current?.Document?.Database)?.Filename;
                string folder = string.IsNullOrEmpty(drawing) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Path.GetFullPath(drawing));
                name = Path.Combine(folder, name);
            }
            using (var stream = File.OpenRead(name))
            using (Image image = Image.FromStream(stream, false, false))
            {
                Size = new Vector2d(image.Width, image.Height);
            }
            ActiveFileName = Path.GetFullPath(name);
        }

        public void Unload(bool modifyDatabase) { }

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
    }

    /// <summary>An attached picture (IMAGE): the lower-left corner and the full width and height axes of its definition's pixels.</summary>
    public class RasterImage : Entity
    {
        internal override string DxfName => "IMAGE";

        public ObjectId ImageDefId { get; set; }
        public bool ShowImage { get; set; } = true;
        public CoordinateSystem3d Orientation { get; set; }

        /// <summary>The stand-in keeps no reactors between images and their definitions.</summary>
        public static void EnableReactors(bool enable) { }

        public void AssociateRasterDef(RasterImageDef imageDef) => ImageDefId = imageDef.ObjectId;

        internal override IEnumerable<string> Describe()
        {
            var definition = Database?.Lookup(ImageDefId) as RasterImageDef;
            CoordinateSystem3d axes = Orientation;
            yield return "Saved path: " + definition?.SourceFileName;
            yield return "Active path: " + definition?.ActiveFileName;
            yield return "Insertion point: " + Format.Point(axes.Origin);
            yield return "Width: " + Format.Number(axes.Xaxis.Length) + "  Height: " + Format.Number(axes.Yaxis.Length)
                + "  Rotation: " + Format.Number(Math.Atan2(axes.Xaxis.Y, axes.Xaxis.X) * 180 / Math.PI);
            if (definition != null) yield return "Image size in pixels: width= " + definition.Size.X + ", height= " + definition.Size.Y;
        }
    }
}
