using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using Microsoft.Win32;
using TortaRia.SimpleBatchPlot;
using Xunit;

namespace TortaRia.Tests
{
    public class BatchPlotTests
    {
        /// <summary>
        /// The settings form's registry key. Profile deletes it on every call, so each test sees
        /// only the values it writes itself.
        /// </summary>
        private const string RegistryPath = @"Software\SelraVex\HS_PP";

        /// <summary>Three A3 frame blocks: two in a row at the bottom, one above the first.</summary>
        private static readonly string[] ThreeFrames =
        {
            "PLINE", "0,0", "420,0", "420,297", "0,297", "C",
            "TEXT", "300,10", "8", "0", "图框 A3",
            "-BLOCK", "A3_TK", "0,0", "ALL", "",
            "-INSERT", "A3_TK", "0,0", "", "", "",
            "-INSERT", "A3_TK", "500,0", "", "", "",
            "-INSERT", "A3_TK", "0,400", "", "", "",
        };

        private static string TempFolder()
        {
            // Each folder gets a fresh Guid name, so it starts empty and Directory.GetFiles sees
            // only what this run wrote.
            string dir = Path.Combine(Path.GetTempPath(), "tortaria-hspp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Profile 1 of the settings form, the active one, holding only these values (the rest default).</summary>
        private static void Profile(string outputFolder, params (string name, object value)[] values)
        {
            // With false, a key that does not exist yet is no error, so the first test of a run
            // passes here too.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath + @"\Profiles\1"))
            {
                // Custom mode sends the PDFs to the given folder, which is the one each test
                // inspects.
                key.SetValue("OutputFolderMode", (int)OutputFolderMode.Custom, RegistryValueKind.DWord);
                key.SetValue("OutputFolder", outputFolder, RegistryValueKind.String);
                // Ints are stored as DWORD and everything else as strings, so margin and gap
                // values such as "0" and "50" go in as text.
                foreach (var (name, value) in values) key.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
            }
        }

        private static IEnumerable<Control> AllControls(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        /// <summary>
        /// Runs the lines with the shell stand-in first on PATH and its log at `log`, pressing OK on
        /// each HS_PP window (the settings form, the preview question) as it shows; after 30 seconds
        /// it presses Cancel instead.
        /// </summary>
        private static string RunPressingOk(string log, params string[] lines)
        {
            // Both are saved here so the finally block can put them back, even when the run
            // throws.
            string path = Environment.GetEnvironmentVariable("PATH"), oldLog = Environment.GetEnvironmentVariable("SHELL_STANDIN_LOG");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Host.PluginDirectory, "Shell") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("SHELL_STANDIN_LOG", log);
            bool done = false;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            // A background thread, so it cannot keep the test process alive if done is never set.
            var presser = new Thread(() =>
            {
                while (!done)
                {
                    Thread.Sleep(200);
                    try
                    {
                        // ToArray takes a snapshot of OpenForms, because forms close while this
                        // loop is still running.
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("HS_PP", StringComparison.Ordinal)).ToArray())
                        {
                            // The click must run on the form's own UI thread, so it is queued
                            // there rather than made from this thread.
                            form.BeginInvoke(new Action(() =>
                            {
                                // Until the 30-second deadline the form's AcceptButton is pressed,
                                // after it the CancelButton. If that property is not set, the
                                // first button whose DialogResult is OK is pressed instead.
                                var button = (DateTime.UtcNow < deadline ? form.AcceptButton : form.CancelButton) as Button
                                    ?? AllControls(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK);
                                button?.PerformClick();
                            }));
                        }
                    }
                    catch (Exception)
                    {
                        // A form closing meanwhile; the next round looks again.
                    }
                }
            }) { IsBackground = true };
            presser.Start();
            try
            {
                return Host.Run(lines);
            }
            finally
            {
                // Stops the presser and restores the environment, whether Run returned or threw.
                done = true;
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("SHELL_STANDIN_LOG", oldLog);
            }
        }

        /// <summary>The shell stand-in's lines, once it has written them (it runs as a process of its own).</summary>
        private static string[] ShellLog(string log)
        {
            // Waits at most 100 × 50 ms = 5 s. If the file is still missing, ReadAllLines throws.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
            return File.ReadAllLines(log);
        }

        /// <summary>The strokes (S operators) drawn on each page of a PDF, and each page's size in points.</summary>
        private static (int strokes, int width, int height)[] Pages(string pdf)
        {
            using (var reader = new PdfReader(pdf))
            {
                // PdfReader numbers pages from 1. Only content lines that are exactly "S" are
                // counted, so a stroke operator sharing a line with others is missed.
                return Enumerable.Range(1, reader.NumberOfPages).Select(page =>
                    (Encoding.ASCII.GetString(reader.GetPageContent(page)).Split('\n').Count(line => line == "S"),
                     (int)Math.Round(reader.GetPageSize(page).Width), (int)Math.Round(reader.GetPageSize(page).Height))).ToArray();
            }
        }

