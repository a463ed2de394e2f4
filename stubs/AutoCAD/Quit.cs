// Stand-in for AutoCAD: the quit events of Autodesk.AutoCAD.ApplicationServices.Core.Application,
// raised when the command line's input ends, as AutoCAD raises them when it is closed.
using System;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static event EventHandler BeginQuit;
        public static event EventHandler QuitWillStart;
        public static event EventHandler QuitAborted;

        internal static void RaiseQuit()
        {
            BeginQuit?.Invoke(null, EventArgs.Empty);
            QuitWillStart?.Invoke(null, EventArgs.Empty);
        }
    }
}
