using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using TortaRia.JgManager;
using Xunit;

namespace TortaRia.Tests
{
    public class JgManagerTests : IDisposable
    {
        /// <summary>
        /// The block table lives in a folder beside the plug-in rather than in the drawing. It
        /// would outlive a session, so it is deleted here as well.
        /// </summary>
        private static string CsvPath => Path.Combine(Host.PluginDirectory, "hs_用户自定义命令", JgBlockTable.FileName);

        public JgManagerTests()
        {
            // The form keeps its options in the registry, the block page its table beside the
            // plug-in; every test starts without them.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SelraVex\ZalroRex", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\HS_Toolbox\HS_JgManager\Itk", false);
            File.Delete(CsvPath);
        }

        public void Dispose() => File.Delete(CsvPath);

        /// <summary>
        /// Draws a linetype KC, a line of 100 from the origin on layer JG drawn with KC, and the
        /// text 开槽 at (0,50); returns the handles of the line and the text.
        /// </summary>
        private static (string line, string text) DrawProcessingLine(JgSession session)
        {
            // The linetype has a dash of 10 and a gap of 5. It is therefore not a solid line, and
            // the linetype pick accepts it.
            session.Send("-LINETYPE", "C", "KC", "开槽线", "10,-5", "",
                "-LAYER", "M", "JG", "",
                "LINE", "0,0", "100,0", "",
                "CHPROP", "L", "", "LT", "KC", "");
            string line = session.Last();
            session.Send("TEXT", "0,50", "", "", "开槽");
            return (line, session.Last());
        }

        private static JgForm Start(JgSession session)
        {
            session.Send("hs_jg");
            return session.WaitForm<JgForm>();
        }

        private static DataGridView LineGrid(JgForm form) =>
            JgSession.On(form, () => JgSession.All(form.Control, form.Control.Blocks).OfType<DataGridView>().First());

        private static DataGridView BlockGrid(JgForm form) =>
            JgSession.On(form, () => JgSession.All(form.Control.Blocks, null).OfType<DataGridView>().First());

        /// <summary>Types a name and picks a linetype in the first row of the scheme shown, as a user does in the grid.</summary>
        private static void FillFirstRow(JgForm form, string name, string linetype)
        {
            DataGridView grid = LineGrid(form);
            JgSession.Type(grid, 0, "colName", name);
            // The grid edit reaches the model on the form's thread. Waiting here keeps the next
            // cell from being typed before the model holds the previous value.
            JgSession.Until(form, () => form.Control.RowAt(form.Control.CurrentSchemeIndex, 0).Name == name);
            JgSession.Type(grid, 0, "colLinetype", linetype);
            JgSession.Until(form, () => form.Control.RowAt(form.Control.CurrentSchemeIndex, 0).Linetype == linetype);
        }

        private static JgDocumentModel Stored(JgForm form) =>
            JgSession.On(form, () => JgDrawingStore.Read(AcadHost.CommandLine.Current.Documents.MdiActiveDocument.Database));

