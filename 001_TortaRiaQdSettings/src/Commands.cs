using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace TortaRia.QdSettings
{
    public sealed partial class Commands : IExtensionApplication
    {
        /// <summary>
        /// Group 0 limits the selection to single-line TEXT and group 8 to layers matching the
        /// wildcards. Bind still checks each layer with QdszFilter.IsNumberLayer.
        /// </summary>
        private static readonly TypedValue[] NumberFilter =
        {
            new TypedValue(0, "TEXT"), new TypedValue(8, "*编号*,*bh*,*BH*")
        };
        private static List<ObjectId> pickedIds = new List<ObjectId>();
        private static List<ObjectId> currentIds = new List<ObjectId>();
        private const string RunCommand = "Hs_QdszRun";
        private static QdszForm form;
        private static QdszRequest pending;
        // The drawing the listed numbers belong to.
        private static Document boundDocument;
        private static bool filtered;
        private static bool running;
        private static bool idleHooked;
        private static bool followPending;
        private static bool refreshPending;
        private static bool rehighlightPending;
        private static bool formHidden;
        private static bool appliedOnPick;
        private static bool finishedWork;
        // Until then, a selection change right after our own command is taken as
        // the highlight it restored rather than a new pick.
        private static DateTime ranUntil = DateTime.MinValue;
        private static readonly HashSet<Document> watchedDocuments = new HashSet<Document>();

        public void Initialize()
        {
        }

        public void Terminate()
        {
        }

        [CommandMethod("hs_qdsz", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void ShowManager()
        {
            Guard("hs_qdsz", ShowManagerCore);
        }

        [CommandMethod(RunCommand, CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoHistory)]
        public void Run()
        {
            // The request is taken and cleared before anything can fail, so OnIdle, which waits
            // while a request is pending, is not held up by a request that throws.
            QdszRequest request = pending;
            pending = null;

            // Set first so that selection and idle events raised by our own prompts are ignored
            // until the finally block resets it.
            running = true;
            formHidden = false;
            appliedOnPick = false;
            finishedWork = false;
            // After selecting or resetting, the numbers are highlighted again and
            // the form comes back to the front.
            bool reselected = request != null
                && (request.Kind == QdszRequestKind.Select || request.Kind == QdszRequestKind.FilterSelect || request.Kind == QdszRequestKind.Reset);
            // Picking a value, a reference or an insertion point ends with nothing selected.
            bool deselect = request != null && (request.Kind == QdszRequestKind.PickValue || request.Kind == QdszRequestKind.PickReference || request.Kind == QdszRequestKind.OutputStats);
            try
            {
                if (request != null)
                {
                    Guard(RunCommand, () => RunCore(request));
                }
            }
            finally
            {
                // Writing straight after a pick also leaves nothing selected, so the numbers are
                // not highlighted again.
                deselect |= appliedOnPick;
                if (deselect)
                {
                    Deselect(Application.DocumentManager.MdiActiveDocument);
                }
                else
                {
                    Highlight(Application.DocumentManager.MdiActiveDocument);
                }
                running = false;
                // Only a run that ends with the numbers highlighted opens the window in which the
                // echoed selection change is ignored. After a deselecting run the next change is
                // always treated as a real pick.
                ranUntil = deselect ? DateTime.MinValue : DateTime.Now.AddSeconds(1.5);
                // The form closes only when something was written or output. Without 保持窗口 any such
                // result closes it, and totals output closes it even with 保持窗口.
                bool close = finishedWork && form != null
                    && (!form.Continuous || request?.Kind == QdszRequestKind.OutputStats);
                if (close)
                {
                    formHidden = false;
                    CloseForm();
                }
                else if (formHidden && form != null)
                {
                    formHidden = false;
                    // ShowModelessDialog is called again because the form was hidden rather than
                    // closed.
                    Guard("显示窗口", () => Application.ShowModelessDialog(form));
                }
                else if (reselected && form != null && form.Visible)
                {
                    form.Activate();
                }
            }
        }

        private static void Guard(string where, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                QdszLog.Write(where, ex);
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n开单设置管理器出错(" + where + ")：" + ex.GetType().Name + ": " + ex.Message
                    + "\n详细信息已记录到 " + QdszLog.FilePath);
            }
        }

        private static void ShowManagerCore()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // The document events are hooked once, when the form is first created. The form is
            // reused afterwards, so the handlers are never added twice.
            if (form == null)
            {
                form = new QdszForm { LayerProvider = ReadLayerNames };
                form.Requested += OnRequested;
                foreach (Document open in Application.DocumentManager)
                {
                    Watch(open);
                }
                Application.DocumentManager.DocumentCreated += (_, e) => Watch(e.Document);
                // Forget a drawing before it is destroyed, and let go of it when the
                // form is bound to it.
                Application.DocumentManager.DocumentToBeDestroyed += (_, e) =>
                {
                    // Removed here so that a later document reusing the slot is hooked again.
                    watchedDocuments.Remove(e.Document);
                    if (ReferenceEquals(e.Document, boundDocument))
                    {
                        // The bound drawing is released so that no ids are read through a
                        // destroyed database.
                        Bind(null, new List<ObjectId>(), false);
                    }
                };
                Application.DocumentManager.DocumentActivated += (_, e) =>
                {
                    // Activating the drawing that is already bound keeps its list, so switching
                    // back and forth between windows of it does not lose the selection.
                    if (e.Document != null && !ReferenceEquals(e.Document, boundDocument))
                    {
                        Guard("切换图纸", () =>
                        {
                            // Another drawing starts with an empty list.
                            Bind(e.Document, new List<ObjectId>(), false);
                        });
                    }
                };
            }

            // Numbers already selected fill the form; otherwise it starts empty.
            PromptSelectionResult current = doc.Editor.SelectImplied();
            // The implied selection is used only when it holds at least one number. Unrelated
            // picked entities leave the previous list alone while the form is open on this
            // drawing.
            if (current.Status == PromptStatus.OK && current.Value != null
                && NumberIds(doc, current.Value.GetObjectIds()).Count > 0)
            {
                Bind(doc, current.Value.GetObjectIds().ToList(), false);
            }
            else if (!form.Visible || !ReferenceEquals(doc, boundDocument))
            {
                ClearSelection(doc);
            }
            Highlight(doc);
            if (form.Visible)
            {
                form.Activate();
                return;
            }
            Application.ShowModelessDialog(form);
        }

        // Watch selection so the form follows what the user picks, including clicks
        // made after the form has been filled. Events are deferred to the idle loop,
        // where no command is running.
        private static void Watch(Document doc)
        {
            // Each document is hooked once. The set stops a document that is both open at startup
            // and created later from getting its handlers twice.
            if (!watchedDocuments.Add(doc))
            {
                return;
            }
            doc.ImpliedSelectionChanged += OnImpliedSelectionChanged;
            doc.CommandEnded += OnCommandEnded;
            doc.LispEnded += (_, __) => RequestRefresh();
        }

        private static void OnImpliedSelectionChanged(object sender, EventArgs e)
        {
            Trace("selection changed running=" + running + " cmd=" + (sender as Document)?.CommandInProgress);
            if (running || form == null || !form.Visible || !form.FollowSelection)
            {
                return;
            }
            // The highlight produced during a command cannot be told apart from a user
            // click. Right after our own command the accepted selection still holds the
            // entities, so rereading it would clear the form. Restore the highlight and
            // keep the form instead.
            if (DateTime.Now < ranUntil && currentIds.Count > 0)
            {
                rehighlightPending = true;
            }
            else
            {
                followPending = true;
            }
            HookIdle();
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            Trace("command ended " + e.GlobalCommandName);
            // Our own command is left out, because Run already highlights and rebinds. A refresh
            // here would race the restored highlight.
            if (!string.Equals(e.GlobalCommandName, RunCommand, StringComparison.OrdinalIgnoreCase))
            {
                RequestRefresh();
            }
        }

        // Rereads the rows after other commands or LISP have run.
        private static void RequestRefresh()
        {
            if (running || form == null || !form.Visible)
            {
                return;
            }
            refreshPending = true;
            HookIdle();
        }

        private static void HookIdle()
        {
            if (!idleHooked)
            {
                idleHooked = true;
                Application.Idle += OnIdle;
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Waits until no command is active and no request of ours is queued. The handler stays
            // hooked and tries again on the next idle tick.
            if (running || pending != null || (doc != null && doc.CommandInProgress.Length > 0))
            {
                return;
            }
            // Unhooked before the flags are read, so an event raised during the work below hooks
            // the handler again and is not lost.
            Application.Idle -= OnIdle;
            idleHooked = false;
            bool follow = followPending;
            bool rebind = refreshPending;
            bool rehighlight = rehighlightPending;
            followPending = refreshPending = rehighlightPending = false;
            if (doc == null || form == null || !form.Visible)
            {
                return;
            }
            try
            {
                // A real pick that arrives in the same idle batch wins over the restore.
                if (rehighlight && !follow)
                {
                    // The selection was cleared after our command. Light the
                    // entities up again by selecting them once more; keep the form.
                    List<ObjectId> picked = ReadPickfirst(doc);
                    Trace("rehighlight pickfirst=" + (picked == null ? -1 : picked.Count));
                    // A null count means reading failed, and a non-empty selection means the user
                    // has picked again since. Only an empty selection is refilled.
                    if (picked != null && picked.Count == 0)
                    {
                        // Changing the selection from the idle handler runs outside any command,
                        // so the document must be locked.
                        using (doc.LockDocument())
                        {
                            Highlight(doc);
                        }
                    }
                    if (rebind)
                    {
                        Rebind(doc);
                    }
                    return;
                }
                // Follow what the user selected without pressing 框选.
                if (follow && form.FollowSelection)
                {
                    List<ObjectId> picked = ReadPickfirst(doc);
                    Trace("idle pickfirst=" + (picked == null ? -1 : picked.Count) + " current=" + currentIds.Count);
                    if (picked != null)
                    {
                        bool found = NumberIds(doc, picked).Count > 0;
                        // A pick with no numbers in it empties the list only under LiveUpdate.
                        // Otherwise the list stays as it was and is reread below.
                        if (found || form.LiveUpdate)
                        {
                            Bind(doc, found ? picked : new List<ObjectId>(), false);
                            return;
                        }
                    }
                }
                if (rebind || follow)
                {
                    Rebind(doc);
                }
            }
            catch (Exception ex)
            {
                QdszLog.Write("跟随选择", ex);
            }
        }

        private static void OnRequested(object sender, QdszRequest request)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || running)
            {
                return;
            }

            Guard("窗口操作", () =>
            {
                switch (request.Kind)
                {
                    case QdszRequestKind.Refresh:
                        Rebind(doc);
                        return;
                    case QdszRequestKind.Refilter:
                        // Refilters the picked list with the current filter. A drawing other than
                        // the bound one starts empty.
                        Bind(doc, ReferenceEquals(doc, boundDocument) ? pickedIds : new List<ObjectId>(), true);
                        return;
                    case QdszRequestKind.Apply:
                        if (request.Edit == null || request.Edit.IsEmpty)
                        {
                            return;
                        }
                        // While another command is running, write straight away to the
                        // listed numbers instead of starting our own command.
                        if (currentIds.Count > 0 && ReferenceEquals(doc, boundDocument)
                            && doc.CommandInProgress.Length > 0 && TryApplyDuringCommand(doc, request.Edit))
                        {
                            return;
                        }
                        break;
                }
                // The request is handed over through a static field because SendStringToExecute
                // only carries text. Run picks it up once the command starts.
                pending = request;
                // Two cancels end any command in progress, so the queued run starts from the
                // command prompt. The trailing space submits the command name.
                string cancel = doc.CommandInProgress.Length > 0 ? "\x03\x03" : string.Empty;
                doc.SendStringToExecute(cancel + RunCommand + " ", true, false, false);
                // Keep keyboard focus in AutoCAD while the selection runs.
                Utils.SetFocusToDwgView();
            });
        }

        // Returns false when writing failed, so the request runs as a command instead.
        private static bool TryApplyDuringCommand(Document doc, QdszEdit edit)
        {
            try
            {
                // Cleared first so that only a write in this call can close the form.
                finishedWork = false;
                using (doc.LockDocument())
                {
                    // The lock is needed because this runs from the form, outside our own command.
                    Apply(doc, edit);
                }
                // Without 保持窗口 the window closes once something was written.
                if (finishedWork && form != null && !form.Continuous)
                {
                    CloseForm();
                }
                return true;
            }
            catch (Exception ex)
            {
                QdszLog.Write("命令中应用", ex);
                // Returning false lets the caller fall back to queueing Run.
                return false;
            }
        }

        private static void RunCore(QdszRequest request)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || form == null)
            {
                return;
            }

            Editor editor = doc.Editor;
            switch (request.Kind)
            {
                case QdszRequestKind.Select:
                case QdszRequestKind.FilterSelect:
                {
                    // 仅框选符合过滤条件的符号: keep only the numbers whose text
                    // carries the filter.
                    bool filter = request.Kind == QdszRequestKind.FilterSelect;
                    // When the form hides while picking, the items already filled in
                    // are written to the picked numbers.
                    QdszEdit collectEdit = form.HidePick ? form.CurrentEdit() : null;
                    bool collecting = collectEdit != null && !collectEdit.IsEmpty;
                    string setting = collecting
                        ? "\n选择要设置 " + string.Join("、", EditItems(collectEdit)) + " 的编号"
                        : "\n选择编号";
                    var options = new PromptSelectionOptions
                    {
                        MessageForAdding = setting + (filter && form.Filter.Length > 0
                            ? "(只保留包含 " + form.Filter + " 的):"
                            : ":"),
                    };
                    HideForm();
                    // The implied selection is emptied first so that a UsePickSet command does not
                    // take the highlighted numbers as the answer to the prompt.
                    editor.SetImpliedSelection(new ObjectId[0]);
                    PromptSelectionResult result = editor.GetSelection(options,
                        new SelectionFilter(NumberFilter));
                    if (result.Status == PromptStatus.OK && result.Value != null)
                    {
                        // keepEdits is true while collecting, so the values about to be written
                        // stay in the form.
                        Bind(doc, result.Value.GetObjectIds().ToList(), filter, collecting);
                        if (filter)
                        {
                            editor.WriteMessage(string.Format("\n选中 {0} 个编号，过滤后 {1} 个。",
                                result.Value.Count, currentIds.Count));
                        }
                        if (collecting)
                        {
                            // A pick that found no numbers writes nothing, and the list remains
                            // empty.
                            if (currentIds.Count == 0)
                            {
                                editor.WriteMessage("\n没有选中编号(图层名需含“编号”或 BH)。");
                                break;
                            }
                            Apply(doc, collectEdit);
                            ClearSelection(doc);
                            appliedOnPick = true;
                        }
                    }
                    break;
                }
                case QdszRequestKind.PickValue:
                {
                    HideForm();
                    string value = PickValue(doc);
                    if (value != null)
                    {
                        form.ApplyPickedValue(request.App, value);
                    }
                    break;
                }
                case QdszRequestKind.PickReference:
                {
                    HideForm();
                    QdszRecord reference = PickReference(doc);
                    if (reference != null)
                    {
                        form.ApplyReference(reference);
                        editor.WriteMessage("\n已带入编号 " + reference.Text + " 的开单信息，点“应用”写入所选编号。");
                    }
                    break;
                }
                case QdszRequestKind.Apply:
                    if (request.Edit == null)
                    {
                        break;
                    }
                    // With no list for this drawing, the user is asked for numbers first. A
                    // cancelled prompt writes nothing.
                    if (!ReferenceEquals(doc, boundDocument) || currentIds.Count == 0)
                    {
                        HideForm();
                        editor.SetImpliedSelection(new ObjectId[0]);
                        PromptSelectionResult result = editor.GetSelection(
                            new PromptSelectionOptions { MessageForAdding = "\n选择要应用开单信息的编号:" },
                            new SelectionFilter(NumberFilter));
                        if (result.Status != PromptStatus.OK || result.Value == null)
                        {
                            break;
                        }
                        Bind(doc, result.Value.GetObjectIds().ToList(), false, true);
                        if (currentIds.Count == 0)
                        {
                            editor.WriteMessage("\n没有选中编号(图层名需含“编号”或 BH)。");
                            break;
                        }
                    }
                    Apply(doc, request.Edit);
                    // The list is emptied after writing, and the form's values are kept.
                    ClearSelection(doc);
                    break;
                case QdszRequestKind.OutputStats:
                    HideForm();
                    // Totals are output only when there are lines and a point was picked.
                    // Otherwise the list and the form stay as they are.
                    if (OutputStats(doc, request.Lines))
                    {
                        // Clear the list like the rest instead of leaving the numbers
                        // selected.
                        ClearSelection(doc);
                        finishedWork = true;
                    }
                    break;
                case QdszRequestKind.Reset:
                {
                    HideForm();
                    // Reset removes the stored settings; the number texts stay.
                    editor.SetImpliedSelection(new ObjectId[0]);
                    PromptSelectionResult result = editor.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\n选择要清除开单信息的编号(空格确认):" },
                        new SelectionFilter(NumberFilter));
                    if (result.Status == PromptStatus.OK && result.Value != null)
                    {
                        Bind(doc, result.Value.GetObjectIds().ToList(), false, true);
                        if (currentIds.Count == 0)
                        {
                            editor.WriteMessage("\n没有选中编号(图层名需含“编号”或 BH)。");
                            break;
                        }
                        Reset(doc);
                        ClearSelection(doc);
                        finishedWork = true;
                    }
                    break;
                }
            }
        }

        // The form steps aside while picking in the drawing and returns afterwards.
        private static void HideForm()
        {
            if (form != null && form.Visible && form.HidePick)
            {
                // formHidden tells Run to show the form again after the pick.
                form.Hide();
                formHidden = true;
            }
        }

        private static void CloseForm()
        {
            if (form != null && form.Visible)
            {
                Guard("关闭窗口", () => form.Close());
            }
        }

        // The labels of the items an edit is about to write.
        private static List<string> EditItems(QdszEdit edit)
        {
            // Every field key is expected to appear in QdszKeys.Fields. First throws for an
            // unknown one.
            List<string> labels = edit.Fields.Keys
                .Select(app => QdszKeys.Fields.First(f => f.App == app).Label).ToList();
            // The strip rows are one item whenever they are present, even if the list is empty.
            if (edit.ZtRows != null)
            {
                labels.Add("粘条");
            }
            return labels;
        }

        private static bool OutputStats(Document doc, List<string> lines)
        {
            if (lines.Count == 0)
            {
                return false;
            }
            Editor editor = doc.Editor;
            var options = new PromptPointOptions("\n指定合计文字的插入点:");
            PromptPointResult point = editor.GetPoint(options);
            if (point.Status != PromptStatus.OK)
            {
                return false;
            }
            Database db = doc.Database;
            // Text size from DIMTXT x DIMSCALE, falling back to TEXTSIZE when that
            // comes out empty. The text is written at twice that size.
            double annotativeTextSize = Convert.ToDouble(Application.GetSystemVariable("DIMTXT"))
                * Convert.ToDouble(Application.GetSystemVariable("DIMSCALE"));
            // A DIMTXT or DIMSCALE of zero gives zero and falls back to TEXTSIZE. For example,
            // DIMTXT 2.5 with DIMSCALE 100 gives 250, and the text height is 500.
            if (annotativeTextSize <= 0)
            {
                annotativeTextSize = Convert.ToDouble(Application.GetSystemVariable("TEXTSIZE"));
            }
            // The text lies in the current UCS at the picked point.
            Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var text = new MText();
                text.SetDatabaseDefaults(db);
                text.TextStyleId = db.Textstyle;
                // The normal, location and direction are all taken from the UCS so that the text
                // lies flat in it. Transforming only the point would leave the text in the WCS
                // plane.
                text.Normal = Vector3d.ZAxis.TransformBy(ucs);
                text.Location = point.Value.TransformBy(ucs);
                text.Direction = Vector3d.XAxis.TransformBy(ucs);
                text.Attachment = AttachmentPoint.TopLeft;
                text.TextHeight = annotativeTextSize * 2;
                // \P is the MText paragraph break, so each line becomes one paragraph.
                text.Contents = string.Join("\\P", lines.Select(EscapeMText));
                space.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                tr.Commit();
                editor.WriteMessage(string.Format("\n已输出编号合计（字高 {0:0.###}）。", annotativeTextSize * 2));
                return true;
            }
        }

        // MText treats a backslash as the start of a formatting code and a brace as a
        // group. A line could carry either, so neither is used bare.
        private static string EscapeMText(string text)
        {
            // The backslash is replaced first. Done later, it would double the backslashes just
            // added in front of the braces.
            return text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
        }

        // Removes the settings XData from the numbers. The number texts themselves
        // are left where they are.
        private static void Reset(Document doc)
        {
            int cleared = 0;
            int locked = 0;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in currentIds)
                {
                    if (id.IsErased)
                    {
                        continue;
                    }
                    // An id that no longer opens as DBText is skipped without being counted.
                    var text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                    if (text == null)
                    {
                        continue;
                    }
                    List<string> holders;
                    using (ResultBuffer buffer = text.XData)
                    {
                        // Only app names in the settings set are collected, once each. XData of
                        // other apps stays.
                        holders = buffer == null
                            ? new List<string>()
                            : buffer.AsArray().Where(v => v.TypeCode == 1001)
                                .Select(v => (string)v.Value).Where(QdszKeys.IsQdApp).Distinct().ToList();
                    }
                    if (holders.Count == 0)
                    {
                        continue;
                    }
                    // Number sits on a locked layer, so nothing on it was touched.
                    var layer = (LayerTableRecord)tr.GetObject(text.LayerId, OpenMode.ForRead);
                    if (layer.IsLocked)
                    {
                        locked++;
                        continue;
                    }
                    text.UpgradeOpen();
                    // An app name with no values removes that app's XData.
                    foreach (string holder in holders)
                    {
                        // Each assignment removes one app. Other apps' XData on the text is left
                        // untouched.
                        text.XData = new ResultBuffer(new TypedValue(1001, holder));
                    }
                    cleared++;
                }
                tr.Commit();
            }
            doc.Editor.WriteMessage(string.Format("\n已清除 {0} 个编号的开单设置信息", cleared)
                + (locked > 0 ? string.Format("；{0} 个因图层锁定跳过", locked) : string.Empty) + "。可用 U 撤销。");
            // Rereads the records so the form shows the cleared values.
            Rebind(doc);
        }

        private static void Highlight(Document doc)
        {
            // Only the drawing the list belongs to gets its numbers highlighted.
            if (doc == null || !ReferenceEquals(doc, boundDocument))
            {
                return;
            }
            try
            {
                // Erased ids are dropped because SetImpliedSelection is given only live entities.
                ObjectId[] ids = currentIds.Where(id => !id.IsErased).ToArray();
                doc.Editor.SetImpliedSelection(ids);
                doc.Editor.UpdateScreen();
                Application.UpdateScreen();
            }
            catch (Exception ex)
            {
                QdszLog.Write("亮显编号", ex);
            }
        }

        private static void Deselect(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            try
            {
                doc.Editor.SetImpliedSelection(new ObjectId[0]);
                doc.Editor.UpdateScreen();
                Application.UpdateScreen();
            }
            catch (Exception ex)
            {
                QdszLog.Write("取消选择", ex);
            }
        }

        /// <summary>
        /// The unfiltered pick is kept in pickedIds, so rereading reapplies the same filter to it.
        /// </summary>
        private static void Rebind(Document doc)
        {
            Bind(doc, ReferenceEquals(doc, boundDocument) ? pickedIds : new List<ObjectId>(),
                ReferenceEquals(doc, boundDocument) && filtered);
        }

        // PickfirstSelectionSet exposes the entities selected right now.
        private static List<ObjectId> ReadPickfirst(Document doc)
        {
            try
            {
                // The COM document is used because the managed API gives no direct read of the
                // current pickfirst set outside a command.
                dynamic acad = doc.GetAcadDocument();
                dynamic set = acad.PickfirstSelectionSet;
                var ids = new List<ObjectId>();
                int count = set.Count;
                for (int i = 0; i < count; i++)
                {
                    dynamic item = set.Item(i);
                    string handle = item.Handle;
                    ObjectId id = doc.Database.GetObjectId(
                        false, new Handle(Convert.ToInt64(handle, 16)), 0);
                    if (id.IsValid)
                    {
                        ids.Add(id);
                    }
                }
                return ids;
            }
            catch (Exception ex)
            {
                QdszLog.Write("读取当前选择", ex);
                // Null tells callers that reading failed, as distinct from an empty selection.
                return null;
            }
        }

        private static void Trace(string message)
        {
            // Tracing writes only when HS_QDSZ_TRACE is exactly "1", to a file in the user's temp
            // folder.
            if (Environment.GetEnvironmentVariable("HS_QDSZ_TRACE") == "1")
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "hs_qdsz_trace.txt"),
                    string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message) + Environment.NewLine);
            }
        }

        private static void ClearSelection(Document doc)
        {
            // Empties the list but keeps what is filled in on the form.
            Bind(doc, new List<ObjectId>(), false, true);
        }

        // Binds an ordered selection and reads its numbers once. From here on the
        // form and the commands work on this list.
        private static void Bind(Document doc, List<ObjectId> ids, bool useFilter,
            bool keepEdits = false)
        {
            Trace(string.Format("bind ids={0} filter={1}", ids.Count, useFilter));
            // The old list is kept to tell whether the new selection matches it, which decides
            // whether edits survive.
            Document oldDocument = boundDocument;
            List<ObjectId> oldCurrent = currentIds;
            boundDocument = doc;
            pickedIds = ids;
            filtered = useFilter;
            List<ObjectId> numbers = doc == null ? new List<ObjectId>() : NumberIds(doc, ids);
            // Without filtering the keyword list is empty. QdszFilter.Match is expected to accept
            // any text then.
            string[] keywords = useFilter
                ? QdszFilter.Keywords(form?.Filter)
                : Array.Empty<string>();

            var records = new List<QdszRecord>();
            currentIds = new List<ObjectId>();
            if (doc != null)
            {
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in numbers)
                    {
                        // Every id here comes from NumberIds, so the cast to DBText holds.
                        var text = (DBText)tr.GetObject(id, OpenMode.ForRead);
                        if (!QdszFilter.Match(text.TextString, keywords))
                        {
                            continue;
                        }
                        records.Add(ReadRecord(text));
                        currentIds.Add(id);
                    }
                    tr.Commit();
                }
            }

            // An unchanged selection in the same drawing keeps the edits in the form.
            bool sameSelection = doc != null && ReferenceEquals(doc, oldDocument)
                && currentIds.Count == oldCurrent.Count
                && new HashSet<ObjectId>(currentIds).SetEquals(oldCurrent);
            // The number count before keyword filtering is passed along with the records that
            // passed it.
            form?.LoadRecords(records, numbers.Count, keepEdits || sameSelection);
        }

        // Keeps the single-line texts on number layers among the picked entities,
        // in pick order.
        private static List<ObjectId> NumberIds(Document doc, IEnumerable<ObjectId> ids)
        {
            var numbers = new List<ObjectId>();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Ids from another database, for example one left over from a different
                    // drawing, are skipped.
                    if (!id.IsValid || id.IsErased || !ReferenceEquals(id.Database, doc.Database))
                    {
                        continue;
                    }
                    var text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                    // Attribute references derive from DBText but belong to blocks, so they are
                    // not numbers.
                    if (text == null || text is AttributeReference || !QdszFilter.IsNumberLayer(text.Layer))
                    {
                        continue;
                    }
                    numbers.Add(id);
                }
                tr.Commit();
                return numbers;
            }
        }

        private static string XDataString(Entity entity, string app)
        {
            using (ResultBuffer buffer = entity.GetXDataForApplication(app))
            {
                // Only the first string value of the app is read. Later strings are ignored.
                TypedValue? value = buffer?.AsArray().FirstOrDefault(v => v.TypeCode == 1000);
                return value?.Value as string;
            }
        }

        // Reads the number's text and the first string value of each settings app
        // in its XData.
        private static QdszRecord ReadRecord(DBText text)
        {
            var record = new QdszRecord { Text = text.TextString ?? string.Empty };
            using (ResultBuffer buffer = text.XData)
            {
                string holder = null;
                if (buffer != null)
                {
                    foreach (TypedValue value in buffer)
                    {
                        if (value.TypeCode == 1001)
                        {
                            holder = value.Value as string;
                        }
                        else if (holder != null && value.TypeCode == 1000
                            && !record.Values.ContainsKey(holder) && QdszKeys.IsReadApp(holder))
                        {
                            record.Values[holder] = value.Value as string ?? string.Empty;
                        }
                    }
                }

            }
            // DropStaleSize runs after all values are read, so it sees the full record.
            record.DropStaleSize();
            return record;
        }

        private static void Apply(Document doc, QdszEdit edit)
        {
            Editor editor = doc.Editor;
            int count = 0, locked = 0, erased = 0;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var regApps = (RegAppTable)tr.GetObject(doc.Database.RegAppTableId, OpenMode.ForRead);
                foreach (ObjectId id in currentIds)
                {
                    // Erased ids and entities that are no longer text are counted together as
                    // deleted.
                    DBText text = id.IsErased ? null : tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                    if (text == null)
                    {
                        erased++;
                        continue;
                    }

                    var layer = (LayerTableRecord)tr.GetObject(text.LayerId, OpenMode.ForRead);
                    if (layer.IsLocked)
                    {
                        locked++;
                        continue;
                    }
                    // The current values are read before the entity is made writable. Resolve may
                    // base new values on them.
                    QdszRecord existing = ReadRecord(text);
                    text.UpgradeOpen();
                    foreach (KeyValuePair<string, string> item in edit.Resolve(existing))
                    {
                        if (item.Value == null)
                        {
                            // A cleared item removes the value the number holds.
                            if (regApps.Has(item.Key) && existing.Values.ContainsKey(item.Key))
                            {
                                text.XData = new ResultBuffer(new TypedValue(1001, item.Key));
                            }
                            continue;
                        }
                        // Assigning XData with an unknown application name throws,
                        // so register it first.
                        EnsureRegApp(tr, regApps, item.Key);
                        // Each assignment replaces only this app's section, so other items on the
                        // number are kept.
                        text.XData = new ResultBuffer(
                            new TypedValue(1001, item.Key),
                            new TypedValue(1000, item.Value));
                    }
                    count++;
                }
                tr.Commit();
            }
            var parts = EditItems(edit);
            editor.WriteMessage(string.Format("\n成功设置 {0} 个编号的参数：{1}",
                count, string.Join("、", parts)));
            if (locked > 0)
            {
                editor.WriteMessage(string.Format("；{0} 个编号因图层锁定跳过", locked));
            }
            if (erased > 0)
            {
                editor.WriteMessage(string.Format("；{0} 个编号已删除", erased));
            }
            editor.WriteMessage("。可用 U 撤销。");

            // 应用 ends the workflow, so the window goes with it. 保持窗口 keeps it.
            finishedWork |= count > 0;
            form?.Applied(edit);
            // The form is refreshed from the written XData so that it shows what was stored.
            Rebind(doc);
        }

        private static void EnsureRegApp(Transaction tr, RegAppTable table, string name)
        {
            if (table.Has(name))
            {
                return;
            }
            // The table is opened read-only by the caller and is made writable only when an app
            // must be added, once per transaction.
            if (!table.IsWriteEnabled)
            {
                table.UpgradeOpen();
            }
            var record = new RegAppTableRecord { Name = name };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        // Picks a text or a dimension and returns what it reads.
        private static string PickValue(Document doc)
        {
            var options = new PromptEntityOptions("\n选择文字或标注(空格/回车返回):") { AllowNone = true };
            options.SetRejectMessage("\n请选择文字或标注。");
            options.AddAllowedClass(typeof(DBText), false);
            options.AddAllowedClass(typeof(MText), false);
            options.AddAllowedClass(typeof(Dimension), false);
            PromptEntityResult result = doc.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                DBObject entity = tr.GetObject(result.ObjectId, OpenMode.ForRead);
                string value = entity is DBText text ? text.TextString
                    : entity is MText mtext ? mtext.Text
                    : entity is Dimension dim ? DimensionValue(dim)
                    : null;
                tr.Commit();
                if (string.IsNullOrEmpty(value))
                {
                    doc.Editor.WriteMessage("\n选择的文字内容为空!");
                    return null;
                }
                return value;
            }
        }

        // The reading of a dimension: without an override, the measured length
        // rounded to a whole figure.
        private static string DimensionValue(Dimension dim)
        {
            string text = dim.DimensionText ?? string.Empty;
            if (text.Length == 0)
            {
                // For example, a measurement of 1234.5 gives "1235", and -0.5 gives "-1".
                return Math.Round(dim.Measurement, MidpointRounding.AwayFromZero).ToString("0");
            }
            // An override is taken from its first plus sign, else from its first
            // minus sign; otherwise the angle brackets are dropped.
            int plus = text.IndexOf('+');
            if (plus >= 0)
            {
                // For example, "<>+5" gives "+5" and "<>-3" gives "-3". Text without either sign,
                // like "<>mm", becomes "mm".
                return text.Substring(plus);
            }
            int minus = text.IndexOf('-');
            return minus < 0 ? text.Replace("<", string.Empty).Replace(">", string.Empty) : text.Substring(minus);
        }

        // Picks a number whose settings are taken over into the form.
        private static QdszRecord PickReference(Document doc)
        {
            var options = new PromptEntityOptions("\n选择参照编号(空格/回车返回):") { AllowNone = true };
            options.SetRejectMessage("\n请选择编号文字。");
            // Derived types such as attribute references are accepted by the prompt, so only the
            // layer check below keeps them out.
            options.AddAllowedClass(typeof(DBText), true);
            while (true)
            {
                PromptEntityResult result = doc.Editor.GetEntity(options);
                if (result.Status != PromptStatus.OK)
                {
                    return null;
                }
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var text = (DBText)tr.GetObject(result.ObjectId, OpenMode.ForRead);
                    // A text that is not on a number layer prompts again until the user picks a
                    // number or ends with Space or Enter.
                    if (QdszFilter.IsNumberLayer(text.Layer))
                    {
                        return ReadRecord(text);
                    }
                    doc.Editor.WriteMessage("\n该文字在图层 " + text.Layer + " 上，不是编号(图层名需含“编号”或 BH)。");
                }
            }
        }
    }
}
