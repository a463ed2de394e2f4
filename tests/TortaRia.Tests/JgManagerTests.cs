using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using TortaRia.JgManager;
using Xunit;

namespace TortaRia.Tests
{
    public class JgManagerTests
    {
        // A linetype KC, the text 开槽 on layer 0, and a line of 100 from the origin on layer JG drawn with KC.
        private static readonly string[] Drawing =
        {
            "-LINETYPE", "C", "KC", "开槽线", "10,-5", "",
            "TEXT", "0,50", "", "", "开槽",
            "-LAYER", "M", "JG", "",
            "LINE", "0,0", "100,0", "",
            "CHPROP", "L", "", "LT", "KC", "",
        };

        public JgManagerTests()
        {
            // The form keeps its options in the registry; every test starts from the defaults.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SelraVex\ZalroRex", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\HS_Toolbox\HS_JgManager\Itk", false);
        }

        private static JgForm Start(JgSession session)
        {
            session.Send("hs_jg");
            return session.WaitForm<JgForm>();
        }

        private static DataGridView LineGrid(JgForm form) =>
            JgSession.On(form, () => JgSession.All(form.Control, form.Control.Blocks).OfType<DataGridView>().First());

        private static JgDocumentModel Stored() =>
            JgDrawingStore.Read(AcadHost.CommandLine.Current.Documents.MdiActiveDocument.Database);

        [Fact]
        public void SchemeEditorPicksFromTheDrawingAndKeepsTheModelInIt()
        {
            using (var session = new JgSession())
            {
                session.Send(Drawing.Take(11).ToArray());
                string text = session.Last();
                session.Send(Drawing.Skip(11).ToArray());
                string line = session.Last();
                JgForm form = Start(session);
                DataGridView grid = LineGrid(form);

                // A row: its name from the text, its linetype from the line.
                JgSession.Click(form.Control, "增加", form.Control.Blocks);
                JgSession.Until(form, () => grid.Rows.Count == 6);
                int added = JgSession.On(form, () => grid.CurrentCell.RowIndex);
                JgSession.ClickCell(grid, added, "colNamePick");
                session.Expect("选择文字");
                session.Send(text);
                JgSession.ClickCell(grid, added, "colLinetypePick");
                session.Expect("选择加工线");
                session.Send(line);
                JgSession.Until(form, () => form.Control.Model.Global.Rows[added].Linetype == "KC");

                // The sticky width: a width JgMeasure rejects keeps the dialog open.
                JgSession.ClickCell(grid, added, "colStickyMore");
                Form sticky = session.WaitForm("粘条设置 - 开槽");
                TextBox width = JgSession.On(sticky, () => JgSession.All(sticky, null).OfType<TextBox>().Single());
                JgSession.On(sticky, () => width.Text = "30 50*x");
                JgSession.Click(sticky, "确定");
                JgSession.Answer(session.WaitForm("加工管理器"), DialogResult.OK);
                JgSession.On(sticky, () => width.Text = "30 50 × 2");
                JgSession.Click(sticky, "确定");
                JgSession.Until(form, () => form.Control.Model.Global.Rows[added].StickyWidth == "30 50*2");

                // A scheme of its own, with a region by two corners.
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

                JgDocumentModel stored = JgSession.On(form, Stored);
                JgRow row = stored.Global.Rows.Single(r => !r.IsBlank);
                Assert.Equal(("开槽", "KC", "", "30 50*2"), (row.Name, row.Linetype, row.Layers, row.StickyWidth));
                JgRect region = stored.Schemes[1].Regions.Single();
                Assert.Equal(("方案1", 0.0, 0.0, 200.0, 100.0), (stored.Schemes[1].Name, region.MinX, region.MinY, region.MaxX, region.MaxY));

                // The list closed and the command started again: the new form reads the model from the drawing.
                JgSession.Click(form.Control, "关闭", form.Control.Blocks);
                JgSession.Until(form, () => !form.Visible);
                JgSession.On(form, form.Dispose);
                JgForm again = Start(session);
                Assert.Equal(JgJsonFile.Serialize(stored), JgSession.On(again, () => JgJsonFile.Serialize(again.Control.Model)));
                session.Finish();
            }
        }
    }
}