        [Fact]
        public void SchemeEditorPicksFromTheDrawingAndKeepsTheModelInIt()
        {
            using (var session = new JgSession())
            {
                (string line, string text) = DrawProcessingLine(session);
                session.Send("LINE", "0,-20", "100,-20", "");
                string solid = session.Last();
                JgForm form = Start(session);
                DataGridView grid = LineGrid(form);

                // A row: its name from the text, its linetype from the line (a solid one is refused).
                JgSession.Click(form.Control, "增加", form.Control.Blocks);
                // The scheme shown starts with five rows. 增加 adds a sixth and makes it current.
                JgSession.Until(form, () => grid.Rows.Count == 6);
                int added = JgSession.On(form, () => grid.CurrentCell.RowIndex);
                JgSession.ClickCell(grid, added, "colNamePick");
                session.Expect("选择文字");
                session.Send(text);
                JgSession.ClickCell(grid, added, "colLinetypePick");
                session.Expect("选择加工线");
                session.Send(solid);
                // The solid line is refused and the prompt repeats, so the KC line answers that
                // same prompt.
                session.Expect("这条线是实线，不是加工线");
                session.Send(line);
                JgSession.Until(form, () => form.Control.Model.Global.Rows[added].Linetype == "KC");

                // The sticky width: a width JgMeasure rejects keeps the dialog open.
                JgSession.ClickCell(grid, added, "colStickyMore");
                Form sticky = session.WaitForm("粘条设置 - 开槽");
                TextBox width = JgSession.On(sticky, () => JgSession.All(sticky, null).OfType<TextBox>().Single());
                JgSession.On(sticky, () => width.Text = "30 50*x");
                JgSession.Click(sticky, "确定");
                // The rejected width brings up a message box. Once it is answered, the sticky
                // dialog is still open for a second try.
                JgSession.Answer(session.WaitForm("加工管理器"), DialogResult.OK);
                JgSession.On(sticky, () => width.Text = "30 50 × 2");
                JgSession.Click(sticky, "确定");
                // The full-width × is stored as *, and the spaces around it are dropped.
                JgSession.Until(form, () => form.Control.Model.Global.Rows[added].StickyWidth == "30 50*2");

                // A scheme of its own, with a region by two corners, shown again.
                JgSession.Click(form.Control, "新建方案");
                JgSession.Answer(session.WaitForm("新建方案"), DialogResult.OK);
                JgSession.Until(form, () => form.Control.Model.Schemes.Count == 2);
                JgSession.Click(form.Control, "框选范围");
                session.Expect("第一个角点");
                session.Send("0,0");
                session.Expect("对角点");
                session.Send("200,100");
                session.Expect("已框 1 个");
                session.Send("");
                JgSession.Until(form, () => form.Control.Model.Schemes[1].Regions.Count == 1);
                JgSession.Click(form.Control, "显示范围");
                session.Expect(@"方案1 范围 1: \(0,0\) - \(200,100\)");

                // The model is read straight from the drawing database, not from the form, because
                // the model is kept in the drawing.
                JgDocumentModel stored = Stored(form);
                JgRow row = stored.Global.Rows.Single(r => !r.IsBlank);
                Assert.Equal(("开槽", "KC", "", "30 50*2"), (row.Name, row.Linetype, row.Layers, row.StickyWidth));
                JgRect region = stored.Schemes[1].Regions.Single();
                Assert.Equal(("方案1", 0.0, 0.0, 200.0, 100.0), (stored.Schemes[1].Name, region.MinX, region.MinY, region.MaxX, region.MaxY));

                // The list closed and the command started again: the new form reads the model from the drawing.
                JgSession.Click(form.Control, "关闭", form.Control.Blocks);
                JgSession.Until(form, () => !form.Visible);
                JgSession.On(form, form.Dispose);
                JgForm again = Start(session);
                // The comparison goes through the serialized form, so every field of both models
                // has to match.
                Assert.Equal(JgJsonFile.Serialize(stored), JgSession.On(again, () => JgJsonFile.Serialize(again.Control.Model)));
                session.Finish();
            }
        }

