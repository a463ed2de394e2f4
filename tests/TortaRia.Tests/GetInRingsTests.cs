using System.Linq;
using Xunit;

namespace TortaRia.Tests
{
    public class GetInRingsTests
    {
        // A 100x50 rectangle of lines cut by a vertical line at x=50, an arc bulging out of its right
        // side, and a separate circle of radius 10: handles 6..c.
        private static readonly string[] Drawing =
        {
            "LINE", "0,0", "100,0", "100,50", "0,50", "C",
            "LINE", "50,-10", "50,60", "",
            "ARC", "100,10", "120,25", "100,40",
            "CIRCLE", "200,25", "10",
        };

        private const string Curves = "(list (handent \"6\") (handent \"7\") (handent \"8\") (handent \"9\") (handent \"a\") (handent \"b\") (handent \"c\"))";

        [Fact]
        public void RingsOfCrossingCurvesAreWritten()
        {
            string output = Host.Run(Drawing.Concat(new[] { "(hs-getinrings " + Curves + " 0.01 0 1000000 0 1000000)", "LIST", "d e f 10", "" }).ToArray());

            Assert.Contains("\n(<Entity name: d> <Entity name: e> <Entity name: f> <Entity name: 10>)\n", output);
            Assert.Contains("Handle = d\n                 Closed\n                 Constant width 0.0\n                 at point X=0.0  Y=0.0  Z=0.0\n                 at point X=50.0  Y=0.0  Z=0.0\n                 at point X=50.0  Y=50.0  Z=0.0\n                 at point X=0.0  Y=50.0  Z=0.0", output);
            Assert.Contains("at point X=100.0  Y=10.0  Z=0.0  bulge 1.33333333", output);
            Assert.Contains("CIRCLE  Layer: \"0\"\n                            Space: Model space\n                   Handle = 10\n                 center point X=200.0  Y=25.0  Z=0.0\n                 radius 10.0", output);
        }

        [Fact]
        public void RingsAboveTheMaximumAreaAreLeftOut()
        {
            string output = Host.Run(Drawing.Concat(new[] { "(hs-getinrings " + Curves + " 0.01 0 2000 0 1000000)", "LIST", "d e", "" }).ToArray());

            // Only the segment between the arc and the rectangle's side and the circle are small enough.
            Assert.Contains("\n(<Entity name: d> <Entity name: e>)\n", output);
            Assert.Contains("Handle = d\n                 Closed\n                 Constant width 0.0\n                 at point X=100.0  Y=40.0  Z=0.0\n", output);
            Assert.Contains("Handle = e\n                 center point X=200.0  Y=25.0  Z=0.0", output);
        }

        [Theory]
        [InlineData("(hs-getinrings (list (handent \"6\")) 0.01 0 1000000 0)", "需要五个参数：容差、最小面积、最大面积、最小宽度和最大长度。")]
        [InlineData("(hs-getinrings (list (handent \"6\")) -1 0 1000000 0 100)", "环筛选参数无效，请检查容差、面积、宽度和长度范围。")]
        [InlineData("(hs-getinrings (list (handent \"6\") 5) 0.01 0 1000000 0 100)", "图元列表中包含非图元值。")]
        [InlineData("(hs-getinrings (ssget \"X\") 0.01 0 1000000 0 100)", "第一个参数必须是图元名列表。")]
        public void BadArgumentsAreRefusedWithNil(string call, string message)
        {
            string output = Host.Run(Drawing.Concat(new[] { call }).ToArray());

            Assert.Contains("\nHS-GETINRINGS 错误：" + message, output);
            Assert.Equal("nil", Host.LastValue(output));
        }
    }
}
