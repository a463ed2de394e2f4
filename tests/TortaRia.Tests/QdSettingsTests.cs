using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using TortaRia.QdSettings;
using Xunit;

namespace TortaRia.Tests
{
    public class QdSettingsTests
    {
        // Three number texts on layer 编号 (handles printed by LIST) and one text on layer 0.
        private static readonly string[] Numbers =
        {
            "-LAYER", "M", "编号", "",
            "TEXT", "0,0", "5", "0", "A-01",
            "TEXT", "0,10", "5", "0", "A-02",
            "TEXT", "0,20", "5", "0", "A-03",
            "-LAYER", "S", "0", "",
            "TEXT", "50,0", "5", "0", "备注文字",
        };

        private static Task<string> Start(Host.Feeder feeder, params string[] lines)
        {
            feeder.Send(Numbers).Send(lines);
            return Task.Run(() => Host.Run(feeder));
        }

        /// <summary>Ticks only the given fields and fills them in, then presses a button.</summary>
        private static void Fill(QdszForm form, Dictionary<string, string> values, string button)
        {
            Host.OnForm(form, f =>
            {
                foreach (QdszField field in QdszKeys.Fields)
                {
                    ((CheckBox)Host.Find(f, "check_" + field.App)).Checked = values.ContainsKey(field.App);
                    if (values.TryGetValue(field.App, out string value)) Host.Find(f, "value_" + field.App).Text = value;
                }
                ((Button)Host.Find(f, button)).PerformClick();
            });
        }

        private static void Press(QdszForm form, string button) => Host.OnForm(form, f => ((Button)Host.Find(f, button)).PerformClick());

        [Fact]
        public void ApplyWritesTheFieldsAsXDataOnTheNumbersOnly() => Host.InFreshDomain(Apply);

        private static void Apply()
        {
            var feeder = new Host.Feeder();
            Task<string> run = Start(feeder, "(sssetfirst nil (ssget \"X\"))", "hs_qdsz");
            QdszForm form = Host.WaitForForm<QdszForm>();
            Fill(form, new Dictionary<string, string> { ["02施工部位"] = "一层大堂", ["07石材厚度"] = "20" }, "applyButton");
            Host.WaitUntilHidden(form);
            feeder.Send("LIST", "ALL", "").End();
            string output = run.Result;

            Assert.Contains("成功设置 3 个编号的参数：施工部位、石材厚度。", output);
            Assert.Equal(3, output.Split(new[] { "XData 02施工部位: 1000=\"一层大堂\"\n                 XData 07石材厚度: 1000=\"20\"" }, System.StringSplitOptions.None).Length - 1);
            Assert.EndsWith("text \"备注文字\"\n                 start point X=50.0  Y=0.0  Z=0.0\n                 height 5.0  rotation 0.0\n", output);
        }

        [Fact]
        public void ClearedFieldRemovesItsApplicationAndResetRemovesAll() => Host.InFreshDomain(ClearAndReset);

