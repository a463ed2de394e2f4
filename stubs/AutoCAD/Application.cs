// Stand-in for AutoCAD: Autodesk.AutoCAD.ApplicationServices(.Core), EditorInput and Windows:
// the document manager, documents, the editor and the application events, over AcadHost's command line.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => AcadHost.CommandLine.Current.Documents;

        public static event EventHandler Idle;

        public static Windows.Window MainWindow { get; } = new Windows.Window();

        internal static bool HasIdleHandlers => Idle != null;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Calls the registered LISP function named by the first value with the rest as its arguments.</summary>
        public static ResultBuffer Invoke(ResultBuffer args) => AcadHost.CommandLine.Current.Invoke(args);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }

        public static Windows.Window MainWindow => Core.Application.MainWindow;

        public static ResultBuffer Invoke(ResultBuffer args) => Core.Application.Invoke(args);
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();


        public Document MdiActiveDocument { get; private set; }
        public int Count => documents.Count;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;

        internal Document Add(Document document)
        {
            documents.Add(document);
            MdiActiveDocument = document;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }

        public IEnumerator GetEnumerator() => documents.GetEnumerator();
    }

    public sealed partial class Document
    {
        private static long nextPointer = 0x10000;

        internal Document(string name)
        {
            Name = name;
            Database = new Database(true, false);
            Editor = new Editor(this);
            UnmanagedObject = new IntPtr(nextPointer += 0x100);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public IntPtr UnmanagedObject { get; }

        /// <summary>Queues the text as typed input; it runs before the next input line is read.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            AcadHost.CommandLine.Current.Queue(command);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        internal Editor(ApplicationServices.Document document) { Document = document; }

        public ApplicationServices.Document Document { get; }

        public void WriteMessage(string message) => AcadHost.CommandLine.Current.Write(message);

        public void WriteMessage(string message, params object[] parameter) =>
            WriteMessage(parameter.Length == 0 ? message : string.Format(message, parameter));
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { this.ids = new List<ObjectId>(ids).ToArray(); }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The main window of the application; the command line has none, so its handle is zero.</summary>
    public sealed class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}
