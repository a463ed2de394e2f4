using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AcadHost;

namespace TortaRia.Tests
{
    /// <summary>Runs script lines through the AutoCAD stand-in with TortaRia.dll loaded, as typed input.</summary>
    internal static class Host
    {
        internal static string PluginDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The folder of TortaRia.sln, above the test output.</summary>
        internal static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(PluginDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "TortaRia.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        internal static string Run(params string[] lines) =>
            CommandLine.Run(string.Join("\n", lines), Path.Combine(PluginDirectory, "TortaRia.dll"));

        /// <summary>Runs the lines that a feeder hands on, as a person types them while forms are open.</summary>
        internal static string Run(Feeder feeder) =>
            CommandLine.Run(feeder, Path.Combine(PluginDirectory, "TortaRia.dll"));

        /// <summary>The form of the given type among the open ones, waited for up to ten seconds.</summary>
        internal static T WaitForForm<T>() where T : System.Windows.Forms.Form
        {
            for (int i = 0; i < 500; i++)
            {
                T form = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null) return form;
                System.Threading.Thread.Sleep(20);
            }
            throw new TimeoutException(typeof(T).Name + " did not show.");
        }

        /// <summary>Waits up to ten seconds for the form to be hidden or closed.</summary>
        internal static void WaitUntilHidden(System.Windows.Forms.Form form)
        {
            for (int i = 0; i < 500 && form.Visible; i++) System.Threading.Thread.Sleep(20);
            if (form.Visible) throw new TimeoutException(form.GetType().Name + " stayed open.");
        }

        /// <summary>Runs an action on the form's thread and waits for it.</summary>
        internal static void OnForm(System.Windows.Forms.Form form, Action<System.Windows.Forms.Form> action) =>
            form.Invoke(new Action(() => action(form)));

        internal static System.Windows.Forms.Control Find(System.Windows.Forms.Form form, string name) => form.Controls.Find(name, true).Single();

        /// <summary>
        /// Runs a static test body in an application domain of its own, so that the statics of the
        /// plug-in (a part's one form, its once-a-session checks) start afresh.
        /// </summary>
        internal static void InFreshDomain(Action body)
        {
            AppDomain domain = AppDomain.CreateDomain("job", null, new AppDomainSetup { ApplicationBase = PluginDirectory });
            try
            {
                domain.SetData("body", body.Method.DeclaringType.AssemblyQualifiedName + "|" + body.Method.Name);
                domain.DoCallBack(RunBody);
                if (domain.GetData("failure") is string failure) throw new Xunit.Sdk.XunitException(failure);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void RunBody()
        {
            string[] body = ((string)AppDomain.CurrentDomain.GetData("body")).Split('|');
            try
            {
                Type.GetType(body[0]).GetMethod(body[1], System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Invoke(null, null);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                AppDomain.CurrentDomain.SetData("failure", e.InnerException.ToString());
            }
        }

        /// <summary>Script lines handed on one batch at a time from the test's thread.</summary>
        internal sealed class Feeder : TextReader
        {
            private readonly System.Collections.Concurrent.BlockingCollection<string> lines = new System.Collections.Concurrent.BlockingCollection<string>();

            private int sent;

            internal Feeder Send(params string[] batch)
            {
                foreach (string line in batch) lines.Add(line);
                sent += batch.Length;
                return this;
            }

            internal void End() => lines.CompleteAdding();

            /// <summary>Waits until the command line has run every line sent and waits at the command prompt.</summary>
            internal void WaitUntilRead()
            {
                for (int i = 0; i < 1000 && !(CommandLine.Current != null && CommandLine.Current.LinesRead >= sent && CommandLine.Current.WaitingAtPrompt); i++)
                    System.Threading.Thread.Sleep(10);
            }

            public override string ReadLine() => lines.TryTake(out string line, -1) ? line : null;
        }

        /// <summary>The value printed for the last LISP call of the output.</summary>
        internal static string LastValue(string output) =>
            output.Split('\n').Where(line => line.Length > 0).Last();

        private static readonly Lazy<long> FirstHandle = new Lazy<long>(() =>
            Convert.ToInt64(Handles(Run("LINE", "0,0", "1,1", "", "LIST", "L", ""))[0], 16));

        /// <summary>The handle of the n-th object (from 0) that a script adds to a new drawing.</summary>
        internal static string H(int n) => (FirstHandle.Value + n).ToString("x");

        /// <summary>The handles that LIST printed, in order.</summary>
        internal static string[] Handles(string output) =>
            System.Text.RegularExpressions.Regex.Matches(output, "Handle = ([0-9a-f]+)").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToArray();

        /// <summary>The numbers of a printed list such as (1.0 2.0 3.0).</summary>
        internal static double[] Numbers(string printed) =>
            printed.Trim('(', ')').Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }
}
