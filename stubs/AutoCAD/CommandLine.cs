// Stand-in for AutoCAD: the command line of acad.exe. It opens one empty drawing, NETLOADs plug-ins,
// then reads one input a line, as an AutoCAD script does: commands, their prompts' answers, and
// AutoLISP calls. Tests drive it in-process through CommandLine.Run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    /// <summary>Raised when an input is *Cancel* or the script ends inside a prompt.</summary>
    internal sealed class CancelException : System.Exception { }

    public sealed partial class CommandLine
    {
        private readonly TextWriter output;
        private readonly Stack<Func<string>> sources = new Stack<Func<string>>();
        private readonly LinkedList<string> pending = new LinkedList<string>();
        private readonly BlockingCollection<string> scriptLines = new BlockingCollection<string>();
        private readonly Dictionary<string, Action> builtIns;
        private readonly Dictionary<string, (MethodInfo method, CommandFlags flags)> commands = new Dictionary<string, (MethodInfo, CommandFlags)>(StringComparer.OrdinalIgnoreCase);
        private readonly Stack<(string name, CommandFlags flags)> running = new Stack<(string, CommandFlags)>();
        private int lispDepth;
        private int linesRead;
        private readonly Dictionary<string, MethodInfo> lispFunctions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private readonly Lisp lisp;

        public CommandLine(TextReader script, TextWriter output)
        {
            this.output = output;
            // The script is read on a thread of its own, so that forms stay live and Idle is raised
            // while the command line waits for its next line.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = script.ReadLine()) != null) scriptLines.Add(line);
                scriptLines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            sources.Push(TakeScriptLine);
            Current = this;
            lisp = new Lisp(this);
            builtIns = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                ["NETLOAD"] = () => NetLoad(Ask("\nAssembly file name: ")),
                ["LINE"] = DrawLine,
                ["CIRCLE"] = DrawCircle,
                ["ARC"] = DrawArc,
                ["PLINE"] = DrawPolyline,
                ["LIST"] = ListEntities,
                ["TEXT"] = DrawText,
                ["MTEXT"] = DrawMText,
                ["ERASE"] = EraseEntities,
                ["-LAYER"] = LayerCommand,
                ["DIMALIGNED"] = DrawAlignedDimension,
                ["-IMAGE"] = ImageCommand,
                ["IMAGEATTACH"] = AttachImage,
                ["-BLOCK"] = BlockCommand,
                ["-INSERT"] = InsertCommand,
                ["XDATA"] = AttachXData,
                ["-LINETYPE"] = LinetypeCommand,
                ["CHPROP"] = ChangeProperties,
                ["SAVEAS"] = SaveAsCommand,
                ["WMFOUT"] = WmfOut,
            };
            // AutoCAD is a WinForms program: its windows are set up before any plug-in loads. Under
            // Mono this also has WinForms read its GTK+ 2 colours before a plug-in's native library
            // brings in GTK+ 3, which would end the process.
            InitializeWindows();
            Documents = new DocumentCollection();
            Documents.Add(new Document("Drawing1.dwg"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializeWindows() => System.Windows.Forms.Application.DoEvents();

        public static CommandLine Current { get; private set; }

        /// <summary>How many script lines have been taken, for a test that feeds lines while forms are open.</summary>
        public int LinesRead => Volatile.Read(ref linesRead);

        /// <summary>Whether the command line waits at the command prompt for the next script line.</summary>
        public bool WaitingAtPrompt { get; private set; }

        public DocumentCollection Documents { get; }

        internal Document Document => Documents.MdiActiveDocument;

        /// <summary>
        /// Runs a script in-process on an STA thread, as `acad.exe plug-ins &lt; script` would, and
        /// returns what it printed.
        /// </summary>
        public static string Run(string script, params string[] plugins) => Run(new StringReader(script), plugins);

        /// <summary>The same, with the script's lines read as the reader gives them.</summary>
        public static string Run(TextReader script, params string[] plugins)
        {
            var writer = new StringWriter();
            System.Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var commandLine = new CommandLine(script, writer);
                    foreach (string plugin in plugins) commandLine.NetLoad(plugin);
                    commandLine.Execute();
                }
                catch (System.Exception e)
                {
                    failure = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new InvalidOperationException(writer.ToString(), failure);
            return writer.ToString();
        }

        internal void Write(string message) => output.Write(message);

        /// <summary>Loads an assembly, registers its commands and LISP functions, and initializes its applications.</summary>
        public void NetLoad(string path)
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(Path.GetFullPath(path.Trim().Trim('"')));
            }
            catch (System.Exception e)
            {
                Write("\nCannot load assembly. Error details: " + e.Message);
                return;
            }

            Type[] types;
            try
            {
                types = assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null && t.IsPublic).ToArray();
            }

            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                {
                    foreach (CommandMethodAttribute command in method.GetCustomAttributes<CommandMethodAttribute>())
                        commands[command.GlobalName] = (method, command.Flags);
                    foreach (LispFunctionAttribute function in method.GetCustomAttributes<LispFunctionAttribute>())
                        lispFunctions[function.GlobalName] = method;
                }
            }

            foreach (Type type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
                }
                catch (System.Exception e)
                {
                    Write("\n" + type.FullName + ".Initialize: " + Unwrap(e).Message);
                }
            }
        }

        /// <summary>Reads and runs every input until the script ends.</summary>
        public void Execute()
        {
            string item;
            while ((item = NextCommandInput()) != null)
            {
                RunItem(item);
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseQuit();
            Write("\n");
            output.Flush();
        }

        /// <summary>Queues typed text: a space or line break ends each input, a parenthesis a LISP expression.</summary>
        internal void Queue(string text)
        {
            foreach (string item in Split(text)) pending.AddLast(item);
        }

        private static IEnumerable<string> Split(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\x03' || c == '\x1b')
                {
                    i++;
                    continue;
                }
                if (c == '(')
                {
                    int end = Lisp.ExpressionEnd(text, i);
                    yield return text.Substring(i, end - i);
                    i = end < text.Length && (text[end] == ' ' || text[end] == '\n') ? end + 1 : end;
                    continue;
                }
                int stop = i;
                while (stop < text.Length && text[stop] != ' ' && text[stop] != '\n' && text[stop] != '\r') stop++;
                yield return text.Substring(i, stop - i);
                i = stop + 1;
            }
        }

        private string NextCommandInput()
        {
            while (true)
            {
                if (pending.Count > 0) return Pop();
                PumpEvents();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();
                if (pending.Count > 0) continue;
                string line;
                if (sources.Count > 1) line = ReadSourceLine();
                else if (!scriptLines.TryTake(out line, 20))
                {
                    WaitingAtPrompt = true;
                    if (!scriptLines.IsCompleted) continue;
                    line = null;
                }
                else Interlocked.Increment(ref linesRead);
                WaitingAtPrompt = false;
                if (line == null)
                {
                    if (sources.Count > 1) return null;
                    // While a handler waits on Idle (for work of a background thread), the session
                    // stays open a while, as a drawing program left alone would.
                    DateTime until = DateTime.UtcNow.AddSeconds(10);
                    while (Autodesk.AutoCAD.ApplicationServices.Core.Application.HasIdleHandlers && pending.Count == 0 && DateTime.UtcNow < until)
                    {
                        PumpEvents();
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();
                        Thread.Sleep(20);
                    }
                    PumpEvents();
                    return pending.Count > 0 ? Pop() : null;
                }
                if (line.TrimStart().StartsWith("(", StringComparison.Ordinal))
                {
                    // A LISP expression may go on over the following lines.
                    string next;
                    while (Lisp.ExpressionEnd(line, line.IndexOf('(')) > line.Length && (next = ReadSourceLine()) != null)
                        line += "\n" + next;
                }
                return line;
            }
        }

        private string Pop()
        {
            string item = pending.First.Value;
            pending.RemoveFirst();
            return item;
        }

        private string ReadSourceLine() => sources.Peek()();

        /// <summary>The next script line, pumping window events while it waits; null at the end.</summary>
        private string TakeScriptLine()
        {
            string line;
            while (!scriptLines.TryTake(out line, 20))
            {
                if (scriptLines.IsCompleted) return null;
                PumpEvents();
            }
            Interlocked.Increment(ref linesRead);
            return line;
        }

        /// <summary>The next answer to a prompt, or null where the script has ended.</summary>
        internal string ReadPromptInput(string prompt)
        {
            Write(prompt);
            string input = pending.Count > 0 ? Pop() : null;
            if (input == null)
            {
                PumpEvents();
                input = ReadSourceLine();
            }
            if (input != null) Write(input);
            return input;
        }

        /// <summary>The next answer to a prompt; *Cancel* or the end of the script cancels the command.</summary>
        internal string Ask(string prompt)
        {
            string input = ReadPromptInput(prompt);
            if (input == null || input.Trim() == "*Cancel*") throw new CancelException();
            return input.Trim();
        }

        private void RunItem(string item)
        {
            string trimmed = item.Trim();
            if (trimmed.Length == 0 || trimmed == "*Cancel*") return;
            if (trimmed.StartsWith("(", StringComparison.Ordinal))
            {
                Write("\nCommand: " + trimmed);
                try
                {
                    object value = EvaluateLisp(trimmed);
                    Write("\n" + Lisp.Print(value));
                }
                catch (LispException e)
                {
                    Write("\n; error: " + e.Message);
                }
                catch (CancelException)
                {
                    Write("\n*Cancel*");
                }
                return;
            }

            int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
            if (space > 0)
            {
                pending.AddFirst(trimmed.Substring(space + 1).Trim());
                trimmed = trimmed.Substring(0, space);
            }
            RunCommand(trimmed);
        }

        internal void RunCommand(string name)
        {
            Write("\nCommand: " + name);
            string key = name.TrimStart('_', '.');
            bool known = commands.TryGetValue(key, out var command);
            if (!known && !builtIns.ContainsKey(key))
            {
                Write("\nUnknown command \"" + key.ToUpperInvariant() + "\".  Press F1 for help.");
                return;
            }
            Document document = Document;
            bool cancelled = false;
            running.Push((key, known ? command.flags : CommandFlags.Modal));
            document.OnCommand(key, true, false);
            try
            {
                if (known) command.method.Invoke(command.method.IsStatic ? null : Instance(command.method.DeclaringType), null);
                else builtIns[key]();
            }
            catch (System.Exception e) when (Unwrap(e) is CancelException)
            {
                cancelled = true;
                Write("\n*Cancel*");
            }
            catch (System.Exception e)
            {
                cancelled = true;
                System.Exception inner = Unwrap(e);
                Write("\n; error: " + inner.GetType().Name + ": " + inner.Message);
            }
            finally
            {
                running.Pop();
            }
            // A command that may use the pick-first set leaves it empty.
            if (known && (command.flags & CommandFlags.UsePickSet) != 0) document.ClearPickFirst();
            document.OnCommand(key, false, cancelled);
        }

        /// <summary>Whether the running command was registered with CommandFlags.UsePickSet.</summary>
        internal bool CommandUsesPickSet => running.Count > 0 && (running.Peek().flags & CommandFlags.UsePickSet) != 0;

        internal string CommandInProgress => running.Count > 0 ? running.Peek().name.ToUpperInvariant() : string.Empty;

        /// <summary>CMDACTIVE: 1 while a command runs, 32 while an AutoLISP expression does.</summary>
        internal short CommandActive => (short)((running.Count > 0 ? 1 : 0) | (lispDepth > 0 ? 32 : 0));

        /// <summary>Evaluates a LISP line between the document's LispWillStart and LispEnded.</summary>
        internal object EvaluateLisp(string text)
        {
            Document document = Document;
            lispDepth++;
            document.OnLisp(true);
            try
            {
                return lisp.EvaluateText(text);
            }
            finally
            {
                lispDepth--;
                document.OnLisp(false);
            }
        }

        private object Instance(Type type)
        {
            if (!instances.TryGetValue(type, out object instance))
            {
                instance = Activator.CreateInstance(type);
                instances[type] = instance;
            }
            return instance;
        }

        internal static System.Exception Unwrap(System.Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return e;
        }

        internal bool TryGetLispFunction(string name, out MethodInfo method) => lispFunctions.TryGetValue(name, out method);

        /// <summary>Calls a registered LISP function; its arguments go in a ResultBuffer, null where there are none.</summary>
        internal object CallLispFunction(MethodInfo method, ResultBuffer arguments)
        {
            try
            {
                return method.Invoke(method.IsStatic ? null : Instance(method.DeclaringType), new object[] { arguments });
            }
            catch (TargetInvocationException e)
            {
                System.Exception inner = Unwrap(e);
                if (inner is CancelException) throw inner;
                throw new LispException(inner.Message);
            }
        }

        /// <summary>Application.Invoke: the first value names a registered LISP function.</summary>
        internal ResultBuffer Invoke(ResultBuffer args)
        {
            TypedValue[] values = args?.AsArray() ?? new TypedValue[0];
            string name = values.Length > 0 ? values[0].Value as string : null;
            if (name == null || !TryGetLispFunction(name, out MethodInfo method))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "no function definition: " + name);
            ResultBuffer rest = values.Length > 1 ? new ResultBuffer(values.Skip(1).ToArray()) : null;
            object result = method.Invoke(method.IsStatic ? null : Instance(method.DeclaringType), new object[] { rest });
            if (result is ResultBuffer buffer) return buffer;
            object value = Lisp.FromResult(result);
            return value == null ? null : new ResultBuffer(Lisp.ToTypedValues(value).ToArray());
        }

        /// <summary>Runs each line of a file that is not a comment, as typed; its prompts read its next lines.</summary>
        internal object Load(string path)
        {
            string file = File.Exists(path) || Path.HasExtension(path) ? path : path + ".lsp";
            if (!File.Exists(file)) throw new LispException("LOAD failed: \"" + path + "\"");
            var lines = new Queue<string>(File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith(";", StringComparison.Ordinal)));
            sources.Push(() => lines.Count > 0 ? lines.Dequeue() : null);
            object last = null;
            try
            {
                string item;
                while ((item = NextCommandInput()) != null)
                {
                    string trimmed = item.Trim();
                    if (trimmed.StartsWith("(", StringComparison.Ordinal)) last = lisp.EvaluateText(trimmed);
                    else RunItem(item);
                }
            }
            finally
            {
                sources.Pop();
            }
            return last;
        }

        /// <summary>(command "NAME" args...): the arguments answer the command's prompts.</summary>
        internal void RunWithAnswers(string name, IList<string> answers)
        {
            for (int i = answers.Count - 1; i >= 0; i--) pending.AddFirst(answers[i]);
            RunItem(name);
        }

        private static void PumpEvents()
        {
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "System.Windows.Forms")) DoEvents();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DoEvents() => System.Windows.Forms.Application.DoEvents();

        // ---- selection and entities ----

        internal Database Database => Document.Database;

        internal IEnumerable<Entity> AllEntities() => Database.ModelSpaceEntities();

        internal ObjectId LastEntity() => AllEntities().LastOrDefault()?.ObjectId ?? ObjectId.Null;

        internal ObjectId ByHandle(string hex)
        {
            if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)) return ObjectId.Null;
            return Database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased && Database.Lookup(id) is Entity ? id : ObjectId.Null;
        }

        /// <summary>Reads "Select objects:" answers (handles, L, ALL) until an empty one.</summary>
        internal List<ObjectId> ReadSelection(string prompt = "\nSelect objects: ")
        {
            var ids = new List<ObjectId>();
            while (true)
            {
                string input = ReadPromptInput(prompt);
                if (input == null || input.Trim().Length == 0) break;
                if (input.Trim() == "*Cancel*") throw new CancelException();
                foreach (string word in input.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    IEnumerable<ObjectId> found =
                        word.Equals("L", StringComparison.OrdinalIgnoreCase) || word.Equals("LAST", StringComparison.OrdinalIgnoreCase) ? new[] { LastEntity() }.Where(id => !id.IsNull)
                        : word.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? AllEntities().Select(e => e.ObjectId)
                        : new[] { ByHandle(word) }.Where(id => !id.IsNull);
                    int before = ids.Count;
                    ids.AddRange(found.Where(id => !ids.Contains(id)));
                    Write(ids.Count > before ? "\n" + (ids.Count - before) + " found" : "\n*Invalid selection*");
                }
            }
            return ids;
        }
    }
}
