using System.Linq;
using Xunit;

namespace TortaRia.Tests
{
    public class GetInRingsTests
    {
        // A 100x50 rectangle of lines cut by a vertical line at x=50, an arc bulging out of its right
        // side, and a separate circle of radius 10.
        private static readonly string[] Drawing =
        {
            "LINE", "0,0", "100,0", "100,50", "0,50", "C",
            "LINE", "50,-10", "50,60", "",
            "ARC", "100,10", "120,25", "100,40",
            "CIRCLE", "200,25", "10",
        };

        /// <summary>Draws, then runs the call with "CURVES" replaced by the list of the drawn curves, then LISTs what it made.</summary>
        private static string RunWithCurves(string call, string[] drawing = null)
        {
            drawing = drawing ?? Drawing;
            string[] handles = Host.Handles(Host.Run(drawing.Concat(new[] { "LIST", "ALL", "" }).ToArray()));
            string curves = "(list " + string.Join(" ", handles.Select(h => "(handent \"" + h + "\")")) + ")";
            return Host.Run(drawing.Concat(new[] { call.Replace("CURVES", curves), "LIST", "ALL", "" }).ToArray());
        }

        [Fact]
        public void RingsOfCrossingCurvesAreWritten()
        {
            string output = RunWithCurves("(hs-getinrings CURVES 0.01 0 1000000 0 1000000)");

            string[] made = Host.Handles(output).Skip(7).ToArray();
            Assert.Contains("\n(" + string.Join(" ", made.Select(h => "<Entity name: " + h + ">")) + ")\n", output);
            Assert.Equal(4, made.Length);
            Assert.Contains("Handle = " + made[0] + "\n                 Closed\n                 Constant width 0.0\n                 at point X=0.0  Y=0.0  Z=0.0\n                 at point X=50.0  Y=0.0  Z=0.0\n                 at point X=50.0  Y=50.0  Z=0.0\n                 at point X=0.0  Y=50.0  Z=0.0", output);
            Assert.Contains("at point X=100.0  Y=10.0  Z=0.0  bulge 1.33333333", output);
            Assert.Contains("CIRCLE  Layer: \"0\"\n                            Space: Model space\n                   Handle = " + made[3] + "\n                 center point X=200.0  Y=25.0  Z=0.0\n                 radius 10.0", output);
        }

        [Fact]
        public void AnArcEndIsBridgedToAnotherEdgeOnlyWithinTheTolerance()
        {
            // The arc's ends lie 20 from the square's sides, closer than its radius of 30.
            string output = RunWithCurves("(hs-getinrings CURVES 0.5 0 1000000 0 1000)",
                new[] { "LINE", "0,0", "100,0", "100,100", "0,100", "C", "ARC", "20,50", "50,80", "80,50" });

            Assert.Single(Host.Handles(output).Skip(5));
        }

        [Fact]
        public void RingsAboveTheMaximumAreaAreLeftOut()
        {
            string output = RunWithCurves("(hs-getinrings CURVES 0.01 0 2000 0 1000000)");

            // Only the segment between the arc and the rectangle's side and the circle are small enough.
            string[] made = Host.Handles(output).Skip(7).ToArray();
            Assert.Equal(2, made.Length);
            Assert.Contains("Handle = " + made[0] + "\n                 Closed\n                 Constant width 0.0\n                 at point X=100.0  Y=40.0  Z=0.0\n", output);
            Assert.Contains("Handle = " + made[1] + "\n                 center point X=200.0  Y=25.0  Z=0.0", output);
        }

        [Theory]
        [InlineData("(hs-getinrings CURVES 0.01 0 1000000 0)", "需要五个参数：容差、最小面积、最大面积、最小宽度和最大长度。")]
        [InlineData("(hs-getinrings CURVES -1 0 1000000 0 100)", "环筛选参数无效，请检查容差、面积、宽度和长度范围。")]
        [InlineData("(hs-getinrings (list (entlast) 5) 0.01 0 1000000 0 100)", "图元列表中包含非图元值。")]
        [InlineData("(hs-getinrings (ssget \"X\") 0.01 0 1000000 0 100)", "第一个参数必须是图元名列表。")]
        public void BadArgumentsAreRefusedWithNil(string call, string message)
        {
            string output = RunWithCurves(call);

            Assert.Contains("\nHS-GETINRINGS 错误：" + message, output);
            Assert.Contains("\nnil\nCommand: LIST", output);
            Assert.Equal(7, Host.Handles(output).Length);
        }
    }
}
