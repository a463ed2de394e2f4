using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;
using Xunit;

namespace TortaRia.Tests
{
    public class NestingTests
    {
        // Options: gap, edge margin, ordering, layout, grain, quality, saw, timeout, restart seed,
        // polygon boards, thread count, seam restrictions, board shape; keywords as the hidden
        // table names them.
        private const string Options = "(10.0 5.0 \"GetString353\" \"GetString354\" \"GetString356\" \"GetString173\" T 0.0 0.2 T 5 nil nil \"GetString359\")";
        /// <summary>
        /// B2's outline is 900×700, with the 400×350 corner from (500,350) to (900,700) cut away.
        /// </summary>
        private const string Boards = "((\"B1\" 0.0 0.0 1200.0 600.0 0.0 nil) (\"B2\" 1500.0 0.0 1000.0 700.0 0.0 ((0.0 0.0) (900.0 0.0) (900.0 350.0) (500.0 350.0) (500.0 700.0) (0.0 700.0))))";
        private const string Parts = "((\"P1\" 0 400.0 300.0 T 0.0 0.0 \"A1\") (\"P2\" 1 350.0 250.0 T 500.0 0.0 \"A2\") (\"P3\" 2 600.0 200.0 T 1000.0 0.0 \"A3\") (\"P4\" 3 300.0 300.0 nil 1700.0 0.0 \"A4\") (\"P5\" 4 250.0 120.0 T 2100.0 0.0 \"A5\") (\"P6\" 5 500.0 180.0 T 0.0 1000.0 \"A6\") (\"P7\" 6 200.0 200.0 T 600.0 1000.0 \"A7\") (\"P8\" 7 450.0 150.0 T 900.0 1000.0 \"A8\") (\"P9\" 8 180.0 90.0 T 1400.0 1000.0 \"A9\") (\"P10\" 9 320.0 260.0 T 1700.0 1000.0 \"A10\") (\"P11\" 10 300.0 200.0 T 2100.0 1000.0 \"A11\"))";

        [Fact]
        public void XgaNestPlacesEveryPartInsideItsBoardApart()
        {
            // A leading 2 instead of 1 is refused; see BadRequestsGetAnErrorList.
            string reply = Host.LastValue(Host.Run("(hs-xga-nest '(1 " + Options + " " + Parts + " " + Boards + "))"));

            Assert.StartsWith("(\"GetString329\" ((\"P", reply);
            // Each placement has an id, a one-digit board index, x, y, width, height and a T/nil
            // flag.
            var placed = Regex.Matches(reply, "\\(\"(P\\d+)\" (\\d) ([\\d.]+) ([\\d.]+) ([\\d.]+) ([\\d.]+) (?:T|nil)\\)").Cast<Match>()
                .Select(m => (id: m.Groups[1].Value, board: int.Parse(m.Groups[2].Value),
                    rect: new Rect2(D(m.Groups[3]), D(m.Groups[4]), D(m.Groups[5]), D(m.Groups[6])))).ToList();
            Assert.Equal(Enumerable.Range(1, 11).Select(i => "P" + i).OrderBy(s => s), placed.Select(p => p.id).OrderBy(s => s));
            Assert.Contains("(\"toolpath-enabled\" \"true\")", reply);
            foreach (var p in placed)
            {
                // Within the 10 edge of B1 (1200x600) or of the L-shaped B2, whose notch starts at (500,350).
                double width = p.board == 0 ? 1200 : 900, height = p.board == 0 ? 600 : 700;
                Assert.InRange(p.rect.X, 10 - 1e-6, width - 10 - p.rect.Width + 1e-6);
                Assert.InRange(p.rect.Y, 10 - 1e-6, height - 10 - p.rect.Height + 1e-6);
                // 490 and 340 are the notch corner (500,350) less the 10 edge.
                Assert.False(p.board == 1 && p.rect.X + p.rect.Width > 490 + 1e-6 && p.rect.Y + p.rect.Height > 340 + 1e-6);
            }
            // 5 is the gap given in Options.
            AssertApart(placed.Select(p => (p.board, p.rect)).ToList(), 5);
        }

        [Theory]
        [InlineData("(hs-xga-nest '(2 " + Options + " ((\"P1\" 0 400.0 300.0 T 0.0 0.0 \"A1\")) " + Boards + "))", "(\"GetString334\" \"GetString319\" \"GetString320\")")]
        [InlineData("(hs-xga-nest '(1 " + Options + " ((\"P1\" 0 400.0 300.0 T 0.0 0.0)) " + Boards + "))", "(\"GetString334\" \"GetString324\" \"GetString361\")")]
        [InlineData("(hs-xga-nest '(1 " + Options + " ((\"P1\" 0 -400.0 300.0 T 0.0 0.0 \"A1\")) " + Boards + "))", "(\"GetString334\"")]
        [InlineData("(hs-xga-nest '(1 " + Options + " ((\"P1\" 0 400.0 300.0 T 0.0 0.0 \"A1\")) ((\"B1\" 0.0 0.0 1000.0 700.0 0.0 ((0.0 0.0) (900.0 700.0) (900.0 0.0) (0.0 700.0))))))", "(\"GetString")]
        [InlineData("(hs-xga-nest \"GetString353\")", "(\"GetString")]
        public void BadRequestsGetAnErrorList(string request, string replyStart)
        {
            string reply = Host.LastValue(Host.Run(request));

            Assert.StartsWith(replyStart, reply);
            Assert.DoesNotContain("GetString329", reply);
        }

