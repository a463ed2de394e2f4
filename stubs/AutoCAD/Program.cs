// Stand-in for AutoCAD: acad.exe. `mono acad.exe [plug-in.dll ...] < script` opens one empty drawing,
// NETLOADs the plug-ins named, then runs the script's lines as typed input.
using System;
using System.Text;

namespace AcadHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var output = Console.Out;
            var commandLine = new CommandLine(new LiveInput(Console.In), output);
            foreach (string plugin in args) commandLine.NetLoad(plugin);
            commandLine.Execute();
            return 0;
        }
    }
}