        [Fact]
        public void PlotsEachFrameToAPdfPageAndMergesThemInReadingOrder()
        {
            // The log sits in a folder of its own, so the output folder holds nothing but PDFs.
            string dir = TempFolder(), log = Path.Combine(TempFolder(), "shell.log");
            Profile(dir, ("MergePdf", 1), ("OpenOutputFolder", 1), ("MarginPercent", "0"), ("PaperName", "A3"));

            // Frames of 420 × 297 at (0,0), (500,0) and (0,400). Both lines fall inside the top
            // frame (y 400..697), and the circle falls inside the right one (x 500..920).
            string output = RunPressingOk(log, ThreeFrames.Concat(new[]
            {
                "LINE", "100,500", "300,600", "",
                "LINE", "100,450", "300,450", "",
                "CIRCLE", "710,148", "50",
                "hs_pp", "ALL", "",
                "LIST", "ALL", "",
            }).ToArray());

            string merged = Path.Combine(dir, "Drawing.pdf");
            Assert.Contains("HS_PP: 已生成合并 PDF: " + merged, output);
            // Only the merged file remains; no single-page PDFs stay beside it.
            Assert.Equal(new[] { merged }, Directory.GetFiles(dir));
            // Top frame (its outline and two lines), then bottom left (outline), bottom right (outline, circle);
            // each on A3 full bleed, lying.
            Assert.Equal(new[] { (3, 1191, 842), (1, 1191, 842), (2, 1191, 842) }, Pages(merged));
            Assert.Equal(new[] { $"Explorer stand-in: open \"{dir}\"" }, ShellLog(log));
            Assert.DoesNotContain(PlotOrderPreview.PreviewLayerName, output);
        }

        [Fact]
        public void GroupsNearbyObjectsIntoPagesAndOpensTheFirstPdf()
        {
            string dir = TempFolder(), log = Path.Combine(TempFolder(), "shell.log");
            // With a gap of 50, the circles' boxes (x -10..10 and 30..50, 20 apart) join into one
            // group. The line (x 500..600) is 450 away and the rectangle (y 300..350) is 290 away,
            // so each stays alone.
            Profile(dir, ("OutputMode", (int)PlotOutputMode.AutoGroups), ("GroupGap", "50"), ("MergePdf", 0), ("OpenOutputFolder", 0), ("OpenPdfFile", 1));

            string output = RunPressingOk(log,
                "CIRCLE", "0,0", "10",
                "CIRCLE", "40,0", "10",
                "LINE", "500,0", "600,100", "",
                "PLINE", "0,300", "200,300", "200,350", "0,350", "C",
                "pp3", "ALL", "");

            Assert.Contains("HS_PP: 已生成 3 个 PDF。", output);
            string[] pdfs = { Path.Combine(dir, "Drawing_001.pdf"), Path.Combine(dir, "Drawing_002.pdf"), Path.Combine(dir, "Drawing_003.pdf") };
            Assert.Equal(pdfs, Directory.GetFiles(dir).OrderBy(f => f).ToArray());
            // The rectangle's row first, then the two circles, then the line.
            Assert.Equal(new[] { 1, 2, 1 }, pdfs.Select(pdf => Pages(pdf).Single().strokes).ToArray());
            // OpenOutputFolder is 0, so only the first PDF is opened and no folder.
            Assert.Equal(new[] { $"Shell stand-in: open \"{pdfs[0]}\"" }, ShellLog(log));
        }

        [Fact]
        public void SendsEachFrameToThePrinterOncePerCopy()
        {
            // The spool folder is emptied first, so the files counted below are only this test's
            // jobs.
            string spool = Path.Combine(Host.PluginDirectory, "Spool", "Test Printer");
            if (Directory.Exists(spool)) Directory.Delete(spool, true);
            Profile(TempFolder(), ("Target", (int)PlotTarget.Paper), ("PrinterName", "Test Printer"), ("PaperName", "A4"), ("PrintCopies", 2));
            // Port 0 lets the system choose a free port; the server prints the one it got on its
            // first line.
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Host.RepositoryRoot, "stubs", "PrintServer", "print_server.py") + "\" \"Test Printer\" --port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string cupsServer = Environment.GetEnvironmentVariable("CUPS_SERVER");
            try
            {
                // "print server stand-in on 127.0.0.1:PORT, printers Test Printer"
                Environment.SetEnvironmentVariable("CUPS_SERVER", server.StandardOutput.ReadLine().Split(' ')[4].TrimEnd(','));

                string output = RunPressingOk(Path.Combine(TempFolder(), "shell.log"),
                    "PLINE", "0,0", "420,0", "420,297", "0,297", "C",
                    "-BLOCK", "TK", "0,0", "ALL", "",
                    "-INSERT", "TK", "0,0", "", "", "",
                    "hs_pp", "ALL", "");

                Assert.Contains("HS_PP: 已发送 1 页到打印机 Test Printer。", output);
                // A4 upright, the lying frame turned onto it.
                Assert.Equal(new[] { (1, 595, 842), (1, 595, 842) }, Directory.GetFiles(spool).SelectMany(Pages).ToArray());
            }
            finally
            {
                // Killed in finally so the server does not outlive a failing assertion.
                server.Kill();
                Environment.SetEnvironmentVariable("CUPS_SERVER", cupsServer);
            }
        }