        public static IEnumerable<object[]> Modes()
        {
            foreach (PackingMode mode in new[] { PackingMode.Quick, PackingMode.Optimized, PackingMode.Optimal })
                foreach (bool polygon in new[] { false, true })
                    foreach (bool toolpath in new[] { false, true })
                        yield return new object[] { mode, polygon, toolpath };
        }

        /// <summary>With toolpath optimisation on rectangular boards, the shelves once took parts past the board's edge.</summary>
        [Theory]
        [MemberData(nameof(Modes))]
        public void EveryPlacementIsInsideItsBoardAndApart(PackingMode mode, bool polygon, bool toolpath)
        {
            SimplePolygonRegion region = null;
            if (polygon)
            {
                // A 1000×500 board with its top-right corner cut from (1000,250) to (600,500).
                Assert.True(SimplePolygonRegion.TryCreate(new[] { new Point2(0, 0), new Point2(1000, 0), new Point2(1000, 250), new Point2(600, 500), new Point2(0, 500) }, 1e-6, out region, out string reason), reason);
            }
            for (int seed = 1; seed <= 4; seed++)
            {
                var random = new Random(seed);
                // The seed fixes the sizes: lengths 60–399, heights 40–259.
                var parts = Enumerable.Range(0, 12).Select(i => new NestingPart("P" + i, i, 60 + random.Next(340), 40 + random.Next(220), true)).ToList();
                var boards = new[] { new NestingBoard("B1", 1000, 500, region), new NestingBoard("B2", 1000, 500, region) };
                var plan = new LinkRectNestEngine().Plan(parts, boards, new PackingOptions(8, 4, PartOrdering.Area, mode, true, 0.2, toolpath));

                // Every part is either placed or listed as unplaced; none is lost.
                Assert.Equal(parts.Count, plan.Placements.Count + plan.UnplacedParts.Count);
                foreach (Placement p in plan.Placements)
                {
                    // Margin 8, with 0.01 tolerance.
                    Assert.InRange(p.X, 8 - 0.01, 1000 - 8 - p.Width + 0.01);
                    Assert.InRange(p.Y, 8 - 0.01, 500 - 8 - p.Height + 0.01);
                    Assert.True(region == null || region.Contains(p.Bounds, 0.01), "outside the polygon: " + p.Part.SourceId);
                }
                AssertApart(plan.Placements.Select(p => (p.BoardIndex, p.Bounds)).ToList(), 4);
            }
        }

        [Fact]
        public void SharedEdgeRacksStayOnTheBoardWithoutOverlap()
        {
            var parts = Enumerable.Range(0, 8).Select(i => new NestingPart("P" + i, i, 100 + 30 * i, 80, true)).ToList();
            var plan = new SharedEdgeNestEngine().Plan(parts, new[] { new NestingBoard("B1", 1200, 300), new NestingBoard("B2", 1200, 300) },
                new PackingOptions(0, 0, PartOrdering.Area, PackingMode.SharedEdge, true));

            Assert.Equal(8, plan.Placements.Count);
            // Margin and gap are 0, so parts may touch the board's edges and each other.
            Assert.All(plan.Placements, p => Assert.True(p.X >= -1e-6 && p.Y >= -1e-6 && p.X + p.Width <= 1200 + 1e-6 && p.Y + p.Height <= 300 + 1e-6));
            AssertApart(plan.Placements.Select(p => (p.BoardIndex, p.Bounds)).ToList(), 0);
        }

        [Fact]
        public void ClipboardRowsHoldWholeRecordsOfFourCells()
        {
            // A record is four cells: an identifier and three numbers. One row may hold several
            // records.
            Assert.Equal(new[] { "A1", "A2" }, ClipboardPartData.Parse("A1\t600\t300\t2\tA2\t400\t200\t1\r\n").Records.Select(r => r.Identifier));
            // Two rows of two cells are not one record.
            Assert.False(ClipboardPartData.Parse("A1\t600\r\n300\t2\r\n").Success);
        }

        private static double D(Group group) => double.Parse(group.Value, CultureInfo.InvariantCulture);

        private static void AssertApart(List<(int board, Rect2 rect)> placed, double spacing)
        {
            // Two rectangles clash only on the same board index and when closer than spacing -
            // 0.011. With spacing 5, a part ending at x=100 may have its neighbour start at
            // 104.989 or later.
            double gap = spacing - 0.011;
            for (int i = 0; i < placed.Count; i++)
                for (int j = i + 1; j < placed.Count; j++)
                {
                    Rect2 a = placed[i].rect, b = placed[j].rect;
                    bool overlap = placed[i].board == placed[j].board
                        && a.X < b.X + b.Width + gap && b.X < a.X + a.Width + gap
                        && a.Y < b.Y + b.Height + gap && b.Y < a.Y + a.Height + gap;
                    Assert.False(overlap, "placements " + i + " and " + j + " closer than " + spacing);
                }
        }
    }
}
