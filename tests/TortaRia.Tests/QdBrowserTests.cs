using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AcadHost;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>
    /// The list browser's jobs (008) through the host: qdd, the palette's edits and exports,
    /// qddlast, qddoutcad and qf. Each runs in an application domain of its own, since the palette
    /// and its settings live in statics for the whole session, as they do in AutoCAD.
    /// </summary>
    public class QdBrowserTests
    {
        /// <summary>
        /// These keys are deleted before every run, so settings from one test never reach the next.
        /// </summary>
        private static readonly string[] RegistryKeys =
        {
            @"Software\SelraVex\TALLALOR", @"Software\HS_Toolbox\HS_QD", @"Software\SelraVex\HS_QD", @"Software\HS_Toolbox\HS_QF",
        };

        /// <summary>
        /// Runs a script with TortaRia.dll and the palette driver loaded. Each dialog named in
        /// dialogs ("title" or "title|check box text") is accepted when it shows, after ticking the
        /// named check box.
        /// </summary>
        public sealed class Session : MarshalByRefObject
        {
            public string Run(string script, string[] dialogs)
            {
                // The settings start from their defaults.
                foreach (string key in RegistryKeys) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
                // The presser is a background thread, so it cannot keep the domain alive. It gives
                // each dialog 10 s and stops at the first that never shows, leaving the rest
                // unpressed.
                var presser = new Thread(() =>
                {
                    foreach (string dialog in dialogs)
                    {
                        string[] parts = dialog.Split('|');
                        Form form = null;
                        for (int i = 0; i < 500 && form == null; i++)
                        {
                            form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == parts[0]);
                            if (form == null) Thread.Sleep(20);
                        }
                        if (form == null) return;
                        form.BeginInvoke(new Action(() =>
                        {
                            if (parts.Length > 1) AllControls(form).OfType<CheckBox>().First(box => box.Text.StartsWith(parts[1], StringComparison.Ordinal)).Checked = true;
                            ((Button)form.AcceptButton).PerformClick();
                        }));
                        // Waits for the dialog to close, so one titled like the next is not
                        // pressed twice.
                        for (int i = 0; i < 500 && form.Visible; i++) Thread.Sleep(20);
                    }
                }) { IsBackground = true };
                presser.Start();
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                return CommandLine.Run(script, Path.Combine(dir, "TortaRia.dll"), Path.Combine(dir, "TortaRia.Tests.dll"));
            }

            private static IEnumerable<Control> AllControls(Control root) =>
                root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));
        }

        private static string Run(string[] lines, string[] dialogs = null)
        {
            // ApplicationBase is the plug-in folder, so the new domain resolves TortaRia.dll and
            // the tests from there.
            AppDomain domain = AppDomain.CreateDomain("qdd", null, new AppDomainSetup { ApplicationBase = Host.PluginDirectory });
            try
            {
                // Session is a MarshalByRefObject, so Run executes in the new domain and the
                // palette's statics live only there.
                var session = (Session)domain.CreateInstanceFromAndUnwrap(Path.Combine(Host.PluginDirectory, "TortaRia.Tests.dll"), typeof(Session).FullName);
                return session.Run(string.Join("\n", lines), dialogs ?? new string[0]);
            }
            finally
            {
                // Unloading in finally drops those statics even when the run throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>A number text on layer 编号 with one XData app per field, as 001's hs_qdsz writes them.</summary>
        private static IEnumerable<string> Label(int x, string text, params string[] fields)
        {
            yield return "TEXT";
            // TEXT prompts for the insertion point (x,100), the height 50, the rotation 0, then
            // the text.
            yield return x + ",100";
            yield return "50";
            yield return "0";
            yield return text;
            foreach (string field in fields)
            {
                // The field splits at the first "=" only, so a value may itself hold "=".
                string[] parts = field.Split(new[] { '=' }, 2);
                foreach (string line in new[] { "XDATA", "L", parts[0], "ST", parts[1], "E" }) yield return line;
            }
        }

        /// <summary>
        /// The empty line ends -LAYER with 编号 current, so the labels land on it.
        /// </summary>
        private static readonly string[] LayerBh = { "-LAYER", "M", "编号", "" };

        /// <summary>A1=2 600×300 with (上长)磨边 and A2 800×400, then qdd on both, the palette driven by the test hooks.</summary>
        private static string[] TwoLabelsAndQdd(params string[] then) =>
            LayerBh
                .Concat(Label(100, "A1=2", "QD_05石材长度=600", "QD_06石材高度=300", "08加工说明=(上长)磨边"))
                .Concat(Label(1000, "A2", "QD_05石材长度=800", "QD_06石材高度=400"))
                .Concat(new[] { "qdd", "ALL", "", "(qdtest-hook)" })
                .Concat(then)
                .ToArray();

        private static string[] Rows(string output) =>
            output.Split('\n').Where(line => line.StartsWith("ROW ", StringComparison.Ordinal)).ToArray();

        /// <summary>The rows printed by the last (qdtest-rows) of the output.</summary>
        private static string[] LastRows(string output) => Rows(output.Substring(output.LastIndexOf("COLUMNS ", StringComparison.Ordinal)));

        [Fact]
        public void QddFillsThePaletteFromTheLabelsXData()
        {
            string output = Run(TwoLabelsAndQdd("(qdtest-rows)"));

            Assert.Contains("QDD已导入 2 条编号记录。", output);
            Assert.Contains("COLUMNS 编号|长度|高度|数量|加工说明|面积|磨边", output);
            // Areas are 0.6 × 0.3 × 2 = 0.36 and 0.8 × 0.4 × 1 = 0.32. 磨边 is one 0.6 m side × 2 =
            // 1.2.
            Assert.Equal(new[] { "ROW A1|600|300|2|(上长)磨边|0.36|1.2", "ROW A2|800|400|1||0.32|" }, Rows(output).Take(2));
            // Each processing name also gets a total row, with its unit.
            Assert.Contains("ROW 磨边|1.2|米||||", Rows(output));
        }

        [Fact]
        public void QddOnTextsWithoutQdDataImportsNothing()
        {
            string output = Run(LayerBh.Concat(Label(100, "A1")).Concat(new[] { "qdd", "ALL", "", "qdd", "*Cancel*" }).ToArray());

            Assert.Contains("QDD已导入 0 条编号记录。", output);
        }

        [Fact]
        public void EditingACellRewritesTheLabelAndUndoPutsItBack()
        {
            string output = Run(TwoLabelsAndQdd(
                "(qdtest-edit \"A1\" \"长度\" \"650\")", "(qdtest-edit \"A1\" \"数量\" \"3\")", "LIST", "ALL", "",
                "(qdtest-do \"undo\")", "(qdtest-edit \"A1\" \"面积\" \"9\")", "(qdtest-rows)"));

            Assert.Contains("QDD已修改 1 个编号文字的清单数据（长度）。", output);
            string list = output.Substring(output.IndexOf("Command: LIST", StringComparison.Ordinal));
            // This LIST runs after both edits and before the undo.
            Assert.Contains("text \"A1=3\"", list);
            Assert.Contains("XData QD_05石材长度: 1000=\"650\"", list);
            Assert.Contains("XData QD数量: 1000=\"3\"", list);
            // The undo takes the quantity back; the area column is computed and takes no edit.
            Assert.Equal("ROW A1|650|300|2|(上长)磨边|0.39|1.3", LastRows(output)[0]);
        }

        [Fact]
        public void ManualRowsAreStoredOnTheAnchorLabel()
        {
            string output = Run(TwoLabelsAndQdd(
                "(qdtest-do \"add\" \"A2\")", "(qdtest-edit \"\" \"编号\" \"A2-1\")", "(qdtest-edit \"A2-1\" \"长度\" \"500\")", "(qdtest-rows)",
                "LIST", "L", "",
                "(qdtest-do \"delete\" \"A2-1\")", "(qdtest-rows)", "LIST", "L", ""));

            Assert.Contains("QDD已新增一条手动行", output);
            Assert.Contains("QDD已修改一条手动行", output);
            Assert.Contains("QDD已删除一条手动行", output);
            // The output before the last COLUMNS holds the rows printed right after the add.
            string[] afterAdd = Rows(output.Substring(0, output.LastIndexOf("COLUMNS ", StringComparison.Ordinal)));
            // 0.2 = 0.5 × 0.4 × 1.
            Assert.Contains("ROW A2-1|500|400|1||0.2|", afterAdd);
            // The first value is the "v1" tag, and the row's JSON follows in later values.
            Assert.Matches("XData HS_QDD_ADDROWS: 1000=\"v1\" 1000=\"\\[\\{\\\\\"id\\\\\":.*A2-1.*500", output);
            Assert.DoesNotContain(LastRows(output), row => row.StartsWith("ROW A2-1", StringComparison.Ordinal));
            // With its only manual row deleted, the label loses the HS_QDD_ADDROWS app entirely.
            Assert.DoesNotContain("HS_QDD_ADDROWS", output.Substring(output.LastIndexOf("Command: LIST", StringComparison.Ordinal)));
        }

        [Fact]
        public void HiddenRowsSortingAndTheJumpOnlyChangeTheView()
        {
            string output = Run(TwoLabelsAndQdd(
                "(qdtest-do \"delete\" \"A1\")", "(qdtest-rows)", "(qdtest-do \"restore\")",
                "(qdtest-sort \"长度\")", "(qdtest-sort \"长度\")", "(qdtest-rows)",
                "(qdtest-do \"jump\" \"A2\")", "(getvar \"VIEWCTR\")", "(getvar \"VIEWSIZE\")", "LIST", "L", ""));

            string[] hidden = Rows(output.Substring(0, output.LastIndexOf("COLUMNS ", StringComparison.Ordinal)));
            Assert.Equal("ROW A2|800|400|1|0.32", hidden[0]);
            // Sorting twice by 长度 leaves A2 (800) above A1 (600).
            Assert.Equal(new[] { "ROW A2|800|400|1||0.32|", "ROW A1|600|300|2|(上长)磨边|0.36|1.2" }, LastRows(output).Take(2));
            // "A2" at 1000,100, 50 high: the view centres on its box and shows the jump radius.
            Assert.Contains("(1040.0 125.0 0.0)", output);
            // 4000 is twice the default jump radius of 2000.
            Assert.Contains("\n4000.0", output);
            // The jump changes no XData.
            Assert.Contains("XData QD_05石材长度: 1000=\"800\"", output);
        }

        [Theory]
        [InlineData(1, "QDD已从共享清单模型导入 3 行。")]
        [InlineData(31, "QDD未找到当前图纸最近一次QD生成的清单模型。")]
        public void QddlastShowsARecentModelAndRefusesAStaleOne(int minutesAgo, string message)
        {
            // A fixed name in the temp folder; the file is deleted in finally.
            string path = Path.Combine(Path.GetTempPath(), "hs_qdd_last_model.json");
            // Written in GBK, as the QD tool on a Chinese Windows does; index is text or a number.
            File.WriteAllBytes(path, System.Text.Encoding.GetEncoding(936).GetBytes(
                "{\"title\":\"一层大堂\",\"drawing\":\"\",\"headers\":[\"编号\",\"长度\",\"数量\",\"面积\"],\"rows\":[" +
                "{\"kind\":\"row\",\"handle\":\"C\",\"cells\":[{\"header\":\"编号\",\"index\":\"1\",\"value\":\"A1\"},{\"header\":\"长度\",\"index\":2,\"value\":\"600\"},{\"header\":\"数量\",\"index\":3,\"value\":\"2\"},{\"header\":\"面积\",\"index\":4,\"value\":\"0.36\"}]}," +
                "{\"kind\":\"row\",\"handle\":\"F\",\"cells\":[{\"header\":\"编号\",\"index\":\"1\",\"value\":\"A2\"},{\"header\":\"数量\",\"index\":\"3\",\"value\":\"1\"}]}," +
                "{\"kind\":\"total\",\"cells\":[{\"header\":\"编号\",\"index\":\"1\",\"value\":\"合计\"},{\"header\":\"数量\",\"index\":\"3\",\"value\":\"3\"}]}]}"));
            // At 1 minute the model is shown, and at 31 it is refused. The limit falls between,
            // and the check below uses 30.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
            try
            {
                string output = Run(new[] { "qddlast", "(qdtest-hook)", "(qdtest-rows)" });

                Assert.Contains(message, output);
                // Kind "total" is read as the total row. A2 has no 长度 cell, so that cell stays
                // blank.
                Assert.Equal(minutesAgo < 30 ? new[] { "ROW A1|600|2|0.36", "ROW A2||1|", "ROW 合计||3|" } : new string[0], Rows(output));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void QddoutcadDrawsTheGridWithUnderlinesOnTheProcessingLayers()
        {
            string lin = Path.Combine(Path.GetTempPath(), "qdd-test-" + Guid.NewGuid().ToString("N") + ".lin");
            // DASHED is a 12.7 dash and a 6.35 gap.
            File.WriteAllText(lin, "*DASHED,Dashed __ __\nA,12.7,-6.35\n");
            try
            {
                // The linetype is loaded first so the JG style can name it.
                string output = Run(new[] { "-LINETYPE", "L", "DASHED", lin, "" }
                    .Concat(TwoLabelsAndQdd("(qdtest-jgstyle \"磨边|JG磨边|DASHED|1|\")", "(qdtest-click \"输出CAD\")", "0,-1000", "LIST", "ALL", ""))
                    .ToArray());

                Assert.Contains("QDD清单已输出到CAD表格。", output);
                string drawn = output.Substring(output.LastIndexOf("Command: LIST", StringComparison.Ordinal));
                Assert.Contains("text \"石材下料清单\"", drawn);
                Assert.Contains("text \"磨边\"", drawn);
                // 7 columns and a header row over 5 rows (A1, A2, 合计, 材料, 磨边): 8 + 7 rules.
            Assert.Equal(15, Regex.Matches(drawn, "LINE  Layer: \"尺寸清单\"").Count);
                // The 600 under 长度 of A1 is underlined in the stored JG style.
                Assert.Matches("LINE  Layer: \"JG磨边\"\\s+Space: Model space\\s+Handle = \\w+\\s+Color: 1    Linetype: DASHED", drawn);
            }
            finally
            {
                File.Delete(lin);
            }
        }

        [Fact]
        public void TheSettingsDialogsHandwriteModeChangesTheCadOutput()
        {
            string output = Run(TwoLabelsAndQdd("(qdtest-click \"设置\")", "(qdtest-click \"输出CAD\")", "0,-1000", "LIST", "ALL", ""),
                new[] { "QDD设置|手写模式" });

            Assert.Contains("QDD设置已保存：跳转视口半径 2000。", output);
            string drawn = output.Substring(output.LastIndexOf("Command: LIST", StringComparison.Ordinal));
            Assert.DoesNotContain("LINE  Layer: \"尺寸清单\"", drawn);
            // Handwrite mode writes each row as text pieces ("A1∶", "600×", "300＝", "2") and draws
            // no grid lines.
            Assert.Matches("text \"A1∶\"(.|\\n)*text \"600×\"(.|\\n)*text \"300＝\"(.|\\n)*text \"2\"", drawn);
        }

        [Fact]
        public void ExcelExportWritesTheTableBesideTheDrawing()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qdd-xlsx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // SAVEAS first gives the drawing a folder and a name, and the workbook takes that
                // name.
                string output = Run(new[] { "SAVEAS", Path.Combine(dir, "大堂.dwg") }.Concat(TwoLabelsAndQdd("(qdtest-click \"输出Excel\")")).ToArray(),
                    new[] { "QDD输出清单到Excel表格" });

                string path = Path.Combine(dir, "大堂.xlsx");
                Assert.Contains("QDD清单已输出到Excel表格：" + path, output);
                // Without a header row, MiniExcel returns the header text as the first row.
                var rows = MiniExcelLibs.MiniExcel.Query(path).Cast<IDictionary<string, object>>().Select(row => string.Join("|", row.Values)).ToList();
                Assert.Equal("编号|长度|高度|数量|加工说明|面积|磨边", rows[0]);
                Assert.Equal("A1|600|300|2|(上长)磨边|0.36|1.2", rows[1]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CopyToOrderPutsTheSummaryAndTheRowsOnTheClipboard()
        {
            string output = Run(TwoLabelsAndQdd("(qdtest-click \"复制到订单\")", "(qdtest-clipboard)", "(qdtest-click \"样式切换\")", "(qdtest-click \"浮动\")"));

            Assert.Contains("QDD清单已复制到剪贴板：汇总 2 行，板件 2 行。", output);
            Assert.Contains("类型\t名称\t数量\t单位", output);
            // 0.68 = 0.36 + 0.32.
            Assert.Contains("材料\t材料\t0.68\t㎡", output);
            Assert.Contains("加工\t磨边\t1.2\tm", output);
            Assert.Contains("\\\"rows\\\":[[\\\"A1\\\",\\\"600\\\",\\\"300\\\",\\\"2\\\"", output);
            // The keys were cleared at the start, so one click each leaves UseDarkTheme "0" and
            // Floating "1".
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SelraVex\TALLALOR"))
            {
                Assert.Equal("0", key.GetValue("UseDarkTheme"));
                Assert.Equal("1", key.GetValue("Floating"));
            }
        }

        /// <summary>
        /// Two closed outlines with a number text inside each and one outside any; the top and left
        /// edges of the first carry processing lines whose linetypes 002's scheme names.
        /// </summary>
        private static string[] QfDrawing(string lin) => new[]
        {
            "-LINETYPE", "L", "DASHED,JGX", lin, "",
            "(qdtest-jgscheme \"DASHED\" \"磨边\" \"JGX\" \"倒角\")",
            "-LAYER", "M", "编号", "",
            "PLINE", "0,0", "600,0", "600,400", "0,400", "C",
            "LINE", "0,400", "600,400", "", "CHPROP", "L", "", "LT", "DASHED", "",
            "LINE", "0,0", "0,400", "", "CHPROP", "L", "", "LT", "JGX", "",
            "TEXT", "250,200", "30", "0", "A1=2",
            "PLINE", "1000,0", "1500,0", "1500,300", "1000,300", "C",
            "TEXT", "1200,150", "30", "0", "A2",
            "TEXT", "3000,150", "30", "0", "A3",
        };

        [Fact]
        public void QfFastPathWritesTheRecordsOntoTheLabelsAndDrawsTheTable()
        {
            string lin = Path.Combine(Path.GetTempPath(), "qf-test-" + Guid.NewGuid().ToString("N") + ".lin");
            // JGX is a 10 dash, a 2 gap, a dot and a 2 gap.
            File.WriteAllText(lin, "*DASHED,Dashed\nA,12.7,-6.35\n*JGX,JG\nA,10,-2,0,-2\n");
            try
            {
                // A3 lies in no outline, so only two records are written. "0,-500" is where the
                // table goes.
                string output = Run(QfDrawing(lin).Concat(new[] { "qf", "ALL", "", "0,-500", "LIST", "ALL", "" }).ToArray(),
                    new[] { "QF设置|C#高速模式" });

                Assert.Contains("QF高速模式已生成 2 条基础清单记录到CAD。", output);
                // The top edge is DASHED and gives (上长)磨边. The left edge is JGX and gives (左高)倒角.
                // The two are joined by \P.
                Assert.Contains("XData 08加工说明: 1000=\"(上长)磨边\\\\P(左高)倒角\"", output);
                // 磨边 = 0.6 m × 2 = 1.2 and 倒角 = 0.4 m × 2 = 0.8.
                Assert.Contains("XData QD加工统计: 1000=\"磨边=1.2;倒角=0.8\"", output);
                // A2's outline is 500 long.
                Assert.Contains("XData QD_05石材长度: 1000=\"500\"", output);
                // 0.6 × 0.4 × 2 = 0.48.
                Assert.Contains("XData QD面积: 1000=\"0.48\"", output);
                Assert.Contains("text \"磨边\"", output);
            }
            finally
            {
                File.Delete(lin);
            }
        }

        [Fact]
        public void QfWithoutTheFastPathHandsOverToTheQdCore()
        {
            // The dialog is accepted without ticking the fast mode. The host defines no
            // HS_QF_QDCORE, so the "Unknown command" message shows the handover.
            string output = Run(new[] { "qf" }, new[] { "QF设置" });

            Assert.Contains("Unknown command \"HS_QF_QDCORE\"", output);
        }
    }
}
