// Stand-in for AutoCAD: the SAVEAS command of the command line. The drawing stays in memory (the
// stand-in writes no DWG file); SAVEAS gives it the file name that Database.Filename reports.
using System.IO;

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        private void SaveAsCommand()
        {
            string name = Ask("\nEnter file name: ").Trim('"');
            if (name.Length == 0) return;
            if (!Path.HasExtension(name)) name += ".dwg";
            Database.Filename = Path.GetFullPath(name);
            Write("\nDrawing named " + Database.Filename + " (kept in memory).");
        }
    }
}
