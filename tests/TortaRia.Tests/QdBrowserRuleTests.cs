using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TortaRia.QdBrowser;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>The rules the list browser's jobs rest on (008).</summary>
    public class QdBrowserRuleTests
    {
        private static QdRecord Row(string handle, string number, string length, string height, string quantity, string notes = "") =>
            new QdRecord(handle, 0, 0, 0, "", "", "", number, length, height, "20", quantity, "", notes, "", "");

        private static QdTableSettings Settings(QdMergeMode mode) =>
            new QdTableSettings("", "", false, false, false, true, true, mode);

        [Theory]
        // A length edit writes the size app and leaves the label text alone.
        [InlineData("长度", "600", "650", "A1=2", "QD_05石材长度=650", null)]
        // A quantity edit writes the quantity and rewrites "number=qty" on the label.
        [InlineData("数量", "2", "3", "A1=2", "QD数量=3", "A1=3")]
        // A number edit renames the label and keeps its quantity.
        [InlineData("编号", "A1", "B7", "A1=2", "04石材编号=B7", "B7=2")]
        public void AnEditIsPlannedAsTheFieldsAppsAndTheLabelText(string header, string oldValue, string newValue, string text, string expectedApp, string expectedText)
        {
            var xdata = new Dictionary<string, string> { ["QD_05石材长度"] = "600", ["QD_06石材高度"] = "300" };

            QdEntityEdit plan = QdXDataEditPlanner.Plan(new[] { new QdCellChange(header, oldValue, newValue) }, xdata, text);

            // expectedApp is "app=value".
            string[] app = expectedApp.Split('=');
            Assert.Equal(app[1], plan.XData[app[0]]);
            Assert.Equal(expectedText, plan.NewText);
        }

        [Theory]
        [InlineData("面积", "0.5")]
        [InlineData("长度", "六百")]
        public void ComputedColumnsAndBadNumbersAreRefused(string header, string newValue)
        {
            // 面积 is a computed column, and "六百" holds no digits; both must throw.
            Assert.Throws<QdEditException>(() => QdXDataEditPlanner.Plan(new[] { new QdCellChange(header, "1", newValue) }, new Dictionary<string, string>(), "A1"));
        }

        [Theory]
        [InlineData("长度", false, true)]
        [InlineData("面积", false, false)]
        [InlineData("数量", false, true)]
        [InlineData("数量", true, false)]
        [InlineData("编号", true, false)]
        [InlineData("长度", true, true)]
        public void MergedRowsLockNumberAndQuantity(string header, bool merged, bool editable)
        {
            QdRecord row = merged
                ? Row("", "A1,A2", "600", "300", "2").With(linkedHandles: new[] { "C", "F" })
                : Row("C", "A1", "600", "300", "2");

            Assert.Equal(editable, QdEditRules.CanEdit(row, header, QdTableSettings.Default, out _));
        }

        [Fact]
        public void ManualRowsGoIntoChunksOfAHundredAndComeBack()
        {
            var rows = Enumerable.Range(1, 4).Select(i => new QdManualRow("r" + i, "C", new[] { new QdManualCell("编号", "自制" + i), new QdManualCell("长度", "55" + i) })).ToArray();

            IReadOnlyList<string> chunks = QdManualRowCodec.Encode(rows);
            IReadOnlyList<QdManualRow> back = QdManualRowCodec.Decode(chunks, "F");

            // The first chunk is the version tag "v1". The JSON follows in chunks of at most 100
            // characters.
            Assert.Equal("v1", chunks[0]);
            Assert.True(chunks.Count > 2);
            Assert.All(chunks, chunk => Assert.True(chunk.Length <= 100));
            Assert.Equal(new[] { "自制1", "自制2", "自制3", "自制4" }, back.Select(row => row.ValueOf("编号")));
            // Decoding sets the anchor to the handle passed in, not the one encoded.
            Assert.All(back, row => Assert.Equal("F", row.AnchorHandle));
        }

        [Theory]
        [InlineData("v2", "[{\"id\":\"a\",\"cells\":[]}]")]
        [InlineData("v1", "[{\"id\":\"a\",\"cel")]
        public void UnreadableManualRowsGiveNoRows(string version, string json)
        {
            // An unknown version or cut-off JSON gives an empty list, not an exception.
            Assert.Empty(QdManualRowCodec.Decode(new[] { version, json }, "C"));
        }

        [Fact]
        public void TheModelJsonIsReadInTheEncodingThatDecodesIt()
        {
            // index is given both as a number and as text; both must be read.
            string json = "{\"title\":\"一层大堂\",\"drawing\":\"D:\\\\图\\\\a.dwg\",\"headers\":[\"编号\",\"长度\",\"面积\"],\"rows\":[" +
                "{\"kind\":\"row\",\"handle\":\"1A\",\"links\":[\"1A\",\"2B\"],\"cells\":[{\"header\":\"编号\",\"index\":1,\"value\":\"甲1\"},{\"header\":\"长度\",\"index\":\"2\",\"value\":\"600\"},{\"header\":\"面积\",\"index\":\"3\",\"value\":\"0.36\"}]}," +
                "{\"kind\":\"summary\",\"cells\":[{\"header\":\"编号\",\"index\":\"1\",\"value\":\"合计\"}]}]}";

            // The same model as GBK (code page 936) bytes and as UTF-8 bytes without a BOM must
            // decode alike.
            foreach (Encoding encoding in new[] { Encoding.GetEncoding(936), new UTF8Encoding(false) })
            {
                string text = QdModelJsonReader.DecodeModelJsonBytes(encoding.GetBytes(json));
                IReadOnlyList<QdRecord> rows = QdModelJsonReader.ReadRows(text);

                Assert.Equal("一层大堂", QdModelJsonReader.ReadTitle(text));
                Assert.Equal("D:\\图\\a.dwg", QdModelJsonReader.ReadDrawingPath(text));
                Assert.Equal(new[] { "甲1", "合计" }, rows.Select(row => row.Number));
                Assert.Equal("0.36", rows[0].Area);
                Assert.Equal(new[] { "1A", "2B" }, rows[0].LinkedHandles);
                // A row of kind "summary" counts as a summary.
                Assert.Equal(new[] { false, true }, rows.Select(row => row.IsSummary));
            }
        }

        [Theory]
        // Equal rows A1 and A3 merge into one row of quantity 3 unless merging is off; in Small
        // mode only neighbours merge, and A2 stands between them.
        [InlineData(QdMergeMode.Normal, new[] { "A1,A3|3", "A2|1" })]
        [InlineData(QdMergeMode.Small, new[] { "A1|1", "A2|1", "A3|2" })]
        [InlineData(QdMergeMode.None, new[] { "A1|1", "A2|1", "A3|2" })]
        public void EqualRowsMergeAsTheMergeModeSays(QdMergeMode mode, string[] expected)
        {
            var source = new[] { Row("C", "A1", "600", "300", "1"), Row("D", "A2", "800", "300", "1"), Row("E", "A3", "600", "300", "2") };

            IReadOnlyList<QdRecord> rows = QdDisplayRows.Build(source, Settings(mode));

            Assert.Equal(expected, rows.Where(row => !row.IsSummary).Select(row => row.Number.Replace("\n", ",") + "|" + row.Quantity));
        }

        [Fact]
        public void SortingKeepsTheTotalsAtTheBottom()
        {
            var rows = new List<QdRecord> { Row("C", "A1", "600", "300", "1"), Row("D", "A2", "900", "300", "1"), Row("E", "A3", "700", "300", "1"), Row("", "合计", "", "", "3").With(isSummary: true) };

            List<QdRecord> sorted = QdColumnSort.Sort(rows, row => row.Length, true, false);

            // The rows come out by length descending (900, 700, 600), and the total row stays
            // last.
            Assert.Equal(new[] { "A2", "A3", "A1", "合计" }, sorted.Select(row => row.Number));
        }

        [Fact]
        public void NumbersSortNaturally()
        {
            var rows = new[] { "A10", "B1", "A2", "A1-2", "A1" }.Select(number => Row(number, number, "1", "1", "1"));

            // A2 comes before A10, and A1-2 falls between A1 and A2.
            Assert.Equal(new[] { "A1", "A1-2", "A2", "A10", "B1" }, QdRowOrder.SortByNumber(rows).Select(row => row.Number));
        }

        [Fact]
        public void BlockRulesAreReadFromTheGbkCsv()
        {
            // The rule table 002 writes, in GBK, where QF looks for it beside the plug-in.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hs_用户自定义命令");
            string path = Path.Combine(folder, "定义QD图块加工统计计量方式.csv");
            Directory.CreateDirectory(folder);
            // Each rule is a name and a unit, then a mark and a factor for each of length, height,
            // longest, perimeter, area and count.
            File.WriteAllText(path,
                "加工名称,单位,按长度,,按高度,,按最长,,按周长,,按面积,,按个数,\n" +
                "背栓孔,个,,,,,,,,,,,标记,4\n" +
                "开槽,米,,,标记,2,,,,,,,,\n", Encoding.GetEncoding(936));
            try
            {
                IReadOnlyList<QfProcessingRule> rules = QfProcessingCalculator.LoadRules();

                // 别的块 has no rule and adds nothing to the stats.
                string stats = QfProcessingCalculator.CalculateBlockStats(new[] { "背栓孔", "背栓孔", "开槽", "别的块" }, 600, 300, 2, 1800, rules);

                // Two bolt blocks: 4 a block, times quantity 2; one slot: 2 heights of 0.3 m, times 2.
                Assert.Equal("背栓孔=16;开槽=1.2", stats);
            }
            finally
            {
                // Only the file is deleted; the folder stays.
                File.Delete(path);
            }
        }

        [Theory]
        // 001 writes 21粘条宽度 as a plain width, or as material-number-width with empty fields kept.
        [InlineData("100", "0.12", "白麻=0.12")]
        [InlineData("-A-100", "0.12", "白麻=0.12")]
        [InlineData("M--100-20", "0.12", "白麻=0.12")]
        [InlineData("", "", "")]
        public void RecordsReadTheFieldsThat001Writes(string stickyWidth, string stickyArea, string stickyMaterialArea)
        {
            var xdata = new Dictionary<string, string>
            {
                ["01石材分箱"] = "X1", ["02施工部位"] = "大堂", ["03材料名称"] = "白麻", ["07石材厚度"] = "20",
                ["05石材长度"] = "600", ["06石材高度"] = "300", ["08加工说明"] = "(上长)加厚",
            };
            if (stickyWidth.Length > 0) xdata["21粘条宽度"] = stickyWidth;

            QdRecord record = QdRecordFactory.FromTextAndXData("A1=2", xdata, "C", 0, 0, 0);

            Assert.True(QdRecordFactory.HasQdFields(xdata));
            // Area 0.36 = 0.6 m × 0.3 m × quantity 2.
            Assert.Equal(new[] { "X1", "大堂", "白麻", "A1", "600", "300", "20", "2", "0.36" },
                new[] { record.BoxNo, record.Location, record.Material, record.Number, record.Length, record.Height, record.Thickness, record.Quantity, record.Area });
            // (上长) marks one 0.6 m long side: 0.6 × 2 = 1.2.
            Assert.Equal("加厚=1.2", record.LineProcessingStats);
            // 0.12 = 0.1 m width × 0.6 m length × quantity 2, whichever form the width takes.
            Assert.Equal(stickyArea, record.StickyStripArea);
            Assert.Equal(stickyMaterialArea, record.StickyStripMaterialArea);
        }

        [Fact]
        public void ASideLabelRightAfterAnotherOwnsTheNameThatFollows()
        {
            var xdata = new Dictionary<string, string> { ["05石材长度"] = "600", ["06石材高度"] = "300", ["08加工说明"] = "(上长)(下长)加厚" };

            // Only the side label just before 加厚 counts, so one 0.6 m side × 2 gives 1.2, not 2.4.
            Assert.Equal("加厚=1.2", QdRecordFactory.FromTextAndXData("A1=2", xdata, "C", 0, 0, 0).LineProcessingStats);
            Assert.Equal("加厚=1.2", QfProcessingCalculator.CalculateDirectionalStats("(上长)(下长)加厚", 600, 300, 2));
        }
    }
}
