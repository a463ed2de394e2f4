// Stand-in for AutoCAD: raster image definitions of Autodesk.AutoCAD.DatabaseServices. Loading a
// definition reads the pixel size stored in the file (no EXIF turn is applied).
using System.Drawing;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = string.Empty;
        public Vector2d Size { get; private set; }

        /// <summary>
        /// Reads the file's pixel size. A relative name (".\\a.jpg") is found from the folder of the
        /// definition's drawing, or of the active drawing when the definition is in none yet.
        /// </summary>
        public void Load()
        {
            using (var stream = File.OpenRead(ActiveFileName))
            using (Image image = Image.FromStream(stream, false, false))
            {
                Size = new Vector2d(image.Width, image.Height);
            }
        }

        public void Unload(bool modifyDatabase) { }

        /// <summary>The file that SourceFileName names, found on this machine.</summary>
        internal string ActiveFileName
        {
            get
            {
                string name = SourceFileName.Replace('\\', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(name)) return name;
                string drawing = (Database ?? AcadHost.CommandLine.Current?.Document?.Database)?.Filename;
                string folder = string.IsNullOrEmpty(drawing) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Path.GetFullPath(drawing));
                return Path.GetFullPath(Path.Combine(folder, name));
            }
        }
    }
}
