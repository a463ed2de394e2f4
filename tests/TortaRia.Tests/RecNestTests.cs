using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using TortaRia.RecNest;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>
    /// HS_RECNEST behind its licence checks, for tests and tries: (test-recnest "Field=value" ...)
    /// takes the settings the dialog gives for the defaults with those fields changed, then runs
    /// what the command runs after its second check. Load TortaRia.Tests.dll beside TortaRia.dll.
    /// </summary>
    public sealed class RecNestBehindTheGate
    {
        [LispFunction("test-recnest")]
        public ResultBuffer Run(ResultBuffer arguments)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            SettingsFormValues values = SettingsFormMapper.FromSettings(NestingSettings.Defaults);
            foreach (TypedValue argument in arguments?.AsArray() ?? new TypedValue[0])
            {
                string[] pair = ((string)argument.Value).Split(new[] { '=' }, 2);
                FieldInfo field = typeof(SettingsFormValues).GetField(pair[0]);
                field.SetValue(values, field.FieldType == typeof(bool) ? pair[1] == "1"
                    : field.FieldType.IsEnum ? Enum.Parse(field.FieldType, pair[1])
                    : field.FieldType == typeof(int) ? int.Parse(pair[1]) : (object)pair[1]);
            }
            if (!SettingsFormMapper.TryToSettings(values, out NestingSettings settings, out string error))
            {
                document.Editor.WriteMessage("\n" + error);
                return null;
            }
            Execute(document, settings);
            return null;
        }

        /// <summary>(test-recnest-dialog): the settings come from the registry through the dialog, as in HS_RECNEST.</summary>
        [LispFunction("test-recnest-dialog")]
        public ResultBuffer RunWithDialog(ResultBuffer arguments)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            NestingSettingsStore store = new NestingSettingsStore(new RegistrySettingsValueStore());
            using (SettingsForm dialog = new SettingsForm(store.Load()))
            {
                dialog.PlatePresetsSaver = delegate(string value) { store.SavePlatePresets(value); };
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK)
                {
                    return null;
                }
                store.Save(dialog.Settings);
                Execute(document, dialog.Settings);
            }
            return null;
        }

        private static void Execute(Document document, NestingSettings settings)
        {
            Assembly plugin = typeof(NestingSettings).Assembly;
            try
            {
                plugin.GetType("TortaRia.RecNest.Commands").GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { document, document.Editor, settings });
            }
            catch (TargetInvocationException exception)
            {
                document.Editor.WriteMessage("\n矩形套料失败：" + exception.InnerException.Message + "\n");
            }
            finally
            {
                plugin.GetType("AcadInterop.EntityPartCollector").GetMethod("EraseCollected", BindingFlags.Public | BindingFlags.Static)
                    .Invoke(null, new object[] { document });
            }
        }
    }

    public class RecNestTests
    {
        private const string Defaults = "(test-recnest \"GroupDistance=0.1\"";

        /// <summary>A closed rectangle from its lower left corner, and a text inside it unless null.</summary>
        private static string[] Part(double x, double y, double width, double height, string text) =>
            new[] { "PLINE", P(x, y), P(x + width, y), P(x + width, y + height), P(x, y + height), "C" }
                .Concat(text == null ? new string[0] : new[] { "TEXT", P(x + width / 10, y + height / 3), "20", "0", text }).ToArray();

        private static string P(double x, double y) => x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + y.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs the lines with TortaRia.dll and the behind-the-gate helper loaded, closing the
        /// list of unplaced parts that the job shows in a message box.
        /// </summary>
        private static string Run(params string[] lines)
        {
            bool done = false;
            var closer = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Text == "未排零件清单").ToList())
                        form.BeginInvoke(new Action(form.Close));
                    Thread.Sleep(50);
                }
            }) { IsBackground = true };
            closer.Start();
            try
            {
                return CommandLine.Run(string.Join("\n", lines), Path.Combine(Host.PluginDirectory, "TortaRia.dll"), typeof(RecNestTests).Assembly.Location);
            }
            finally
            {
                Volatile.Write(ref done, true);
            }
        }

        /// <summary>The entities LIST printed: type, layer and the lines under each.</summary>
        private static (string type, string layer, string text)[] Listed(string output) =>
            Regex.Matches(output, "\n +([A-Z]+)  Layer: \"([^\"]*)\"((?:\n(?! +[A-Z]+  Layer: ) {17,}[^\n]*)*)").Cast<Match>()
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)).ToArray();

        /// <summary>The vertices LIST printed for a polyline.</summary>
        private static double[][] Vertices(string text) =>
            Regex.Matches(text, "at point X=(\\S+)  Y=(\\S+)").Cast<Match>()
                .Select(m => new[] { double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) }).ToArray();

        [Fact]
        public void HsRecNestEndsAtTheLicenceRefusal()
        {
            string output = Host.Run(Part(0, 0, 600, 400, "A1").Concat(new[] { "HS_RECNEST", "(hs-recnest-start)", "b", "" }).ToArray());

            Assert.Equal(2, Regex.Matches(output, "\nt3套料验证未通过,请登录后重试\n").Count);
            Assert.DoesNotContain("请选择", output);
            Assert.DoesNotContain("GetString192", output);
        }

        /// <summary>Two outlines with their numbers inside: "A1,2" asks for two copies, "A2" for one.</summary>
        [Fact]
        public void PartsAreCopiedOntoGeneratedBoardsWithTheirLists()
        {
            string output = Run(Part(0, 0, 600, 400, "A1,2").Concat(Part(1000, 0, 500, 300, "A2"))
                .Concat(new[] { Defaults + ")", Host.H(0) + " " + Host.H(2), "", "0,-3000", "LIST", "ALL", "" }).ToArray());

            Assert.Contains("已排3个，未排0个。", output);
            var listed = Listed(output);
            var parts = listed.Where(e => e.type == "LWPOLYLINE" && e.layer == "0").Skip(2).Select(e => Vertices(e.text)).ToArray();
            Assert.Equal(3, parts.Length);
            // Copies lie on the 2420 x 1620 board whose lower left corner is the base point, 4 apart.
            foreach (double[][] part in parts)
                Assert.All(part, v => Assert.True(v[0] >= 0 && v[0] <= 2420 && v[1] >= -3000 && v[1] <= -1380));
            Assert.Equal(new[] { 600.0, 600.0, 500.0 }, parts.Select(p => p.Max(v => v[0]) - p.Min(v => v[0])).OrderByDescending(w => w));
            // The originals stay, the copies' numbers lose their quantity.
            Assert.Equal(0.0, Vertices(listed[0].text)[0][0]);
            Assert.Equal(new[] { "\"A1\"", "\"A1\"", "\"A1,2\"", "\"A2\"", "\"A2\"" },
                listed.Where(e => e.type == "TEXT" && e.layer == "0").Select(e => Regex.Match(e.text, "text (\"[^\"]*\")").Groups[1].Value).OrderBy(t => t, StringComparer.Ordinal));
            var board = listed.Single(e => e.layer == "GetString515");
            Assert.Equal(new[] { 0.0, -3000.0, 2420.0, -3000.0, 2420.0, -1380.0, 0.0, -1380.0 }, Vertices(board.text).SelectMany(v => v));
            Assert.Contains(listed, e => e.type == "TEXT" && e.text.Contains("text \"大板-1：2420X1620"));
            // The board's part list and the total list are tables of lines and texts.
            Assert.True(listed.Count(e => e.type == "LINE" && e.layer == "GetString514") > 10);
            Assert.Contains(listed, e => e.type == "TEXT" && e.text.Contains("text \"GetString524\""));
        }

        [Fact]
        public void PartsAreMovedOntoADrawnBoardAndAPartTooLargeIsMarked()
        {
            string output = Run(Part(0, 0, 600, 400, "A1").Concat(Part(0, 1000, 3000, 2000, "BIG")).Concat(Part(0, -3000, 1500, 1000, null))
                .Concat(new[] { Defaults + " \"IsClone=0\" \"SelectExistingBoard=1\")", Host.H(0) + " " + Host.H(2), "", Host.H(4), "", "LIST", "ALL", "" }).ToArray());

            Assert.Contains("已排1个，未排1个。", output);
            Assert.Contains("1. BIG 3000 X 2000", output);
            var listed = Listed(output);
            // The part and its number moved into the board; the large part stayed where it was.
            Assert.Equal(new[] { 0.0, -3000.0, 600.0, -3000.0, 600.0, -2600.0, 0.0, -2600.0 }, Vertices(listed[0].text).SelectMany(v => v));
            Assert.Contains("start point X=60.0  Y=-2866.66666667", listed[1].text);
            Assert.Equal(0.0, Vertices(listed[2].text)[0][0]);
            Assert.Equal(1000.0, Vertices(listed[2].text)[0][1]);
            var marker = listed.Single(e => e.type == "CIRCLE");
            Assert.Equal("GetString542", marker.layer);
            Assert.Contains("center point X=1500.0  Y=2000.0", marker.text);
            Assert.DoesNotContain(listed, e => e.layer == "GetString515");
        }

        /// <summary>
        /// A number is read from a text inside a closed outline only; moving the original allows
        /// one copy; a number that is not one rejects the part.
        /// </summary>
        [Theory]
        [InlineData(true, "A1,3", "1", "已排3个，未排0个。")]
        [InlineData(false, "A1,3", "1", "已排1个，未排0个。")]
        [InlineData(true, "A1,2", "0", "未排零件清单\n\n1. A1 600 X 400\n")]
        [InlineData(true, "A1,x", "1", "未排零件清单\n\n1. A1 600 X 400\n")]
        public void TheNumberComesFromTheTextInsideAClosedOutline(bool closed, string text, string clone, string expected)
        {
            string[] part = Part(0, 0, 600, 400, text);
            if (!closed) part[5] = "";
            string output = Run(part.Concat(new[] { Defaults + " \"IsClone=" + clone + "\")", Host.H(0), "", "0,-3000" }).ToArray());

            Assert.Contains(expected, output);
            Assert.Equal(expected.StartsWith("已排", StringComparison.Ordinal), output.Contains("矩形套料完成"));
        }

        public static readonly object[][] Shapes =
        {
            // A 400 x 200 outline whose top edge is a half circle: 400 high in all.
            new object[] { new[] { "PLINE", "0,0", "400,0", "400,200", "A", "A", "180", "0,200", "L", "C" }, false, 410.0, 410.0, 1 },
            new object[] { new[] { "PLINE", "0,0", "400,0", "400,200", "A", "A", "180", "0,200", "L", "C" }, false, 410.0, 300.0, 0 },
            // A 300 x 100 rectangle turned by 30 degrees fits a 320 x 120 board only when turned back.
            new object[] { new[] { "PLINE", "0,0", "259.80762114,150", "209.80762114,236.60254038", "-50,86.60254038", "C" }, true, 320.0, 120.0, 1 },
            new object[] { new[] { "PLINE", "0,0", "259.80762114,150", "209.80762114,236.60254038", "-50,86.60254038", "C" }, false, 320.0, 120.0, 0 },
        };

        [Theory]
        [MemberData(nameof(Shapes))]
        public void APartMeasuresItsArcsAndTurnsToItsMinimumBox(string[] shape, bool normalize, double width, double height, int placed)
        {
            string output = Run(shape.Concat(new[] { Defaults + " \"NormalizeMinimumBox=" + (normalize ? 1 : 0) + "\" \"PlateLength=" + width + "\" \"PlateWidth=" + height + "\")", Host.H(0), "", "0,-3000", "LIST", "ALL", "" }).ToArray());

            Assert.Contains("已排" + placed + "个，未排" + (1 - placed) + "个。", output);
            Assert.DoesNotContain("失败", output);
            if (placed == 1 && normalize)
            {
                double[][] copy = Vertices(Listed(output).Where(e => e.type == "LWPOLYLINE" && e.layer == "0").ElementAt(1).text);
                Assert.Equal(new[] { 300.0, 100.0 }, new[] { copy.Max(v => v[0]) - copy.Min(v => v[0]), copy.Max(v => v[1]) - copy.Min(v => v[1]) }.Select(d => Math.Round(d, 6)));
            }
        }

        /// <summary>Two right triangles that make a 400 x 300 rectangle share one 420 x 320 board by their outlines.</summary>
        [Fact]
        public void SharedEdgeNestingPacksByTheOutlines()
        {
            string output = Run(new[] { "PLINE", "0,0", "400,0", "0,300", "C", "PLINE", "1000,300", "1400,300", "1400,0", "C",
                Defaults + " \"Mode=RowGroup\" \"PlateLength=420\" \"PlateWidth=320\")", Host.H(0) + " " + Host.H(1), "", "0,-3000" });

            Assert.Contains("一共1块大板", output);
            Assert.Contains("已排2个，未排0个。", output);
        }

        /// <summary>With vertical seams kept clear, the most thorough mode fits six parts on one 1000 x 500 board.</summary>
        [Fact]
        public void TheMostThoroughModeWithASeamRestrictionNeedsNoMoreBoards()
        {
            double[][] sizes = { new[] { 394.0, 132 }, new[] { 435.0, 157 }, new[] { 157.0, 307 }, new[] { 275.0, 85 }, new[] { 324.0, 46 }, new[] { 359.0, 191 } };
            string output = Run(sizes.SelectMany((size, i) => Part(500 * i, 0, size[0], size[1], null)).Concat(new[] {
                Defaults + " \"Mode=MultipleParts\" \"AllowRotation=1\" \"OptimizeToolpath=1\" \"RestrictVerticalSeams=1\" \"PlateLength=1000\" \"PlateWidth=500\" \"PartSpacing=4\" \"ProcessEdge=8\")",
                string.Join(" ", Enumerable.Range(0, 6).Select(Host.H)), "", "0,-3000" }).ToArray());

            Assert.Contains("一共1块大板", output);
            Assert.Contains("已排6个，未排0个。", output);
        }

        /// <summary>Waits for a form of the type named, then does the step on its thread.</summary>
        private static void OnForm(string typeName, Action<Form> step)
        {
            for (int i = 0; i < 500; i++)
            {
                Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible);
                if (form != null)
                {
                    form.Invoke(new Action(() => step(form)));
                    return;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException(typeName);
        }

        private static Control Field(Form form, string name) => form.Controls.Find(name, true).Single();

        /// <summary>
        /// The plate length and the group distance are changed in the dialog and a preset is added
        /// in its preset editor; all three are in the registry and the next dialog shows them.
        /// </summary>
        [Fact]
        public void SettingsChangedInTheDialogAreSavedAndReadBack()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(NestingSettingsStore.CurrentPath, false);
            var presser = new Thread(() =>
            {
                OnForm("SettingsForm", form => form.BeginInvoke(new Action(((Button)Field(form, "GetString190")).PerformClick)));
                OnForm("PlatePresetForm", form =>
                {
                    Field(form, "ET_PRESET_LENGTH").Text = "2000";
                    Field(form, "ET_PRESET_WIDTH").Text = "1000";
                    ((Button)Field(form, "BTN_PRESET_ADD")).PerformClick();
                    form.AcceptButton.PerformClick();
                });
                Thread.Sleep(200);
                OnForm("SettingsForm", form =>
                {
                    Field(form, "GetString204").Text = "2000";
                    Field(form, "GetString150").Text = "0.5";
                    form.AcceptButton.PerformClick();
                });
            }) { IsBackground = true };
            presser.Start();
            Run("(test-recnest-dialog)", "");
            presser.Join();

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(NestingSettingsStore.CurrentPath))
            {
                Assert.Equal("2000", key.GetValue("PlateLength"));
                Assert.Equal("0.5", key.GetValue("AutoGroupDistance"));
                Assert.Equal("2420 × 1620;1800 × 900;1520 × 700;2000 × 1000", key.GetValue("GetString55"));
            }
            string[] shown = null;
            presser = new Thread(() => OnForm("SettingsForm", form =>
            {
                shown = new[] { Field(form, "GetString204").Text, ((ComboBox)Field(form, "GetString187")).Items.Count.ToString() };
                form.CancelButton.PerformClick();
            })) { IsBackground = true };
            presser.Start();
            Run("(test-recnest-dialog)");
            presser.Join();
            Assert.Equal(new[] { "2000", "4" }, shown);
        }

        [Fact]
        public void ASelfIntersectingBoardIsReportedAsSuch()
        {
            string output = Run(Part(0, 0, 100, 100, null).Concat(new[] { "PLINE", "0,-1000", "1000,-1000", "0,-2000", "1000,-2000", "C",
                Defaults + " \"SelectExistingBoard=1\")", Host.H(0), "", Host.H(1), "" }).ToArray());

            Assert.Contains("大板 (" + Host.H(1).ToUpperInvariant() + ")：Board outline has self-intersecting edges.", output);
        }
    }
}
