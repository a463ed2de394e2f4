/*
 * Loads load_tortaria.lsp from the assembly's own folder into each AutoCAD drawing by sending a
 * LISP load expression to that drawing's command line. Initialize handles the drawing already
 * active, starts the update check, then subscribes to document events. Creation and activation
 * both go through LoadIntoDocument, which uses a static set of native document handles so a
 * drawing is loaded only once. Destruction drops the handle from that set, and Terminate removes
 * the handlers.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TortaRia.Loader
{
    /// <summary>
    /// Loads load_tortaria.lsp into each drawing once, counting the one already open at startup,
    /// and starts the update check.
    /// </summary>
    public sealed class Commands : IExtensionApplication
    {
        /// <summary>
        /// Native document pointers (Document.UnmanagedObject) of drawings already sent the load
        /// expression; shared by every handler and pruned when a drawing is destroyed.
        /// </summary>
        private static readonly HashSet<IntPtr> LoadedDocuments = new HashSet<IntPtr>();

        public void Initialize()
        {
            // Runs before the events are hooked; if the same drawing is later activated, its
            // handle is already in the set and no second load is sent.
            TryLoadIntoActiveDocument();

            string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // With no resolvable folder the update check is skipped, but LISP loading still
            // proceeds.
            if (!string.IsNullOrWhiteSpace(installDir))
            {
                UpdateCheck.StartOnce(installDir);
            }

            Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        }

        public void Terminate()
        {
            Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            LoadIntoDocument(e.Document);
        }

        /// <summary>
        /// Activations after the first for a drawing return early on the handle check.
        /// </summary>
        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            LoadIntoDocument(e.Document);
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null)
            {
                LoadedDocuments.Remove(e.Document.UnmanagedObject);
            }
        }

        private static void TryLoadIntoActiveDocument()
        {
            LoadIntoDocument(Application.DocumentManager.MdiActiveDocument);
        }

        private static void LoadIntoDocument(Document document)
        {
            if (document == null)
            {
                return;
            }

            IntPtr handle = document.UnmanagedObject;
            // Add returns false for a handle already present, which stops the load. A zero handle
            // skips this test and is never recorded, so it loads on every call.
            if (handle != IntPtr.Zero && !LoadedDocuments.Add(handle))
            {
                return;
            }

            string loaderPath = FindLoaderPath();
            if (loaderPath.Length == 0)
            {
                // A missing loader is reported on that drawing's command line, and the handle
                // stays recorded, so the message appears once per drawing.
                document.Editor.WriteMessage("\nRalviTo: load_tortaria.lsp not found.");
                return;
            }

            string lispPath = ToLispPath(loaderPath);
            // The trailing space ends the input so the command line evaluates the expression.
            string command = "(load \"" + lispPath + "\") ";
            // Arguments: activate the document, don't wrap up an inactive one, don't echo the
            // command.
            document.SendStringToExecute(command, true, false, false);
        }

        private static string FindLoaderPath()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDir))
            {
                return string.Empty;
            }

            string loaderPath = Path.Combine(assemblyDir, "load_tortaria.lsp");
            if (!File.Exists(loaderPath))
            {
                return string.Empty;
            }

            return loaderPath;
        }

        private static string ToLispPath(string path)
        {
            // LISP strings treat backslash as an escape, so separators become forward slashes and
            // quotes are escaped; e.g. C:\Tools\TR\load_tortaria.lsp becomes
            // C:/Tools/TR/load_tortaria.lsp.
            return path.Replace('\\', '/').Replace("\"", "\\\"");
        }
    }
}
