// Stand-in for AutoCAD: the command line's input while it waits. AutoCAD keeps its windows live while
// it waits for the user; so here the lines of a reader are read on a thread of their own, and the
// command line's thread handles the events of the forms until a line comes, or until a form queues
// input of its own (Document.SendStringToExecute), which then is the next input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace AcadHost
{
    public sealed class LiveInput : TextReader
    {
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public LiveInput(TextReader reader)
        {
            var thread = new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>The next line, or the input a form queued meanwhile; null at the end of the input.</summary>
        public override string ReadLine()
        {
            while (true)
            {
                CommandLine.PumpEventsOnce();
                if (CommandLine.Current != null && CommandLine.Current.TryTakeQueued(out string queued)) return queued;
                try
                {
                    if (lines.TryTake(out string line, 20)) return line;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
                if (lines.IsCompleted) return null;
            }
        }
    }

    public sealed partial class CommandLine
    {
        internal static void PumpEventsOnce() => PumpEvents();

        internal bool TryTakeQueued(out string item)
        {
            item = pending.Count > 0 ? Pop() : null;
            return item != null;
        }
    }
}