        [Fact]
        public void WithoutFramesNothingIsPlotted()
        {
            string dir = TempFolder();
            Profile(dir);

            // A lone circle with no frame block in the drawing.
            string output = RunPressingOk(Path.Combine(TempFolder(), "shell.log"), "CIRCLE", "0,0", "10", "hs_pp", "ALL", "");

            Assert.Contains("HS_PP: 没有找到可打印页面。", output);
            Assert.Empty(Directory.GetFiles(dir));
        }

        private static FrameInfo Frame(string name, double minX, double minY, double maxX, double maxY) =>
            new FrameInfo(name, new GeometryBounds(minX, minY, maxX, maxY));

        [Fact]
        public void FramesAreOrderedInRowsTopDownThenLeftToRight()
        {
            // D is tall: its own height lets it join C's row although their centres lie 70 apart.
            FrameInfo[] frames =
            {
                Frame("A", 0, 0, 100, 50), Frame("B", 200, 10, 300, 60),
                Frame("C", 0, 200, 100, 250), Frame("D", 150, 190, 200, 400),
            };

            Assert.Equal("CDAB", string.Concat(FrameOrdering.Sort(frames).Select(f => f.Name)));
            // Frames stacked edge to edge lie in two rows.
            FrameInfo[] grid = { Frame("E", 0, 0, 100, 100), Frame("F", 100, 0, 200, 100), Frame("G", 0, 100, 100, 200), Frame("H", 100, 100, 200, 200) };
            Assert.Equal("GHEF", string.Concat(FrameOrdering.Sort(grid).Select(f => f.Name)));
        }

        [Theory]
        [InlineData(5, 1)]
        [InlineData(4, 3)]
        public void NearBoxesJoinAGroupEvenWhenOnlyTheGrownGroupReachesThem(double gap, int groups)
        {
            // A touches B within 5, and C only the union of A and B.
            var boxes = new[] { new GeometryBounds(0, 0, 10, 10), new GeometryBounds(15, 0, 20, 10), new GeometryBounds(25, 0, 30, 10) };

            // At gap 5, A (x 0..10) and B (15..20) are 5 apart and join; their union then lies 5
            // from C (25..30), so all three make one group. At gap 4 nothing joins and three
            // groups remain. The widest box ends at x 30 either way.
            IReadOnlyList<GeometryBounds> result = AutoGroupService.Group(boxes, gap);

            Assert.Equal(groups, result.Count);
            Assert.Equal(30, result.Max(b => b.MaxX));
        }

        [Theory]
        [InlineData(double.NaN, 500)]
        [InlineData(-5, 0)]
        [InlineData(2e6, 100000)]
        [InlineData(250, 250)]
        public void TheGroupGapIsKeptInRange(double gap, double normalized)
        {
            // The rows read: NaN gives 500, a negative gap gives 0, and anything above 100000
            // gives 100000.
            Assert.Equal(normalized, AutoGroupService.NormalizeGap(gap));
        }

        private static readonly string[] PdfMedia =
        {
            "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "ISO_full_bleed_A3_(297.00_x_420.00_MM)",
            "ISO_A3_(420.00_x_297.00_MM)", "ISO_A3_(297.00_x_420.00_MM)", "ISO_A4_(297.00_x_210.00_MM)",
        };

        [Theory]
        [InlineData("A3", true, false, "ISO_A3_(420.00_x_297.00_MM)")]
        [InlineData("A3", true, true, "ISO_full_bleed_A3_(420.00_x_297.00_MM)")]
        [InlineData("A3", false, true, "ISO_full_bleed_A3_(297.00_x_420.00_MM)")]
        [InlineData("A4", false, false, "ISO_A4_(297.00_x_210.00_MM)")]
        [InlineData("A1", true, false, "ISO_full_bleed_A3_(420.00_x_297.00_MM)")]
        public void MediaIsChosenByPaperOrientationAndBleed(string paper, bool landscape, bool fullBleed, string media)
        {
            PaperSizeSpec spec = PaperSizeSpec.All.Single(p => p.Name == paper);
            Assert.Equal(media, MediaNameSelector.Choose(PdfMedia, spec, landscape, fullBleed));
        }

