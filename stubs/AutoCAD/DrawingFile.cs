// Stand-in for AutoCAD: SAVEAS of the command line. The stand-in cannot write a DWG file; SAVEAS
// only gives the drawing its file name, and with it the folder that relative paths start from.
using System.IO;

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>SAVEAS: the drawing's new file name; Enter keeps the current one, ".dwg" is added when no extension is given.</summary>
        private void SaveAs()
        {
            string name = Ask("\nSave drawing as <" + Database.Filename + ">: ").Trim('"');
            if (name.Length == 0) return;
            if (!Path.HasExtension(name)) name += ".dwg";
            Database.Filename = Path.GetFullPath(name);
        }
    }
}
