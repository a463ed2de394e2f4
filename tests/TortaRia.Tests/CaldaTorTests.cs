using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CaldaTor;
using Xunit;

namespace TortaRia.Tests
{
    public class CaldaTorTests
    {
        /// <summary>
        /// Device files are looked up in this folder only; a device written elsewhere is not found
        /// by the plot step.
        /// </summary>
        private static readonly string Plotters = Path.Combine(Host.PluginDirectory, "Plotters");

        /// <summary>
        /// A new, uniquely named folder on each call, so tests never see each other's files.
        /// </summary>
        private static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tortaria-caldator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The darkest grey value in the 5x5 pixels around (x, y).</summary>
        private static int Darkest(Bitmap bitmap, int x, int y) =>
            Enumerable.Range(-2, 5).SelectMany(dx => Enumerable.Range(-2, 5).Select(dy => bitmap.GetPixel(x + dx, y + dy))).Min(c => (c.R + c.G + c.B) / 3);

        [Fact]
        public void PlotsTheWindowToAPngWithInkAndNilForAnEmptyWindow()
        {
            string dir = TempFolder();
            string png = Path.Combine(dir, "sub", "plot.png"), empty = Path.Combine(dir, "empty.png");
            string output = Host.Run(
                "PLINE", "0,0", "100,0", "100,50", "0,50", "C",
                "CIRCLE", "30,25", "15",
                $"(CALDATOR_PNG 0 0 100 50 \"{png}\" nil 400 400 \"{Plotters}\")",
                $"(CALDATOR_PNG 500 500 600 550 \"{empty}\" nil 400 400 \"{Plotters}\")");

            string[] lines = output.Split('\n');
            // The line after the one echoing plot.png holds the first call's result. The empty
            // window's call comes last, so its nil is the last value.
            Assert.Equal("\"T\"", lines[Array.FindIndex(lines, l => l.Contains("plot.png")) + 1]);
            Assert.Equal("nil", Host.LastValue(output));
            // The device file is named after the fitted pixel size: 400x400 limits on a 100x50
            // window give 400x200.
            Assert.True(File.Exists(Path.Combine(Plotters, "hs_fast_png_400x200.pc3")));
            using (var bitmap = new Bitmap(png))
            {
                // 4 pixels a drawing unit, y downward: the circle's left point (15,25), its centre (30,25).
                Assert.Equal(new Size(400, 200), bitmap.Size);
                // Darkest scans a 5x5 block, so a one-pixel stroke still counts when it lands up
                // to 2 pixels off. Here x = 15 * 4 = 60 and y = (50 - 25) * 4 = 100.
                Assert.True(Darkest(bitmap, 60, 100) < 200);
                // The circle's centre, (120,100), must stay white.
                Assert.True(Darkest(bitmap, 120, 100) > 240);
            }
        }