        [Fact]
        public void SettingsExportedFromOneDrawingImportIntoAnother()
        {
            string file;
            using (var session = new JgSession())
            {
                DrawProcessingLine(session);
                JgForm form = Start(session);
                FillFirstRow(form, "开槽", "KC");
                file = Path.Combine(Path.GetTempPath(), "jg-" + Guid.NewGuid().ToString("N") + ".albemex.json");
                JgSession.Click(form.Control, "导出", form.Control.Blocks);
                JgSession.AnswerFile(session.WaitForm("导出加工设置"), file);
                session.Finish();
            }
            try
            {
                // Empty layers and detail are written as empty strings, not left out.
                Assert.Contains("{\"name\":\"开槽\",\"linetype\":\"KC\",\"layers\":\"\",\"detail\":\"\"}", File.ReadAllText(file, Encoding.UTF8));

                using (var session = new JgSession())
                {
                    JgForm form = Start(session);
                    JgSession.Click(form.Control, "导入", form.Control.Blocks);
                    JgSession.AnswerFile(session.WaitForm("导入加工设置"), file);
                    // No: the file's settings replace the drawing's.
                    JgSession.Answer(session.WaitForm<Form>(f => f.Text == "导入加工设置" && JgSession.All(f, null).Any(c => c.Text == "No")), DialogResult.No);
                    JgSession.Until(form, () => !form.Control.Model.Global.Rows[0].IsBlank);

                    JgRow row = Stored(form).Global.Rows.Single(r => !r.IsBlank);
                    Assert.Equal(("开槽", "KC"), (row.Name, row.Linetype));
                    session.Finish();
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BlockPagePicksAndScansBlocksIntoTheCsvAndInsertsThem()
        {
            using (var session = new JgSession())
            {
                // The 圆孔 insert is picked directly, while B2 only turns up through the list of
                // unset blocks.
                session.Send("CIRCLE", "0,0", "5", "-BLOCK", "圆孔", "0,0", "L", "",
                    "LINE", "0,0", "10,0", "", "-BLOCK", "B2", "0,0", "L", "",
                    "-INSERT", "圆孔", "50,50", "", "", "");
                string hole = session.Last();
                session.Send("-INSERT", "B2", "80,50", "", "", "");
                JgForm form = Start(session);
                JgSession.Click(form.Control, "图块加工");
                DataGridView grid = BlockGrid(form);

                JgSession.Click(form.Control.Blocks, "从图中拾取图块");
                session.Expect("选择图块");
                session.Send(hole);
                JgSession.Until(form, () => grid.Rows.Count == 1);
                JgSession.Click(form.Control.Blocks, "列出图中未设置的图块");
                Form list = session.WaitForm("图中未设置的图块");
                JgSession.Click(list, "全选");
                JgSession.Answer(list, DialogResult.OK);
                JgSession.Until(form, () => grid.Rows.Count == 2);

                // The table is in code page 936. A scanned block gets 14 fields with measure 5,
                // which puts 标记 at index 12 and the factor 1 after it.
                Assert.Equal(new[]
                {
                    JgBlockTable.DefaultHeader,
                    "圆孔,个,,,,,,,,,,,标记,1",
                    "B2,个,,,,,,,,,,,标记,1",
                }, File.ReadAllLines(CsvPath, Encoding.GetEncoding(936)));

                // The row's block inserted at one point after another.
                JgSession.ClickCell(grid, 0, "colBlockInsert");
                // The prompt repeats after each point until an empty answer ends it.
                session.Expect("指定 圆孔 的插入点");
                session.Send("200,0");
                session.Expect("指定 圆孔 的插入点");
                session.Send("", "LIST", "L", "");
                session.Expect("Block name: \"圆孔\"\n *at point X=200.0  Y=0.0");
                session.Finish();
            }
        }

        [Fact]
        public void ItkInsertsTheBlockBesideEachNumberOnItsLayer()
        {
            using (var session = new JgSession())
            {
                session.Send("CIRCLE", "0,0", "5", "-BLOCK", "圆孔", "0,0", "L", "", "-INSERT", "圆孔", "500,500", "", "", "");
                string hole = session.Last();
                session.Send("-LAYER", "M", "编号", "", "TEXT", "0,0", "2.5", "", "A1");
                string number = session.Last();
                JgForm form = Start(session);
                JgSession.Click(form.Control, "图块加工");
                DataGridView grid = BlockGrid(form);
                JgSession.Click(form.Control.Blocks, "从图中拾取图块");
                session.Expect("选择图块");
                session.Send(hole);
                JgSession.Until(form, () => form.Control.Blocks.NameAt(0) == "圆孔");

                JgSession.Click(form.Control.Blocks, "按编号批量插入");
                Form itk = session.WaitForm("按编号批量插入图块 - 圆孔");
                JgSession.On(itk, () =>
                {
                    JgSession.All(itk, null).OfType<RadioButton>().First(r => r.Text == "右→").Checked = true;
                    JgSession.All(itk, null).OfType<NumericUpDown>().First().Value = 2;
                });
                JgSession.Answer(itk, DialogResult.OK);
                session.Expect("选择编号");
                session.Send(number, "", "LIST", "ALL", "");

                // Right of the text's box (0,0)-(4,2.5) by 50, the second 100 below the first.
                session.Expect("INSERT  Layer: \"加工图块\"(.|\n)*at point X=54.0  Y=1.25");
                session.Expect("INSERT  Layer: \"加工图块\"(.|\n)*at point X=54.0  Y=-98.75");
                session.Finish();
            }
        }

        [Fact]
        public void DetailPickWritesThePictureTheRowShows()
        {
            using (var session = new JgSession())
            {
                (string line, string text) = DrawProcessingLine(session);
                JgForm form = Start(session);
                FillFirstRow(form, "开槽", "KC");

                JgSession.ClickCell(LineGrid(form), 0, "colDetailPick");
                session.Expect("选择节点大样的图元");
                session.Send(line, text, "");
                // The picture is saved as a WMF named after the row, under 节点大样 in the session
                // folder. The row keeps only the relative path.
                string detail = Path.Combine("节点大样", "开槽.wmf");
                JgSession.Until(form, () => form.Control.Model.Global.Rows[0].Detail == detail);

                // The picture of a line of 100: wide and low.
                using (var picture = new Metafile(Path.Combine(session.Folder, detail)))
                {
                    Assert.True(picture.Width > 20 * picture.Height);
                }
                session.Finish();
            }
        }

        [Fact]
        public void ApplyLayersMovesProcessingLinesToTheLayerOfTheirName()
        {
            using (var session = new JgSession())
            {
                (string line, _) = DrawProcessingLine(session);
                JgForm form = Start(session);
                // The layer name comes from the row name: 示开槽 A/B gives 开槽AB.
                FillFirstRow(form, "示开槽 A/B", "KC");

                JgSession.Click(form.Control, "修改加工线图层", form.Control.Blocks);
                session.Expect("选择要按加工名称改图层的加工线");
                session.Send(line, "", "LIST", line, "");
                session.Expect("已把 1 条加工线改到加工名称的图层");
                session.Expect("LINE  Layer: \"开槽AB\"");
                session.Finish();
            }
        }

        public static IEnumerable<object[]> ResolveCases => new[]
        {
            // Inside both regions: the smaller one's scheme.
            new object[] { "KC", "JG", 50.0, 50.0, "小区域" },
            // Inside the large region only.
            new object[] { "KC", "JG", 500.0, 500.0, "大区域" },
            // Inside a region whose scheme has no row for the linetype: the global scheme.
            new object[] { "DK", "JG", 50.0, 50.0, "打孔" },
            // Outside every region.
            new object[] { "KC", "JG", 5000.0, 5000.0, "开槽" },
            // A row listing the layer comes before the row without layers.
            new object[] { "KC", "KC层", 5000.0, 5000.0, "开槽(层)" },
            // Nothing matches, and a line without a linetype is not looked up.
            new object[] { "XX", "JG", 5000.0, 5000.0, "待确认" },
            new object[] { "", "JG", 50.0, 50.0, "待确认" },
        };

        [Theory]
        [MemberData(nameof(ResolveCases))]
        public void ResolveTakesTheSmallestRegionThenTheGlobalScheme(string linetype, string layer, double x, double y, string expected)
        {
            // The 开槽(层) row has a lower-case linetype, yet KC on layer KC层 resolves to it. The
            // small region is given with its larger corner first, and (50,50) must still fall
            // inside it.
            var model = new JgDocumentModel
            {
                Schemes =
                {
                    new JgScheme
                    {
                        Name = JgScheme.GlobalName, IsGlobal = true,
                        Rows =
                        {
                            new JgRow { Name = "开槽", Linetype = "KC" },
                            new JgRow { Name = "开槽(层)", Linetype = "kc", Layers = "KC层,别的" },
                            new JgRow { Name = "打孔", Linetype = "DK" },
                        },
                    },
                    new JgScheme { Name = "大", Regions = { new JgRect(0, 0, 1000, 1000) }, Rows = { new JgRow { Name = "大区域", Linetype = "KC" } } },
                    new JgScheme { Name = "小", Regions = { new JgRect(100, 100, 0, 0) }, Rows = { new JgRow { Name = "小区域", Linetype = "KC" } } },
                },
            }.Normalize();

            // The last argument is what comes back when no row matches.
            Assert.Equal(expected, JgResolver.Resolve(model.Schemes, linetype, layer, x, y, "待确认"));
        }

        [Theory]
        [InlineData("", true, "")]
        [InlineData("30", true, "30")]
        [InlineData(" 30 50 × 2 ", true, "30 50*2")]
        [InlineData("1.5＊3", true, "1.5*3")]
        [InlineData("30 50*x", false, "30 50*x")]
        [InlineData("0", false, "0")]
        [InlineData("30*2*2", false, "30*2*2")]
        [InlineData("30*1.5", false, "30*1.5")]
        public void StickyWidthsAreCheckedAndNormalized(string width, bool valid, string normalized)
        {
            // NormalizeWidth returns a rejected width unchanged. Zero is rejected, as are more
            // than one multiplier and a fractional multiplier. Full-width ＊ and × are read as *.
            Assert.Equal((valid, normalized), (JgMeasure.IsValidWidth(width), JgMeasure.NormalizeWidth(width)));
        }

        [Fact]
        public void BlockTableRoundTripsInGbkKeepingUnchangedLines()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Encoding.GetEncoding(936).GetBytes(
                    "图块名称,单位,按长度,长计量\r\n圆孔,个,, ,,,,,,,,,标记,2\r\n边槽,米,标记,1.5,,,,,,,,,,,备注\r\n"));
                JgBlockTable table = JgBlockTable.Load(path);
                // Measure m marks index 2 + 2m with 标记 and puts the factor at 3 + 2m. 圆孔 marks
                // index 12, giving m 5 and factor 2. 边槽 marks index 2, giving m 0 and factor 1.5.
                Assert.Equal(new[] { ("圆孔", 5, "2"), ("边槽", 0, "1.5") }, table.Rows.Select(r => (r.Name, r.Measure, r.Factor)));

                table.Rows[1].Measure = 4;
                table.Rows.Add(new JgBlockRow { Name = "角花", Unit = "套", Measure = 1 });
                table.Save(path);

                // The unchanged 圆孔 line is kept byte for byte, stray space included. 边槽 moves its
                // mark to index 10 for measure 4 and keeps its note at index 14. 角花 gets factor 1
                // and 14 fields, although the header has only four.
                Assert.Equal(
                    "图块名称,单位,按长度,长计量\r\n圆孔,个,, ,,,,,,,,,标记,2\r\n边槽,米,,,,,,,,,标记,1.5,,,备注\r\n角花,套,,,标记,1,,,,,,,,\r\n",
                    Encoding.GetEncoding(936).GetString(File.ReadAllBytes(path)));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
