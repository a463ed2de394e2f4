// Stand-in for AutoCAD: dialogs, system variables, document events, document locks and the
// pick-first set of Autodesk.AutoCAD.ApplicationServices, and the COM document object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["DIMTXT"] = 2.5,
            ["DIMSCALE"] = 1.0,
            ["TEXTSIZE"] = 2.5,
            ["BACKGROUNDPLOT"] = (short)2,
            ["CMDACTIVE"] = (short)0,
        };

        /// <summary>A system variable; ACADPREFIX is the folder of acad.exe.</summary>
        public static object GetSystemVariable(string name)
        {
            if (name.Equals("ACADPREFIX", StringComparison.OrdinalIgnoreCase)) return AppDomain.CurrentDomain.BaseDirectory;
            if (name.Equals("CMDACTIVE", StringComparison.OrdinalIgnoreCase)) return AcadHost.CommandLine.Current.CommandActive;
            if (name.Equals("DWGPREFIX", StringComparison.OrdinalIgnoreCase)) return AcadHost.CommandLine.Current.DrawingPrefix;
            // Only the variables in the table and the three above exist in this stub; AutoCAD
            // knows many more names.
            if (Variables.TryGetValue(name, out object value)) return value;
            throw new ArgumentException("eInvalidInput: " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (!Variables.ContainsKey(name)) throw new ArgumentException("eInvalidInput: " + name);
            Variables[name] = value;
        }

        public static void UpdateScreen() { }

        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();

        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow) => formToShow.ShowDialog(owner);

        public static void ShowModelessDialog(Form formToShow) => formToShow.Show();

        public static void ShowModelessDialog(IWin32Window owner, Form formToShow) => formToShow.Show(owner);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void UpdateScreen() => Core.Application.UpdateScreen();
        public static DialogResult ShowModalDialog(Form formToShow) => Core.Application.ShowModalDialog(formToShow);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow) => Core.Application.ShowModalDialog(owner, formToShow);
        public static void ShowModelessDialog(Form formToShow) => Core.Application.ShowModelessDialog(formToShow);
        public static void ShowModelessDialog(IWin32Window owner, Form formToShow) => Core.Application.ShowModelessDialog(owner, formToShow);
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed partial class DocumentCollection
    {
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        internal void Close(Document document)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            documents.Remove(document);
            MdiActiveDocument = documents.LastOrDefault();
        }
    }

    public sealed partial class Document
    {
        private ObjectId[] pickFirst = new ObjectId[0];

        public event EventHandler ImpliedSelectionChanged;
        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event EventHandler LispWillStart;
        public event EventHandler LispEnded;

        /// <summary>The command running now, or empty.</summary>
        public string CommandInProgress => AcadHost.CommandLine.Current.CommandInProgress;

        /// <summary>
        /// No lock is taken in this stub; in AutoCAD the document stays locked until the returned
        /// lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        internal ObjectId[] PickFirst => pickFirst.Where(id => !id.IsErased && id.IsValid).ToArray();

        internal void SetPickFirst(ObjectId[] ids)
        {
            pickFirst = ids ?? new ObjectId[0];
            ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void ClearPickFirst()
        {
            if (pickFirst.Length > 0) SetPickFirst(new ObjectId[0]);
        }

        internal void OnCommand(string name, bool starting, bool cancelled)
        {
            var args = new CommandEventArgs(name.ToUpperInvariant());
            if (starting) CommandWillStart?.Invoke(this, args);
            else if (cancelled) CommandCancelled?.Invoke(this, args);
            else CommandEnded?.Invoke(this, args);
        }

        internal void OnLisp(bool starting) => (starting ? LispWillStart : LispEnded)?.Invoke(this, EventArgs.Empty);
    }

    public static class DocumentExtension
    {
        /// <summary>The document's COM object: PickfirstSelectionSet with Count and Item(i).Handle.</summary>
        public static object GetAcadDocument(this Document document) => new Interop.AcadDocument(document);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Interop
{
    public sealed class AcadDocument
    {
        private readonly Document document;
        internal AcadDocument(Document document) { this.document = document; }
        public AcadSelectionSet PickfirstSelectionSet => new AcadSelectionSet(document.PickFirst);
    }

    public sealed class AcadSelectionSet
    {
        private readonly ObjectId[] ids;
        internal AcadSelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public AcadEntity Item(object index) => new AcadEntity(ids[Convert.ToInt32(index)]);
    }

    public sealed class AcadEntity
    {
        private readonly ObjectId id;
        internal AcadEntity(ObjectId id) { this.id = id; }
        public string Handle => id.Handle.ToString();
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// This does nothing in the stub; AutoCAD moves the keyboard focus to the drawing window.
        /// </summary>
        public static void SetFocusToDwgView() { }
    }
}