        private static void ClearAndReset()
        {
            var feeder = new Host.Feeder();
            Task<string> run = Start(feeder, "(sssetfirst nil (ssget \"X\"))", "hs_qdsz");
            QdszForm form = Host.WaitForForm<QdszForm>();
            Fill(form, new Dictionary<string, string> { ["02施工部位"] = "一层", ["03材料名称"] = "大理石" }, "applyButton");
            Host.WaitUntilHidden(form);
            // Applied with nothing bound, the manager asks for the numbers; 02 is cleared on them.
            feeder.Send("hs_qdsz");
            Fill(Host.WaitForForm<QdszForm>(), new Dictionary<string, string> { ["02施工部位"] = "" }, "applyButton");
            feeder.Send("ALL", "");
            Host.WaitUntilHidden(form);
            feeder.Send("LIST", "ALL", "", "hs_qdsz");
            Press(Host.WaitForForm<QdszForm>(), "resetButton");
            feeder.Send("ALL", "");
            Host.WaitUntilHidden(form);
            feeder.Send("LIST", "ALL", "").End();
            string output = run.Result;

            int reset = output.IndexOf("已清除 3 个编号的开单设置信息。");
            Assert.Contains("选择要应用开单信息的编号:ALL", output);
            Assert.True(reset > 0);
            Assert.Equal(3, output.Substring(0, reset).Split(new[] { "height 5.0  rotation 0.0\n                 XData 03材料名称: 1000=\"大理石\"\n                  TEXT" }, System.StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("02施工部位: ", output.Substring(output.IndexOf("选择要应用开单信息的编号:ALL")));
            Assert.DoesNotContain("XData", output.Substring(reset));
        }

        [Fact]
        public void TotalsAreWrittenAsMTextAtThePickedPoint() => Host.InFreshDomain(Totals);

        private static void Totals()
        {
            var feeder = new Host.Feeder();
            Task<string> run = Start(feeder, "(sssetfirst nil (ssget \"X\"))", "hs_qdsz");
            Press(Host.WaitForForm<QdszForm>(), "statsButton");
            feeder.Send("0,100", "LIST", "L", "").End();
            string output = run.Result;

            Assert.Contains("指定合计文字的插入点:0,100\n已输出编号合计（字高 5）。", output);
            Assert.Contains("MTEXT  Layer: \"0\"", output);
            Assert.Contains("Location: X=0.0  Y=100.0  Z=0.0\n                 Width: 0.0  Text height: 5.0  Attachment: TopLeft\n                 Contents: 编号(3个)：A-01～A-03\\P数量 3 件", output);
        }

        [Fact]
        public void PickedDimensionGivesItsReading() => Host.InFreshDomain(PickDimension);

        private static void PickDimension()
        {
            var feeder = new Host.Feeder();
            Task<string> run = Start(feeder, "DIMALIGNED", "0,-50", "1234.5,-50", "0,-60", "DIMALIGNED", "0,-80", "10,-80", "T", "<>+5", "0,-90",
                "(sssetfirst nil (ssget \"X\"))", "hs_qdsz");
            QdszForm form = Host.WaitForForm<QdszForm>();
            var picked = new List<string>();
            foreach (string dimension in new[] { "10", "11" })
            {
                Press(form, "pick_05石材长度");
                feeder.Send(dimension);
                form = Host.WaitForForm<QdszForm>();
                System.Threading.Thread.Sleep(200);
                Host.OnForm(form, f => picked.Add(Host.Find(f, "value_05石材长度").Text));
            }
            feeder.End();
            run.Wait();

            Assert.Equal(new[] { "1235", "+5" }, picked);
        }

        [Fact]
        public void NumbersOnLockedLayersAreSkipped() => Host.InFreshDomain(Locked);

        private static void Locked()
        {
            var feeder = new Host.Feeder();
            Task<string> run = Start(feeder, "(sssetfirst nil (ssget \"X\"))", "hs_qdsz", "-LAYER", "LO", "编号", "");
            QdszForm form = Host.WaitForForm<QdszForm>();
            System.Threading.Thread.Sleep(300);
            // The click queues the run before the next line is read.
            Fill(form, new Dictionary<string, string> { ["10备注"] = "x" }, "applyButton");
            feeder.Send("LIST", "ALL", "").End();
            string output = run.Result;

            Assert.Contains("3 个编号因图层锁定跳过", output);
            Assert.DoesNotContain("XData", output);
        }

        [Fact]
        public void FollowingTheSelectionRebindsTheList() => Host.InFreshDomain(Follow);

        private static void Follow()
        {
            var feeder = new Host.Feeder();
            Task<string> run = Start(feeder, "hs_qdsz");
            QdszForm form = Host.WaitForForm<QdszForm>();
            Host.OnForm(form, f => ((QdszForm)f).FollowSelection = true);
            feeder.Send("(sssetfirst nil (ssget \"X\"))");
            string status = null;
            for (int i = 0; i < 100 && (status == null || !status.Contains("3")); i++)
            {
                System.Threading.Thread.Sleep(50);
                Host.OnForm(form, f => status = Host.Find(f, "statusLabel").Text);
            }
            feeder.End();
            run.Wait();

            Assert.Contains("3", status);
        }

        [Fact]
        public void EditResolvesBlanksSizesAndStrips()
        {
            var edit = new QdszEdit();
            edit.Fields["02施工部位"] = "  ";
            edit.Fields["05石材长度"] = " 600 ";
            edit.ZtRows = new List<StripRow> { new StripRow() };
            var record = new QdszRecord();

            Dictionary<string, string> map = edit.Resolve(record);

            Assert.Null(map["02施工部位"]);
            Assert.Equal("600", map["05石材长度"]);
            Assert.Equal("SZ", map["QD尺寸来源"]);
            Assert.Null(map["21粘条宽度"]);
            Assert.Null(map["23粘条图层"]);

            edit.Fields["05石材长度"] = "";
            Assert.Null(edit.Resolve(record)["QD尺寸来源"]);
        }

        [Theory]
        [InlineData("A1,A2,A3,A5,B01", "A1～A3,A5,B01")]
        [InlineData("X=2,A3～A5,1234567890", "1234567890,A3～A5,X=2")]
        public void NumbersMergeIntoRuns(string numbers, string merged)
        {
            Assert.Equal(merged, NumberMerger.Merge(numbers.Split(',')));
        }

        [Fact]
        public void StripRowsBuildAndParseBack()
        {
            var rows = StripSettings.Parse("石-A-100 × 5+50", "磨边+", "粘条层+");
            var built = StripSettings.Build(rows);

            Assert.Equal(("石-A-100*5+50+++", "磨边++++", "粘条层++++"), built);
            Assert.Equal(built.Width + "\n" + built.Jg + "\n" + built.Layer, StripSettings.Key("石-A-100 × 5+50", "磨边+", "粘条层+"));
            Assert.True(StripSettings.IsEmpty(StripSettings.Parse("0+", "", "")));
        }

        [Theory]
        [InlineData("编号", true)]
        [InlineData("A-BH", true)]
        [InlineData("0", false)]
        [InlineData(null, false)]
        public void NumberLayersAreNamedLikeNumbers(string layer, bool number)
        {
            Assert.Equal(number, QdszFilter.IsNumberLayer(layer));
        }

        [Fact]
        public void ReportCountsAndMergesTheNumbers()
        {
            var records = new List<QdszRecord>();
            foreach (string text in new[] { "A-01", "A-02", "B-07" })
            {
                var record = new QdszRecord { Text = text };
                record.Values["02施工部位"] = "一层";
                records.Add(record);
            }

            Assert.Equal(new[] { "部位：一层", "编号(3个)：A-01～A-02,B-07", "数量 3 件    总面积 0 ㎡    (3 个未QD)" }, ReportFormatter.OutputLines(records));
        }
    }
}
