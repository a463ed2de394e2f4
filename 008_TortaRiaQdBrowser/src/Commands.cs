/*
 * Connects AutoCAD commands to a docked palette that lists QD records read from number texts in
 * the drawing. The qdd command reads records in one of two ways. It reads them from a selection of
 * TEXT/MTEXT entities, or, when called from Lisp, from a JSON model file in the temp folder. It
 * then remembers the source object ids and their document as the edit set. Palette events use that
 * edit set to write row edits back to the entities and reload the list, while export events send
 * the list to a CAD table, an .xlsx file or the clipboard. The CAD table export is a two-step
 * hand-off: a palette event stores a snapshot in a static field and queues qddoutcad, which
 * prompts for a point and inserts the table.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Text;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// All state is held in static fields, so every instance AutoCAD creates for running commands
    /// shares one palette, one reader and one edit set.
    /// </summary>
    public sealed class Commands : IExtensionApplication
    {
        /// <summary>
        /// The single palette shared by every command and document; its events are hooked up in
        /// Initialize.
        /// </summary>
        private static readonly QdBrowserPalette Palette = new QdBrowserPalette();
        /// <summary>
        /// Turns entity ids into QdRecord rows; qdd and both reload paths use it, so a reload gives
        /// the same row shape as the first import.
        /// </summary>
        private static readonly CadQdRecordReader Reader = new CadQdRecordReader();
        /// <summary>
        /// Replaced by a new value from With whenever the settings dialog or theme toggle runs;
        /// each time it is saved and pushed to the palette.
        /// </summary>
        private static QdBrowserSettings browserSettings = QdBrowserSettings.Load();
        private static QfSettings qfSettings = QfSettings.Load();
        /// <summary>
        /// Set by the palette's export-to-CAD event just before qddoutcad is queued and not cleared
        /// afterwards, so running qddoutcad again inserts the same table.
        /// </summary>
        private static QdTableSnapshot pendingCadExport;
        /// <summary>
        /// Together with editDocument this forms the edit set, the entity ids that row edits write
        /// to and reloads read from. It starts empty, so ActiveEditDocument refuses edits until qdd
        /// or the fast qf path has filled it.
        /// </summary>
        private static ObjectId[] editSourceIds = Array.Empty<ObjectId>();
        /// <summary>
        /// The document the edit set belongs to; it is compared by reference with the active
        /// document so that edits never reach another drawing's entities.
        /// </summary>
        private static Document editDocument;

        public void Initialize()
        {
            // Both settings files are read again here before the palette is configured, so the
            // palette opens with the stored theme and export options.
            browserSettings = QdBrowserSettings.Load();
            qfSettings = QfSettings.Load();
            Palette.ApplySettings(browserSettings);
            Palette.RecordActivated += OnRecordActivated;
            Palette.SettingsRequested += OnSettingsRequested;
            Palette.ExportToCadRequested += OnExportToCadRequested;
            Palette.ExportToExcelRequested += OnExportToExcelRequested;
            Palette.CopyToOrderRequested += OnCopyToOrderRequested;
            Palette.ThemeToggleRequested += OnThemeToggleRequested;
            Palette.RowEditRequested += OnRowEditRequested;
            Palette.ManualRowChangeRequested += OnManualRowChangeRequested;
            // A plain delegate rather than an event, so it holds one handler; Terminate clears it
            // by assigning null.
            Palette.EditableReloadRequested = ReloadEditSourceAsNewSelection;
        }

        public void Terminate()
        {
            // Each handler added in Initialize is removed, so the static palette no longer calls
            // into this class after unload.
            Palette.RecordActivated -= OnRecordActivated;
            Palette.SettingsRequested -= OnSettingsRequested;
            Palette.ExportToCadRequested -= OnExportToCadRequested;
            Palette.ExportToExcelRequested -= OnExportToExcelRequested;
            Palette.CopyToOrderRequested -= OnCopyToOrderRequested;
            Palette.ThemeToggleRequested -= OnThemeToggleRequested;
            Palette.RowEditRequested -= OnRowEditRequested;
            Palette.ManualRowChangeRequested -= OnManualRowChangeRequested;
            Palette.EditableReloadRequested = null;
        }

        [CommandMethod("qdd")]
        public void ImportSelectedQdNumbers()
        {
            // With no active document there is nothing to select, so the command quits silently.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            Editor editor = doc.Editor;
            // When called from Lisp, the command first tries the last model file in the temp
            // folder; only if that yields no usable rows does it fall back to an interactive
            // selection.
            if (IsCalledFromLisp() && TryShowLastQdModel(doc))
            {
                return;
            }

            PromptSelectionOptions options = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择带QD扩展数据的编号文字，空格/回车结束："
            };

            // The DXF start-code filter limits the selection to single-line and multiline text
            // entities.
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "TEXT,MTEXT")
            });

            PromptSelectionResult result = editor.GetSelection(options, filter);
            // Cancel, an empty response or a null selection set ends the command without touching
            // the palette or the edit set.
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return;
            }

            try
            {
                // Table settings are loaded fresh on each run, so edits made to the settings file
                // between runs apply to this import.
                QdTableSettings settings = QdTableSettings.Load();
                ObjectId[] selectedIds = result.Value.GetObjectIds();
                IReadOnlyList<QdRecord> records = Reader.ReadFromObjectIds(doc.Database, selectedIds);
                // The edit set takes every selected id, not only the records that survive, so
                // later reloads re-read every selected entity, including those whose rows were
                // skipped.
                SetEditSource(doc, selectedIds);
                Palette.ShowDockedRight();
                // The count printed next is all records read; rows dropped because they failed to
                // build are reported separately.
                int skipped = SetRecordsSkippingBadRows(records, settings);
                editor.WriteMessage($"\nQDD已导入 {records.Count} 条编号记录。");
                if (skipped > 0)
                {
                    editor.WriteMessage($"\nQDD已跳过 {skipped} 条扩展数据不完整的记录。");
                }
            }
            catch (System.Exception ex)
            {
                // Any failure from reading or filling the palette is printed on the command line
                // instead of escaping the command.
                editor.WriteMessage($"\nQDD导入失败：{ex.Message}");
            }
        }

        [CommandMethod("qddlast")]
        public void ShowLastQdModel()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // Unlike qdd, this command never falls back to a selection; it only reports when the
            // model file is missing, rejected or empty.
            if (!TryShowLastQdModel(doc))
            {
                doc.Editor.WriteMessage("\nQDD未找到当前图纸最近一次QD生成的清单模型。");
            }
        }

        private static bool TryShowLastQdModel(Document doc)
        {
            // An empty list is returned on every failure, so false here covers a missing file,
            // policy rejection and parse errors alike.
            IReadOnlyList<QdRecord> records = ReadLastQdModelRows(doc, out string title);
            if (records.Count == 0)
            {
                return false;
            }
            Editor editor = doc.Editor;
            // The edit set is rebuilt from the handles the rows name, so palette edits still reach
            // real entities even though nothing was selected.
            SetEditSourceFromRecords(doc, records);
            Palette.ShowDockedRight();
            int skipped = SetModelRecordsSkippingBadRows(records, title);
            // The count printed is the number of rows actually shown, total minus skipped; with 12
            // rows and 2 skipped it prints 10.
            editor.WriteMessage($"\nQDD已从共享清单模型导入 {records.Count - skipped} 行。");
            if (skipped > 0)
            {
                editor.WriteMessage($"\nQDD已跳过 {skipped} 条共享清单模型不完整的记录。");
            }
            return true;
        }

        private static bool IsCalledFromLisp()
        {
            try
            {
                // Bit 32 of CMDACTIVE is tested as the Lisp flag; for example, a value of 33 gives
                // 33 & 32 = 32, which is nonzero and counts as a call from Lisp.
                return (Convert.ToInt32(AcadApp.GetSystemVariable("CMDACTIVE")) & 32) != 0;
            }
            catch (System.Exception)
            {
                return false; // 安全网：AutoCAD 升级弃用该系统变量时也不崩
            }
        }

        [CommandMethod("qf")]
        public void RunQf()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // PickTextFromCad is passed as a callback, so the dialog can let the user pick a text
            // in the drawing to fill a field.
            using (QfSettingsDialog dialog = new QfSettingsDialog(qfSettings, PickTextFromCad))
            {
                // ShowModalDialog hosts the form modally over AutoCAD; any result other than OK
                // leaves the stored settings unchanged and runs nothing.
                if (AcadApp.ShowModalDialog(dialog) != DialogResult.OK)
                {
                    return;
                }

                qfSettings = dialog.Settings;
                qfSettings.Save();
            }

            // Setting "E2" equal to "1" selects the in-process C# builder; any other value,
            // including a missing one, goes to the queued command below.
            if (qfSettings.Get("E2", "") == "1")
            {
                RunQfCsharpFast(doc);
                return;
            }

            // 把任务交给 AutoCAD 主线程去执行。
            try
            {
                // The trailing space submits the queued command. This try only catches a failure
                // to queue it, not failures of the command itself.
                doc.SendStringToExecute("hs_qf_qdcore ", true, false, false);
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\nQF调用QD核心失败：{ex.Message}");
            }
        }

        private static void RunQfCsharpFast(Document doc)
        {
            Editor editor = doc.Editor;
            PromptSelectionOptions selectionOptions = new PromptSelectionOptions
            {
                MessageForAdding = "\nQF高速模式选择编号文字，空格/回车结束："
            };
            // Unlike qdd, this selection accepts only single-line TEXT, not MTEXT.
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "TEXT")
            });

            PromptSelectionResult selection = editor.GetSelection(selectionOptions, filter);
            if (selection.Status != PromptStatus.OK || selection.Value == null)
            {
                return;
            }

            // The QF settings are converted to table settings once; the same result is used for
            // the palette and for the CAD table below.
            QdTableSettings settings = QfTableSettingsAdapter.ToQdTableSettings(qfSettings);
            QfBuildResult result;
            try
            {
                // If the builder throws, the command ends with a message; nothing has been written
                // to the palette or the drawing at that point.
                result = QfGeometryRecordBuilder.Build(doc.Database, editor, selection.Value.GetObjectIds(), qfSettings);
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage($"\nQF高速模式计算失败：{ex.Message}");
                return;
            }

            // An empty result stops here with a hint about closed boundaries; no table is inserted
            // and the edit set is left as it was.
            if (result.Records.Count == 0)
            {
                editor.WriteMessage("\nQF高速模式未能生成清单记录，请确认编号点位在闭合边界内。");
                return;
            }

            // When "A87" equals "1", the records go to the palette and become the edit set instead
            // of being drawn as a table.
            if (qfSettings.Get("A87", "") == "1")
            {
                SetEditSourceFromRecords(doc, result.Records);
                Palette.ShowDockedRight();
                Palette.SetRecords(result.Records, settings);
                editor.WriteMessage($"\nQF高速模式已生成 {result.Records.Count} 条清单记录到面板。");
                return;
            }

            PromptPointResult picked = editor.GetPoint(new PromptPointOptions("\n指定QF高速模式清单表格左上角点: "));
            if (picked.Status != PromptStatus.OK)
            {
                return;
            }

            // Display rows are derived from the raw records first, and the columns are built from
            // those display rows, so the inserted table's columns match its rows.
            IReadOnlyList<QdRecord> displayRows = QdDisplayRows.Build(result.Records, settings);
            QdTableSnapshot snapshot = QdTableSnapshot.FromRecords(
                QdTableSchema.BuildTitle(settings),
                QdTableSchema.BuildColumns(displayRows, settings),
                displayRows,
                BuildQfHeaderNote(qfSettings));
            // The document lock is held only around the insert; the prompts above run without it.
            using (doc.LockDocument())
            {
                QdCadTableExporter.InsertTable(doc.Database, picked.Value, snapshot, settings.OutputTextHeight);
            }
            editor.WriteMessage($"\nQF高速模式已生成 {result.Records.Count} 条基础清单记录到CAD。");
        }

        [CommandMethod("qddoutcad")]
        public void ExportPendingQddTableToCad()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // Reads the snapshot left by OnExportToCadRequested; null means no export has been
            // requested since load.
            QdTableSnapshot snapshot = pendingCadExport;
            if (snapshot == null || snapshot.IsEmpty)
            {
                doc.Editor.WriteMessage("\nQDD没有可输出的清单表格。");
                return;
            }

            PromptPointResult picked = doc.Editor.GetPoint(new PromptPointOptions("\n指定QDD清单表格左上角点: "));
            if (picked.Status != PromptStatus.OK)
            {
                return;
            }

            try
            {
                using (doc.LockDocument())
                {
                    // The text height comes from the table settings file, as in qdd, and the
                    // browser's CAD export options are passed too; the QF fast path does not pass
                    // them.
                    QdCadTableExporter.InsertTable(doc.Database, picked.Value, snapshot, QdTableSettings.Load().OutputTextHeight, browserSettings.CadExportOptions);
                }
                doc.Editor.WriteMessage("\nQDD清单已输出到CAD表格。");
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\nQDD输出CAD表格失败：{ex.Message}");
            }
        }

        private static void SetEditSource(Document document, IEnumerable<ObjectId> ids)
        {
            editDocument = document;
            // The sequence is copied into an array, so later changes to the caller's collection do
            // not alter the edit set.
            editSourceIds = ids.ToArray();
        }

        private static void SetEditSourceFromRecords(Document document, IEnumerable<QdRecord> records)
        {
            List<ObjectId> ids = new List<ObjectId>();
            HashSet<ObjectId> seen = new HashSet<ObjectId>();
            // Summary rows are skipped; each remaining row can name several target handles, and
            // all of them are flattened into one sequence.
            foreach (string handleText in records.Where(record => !record.IsSummary).SelectMany(QdEditRules.TargetHandles))
            {
                try
                {
                    // Handles are stored as hexadecimal text, so "1A3" becomes 0x1A3 = 419; text
                    // that is not valid hex throws FormatException and is skipped below.
                    Handle handle = new Handle(Convert.ToInt64(handleText, 16));
                    // Handles the database cannot resolve are skipped instead of failing the whole
                    // set.
                    if (!document.Database.TryGetObjectId(handle, out ObjectId objectId) || objectId.IsNull)
                    {
                        continue;
                    }

                    // The HashSet drops a handle repeated across rows and keeps it at the position
                    // where it was first seen.
                    if (seen.Add(objectId))
                    {
                        ids.Add(objectId);
                    }
                }
                catch (FormatException)
                {
                }
                catch (AcadException)
                {
                }
            }
            // The list is reversed, so the stored edit set is in reverse order of first
            // appearance: handles seen as A, B, C are stored as C, B, A.
            ids.Reverse();
            SetEditSource(document, ids);
        }

        // 面板编辑代理：全程取当前活动文档，跨文档切换会作废记住的编号集。
        private static Document ActiveEditDocument()
        {
            // Returns null, after telling the user why, when there is no active document or no
            // edit set; callers simply stop on null.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || editDocument == null || editSourceIds.Length == 0)
            {
                Palette.Notify("请先用 QDD 选择编号。");
                return null;
            }
            // A reference comparison: any other open Document object is refused, even one showing
            // the same file.
            if (!ReferenceEquals(doc, editDocument))
            {
                Palette.Notify("当前清单不是这张图纸的，请切换回原图纸再修改。");
                return null;
            }
            return doc;
        }

        // 用户在 CAD 里增删改编号后，按记住的编号集重新读取清单。
        private static bool ReloadEditSourceAsNewSelection()
        {
            Document doc = ActiveEditDocument();
            if (doc == null)
            {
                return false;
            }

            // Only the remembered ids are read, so number texts drawn since the last selection are
            // not picked up.
            IReadOnlyList<QdRecord> records = Reader.ReadFromObjectIds(doc.Database, editSourceIds);
            // An empty result returns false and leaves the palette's current rows in place.
            if (records.Count == 0)
            {
                return false;
            }

            // Uses SetRecords, as a new qdd selection does, rather than the ReloadRecords call
            // used after panel edits.
            Palette.SetRecords(records, QdTableSettings.Load());
            return true;
        }

        private static void ReloadAfterEdit(Document doc)
        {
            // Re-reads the same edit set with freshly loaded table settings and hands the rows to
            // ReloadRecords.
            Palette.ReloadRecords(Reader.ReadFromObjectIds(doc.Database, editSourceIds), QdTableSettings.Load());
        }

        // 写图刷新面板另管一层：图纸已落盘，刷新失败不能报成"编辑失败"误导用户重试。
        private static void ReloadAfterEditSafely(Document doc)
        {
            try
            {
                // Any failure here is logged and reported only as a refresh problem.
                ReloadAfterEdit(doc);
            }
            catch (System.Exception ex)
            {
                LogEditError("刷新面板", ex);
                Palette.Notify("已写入图纸，但刷新面板时出错：" + ex.Message + "\n重新运行 QDD 选编号即可看到修改。");
            }
        }

        // 面板内编辑的诊断落盘，写入临时目录供排查。
        private static void LogEditError(string stage, System.Exception ex)
        {
            try
            {
                // One fixed file in the temp folder; entries are only ever appended, so it grows
                // across sessions.
                string path = Path.Combine(Path.GetTempPath(), "hs_qdd_edit_error.log");
                // The exception's full ToString, including the stack trace and inner exceptions,
                // is written under a local timestamp and the stage label.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {stage}\r\n{ex}\r\n\r\n", Encoding.UTF8);
            }
            catch (System.Exception)
            {
                // 日志写不了（临时盘满等）也不能再抛一层覆盖原错误
            }
        }

        private static void OnRowEditRequested(object sender, QdRowEditRequest request)
        {
            Document doc = ActiveEditDocument();
            if (doc == null)
            {
                return;
            }
            int applied;
            try
            {
                // ApplyRowEdit returns how many number texts were changed; the message below
                // prints that count.
                applied = QdCadXDataEditor.ApplyRowEdit(doc, request);
                // Applied is set only after the write returns without throwing; the request object
                // carries this back to the palette that raised the event.
                request.Applied = true;
            }
            catch (QdEditException ex)
            {
                // A QdEditException carries a message meant for the user; it is shown as is,
                // without logging.
                Palette.Notify(ex.Message);
                return;
            }
            catch (System.Exception ex)
            {
                // Unexpected failures are logged under the stage "写图" and reported as leaving the
                // drawing unchanged.
                LogEditError("写图", ex);
                Palette.Notify("修改失败，图纸没有改动：" + ex.Message);
                return;
            }
            // 图纸已落盘，下面只是刷新面板——刷新出错绝不能再报"修改失败"
            ReloadAfterEditSafely(doc);
            // The message lists the changed column headers joined by "、"; changes to headers 长 and
            // 宽 read "（长、宽）".
            doc.Editor.WriteMessage($"\nQDD已修改 {applied} 个编号文字的清单数据（{string.Join("、", request.Changes.Select(change => change.Header))}）。");
        }

        // 自制行增删改：改编号文字上的自制行资料（下次 QDD 选中该编号仍显示）。
        private static void OnManualRowChangeRequested(object sender, QdManualRowChangeRequest request)
        {
            Document doc = ActiveEditDocument();
            if (doc == null)
            {
                return;
            }
            try
            {
                // Follows the same pattern as row edits: a QdEditException is shown plainly, and
                // other exceptions are logged under "写新增行".
                QdCadXDataEditor.ApplyManualRowChange(doc, request);
                request.Applied = true;
            }
            catch (QdEditException ex)
            {
                Palette.Notify(ex.Message);
                return;
            }
            catch (System.Exception ex)
            {
                LogEditError("写新增行", ex);
                Palette.Notify("保存新增行失败，图纸没有改动：" + ex.Message);
                return;
            }
            ReloadAfterEditSafely(doc);
            // Add and Update map to their own verbs; every other kind, including a value outside
            // the enum, is reported as a deletion.
            string action = request.Kind switch
            {
                QdManualRowChangeKind.Add => "新增",
                QdManualRowChangeKind.Update => "修改",
                _ => "删除",
            };
            doc.Editor.WriteMessage($"\nQDD已{action}一条手动行（保存在编号文字上，下次 QDD 选中该编号时显示）。");
        }

        private static void OnRecordActivated(object sender, QdRecord record)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            try
            {
                // JumpRadius from the browser settings is passed as the radius for the jump;
                // failures only print a message.
                CadViewNavigator.JumpToRecord(doc, record, browserSettings.JumpRadius);
                return;
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\nQDD跳转失败：{ex.Message}");
            }
        }

        private static string BuildQfHeaderNote(QfSettings settings)
        {
            List<string> parts = new List<string>();
            // Each part is added only when its setting has non-whitespace text. With "A4" = "1F"
            // and "A04" blank, the note is "部位:1F"; with both blank, it is the empty string.
            if (!string.IsNullOrWhiteSpace(settings.Get("A4", "")))
            {
                parts.Add("部位:" + settings.Get("A4", ""));
            }
            if (!string.IsNullOrWhiteSpace(settings.Get("A04", "")))
            {
                parts.Add("材料:" + settings.Get("A04", ""));
            }

            return string.Join("\n", parts);
        }

        private static void OnSettingsRequested(object sender, EventArgs e)
        {
            // Captured before the dialog opens; if it is null, the settings are still saved and
            // applied but nothing is printed.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            using QdBrowserSettingsDialog dialog = new QdBrowserSettingsDialog(browserSettings, PickTextFromCad);
            if (AcadApp.ShowModalDialog(dialog) != DialogResult.OK)
            {
                return;
            }

            // The dialog's export options take effect; the theme is kept, because the theme toggle
            // changes it.
            browserSettings = dialog.Settings.With(useDarkTheme: browserSettings.UseDarkTheme);
            browserSettings.Save();
            // ApplySettings pushes the new values into the live palette immediately.
            Palette.ApplySettings(browserSettings);

            if (doc == null)
            {
                return;
            }
            doc.Editor.WriteMessage($"\nQDD设置已保存：跳转视口半径 {browserSettings.JumpRadius:0.##}。");
        }

        private static string PickTextFromCad()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return null;
            }

            PromptEntityOptions options = new PromptEntityOptions("\n选择要提取的文字: ");
            options.SetRejectMessage("\n请选择单行文字或多行文字。");
            // Passing false admits exactly DBText and MText, not derived classes; any other pick
            // gets the reject message.
            options.AddAllowedClass(typeof(DBText), false);
            options.AddAllowedClass(typeof(MText), false);

            PromptEntityResult picked = doc.Editor.GetEntity(options);
            if (picked.Status != PromptStatus.OK)
            {
                return null;
            }

            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            // The picked entity is opened read-only inside a short transaction, which is committed
            // once the string has been copied out.
            Entity entity = tr.GetObject(picked.ObjectId, OpenMode.ForRead) as Entity;
            // For MText the raw Contents is taken, formatting codes included, and the normalizer
            // below strips only some of them.
            string raw = entity switch
            {
                DBText text => text.TextString,
                MText mtext => mtext.Contents,
                _ => string.Empty
            };
            tr.Commit();

            return NormalizePickedCadText(raw);
        }

        private static string NormalizePickedCadText(string value)
        {
            // Null becomes empty, "\~" becomes a space and all braces are removed before trimming,
            // so "{A\~B} " yields "A B"; other MText codes pass through unchanged.
            return QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty)
                .Replace("\\~", " ")
                .Replace("{", string.Empty)
                .Replace("}", string.Empty)
                .Trim();
        }

        private static void OnThemeToggleRequested(object sender, EventArgs e)
        {
            // Flips only the theme flag and saves it, so the next load starts with it and the
            // settings dialog handler carries it over.
            browserSettings = browserSettings.With(useDarkTheme: !browserSettings.UseDarkTheme);
            browserSettings.Save();
            Palette.ApplySettings(browserSettings);
        }

        private static void OnExportToCadRequested(object sender, QdTableSnapshot snapshot)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // An empty snapshot is ignored silently here; qddoutcad reports emptiness itself when
            // run directly.
            if (doc == null || snapshot.IsEmpty)
            {
                return;
            }

            pendingCadExport = snapshot;
            // Instead of inserting here, the command is queued with a trailing space that submits
            // it; qddoutcad then prompts for the point and takes the document lock.
            doc.SendStringToExecute("qddoutcad ", true, false, false);
        }

        private static void OnCopyToOrderRequested(object sender, QdOrderExport export)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // Copying is refused only when both the summary lines and the detail rows are empty;
            // either one alone is enough to copy.
            if (export.Lines.Count == 0 && export.Detail.Rows.Count == 0)
            {
                doc.Editor.WriteMessage("\nQDD清单是空的，没有内容可复制。");
                return;
            }

            try
            {
                // The clipboard carries two formats: plain text built from the summary lines, and
                // a custom format holding JSON with the drawing path, detail rows, lines and local
                // time.
                DataObject data = new DataObject();
                data.SetText(QdOrderClipboard.BuildText(export.Lines));
                data.SetData(QdOrderClipboard.Format, QdOrderClipboard.BuildJson(
                    doc.Database.Filename ?? string.Empty, export.Detail, export.Lines, DateTime.Now));
                // The true argument keeps the data on the clipboard after this application exits.
                Clipboard.SetDataObject(data, true);
                doc.Editor.WriteMessage($"\nQDD清单已复制到剪贴板：汇总 {export.Lines.Count} 行，板件 {export.Detail.Rows.Count} 行。到订单管理软件的订单明细里按 Ctrl+V 粘贴。");
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\n复制到剪贴板失败：{ex.Message}");
            }
        }

        private static void OnExportToExcelRequested(object sender, QdTableSnapshot snapshot)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || snapshot.IsEmpty)
            {
                return;
            }

            string cadPath = doc.Database.Filename;
            // When the drawing path yields no existing folder, the save dialog opens on the
            // desktop instead.
            string dir = Path.GetDirectoryName(cadPath);
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            string cadName = Path.GetFileNameWithoutExtension(cadPath);
            if (string.IsNullOrWhiteSpace(cadName))
            {
                // Fallback base name when the drawing path has no file name, which gives
                // "qdd清单.xlsx".
                cadName = "qdd清单";
            }

            using SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "QDD输出清单到Excel表格",
                Filter = "Excel表格 (*.xlsx)|*.xlsx",
                InitialDirectory = dir,
                FileName = cadName + ".xlsx",
                AddExtension = true,
                DefaultExt = "xlsx",
                OverwritePrompt = false
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                // The dialog does not ask about overwriting; the path actually written comes from
                // NextAvailablePath, and that path is the one reported and opened.
                string savedPath = QdExportPathHelper.NextAvailablePath(dialog.FileName);
                QdXlsxWriter.Write(savedPath, snapshot);
                doc.Editor.WriteMessage($"\nQDD清单已输出到Excel表格：{savedPath}");
                // The file is opened through the shell's association for .xlsx; a failure there is
                // reported separately, so a successful write is not shown as a failed export.
                OpenExportedExcelFile(savedPath, doc.Editor);
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\nQDD输出Excel表格失败：{ex.Message}");
            }
        }

        private static void OpenExportedExcelFile(string path, Editor editor)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage($"\nQDD已导出Excel，但自动打开失败：{ex.Message}");
            }
        }

        private static string CurrentAssemblyName =>
            Assembly.GetExecutingAssembly().GetName().Name ?? "RenriTia";

        private static string LastQdModelPath()
        {
            // A fixed file name in the user's temp folder, read by both qdd and qddlast.
            return Path.Combine(Path.GetTempPath(), "hs_qdd_last_model.json");
        }

        private static IReadOnlyList<QdRecord> ReadLastQdModelRows(Document document, out string title)
        {
            title = string.Empty;
            string path = LastQdModelPath();
            if (!File.Exists(path))
            {
                return Array.Empty<QdRecord>();
            }

            try
            {
                // The raw bytes go through DecodeModelJsonBytes rather than ReadAllText, so that
                // decoder decides the text encoding.
                string json = QdModelJsonReader.DecodeModelJsonBytes(File.ReadAllBytes(path));
                // A rejected file yields no rows and leaves the title empty.
                if (!CanUseLastQdModel(document, path, json))
                {
                    return Array.Empty<QdRecord>();
                }
                title = QdModelJsonReader.ReadTitle(json);
                return QdModelJsonReader.ReadRows(json);
            }
            catch (System.IO.IOException)
            {
                return Array.Empty<QdRecord>();
            }
            catch (UnauthorizedAccessException)
            {
                return Array.Empty<QdRecord>();
            }
            catch (System.Exception)
            {
                // Any other exception, including parse errors, also yields an empty list, so
                // callers only ever see "no model".
                return Array.Empty<QdRecord>();
            }
        }

        private static bool CanUseLastQdModel(Document document, string path, string json)
        {
            string modelPath = QdModelJsonReader.ReadDrawingPath(json);
            string currentPath = document.Database.Filename;
            // CanUse receives the model's recorded drawing path, the current drawing's path, the
            // file's last write time and the current time, both times in UTC.
            return QdModelImportPolicy.CanUse(modelPath, currentPath, File.GetLastWriteTimeUtc(path), DateTime.UtcNow);
        }

        private static int SetRecordsSkippingBadRows(IReadOnlyList<QdRecord> records, QdTableSettings settings)
        {
            // The whole set is tried first; only if the palette throws is each record tested on
            // its own.
            try
            {
                Palette.SetRecords(records, settings);
                return 0;
            }
            catch (System.Exception)
            {
                // Each record is checked by building its display rows and columns alone; 10
                // records with 2 failing leaves 8 in the palette and returns 2. If this second
                // SetRecords still throws, the exception reaches the caller.
                List<QdRecord> usable = records.Where(record => CanBuildRecord(record, settings)).ToList();
                Palette.SetRecords(usable, settings);
                return records.Count - usable.Count;
            }
        }

        private static int SetModelRecordsSkippingBadRows(IReadOnlyList<QdRecord> records, string title)
        {
            try
            {
                Palette.SetModelRecords(records, title);
                return 0;
            }
            catch (System.Exception)
            {
                // The same fallback for model rows, tested against the exact column schema instead
                // of table settings.
                List<QdRecord> usable = records.Where(CanBuildModelRecord).ToList();
                Palette.SetModelRecords(usable, title);
                return records.Count - usable.Count;
            }
        }

        private static bool CanBuildRecord(QdRecord record, QdTableSettings settings)
        {
            try
            {
                // The result is discarded; the call only checks whether building throws for this
                // one record.
                QdTableSchema.BuildColumns(QdDisplayRows.Build(new[] { record }, settings), settings);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool CanBuildModelRecord(QdRecord record)
        {
            try
            {
                // Every column value is also read, because a record's columns can build and still
                // throw when a value is fetched.
                foreach (QdTableColumn column in QdTableSchema.BuildExactColumns(new[] { record }))
                {
                    _ = column.GetValue(record);
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