        [Fact]
        public void APrinterPaperMustBeOfferedByItsOwnName()
        {
            // "Letter" matches "LETTER" regardless of case. A list without that name gives null
            // rather than some other paper.
            Assert.Equal("LETTER", MediaNameSelector.Choose(new[] { "A4", "LETTER" }, PaperSizeSpec.FromPrinter("Letter", "Letter"), true, false));
            Assert.Null(MediaNameSelector.Choose(new[] { "A4", "A3" }, PaperSizeSpec.FromPrinter("Letter", "Letter"), true, false));
        }

        [Theory]
        [InlineData(420, 297, 210, 297, 90)]
        [InlineData(420, 297, 297, 210, 0)]
        [InlineData(100, 200, 297, 210, 90)]
        [InlineData(100, 100, 300, 300, 0)]
        public void APlotTurnsWhenThePaperLiesOtherwiseThanTheFrame(double frameWidth, double frameHeight, double paperWidth, double paperHeight, int degrees)
        {
            FrameInfo frame = Frame("F", 0, 0, frameWidth, frameHeight);
            Assert.Equal(degrees, PlotOrientation.FromFrameAndPaperSize(frame, paperWidth, paperHeight).RotationDegrees);
        }

        [Fact]
        public void APaperSizeOfNothingIsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => PlotOrientation.FromFrameAndPaperSize(Frame("F", 0, 0, 10, 5), 0, 297));
        }

        [Theory]
        [InlineData("ISO_A4_(210.00_x_297.00_MM)", false, 90)]
        [InlineData("ISO_full_bleed_A3_(420.00_x_297.00_MM)", false, 0)]
        [InlineData("Letter", false, 0)]
        [InlineData("Letter", true, 90)]
        public void AMediaNameTellsItsOrientationByItsSize(string media, bool assumeUnknownMediaPortrait, int degrees)
        {
            Assert.Equal(degrees, PlotOrientation.FromFrameAndMedia(Frame("F", 0, 0, 420, 297), media, assumeUnknownMediaPortrait).RotationDegrees);
        }

        [Fact]
        public void PageNamesCarryTheDateAndANumberAndExistingNamesGetASuffix()
        {
            var date = new DateTime(2024, 3, 5);
            // The date is written as yyyyMMdd and the number with three digits, so 7 gives "007".
            Assert.Equal("Plan_20240305_007.pdf", OutputPathService.SinglePageName("Plan", "", 7, true, date));
            Assert.Equal("Site A.pdf", OutputPathService.MergedName(null, "/x/Site A.dwg", false, date));
            Assert.Equal("A_B", OutputPathService.MakeSafeFileStem("A/B"));
            // A blank stem falls back to "Drawing", the name the merged file gets in the first
            // test.
            Assert.Equal("Drawing", OutputPathService.MakeSafeFileStem("  "));

            string dir = TempFolder();
            string path = Path.Combine(dir, "Plan.pdf");
            // With no file there yet, the path comes back unchanged. With Plan.pdf and Plan_1.pdf
            // present, the next free name is Plan_2.pdf.
            Assert.Equal(path, OutputPathService.AvoidOverwrite(path, true));
            File.WriteAllText(path, "");
            File.WriteAllText(Path.Combine(dir, "Plan_1.pdf"), "");
            Assert.Equal(Path.Combine(dir, "Plan_2.pdf"), OutputPathService.AvoidOverwrite(path, true));
        }

        private static string MakePdf(string dir, string name, int pages)
        {
            string path = Path.Combine(dir, name);
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4);
                PdfWriter writer = PdfWriter.GetInstance(document, stream);
                document.Open();
                for (int page = 0; page < pages; page++)
                {
                    // Document.Open already starts page one, so a new page is begun only before
                    // the later ones.
                    if (page > 0) document.NewPage();
                    writer.DirectContent.MoveTo(10, 10);
                    writer.DirectContent.LineTo(100, 100 + page);
                    writer.DirectContent.Stroke();
                }
                document.Close();
            }
            return path;
        }

        [Fact]
        public void MergesThePagesOfThePdfsThatExist()
        {
            string dir = TempFolder();
            string merged = Path.Combine(dir, "merged.pdf");

            // The missing file is skipped, leaving 1 + 2 = 3 pages.
            PdfMergeService.Merge(new[] { MakePdf(dir, "a.pdf", 1), Path.Combine(dir, "missing.pdf"), MakePdf(dir, "b.pdf", 2) }, merged);

            Assert.Equal(3, Pages(merged).Length);
            // With not one existing input, Merge throws instead of writing an empty PDF.
            Assert.Equal("No PDF files to merge.", Assert.Throws<InvalidOperationException>(() => PdfMergeService.Merge(new[] { Path.Combine(dir, "missing.pdf") }, merged)).Message);
        }
    }
}
