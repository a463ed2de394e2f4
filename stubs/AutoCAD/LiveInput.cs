// Stand-in for AutoCAD: typed input that keeps the windows live. acad.exe reads its input lines on a
// thread of their own; while none has come, the command line pumps window events and, at the
// command prompt, runs the text that palettes and modeless forms queue, as AutoCAD does.
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>The lines of the reader, read on a thread of their own, for a command line of this thread.</summary>
        public static TextReader Live(TextReader input) => new LiveReader(input);

        private sealed class LiveReader : TextReader
        {
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public LiveReader(TextReader input)
            {
                new Thread(() =>
                {
                    string line;
                    while ((line = input.ReadLine()) != null) lines.Add(line);
                    lines.CompleteAdding();
                }) { IsBackground = true }.Start();
            }

            public override string ReadLine()
            {
                while (true)
                {
                    if (lines.TryTake(out string line, 20)) return line;
                    if (lines.IsCompleted) return null;
                    CommandLine commandLine = Current;
                    PumpEvents();
                    // An empty line at the command prompt does nothing; the queued text runs next.
                    if (commandLine.pending.Count > 0 && commandLine.running.Count == 0 && commandLine.lispDepth == 0) return string.Empty;
                }
            }
        }
    }
}
