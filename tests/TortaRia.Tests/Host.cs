using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AcadHost;

namespace TortaRia.Tests
{
    /// <summary>Runs script lines through the AutoCAD stand-in with TortaRia.dll loaded, as typed input.</summary>
    internal static class Host
    {
        internal static string PluginDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The folder of TortaRia.sln, above the test output.</summary>
        internal static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(PluginDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "TortaRia.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        internal static string Run(params string[] lines) =>
            CommandLine.Run(string.Join("\n", lines), Path.Combine(PluginDirectory, "TortaRia.dll"));

        /// <summary>The value printed for the last LISP call of the output.</summary>
        internal static string LastValue(string output) =>
            output.Split('\n').Where(line => line.Length > 0).Last();

        /// <summary>The handles that LIST printed, in order.</summary>
        internal static string[] Handles(string output) =>
            System.Text.RegularExpressions.Regex.Matches(output, "Handle = ([0-9a-f]+)").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToArray();

        /// <summary>The numbers of a printed list such as (1.0 2.0 3.0).</summary>
        internal static double[] Numbers(string printed) =>
            printed.Trim('(', ')').Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }
}
