using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using TortaRia.JgManager;
using TortaRia.QdBrowser;

namespace TortaRia.Tests
{
    /// <summary>
    /// LISP functions that act on the list browser palette as a user would, for scripts run with
    /// this assembly loaded beside TortaRia.dll: (qdtest-hook) first, then rows, selections, edits
    /// and button presses; and two that write the drawing data other tools make (JG schemes, JG
    /// underline styles).
    /// </summary>
    public sealed class QdBrowserDriver
    {
        private static readonly Queue<string[]> RowEditorAnswers = new Queue<string[]>();

        private static QdBrowserControl Control
        {
            get
            {
                object palette = typeof(Commands).GetField("Palette", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                return (QdBrowserControl)typeof(QdBrowserPalette).GetField("control", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(palette);
            }
        }

        private static void Write(string message) => AcadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(message);

        private static string[] Strings(ResultBuffer args) =>
            args == null ? new string[0] : args.AsArray().Select(value => Convert.ToString(value.Value)).ToArray();

        private static string FirstLine(string value) => (value ?? string.Empty).Split('\n')[0].Trim();

        /// <summary>Messages go to the command line; the row dialog answers with the values queued by qdtest-rowvalues.</summary>
        [LispFunction("qdtest-hook")]
        public object Hook(ResultBuffer args)
        {
            Control.Notify = message => Write("\n[提示] " + message);
            Control.RowEditor = (title, fields) =>
            {
                Write("\n[整行编辑] " + title + ": " + string.Join(" ", fields.Select(field => field.Header + "=" + field.Value + (field.Editable ? "" : "(只读)"))));
                return RowEditorAnswers.Count == 0 ? null : RowEditorAnswers.Dequeue();
            };
            return true;
        }

        [LispFunction("qdtest-rowvalues")]
        public object RowValues(ResultBuffer args)
        {
            RowEditorAnswers.Enqueue(Strings(args));
            return true;
        }

        /// <summary>Prints each shown row as ROW followed by its cells under the column headers.</summary>
        [LispFunction("qdtest-rows")]
        public object Rows(ResultBuffer args)
        {
            DataGridView grid = Control.Controls.OfType<DataGridView>().Single();
            string[] headers = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText).ToArray();
            Write("\nCOLUMNS " + string.Join("|", headers));
            foreach (DataGridViewRow row in grid.Rows)
            {
                string[] cells = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible)
                    .Select(c => Convert.ToString(row.Cells[c.Index].FormattedValue).Replace("\n", "/")).ToArray();
                Write("\nROW " + string.Join("|", cells));
            }
            return grid.Rows.Count;
        }

        [LispFunction("qdtest-select")]
        public object Select(ResultBuffer args)
        {
            string number = Strings(args)[0];
            return Control.SelectRecord(record => FirstLine(record.Number) == number);
        }

        /// <summary>(qdtest-edit number header value): types the value into that cell.</summary>
        [LispFunction("qdtest-edit")]
        public object Edit(ResultBuffer args)
        {
            string[] values = Strings(args);
            QdRecord record = Control.CurrentRecords.First(item => FirstLine(item.Number) == values[0]);
            Control.CommitCellEdit(record, values[1], values[2]);
            return true;
        }

        /// <summary>(qdtest-do action [number]): the row commands of the toolbar, keys and menu.</summary>
        [LispFunction("qdtest-do")]
        public object Do(ResultBuffer args)
        {
            string[] values = Strings(args);
            if (values.Length > 1 && !Control.SelectRecord(record => FirstLine(record.Number) == values[1])) return null;
            switch (values[0])
            {
                case "add": Control.AddRowBelowCurrent(); break;
                case "delete": Control.DeleteCurrentRow(); break;
                case "restore": Control.RestoreRowsDeletedForThisOutput(); break;
                case "undo": Control.Undo(); break;
                case "editrow": Control.EditCurrentRow(); break;
                // Enter on a row, as the grid's key handler does.
                case "jump": Invoke("ActivateCurrentRecord"); break;
                default: return null;
            }
            return true;
        }

        /// <summary>(qdtest-click text): presses the toolbar button with that text.</summary>
        [LispFunction("qdtest-click")]
        public object Click(ResultBuffer args)
        {
            string text = Strings(args)[0];
            Button button = Control.Controls.OfType<FlowLayoutPanel>().SelectMany(panel => panel.Controls.OfType<Button>()).FirstOrDefault(item => item.Text == text);
            button?.PerformClick();
            return button != null;
        }

        /// <summary>(qdtest-sort header): a click on that column header.</summary>
        [LispFunction("qdtest-sort")]
        public object Sort(ResultBuffer args)
        {
            DataGridView grid = Control.Controls.OfType<DataGridView>().Single();
            DataGridViewColumn column = grid.Columns.Cast<DataGridViewColumn>().First(item => item.HeaderText == Strings(args)[0]);
            Invoke("OnColumnHeaderMouseClick", grid, new DataGridViewCellMouseEventArgs(column.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            return true;
        }

        [LispFunction("qdtest-clipboard")]
        public object ClipboardText(ResultBuffer args)
        {
            IDataObject data = Clipboard.GetDataObject();
            return (data?.GetData(DataFormats.UnicodeText) as string ?? string.Empty) + "\n#" + (data?.GetData("TortaRia.QddOrder.v1") as string ?? string.Empty);
        }

        /// <summary>(qdtest-jgscheme linetype name ...): stores one global JG scheme whose rows name each linetype's processing.</summary>
        [LispFunction("qdtest-jgscheme")]
        public object JgScheme(ResultBuffer args)
        {
            string[] values = Strings(args);
            Database database = AcadApp.DocumentManager.MdiActiveDocument.Database;
            var model = new JgDocumentModel();
            var scheme = new JgManager.JgScheme { Name = "测试方案", IsGlobal = true };
            for (int i = 0; i + 1 < values.Length; i += 2) scheme.Rows.Add(new JgRow { Linetype = values[i], Name = values[i + 1] });
            model.Schemes.Add(scheme);
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                JgDrawingStore.Write(database, transaction, model);
                transaction.Commit();
            }
            return true;
        }

        /// <summary>(qdtest-jgstyle "NAME|LAYER|LINETYPE|COLOR|SCALE" ...): the JG underline styles of the drawing.</summary>
        [LispFunction("qdtest-jgstyle")]
        public object JgStyle(ResultBuffer args)
        {
            Database database = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var record = new Xrecord { Data = new ResultBuffer(Strings(args).Select(text => new TypedValue((int)DxfCode.Text, text)).ToArray()) };
                named.SetAt(QdJgLineStyles.DictionaryKey, record);
                transaction.AddNewlyCreatedDBObject(record, true);
                transaction.Commit();
            }
            return true;
        }

        private static void Invoke(string method, params object[] arguments) =>
            typeof(QdBrowserControl).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Control, arguments);
    }
}