        [Fact]
        public void ABareFileNameIsPlottedInTheCurrentFolder()
        {
            string dir = TempFolder(), current = Environment.CurrentDirectory;
            // CurrentDirectory is process-wide, so the old value is kept and restored in finally.
            Environment.CurrentDirectory = dir;
            try
            {
                // A name without a folder is resolved against the current folder.
                string output = Host.Run("CIRCLE", "0,0", "10", $"(CALDATOR_PNG -10 -10 10 10 \"bare.png\" nil 200 200 \"{Plotters}\")");

                Assert.Equal("\"T\"", Host.LastValue(output));
                Assert.True(File.Exists(Path.Combine(dir, "bare.png")));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void APlotDeviceOutsideThePlottersFolderIsNotFound()
        {
            string dir = TempFolder();
            string output = Host.Run(
                "CIRCLE", "0,0", "10",
                $"(CALDATOR_PNG -10 -10 10 10 \"{Path.Combine(dir, "c.png")}\" nil 300 300 \"{dir}\")");

            // The device file is still written into the given folder (checked below). Setting it
            // by name fails because it lies outside the Plotters folder.
            Assert.Contains("CaldaTor step failed: SetPlotConfigurationName hs_fast_png_300x300.pc3", output);
            Assert.Equal("nil", Host.LastValue(output));
            Assert.True(File.Exists(Path.Combine(dir, "hs_fast_png_300x300.pc3")));
        }

        [Fact]
        public void OpensTheFolderInExplorerWithTheFilesInItSelected()
        {
            string dir = TempFolder();
            string log = Path.Combine(dir, "shell.log");
            File.WriteAllText(Path.Combine(dir, "a.png"), "a");
            File.WriteAllText(Path.Combine(dir, "b.png"), "b");
            // Process-wide setting; the previous value is restored in finally.
            string old = Environment.GetEnvironmentVariable("SHELL_STANDIN_LOG");
            Environment.SetEnvironmentVariable("SHELL_STANDIN_LOG", log);
            try
            {
                string output = Host.Run(
                    $"(HS_OPEN_FOLDER_SELECT_FILES \"{dir}\" \"{Path.Combine(dir, "a.png")}\" \"{Path.Combine(dir, "missing.png")}\" \"{Path.Combine(dir, "b.png")}\")",
                    $"(HS_OPEN_FOLDER_SELECT_FILES \"{dir}\" \"{Path.Combine(dir, "missing.png")}\")",
                    $"(HS_OPEN_FOLDER_SELECT_FILES \"{dir}\")");

                // Results are taken from the first call's echo onward. One existing file gives T;
                // only missing files, or no files, give nil.
                Assert.Equal(new[] { "\"T\"", "nil", "nil" }, output.Substring(output.IndexOf("(HS_OPEN", StringComparison.Ordinal)).Split('\n').Where(l => l == "\"T\"" || l == "nil").ToArray());
                // Only one entry is logged: calls with nothing to select open nothing, and
                // missing.png is left out of the selection.
                Assert.Equal(
                    new[] { $"Explorer stand-in: open \"{dir}\", select \"{Path.Combine(dir, "a.png")}\", \"{Path.Combine(dir, "b.png")}\"" },
                    File.ReadAllLines(log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SHELL_STANDIN_LOG", old);
            }
        }

        /// <summary>
        /// With no limits, or limits that aren't positive, the window fits 3000 by 1500. A 4:1
        /// window gives 3000x750, and a square one 1500x1500. Reversed corners work the same.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 200, 100, null, null, 3000, 1500)]
        [InlineData(0, 0, 100, 100, null, null, 1500, 1500)]
        [InlineData(10, 10, 0, 0, 800, 600, 600, 600)]
        [InlineData(0, 0, 400, 100, 800, 600, 800, 200)]
        [InlineData(0, 0, 400, 100, 0, -5, 3000, 750)]
        public void FitsThePixelSizeToTheWindowWithinTheLimits(double x1, double y1, double x2, double y2, int? maxWidth, int? maxHeight, int width, int height)
        {
            RasterPlotSize size = RasterPlotSizeCalculator.Fit(x1, y1, x2, y2, maxWidth, maxHeight);
            Assert.Equal(new[] { width, height }, new[] { size.Width, size.Height });
        }

        [Fact]
        public void AFlatWindowHasNoPixelSize()
        {
            // A window of zero height cannot be scaled.
            Assert.Throws<ArgumentOutOfRangeException>(() => RasterPlotSizeCalculator.Fit(0, 0, 100, 0, null, null));
        }

        [Fact]
        public void TheDeviceFilesAreRewrittenOnlyWhenTheirContentChanges()
        {
            string dir = TempFolder();
            string temp = Environment.GetEnvironmentVariable("Temp");
            // Temp points at the test folder for this test and is restored afterwards.
            Environment.SetEnvironmentVariable("Temp", dir);
            try
            {
                var cache = new RasterPlotConfigCache();
                string name = cache.Ensure(new RasterPlotSize(640, 480), "/drv/raster.hdi", dir);
                string pc3 = Path.Combine(dir, name), pmp = Path.Combine(dir, "hs_fast_png_640x480.pmp");
                Assert.Equal("hs_fast_png_640x480.pc3", name);
                Assert.Contains("user_defined_model_pathname=\"" + pmp, File.ReadAllText(pc3));
                // The media bounds equal the pixel size.
                Assert.Contains("media_bounds{\n    urx=640.0\n    ury=480.0", File.ReadAllText(pc3));
                // Both files are backdated; an unchanged second Ensure must leave their times
                // untouched.
                var written = new DateTime(2000, 1, 1);
                File.SetLastWriteTimeUtc(pc3, written);
                File.SetLastWriteTimeUtc(pmp, written);

                cache.Ensure(new RasterPlotSize(640, 480), "/drv/raster.hdi", dir);
                Assert.Equal(written, File.GetLastWriteTimeUtc(pc3));
                Assert.Equal(written, File.GetLastWriteTimeUtc(pmp));

                // A different driver path changes the content, so the files are rewritten. The
                // .pmp carries the driver path.
                cache.Ensure(new RasterPlotSize(640, 480), "/other/raster.hdi", dir);
                Assert.NotEqual(written, File.GetLastWriteTimeUtc(pc3));
                Assert.Contains("driver_pathname=\"/other/raster.hdi", File.ReadAllText(pmp));
            }
            finally
            {
                Environment.SetEnvironmentVariable("Temp", temp);
            }
        }

        /// <summary>
        /// Near white (250) is not ink, but a single 240 grey pixel is. An undecodable file is
        /// judged by size: 4096 bytes counts as ink, 100 does not.
        /// </summary>
        [Theory]
        [InlineData("white", false)]
        [InlineData("transparent black", false)]
        [InlineData("near white", false)]
        [InlineData("one grey pixel", true)]
        [InlineData("undecodable, large", true)]
        [InlineData("undecodable, small", false)]
        public void InkIsAnyOpaquePixelDarkerThanNearWhite(string picture, bool ink)
        {
            string path = Path.Combine(TempFolder(), "p.png");
            if (picture.StartsWith("undecodable", StringComparison.Ordinal))
            {
                File.WriteAllBytes(path, new byte[picture.EndsWith("large", StringComparison.Ordinal) ? 4096 : 100]);
            }
            else
            {
                using (var bitmap = new Bitmap(40, 40, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(picture == "transparent black" ? Color.FromArgb(0, 0, 0, 0) : picture == "near white" ? Color.FromArgb(250, 250, 250) : Color.White);
                    }
                    if (picture == "one grey pixel") bitmap.SetPixel(20, 30, Color.FromArgb(240, 240, 240));
                    bitmap.Save(path, ImageFormat.Png);
                }
            }

            Assert.Equal(ink, RasterPlotOutputInspector.HasVisibleInk(path));
        }
    }
}
