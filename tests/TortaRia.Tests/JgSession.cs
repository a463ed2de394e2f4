using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AcadHost;

namespace TortaRia.Tests
{
    /// <summary>
    /// A session of the AutoCAD stand-in with TortaRia.dll loaded that the test types into line by
    /// line while the session runs, as a user at the command line would: it waits for a prompt
    /// before answering it and presses the buttons of the forms in between. The drawing's folder
    /// (DWGPREFIX) is a new temporary folder.
    /// </summary>
    internal sealed class JgSession : IDisposable
    {
        private readonly BlockingCollection<string> input = new BlockingCollection<string>();
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter output;
        private readonly Thread thread;
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private Exception failure;
        private int seen;

        public JgSession()
        {
            Folder = Path.Combine(Path.GetTempPath(), "tortaria-jg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            output = TextWriter.Synchronized(text);
            thread = new Thread(() =>
            {
                try
                {
                    var commandLine = new CommandLine(new QueueReader(input), output);
                    commandLine.NetLoad(Path.Combine(Host.PluginDirectory, "TortaRia.dll"));
                    commandLine.Execute();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public string Folder { get; }

        public string Output
        {
            get
            {
                lock (output) return text.ToString();
            }
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) input.Add(line);
        }

        /// <summary>Waits until the output shows the text after what was expected before, and returns what follows it.</summary>
        public Match Expect(string pattern)
        {
            var regex = new Regex(pattern);
            for (int i = 0; i < 400; i++)
            {
                string now = Output;
                Match match = regex.Match(now, Math.Min(seen, now.Length));
                if (match.Success)
                {
                    seen = match.Index + match.Length;
                    return match;
                }
                if (!thread.IsAlive) break;
                Thread.Sleep(25);
            }
            throw new TimeoutException("Not shown: " + pattern + "\n--- output ---\n" + Output + "\n" + failure);
        }

        /// <summary>The handle of the last entity drawn, through (entlast).</summary>
        public string Last()
        {
            Send("(entlast)");
            return Expect(@"<Entity name: ([0-9a-f]+)>").Groups[1].Value;
        }

        public T WaitForm<T>(Func<T, bool> match = null) where T : Form
        {
            for (int i = 0; i < 400; i++)
            {
                T form;
                try
                {
                    form = Application.OpenForms.OfType<T>().ToList().FirstOrDefault(f => Answers(f, () => f.Visible && (match == null || match(f))));
                }
                catch (InvalidOperationException)
                {
                    // The session's thread changed the list of forms meanwhile.
                    form = null;
                }
                if (form != null) return form;
                Thread.Sleep(25);
            }
            throw new TimeoutException("No form " + typeof(T).Name + "\n--- output ---\n" + Output);
        }

        public Form WaitForm(string title) => WaitForm<Form>(f => f.Text == title || f.Text.StartsWith(title, StringComparison.Ordinal));

        /// <summary>
        /// The check, run on the form's thread; false for a form whose thread no longer answers
        /// (one left open by an earlier session).
        /// </summary>
        private static bool Answers(Form form, Func<bool> check)
        {
            IAsyncResult result = form.BeginInvoke(check);
            return result.AsyncWaitHandle.WaitOne(1000) && (bool)form.EndInvoke(result);
        }

        /// <summary>Runs the function on the session's thread and returns what it gives.</summary>
        public static T On<T>(Control control, Func<T> function) => (T)control.Invoke(function);

        public static void On(Control control, Action action) => control.Invoke(action);

        /// <summary>Waits until the condition holds on the session's thread.</summary>
        public static void Until(Control control, Func<bool> condition)
        {
            for (int i = 0; i < 400; i++)
            {
                if (On(control, condition)) return;
                Thread.Sleep(25);
            }
            throw new TimeoutException("Condition not met");
        }

        /// <summary>Presses the button with this text among the control's, leaving out those under the control to skip.</summary>
        public static void Click(Control root, string buttonText, Control skip = null)
        {
            Button button = On(root, () => All(root, skip).OfType<Button>().First(b => b.Text == buttonText));
            button.BeginInvoke(new Action(button.PerformClick));
        }

        /// <summary>Presses the button of a dialog that gives this result (a message box's buttons are named after it).</summary>
        public static void Answer(Form dialog, DialogResult result)
        {
            Button button = On(dialog, () => All(dialog, null).OfType<Button>()
                .First(b => b.DialogResult == result || b.Text.Replace("&", string.Empty) == result.ToString()));
            button.BeginInvoke(new Action(button.PerformClick));
        }

        /// <summary>Types the path as the file name of a file dialog and accepts it.</summary>
        public static void AnswerFile(Form dialog, string path)
        {
            On(dialog, () =>
            {
                All(dialog, null).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = path;
                dialog.AcceptButton.PerformClick();
            });
        }

        /// <summary>Types a value into a cell of a grid, or picks it from a cell's list, and leaves the cell.</summary>
        public static void Type(DataGridView grid, int row, string column, string value)
        {
            On(grid, () =>
            {
                grid.CurrentCell = grid.Rows[row].Cells[column];
                grid.BeginEdit(false);
                grid.EditingControl.Text = value;
                grid.NotifyCurrentCellDirty(true);
                grid.EndEdit();
            });
        }

        /// <summary>Presses a button cell of a grid, as a click on it does.</summary>
        public static void ClickCell(DataGridView grid, int row, string column)
        {
            MethodInfo raise = typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic);
            grid.BeginInvoke(new Action(() => raise.Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, row) })));
        }

        public static IEnumerable<Control> All(Control root, Control skip)
        {
            foreach (Control child in root.Controls)
            {
                if (child == skip) continue;
                yield return child;
                foreach (Control inner in All(child, skip)) yield return inner;
            }
        }

        /// <summary>Ends the input and waits for the session to end; returns all it printed.</summary>
        public string Finish()
        {
            input.CompleteAdding();
            if (!thread.Join(TimeSpan.FromSeconds(30))) throw new TimeoutException("The session did not end.\n" + Output);
            if (failure != null) throw new InvalidOperationException(Output, failure);
            return Output;
        }

        public void Dispose()
        {
            if (!input.IsAddingCompleted) input.CompleteAdding();
            thread.Join(TimeSpan.FromSeconds(30));
            Environment.CurrentDirectory = previousDirectory;
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        private sealed class QueueReader : TextReader
        {
            private readonly BlockingCollection<string> lines;

            public QueueReader(BlockingCollection<string> lines) { this.lines = lines; }

            public override string ReadLine()
            {
                try
                {
                    return lines.Take();
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }
    }
}
