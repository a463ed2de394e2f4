using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AcadHost;
using Microsoft.Win32;
using TortaRia.AsdToolbox;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>
    /// Dispose runs after each test and removes the application domains, the settings key and the
    /// temporary folders that the test made.
    /// </summary>
    public class ToolboxTests : IDisposable
    {
        private const string SettingsKey = @"Software\TortaRia\AsdToolbox";
        private const string Menu =
            "<HSCmd>\n" +
            "  <Group Title=\"绘图\"><Item Cmd=\"LINE\">直线</Item><Item>-</Item><Group Title=\"更多\"><Item Cmd=\"CIRCLE\">圆</Item></Group></Group>\n" +
            "  <Group Title=\"工具\"><Item Cmd=\"HSREFRESH\">刷新菜单</Item></Group>\n" +
            "</HSCmd>\n";
        /// <summary>
        /// Search rows are a full menu path and its command; catalog rows are a category, short
        /// command, full command and description.
        /// </summary>
        private const string Search = "完整路径,命令\n绘图/直线,LINE\n绘图/更多/圆,CIRCLE\n工具/刷新菜单,HSREFRESH\n";
        private const string Catalog = "类目,简化命令,完整命令,功能\n绘图,L,LINE,画直线\n";

        private readonly List<string> folders = new List<string>();
        private readonly List<AppDomain> domains = new List<AppDomain>();

        public void Dispose()
        {
            // Domains are unloaded first, since they run from the copied folders deleted after
            // them.
            foreach (AppDomain domain in domains) AppDomain.Unload(domain);
            // With false, a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            foreach (string folder in folders) Directory.Delete(folder, true);
        }

        // ---- the jobs, through the host ----

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void PaletteShowsAtStartupUnlessSetToHide(int startupAutoHide, bool shown)
        {
            // StartupAutoHideV1 = 0 shows the palette at startup, 1 hides it.
            using (var session = Start(startupAutoHide: startupAutoHide))
            {
                session.Type("(entlast)");
                // The echo of (entlast) proves the command line has taken input, so startup has
                // finished before the palette is checked.
                session.WaitForOutput("Command: (entlast)\nnil");

                Assert.Equal(shown, session.Ui(_ => (Palette() != null).ToString(), "") == "True");
            }
        }

        [Fact]
        public void HsShowsAndHidesThePalette()
        {
            using (var session = Start(startupAutoHide: 1))
            {
                session.Type("HS");
                session.WaitFor(_ => (Palette() != null).ToString());
                // Skip(1) passes over the top row, the login row. Groups end in "  >".
                Assert.Equal("绘图  >|工具  >", session.Ui(_ => string.Join("|", Rows(Palette()).Skip(1).Select(r => r.Text)), ""));
                Assert.Equal(1, session.Setting("PaletteVisibleV1"));

                session.Type("HS");
                session.WaitFor(_ => (Palette() == null).ToString());
                Assert.Equal(0, session.Setting("PaletteVisibleV1"));
            }
        }

        [Fact]
        public void HsRefreshReloadsTheEditedMenu()
        {
            using (var session = Start())
            {
                session.WaitFor(_ => (Palette() != null).ToString());
                // The title 工具 occurs once, so the edited menu differs from the loaded one by that
                // group alone.
                File.WriteAllText(Path.Combine(session.Root, "HSCmd.xml"), Menu.Replace("工具", "图层"));
                session.Type("HSREFRESH");
                session.WaitForOutput("Command: HSREFRESH");

                // Polled, since the palette may be rebuilt after the command echoes.
                session.WaitFor(_ => string.Join("|", Rows(Palette()).Select(r => r.Text)) == "注册登录|绘图  >|图层  >" ? "True" : "False");
            }
        }

        [Fact]
        public void ClicksOpenSubmenusAndRunCommands()
        {
            using (var session = Start())
            {
                session.WaitFor(_ => (Palette() != null).ToString());
                session.Ui(title => Press(Rows(Palette()).First(r => r.Node.Title == title), MouseButtons.Left), "绘图");
                // The separator item does not make a row.
                Assert.Equal("直线|更多", session.Ui(_ => string.Join("|", PopupRows(1)), ""));

                session.Ui(title => Press(Rows(Popups(1).Single()).First(r => r.Node.Title == title), MouseButtons.Left), "更多");
                Assert.Equal("圆", session.Ui(_ => string.Join("|", PopupRows(2)), ""));

                session.Ui(title => Press(Rows(Popups(2).Single()).First(r => r.Node.Title == title), MouseButtons.Left), "圆");
                session.WaitForOutput("Command: CIRCLE");
                // Running a command closes the popups. *Cancel* ends CIRCLE so the session can
                // wind down.
                Assert.Equal("0", session.Ui(_ => Popups(1).Count().ToString(), ""));
                session.Type("*Cancel*");
            }
        }

        [Fact]
        public void RightClickAndHoverShowTheDescription()
        {
            using (var session = Start())
            {
                session.WaitFor(_ => (Palette() != null).ToString());
                session.Ui(title => Press(Rows(Palette()).First(r => r.Node.Title == title), MouseButtons.Left), "绘图");
                session.Ui(title => Press(Rows(Popups(1).Single()).First(r => r.Node.Title == title), MouseButtons.Right), "直线");
                // A right click shows the description, whose last line comes from the catalog, and
                // closes the popups.
                Assert.Equal("功能：画直线|0", session.Ui(_ => Description().Split('\n').Last() + "|" + Popups(1).Count(), ""));
                // Open descriptions are closed so the hover check starts from none.
                session.Ui(_ => { foreach (Form form in Forms<CommandInfoForm>().ToArray()) form.Close(); return ""; }, "");

                // Resting on a popup command for a second shows its description beside it.
                session.Ui(title => Press(Rows(Palette()).First(r => r.Node.Title == title), MouseButtons.Left), "绘图");
                session.Ui(title => Hover(Rows(Popups(1).Single()).First(r => r.Node.Title == title)), "直线");
                // Nothing shows at once; the description comes only after the delay.
                Assert.Equal("", session.Ui(_ => Description(), ""));
                session.WaitFor(_ => Description().EndsWith("功能：画直线").ToString());
            }
        }

        [Fact]
        public void SearchShowsOnlyCommandsMatchingEveryWord()
        {
            using (var session = Start())
            {
                session.WaitFor(_ => (Palette() != null).ToString());
                session.Ui(text => { All(Palette()).OfType<TextBox>().First().Text = text; return ""; }, "绘图 圆");

                // Both words must match one entry; results show as "path -- command" in a level-1
                // popup.
                session.WaitFor(_ => string.Join("|", PopupRows(1)) == "绘图/更多/圆 -- CIRCLE" ? "True" : "False");
                Assert.Equal("搜索结果", session.Ui(_ => Popups(1).Single().Text, ""));
            }
        }

        [Fact]
        public void SettingsAndColourStyleChangeTheRows()
        {
            using (var session = Start())
            {
                session.WaitFor(_ => (Palette() != null).ToString());
                // Posted, not invoked, so this thread does not wait for the click handler to
                // return while its dialog is up.
                session.Post(_ => MenuItem("设置").PerformClick(), "");
                session.WaitFor(_ => (Forms<Form>().Any(f => f.Text == "设置")).ToString());
                session.Post(_ =>
                {
                    Form dialog = Forms<Form>().First(f => f.Text == "设置");
                    // The second spin box is the row spacing, as RowSpacingV1 shows; 10 gives rows
                    // 40 high.
                    dialog.Controls.OfType<NumericUpDown>().ElementAt(1).Value = 10;
                    dialog.AcceptButton.PerformClick();
                }, "");
                session.WaitFor(_ => Rows(Palette()).First().Height.ToString() == "40" ? "True" : "False");
                Assert.Equal(10, session.Setting("RowSpacingV1"));

                session.Ui(_ => { MenuItem("更换颜色样式").PerformClick(); return ""; }, "");
                // ElementAt(1) is the first row under the login row. Style 1 paints it 34,41,51.
                session.WaitFor(_ => (Rows(Palette()).ElementAt(1).BackColor.ToArgb() == Color.FromArgb(34, 41, 51).ToArgb()).ToString());
                Assert.Equal(1, session.Setting("ColorStyleIndexV1"));
            }
        }

        [Fact]
        public void MalformedMenuIsReportedUntilItIsMended()
        {
            // Without its closing tag the menu fails to parse. HS reports the XmlException and can
            // be retried once the file is mended.
            using (var session = Start(Menu.Replace("</HSCmd>", "")))
            {
                session.Type("HS");
                // The trailing newline waits for output after the echo, not the echo alone.
                session.WaitForOutput("Command: HS\n");
                string output = session.Output;
                Assert.Contains("\nHS 侧边栏恢复失败，可执行 HS 重试：", output);
                Assert.Contains("Command: HS\n; error: XmlException: ", output);

                File.WriteAllText(Path.Combine(session.Root, "HSCmd.xml"), Menu);
                session.Type("HS");
                session.WaitFor(_ => (Palette() != null).ToString());
            }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void XmlMenuKeepsGroupsAndItemsAndDropsSeparators()
        {
            string path = Path.Combine(NewFolder(), "HSCmd.xml");
            File.WriteAllText(path, Menu);

            IReadOnlyList<ToolboxMenuNode> nodes = ToolboxMenuParser.Load(path);

            // Separators ("-") are dropped, and nested groups keep their order.
            Assert.Equal("绘图[直线=LINE 更多[圆=CIRCLE]] 工具[刷新菜单=HSREFRESH]", Describe(nodes));
        }

        [Theory]
        [InlineData(65001, true)]
        [InlineData(65001, false)]
        [InlineData(936, false)]
        public void CsvMenuBuildsLevelsFromItsHeaders(int codePage, bool byteOrderMark)
        {
            string path = Path.Combine(NewFolder(), "HSCmd.csv");
            // UTF-8 with or without a byte order mark and code page 936 must all read alike.
            System.Text.Encoding encoding = codePage == 65001 ? new System.Text.UTF8Encoding(byteOrderMark) : System.Text.Encoding.GetEncoding(codePage);
            // A 标题 row gives the palette title and a 分组 row a group's colour. A 显示名称 value
            // replaces the last level's name. A row without a first level is dropped. A quoted
            // comma stays in the title.
            File.WriteAllText(path,
                "类型,一级菜单,二级菜单,三级菜单,显示名称,命令,前景色\n" +
                "标题,我的工具箱,,,,,\n" +
                "分组,绘图,,,,,Red\n" +
                ",绘图,线,直线,,LINE,\n" +
                ",绘图,线,多段线,多段线(闭合),PLINE,\n" +
                ",绘图,圆,,,CIRCLE,\n" +
                ",,没有一级,,,ERASE,\n" +
                ",\"清单,表\",,,,qdd,\n", encoding);

            IReadOnlyList<ToolboxMenuNode> nodes = ToolboxCsvMenuParser.Load(path);

            Assert.Equal("绘图[线[直线=LINE 多段线(闭合)=PLINE] 圆=CIRCLE] 清单,表=qdd", Describe(nodes));
            Assert.Equal("Red", nodes[0].Style.Foreground);
            // "HS工具箱" is only the fallback when the file has no 标题 row.
            Assert.Equal("我的工具箱", ToolboxCsvMenuMetadata.LoadPaletteTitle(path, "HS工具箱"));
        }

        [Theory]
        [InlineData("绘图 圆", "圆形 -- C")]
        [InlineData("图 形", "圆形 -- C|矩形 -- REC")]
        [InlineData("cir", "圆形 -- C")]
        [InlineData("绘图 清单", "")]
        public void SearchNeedsEveryWord(string query, string expected)
        {
            // Results are titled "description -- short command". "cir" finds CIRCLE whatever its
            // case. Every word must match the same entry, so 绘图 清单 finds nothing.
            var index = CommandSearchIndex.FromCatalog(CommandCatalog.FromLines(new[]
            {
                "类目,简化命令,完整命令,功能",
                "绘图,C,CIRCLE,圆形",
                "绘图,REC,RECTANG,矩形",
                "清单,qdd,qdd,导入",
            }));

            Assert.Equal(expected, string.Join("|", index.Search(query).Select(n => n.Title)));
        }

        [Theory]
        [InlineData("命令", 30)]
        [InlineData("令", 12)]
        public void SearchGivesAtMostThirtyResultsAndTwelveForOneCharacter(string query, int count)
        {
            // All 40 entries contain 命令, so only the caps limit the count: 30, or 12 for a
            // one-character query.
            var index = CommandSearchIndex.FromCatalog(CommandCatalog.FromLines(
                new[] { "简化命令,完整命令,功能" }.Concat(Enumerable.Range(1, 40).Select(i => "c" + i + ",C" + i + ",命令" + i))));

            Assert.Equal(count, index.Search(query).Count);
        }

        [Theory]
        [InlineData("a,\"b,c\",d", "b,c", "d")]
        [InlineData("a,\"say \"\"hi\"\"\",d", "say \"hi\"", "d")]
        [InlineData("a,,d", "a", "d")]
        public void CsvFieldsHonourQuotes(string row, string command, string description)
        {
            // An empty full command falls back to the short one, as the third case shows.
            CommandCatalog catalog = CommandCatalog.FromLines(new[] { "简化命令,完整命令,功能", row });

            Assert.Equal(command + "|" + description, catalog.Entries.Single().Command + "|" + catalog.Entries.Single().Description);
        }

        [Theory]
        [InlineData("LicenseState=ok;LicenseLabel= 专业版 ;LoginState=0", "", true, "专业版")]
        [InlineData("LicenseState=expired;LoginState=1", "user_adim1=u;pass_adim1=p", false, "")]
        [InlineData("LoginState=1", "", true, "")]
        [InlineData("", "user_adim1=u;pass_adim1=p", true, "")]
        [InlineData("", "user_adim1=u;pass_adim2=p", false, "")]
        public void LoginStateComesFromTheRegistry(string values, string legacyValues, bool loggedIn, string label)
        {
            try
            {
                WriteValues(ToolboxLoginState.RegistryPath, values);
                WriteValues(ToolboxLoginState.LegacyRegistryPath, legacyValues);

                ToolboxLoginState state = ToolboxLoginState.Read();

                Assert.Equal((loggedIn, label), (state.IsLoggedIn, state.Label));
            }
            finally
            {
                // Both keys are deleted in finally, so no case leaks into the next.
                Registry.CurrentUser.DeleteSubKeyTree(ToolboxLoginState.RegistryPath, false);
                Registry.CurrentUser.DeleteSubKeyTree(ToolboxLoginState.LegacyRegistryPath, false);
            }
        }

        [Theory]
        [InlineData(false, false, false, true, true, true)]
        [InlineData(false, false, true, false, true, true)]
        [InlineData(true, false, false, false, false, true)]
        [InlineData(false, true, false, true, true, false)]
        public void DescriptionPolicyFollowsTheSettings(bool keepMenus, bool keepDescription, bool group, bool closeForDescription, bool closePopupsOutside, bool closeDescriptionOutside)
        {
            // Per the cases, popups close before a description only for a command row when menus
            // are not kept. Outside clicks close popups unless menus are kept, and the description
            // unless it is kept.
            var settings = new ToolboxRuntimeSettings(keepMenus, 20, keepDescription, 0, 11);
            var node = new ToolboxMenuNode("a", "A", group ? new[] { new ToolboxMenuNode("b", "B", new ToolboxMenuNode[0]) } : new ToolboxMenuNode[0]);

            Assert.Equal(
                (closeForDescription, closePopupsOutside, closeDescriptionOutside),
                (DescriptionPopupPolicy.ShouldClosePopupsBeforeDescription(node, settings),
                 DescriptionPopupPolicy.ShouldClosePopupsForOutsideClick(settings),
                 DescriptionPopupPolicy.ShouldCloseDescriptionForOutsideClick(settings)));
        }

        // ---- helpers ----

        private static string Describe(IEnumerable<ToolboxMenuNode> nodes) =>
            string.Join(" ", nodes.Select(n => n.IsGroup ? n.Title + "[" + Describe(n.Children) + "]" : n.Title + "=" + n.Command));

        private static void WriteValues(string path, string values)
        {
            // An empty string writes nothing, leaving the key absent.
            if (values.Length == 0) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                // Each pair needs exactly one '='; anything after a second one is lost.
                foreach (string pair in values.Split(';')) key.SetValue(pair.Split('=')[0], pair.Split('=')[1]);
            }
        }

        private string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tortaria-toolbox-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            folders.Add(folder);
            return folder;
        }

        /// <summary>
        /// A copy of the plug-in with its own menu, search and description files, run by a command
        /// line in an application domain of its own, since the toolbox keeps one palette a session.
        /// </summary>
        private Session Start(string menu = Menu, int startupAutoHide = 0)
        {
            string folder = NewFolder();
            foreach (string file in Directory.GetFiles(Host.PluginDirectory).Where(f => !Path.GetFileName(f).StartsWith("HSCmd")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(folder, "HSCmd.xml"), menu);
            File.WriteAllText(Path.Combine(folder, "HSCmdSearch.csv"), Search);
            File.WriteAllText(Path.Combine(folder, "HSCmdCatalog.csv"), Catalog);
            // The domain resolves assemblies from the copied folder.
            AppDomain domain = AppDomain.CreateDomain("toolbox", null, new AppDomainSetup { ApplicationBase = folder });
            domains.Add(domain);
            // The session lives in the new domain; calls on it go through a proxy and run there.
            var session = (Session)domain.CreateInstanceFromAndUnwrap(Path.Combine(folder, "TortaRia.Tests.dll"), typeof(Session).FullName);
            session.Start(folder, startupAutoHide);
            return session;
        }

        // Used inside the session's domain, on its command line's thread.

        private static IEnumerable<T> Forms<T>() where T : Form => Application.OpenForms.OfType<T>().Where(f => f.Visible);

        private static Form Palette() => Forms<Form>().FirstOrDefault(f => f.Text == "HS工具箱");

        private static IEnumerable<ToolboxPopupForm> Popups(int level) => Forms<ToolboxPopupForm>().Where(p => p.MenuLevel == level);

        private static IEnumerable<string> PopupRows(int level) => Popups(level).SelectMany(p => Rows(p)).Select(r => r.Node.Title);

        /// <summary>The rows of a palette or popup, top to bottom.</summary>
        private static IEnumerable<ToolboxItemControl> Rows(Control root) =>
            All(root).OfType<ToolboxItemControl>().OrderBy(r => r.PointToScreen(Point.Empty).Y);

        /// <summary>
        /// Every control under the root, depth first.
        /// </summary>
        private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Carriage returns are removed so checks compare with "\n" only.
        /// </summary>
        private static string Description() => string.Join("\n", Forms<CommandInfoForm>().SelectMany(f => f.Controls.OfType<TextBox>()).Select(t => t.Text.Replace("\r", "")));

        /// <summary>
        /// The settings menu is the context menu of the first panel that has one.
        /// </summary>
        private static ToolStripItem MenuItem(string text) =>
            All(Palette()).OfType<Panel>().First(p => p.ContextMenuStrip != null).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);

        /// <summary>A click on a row: the palette's rows act on the press, a popup's on the release.</summary>
        private static string Press(Control row, MouseButtons button)
        {
            // Both handlers run because the palette acts on the press and a popup on the release.
            // It stops if the press disposed the row.
            foreach (string handler in new[] { "OnMouseDown", "OnMouseUp" })
            {
                if (row.IsDisposed) break;
                // The handlers are protected, so they are called by reflection with one left or
                // right click at 5,5.
                typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(row, new object[] { new MouseEventArgs(button, 1, 5, 5, 0) });
            }
            return "";
        }

        private static string Hover(Control row)
        {
            Cursor.Position = row.PointToScreen(new Point(row.Width / 2, row.Height / 2));
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(row, new object[] { EventArgs.Empty });
            return "";
        }

        /// <summary>A command line with live input on a thread of its own, fed line by line.</summary>
        public sealed class Session : MarshalByRefObject, IDisposable
        {
            /// <summary>
            /// The test thread adds lines here; the command line's thread takes them through Feed.
            /// </summary>
            private readonly BlockingCollection<string> input = new BlockingCollection<string>();
            private readonly StringWriter output = new StringWriter();
            private TextWriter writer;
            private Control marshal;
            private Thread thread;
            private Exception failure;

            public string Root { get; private set; }

            /// <summary>
            /// Starts with the toolbox's settings cleared but for the startup one. The registry is
            /// read and written here, in the session's domain, as Mono keeps it per domain.
            /// </summary>
            public void Start(string folder, int startupAutoHide)
            {
                Root = folder;
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey)) key.SetValue("StartupAutoHideV1", startupAutoHide, RegistryValueKind.DWord);
                // Synchronized writer methods lock the wrapper itself, so the lock in Output keeps
                // reads apart from the command line's writes.
                writer = TextWriter.Synchronized(output);
                var ready = new ManualResetEventSlim();
                thread = new Thread(() =>
                {
                    try
                    {
                        // The control is created on the session thread before ready is set, so
                        // Invoke and BeginInvoke have a handle and run there.
                        marshal = new Control();
                        marshal.CreateControl();
                        ready.Set();
                        var commandLine = new CommandLine(new Feed(input), writer);
                        commandLine.NetLoad(Path.Combine(folder, "TortaRia.dll"));
                        commandLine.Execute();
                    }
                    catch (Exception e)
                    {
                        failure = e;
                        // ready is set on failure too, so Start returns; Until then throws the
                        // failure.
                        ready.Set();
                    }
                });
                // Windows Forms needs a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }

            public string Output
            {
                get { lock (writer) return output.ToString(); }
            }

            public void Type(string line) => input.Add(line);

            public object Setting(string name)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey)) return key?.GetValue(name);
            }

            /// <summary>
            /// Blocks until the action has run on the command line's thread.
            /// </summary>
            public string Ui(Func<string, string> action, string argument) => (string)marshal.Invoke(action, argument);

            public void Post(Action<string> action, string argument) => marshal.BeginInvoke(action, argument);

            public void WaitForOutput(string text) => Until(() => Output.Contains(text), "output " + text + ":\n" + Output);

            /// <summary>Waits until the check, run on the command line's thread, answers "True".</summary>
            public void WaitFor(Func<string, string> check) => Until(() => Ui(check, "") == "True", "a check:\n" + Output);

            private void Until(Func<bool> condition, string what)
            {
                // 250 tries of 20 ms, about 5 seconds.
                for (int i = 0; i < 250; i++)
                {
                    // A crashed command line is reported at once, not as a timeout.
                    if (failure != null) throw new InvalidOperationException(Output, failure);
                    if (condition()) return;
                    Thread.Sleep(20);
                }
                throw new TimeoutException("Waited for " + what);
            }

            public void Dispose()
            {
                // Ending the input makes ReadLine return null, so Execute can return before Join.
                input.CompleteAdding();
                thread.Join();
            }

            private sealed class Feed : TextReader
            {
                private readonly BlockingCollection<string> lines;
                public Feed(BlockingCollection<string> lines) { this.lines = lines; }
                /// <summary>
                /// TryTake with no timeout fails only once adding has ended and the queue is empty.
                /// </summary>
                public override string ReadLine() => lines.TryTake(out string line, Timeout.Infinite) ? line : null;
            }
        }
    }
}
