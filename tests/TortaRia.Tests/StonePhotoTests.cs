using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using OpenCvSharp;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>
    /// Behind the GARRIRIA pairing handshake, which stays closed: takes the request that
    /// hs-garriria-start queued and runs GarririaExecution.Run with it, as HS_GARRIRIA_CORE would
    /// after a passed handshake.
    /// </summary>
    public static class GarririaBehindHandshake
    {
        /// <summary>
        /// Reads the request that hs-garriria-start queued for the active document. It runs
        /// GarririaExecution.Run on it and returns T. It returns nil, and changes nothing, when no
        /// request is queued.
        /// </summary>
        [LispFunction("test-garriria-run")]
        public static bool RunQueued(ResultBuffer arguments)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Type commands = typeof(TortaRia.StoneOutline.Cad.Commands);
            // The queue is a private static field, keyed by document; its TryGetValue and Remove
            // are found by name on whatever type it holds.
            object pending = commands.GetField("pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // TryGetValue's out parameter comes back in slot 1 of this array, so the request is
            // read from found[1].
            var found = new object[] { document, null };
            if (!(bool)pending.GetType().GetMethod("TryGetValue").Invoke(pending, found)) return false;
            // The request is removed before Run is called, so it is used up even if Run throws.
            pending.GetType().GetMethod("Remove").Invoke(pending, new object[] { document });
            object request = found[1];
            // Run is non-public and static; the request's Images and Settings are read by property
            // name and passed after the document.
            commands.Assembly.GetType("TortaRia.StoneOutline.Cad.GarririaExecution")
                .GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new[] { document, request.GetType().GetProperty("Images").GetValue(request), request.GetType().GetProperty("Settings").GetValue(request) });
            return true;
        }
    }

    /// <summary>
    /// Every picture is written with OpenCV into one temporary folder, then attached in a fresh
    /// host run.
    /// </summary>
    public class StonePhotoTests
    {
        // The pictures are made with OpenCV before the host starts: WinForms is set up first, as the
        // host does, since under Mono its GTK+ 2 colours can't be read once OpenCV brought in GTK+ 3.
        static StonePhotoTests() => System.Windows.Forms.Application.DoEvents();

        /// <summary>
        /// A new folder per test run, so fixed names such as stripes0.png never meet a file left by
        /// an earlier run.
        /// </summary>
        private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tortaria-stone-" + Guid.NewGuid().ToString("N"))).FullName;

        // The slab of the stone photos, in pixels of a 400x300 picture.
        private static readonly OpenCvSharp.Point[] Slab = { new OpenCvSharp.Point(60, 50), new OpenCvSharp.Point(330, 40), new OpenCvSharp.Point(360, 200), new OpenCvSharp.Point(250, 260), new OpenCvSharp.Point(70, 240) };

        /// <summary>A grey picture made now; each pixel's value comes from its column and row.</summary>
        private static string Picture(string name, int width, int height, Func<int, int, int> gray)
        {
            string path = Path.Combine(Folder, name);
            // Three equal channels keep the picture grey; ImWrite takes the file format from the
            // .png extension.
            using (var picture = new Mat(height, width, MatType.CV_8UC3))
            {
                var pixels = picture.GetGenericIndexer<Vec3b>();
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        // The cast wraps values outside 0..255; every caller stays inside that
                        // range: 140±50 for stripes, 190±50 on the slab, and 35 or 20 for
                        // backgrounds.
                        byte value = (byte)gray(x, y);
                        // The indexer takes the row first, then the column.
                        pixels[y, x] = new Vec3b(value, value, value);
                    }
                Cv2.ImWrite(path, picture);
            }
            return path;
        }

        /// <summary>Stripes 16 pixels apart that run along the given picture angle (degrees, rows down); none when null.</summary>
        private static int Stripes(int x, int y, double? angle, int level)
        {
            if (angle == null) return level;
            // The phase follows the distance across the stripes. At angle 0 it is just y, so the
            // stripes are rows. For example, y = 4 gives sin(2π·4/16) = 1, so the value is level +
            // 50.
            double a = angle.Value * Math.PI / 180;
            return (int)(level + 50 * Math.Sin(2 * Math.PI * (-x * Math.Sin(a) + y * Math.Cos(a)) / 16));
        }

        /// <summary>
        /// The angle is part of the file name, so "stripes0.png" for 0 and "stripes.png" for null;
        /// tests look for these names in the output.
        /// </summary>
        private static string StripedPicture(double? angle) =>
            Picture("stripes" + angle + ".png", 320, 240, (x, y) => Stripes(x, y, angle, 140));

        /// <summary>A 400x300 photo of a light slab (with stripes when an angle is given) on a dark background.</summary>
        private static string StonePhoto(double? angle)
        {
            // The mask stays alive while Picture reads it, because Picture runs inside the using.
            using (var mask = new Mat(300, 400, MatType.CV_8UC1, Scalar.All(0)))
            {
                Cv2.FillPoly(mask, new[] { Slab }, Scalar.All(255));
                var inside = mask.GetGenericIndexer<byte>();
                // Pixels outside the slab are 35, inside 190 with stripes (140..240), so the slab
                // stands clear of the background.
                return Picture("stone" + angle + ".png", 400, 300, (x, y) => inside[y, x] == 0 ? 35 : Stripes(x, y, angle, 190));
            }
        }

        /// <summary>
        /// An even dark picture with no slab to find, for the failing cases.
        /// </summary>
        private static string DarkPicture() => Picture("dark.png", 320, 240, (x, y) => 20);

        /// <summary>IMAGEATTACH at a point with a width and a rotation.</summary>
        private static string[] Attach(string path, string point, double width, double rotation = 0) =>
            new[] { "IMAGEATTACH", path, point, width.ToString(CultureInfo.InvariantCulture), rotation.ToString(CultureInfo.InvariantCulture) };

        /// <summary>
        /// This test assembly's path goes in with the plug-in, which is what makes
        /// test-garriria-run callable in the run.
        /// </summary>
        private static string RunWithQueueHelper(params string[] lines) =>
            CommandLine.Run(string.Join("\n", lines), Path.Combine(Host.PluginDirectory, "TortaRia.dll"), typeof(GarririaBehindHandshake).Assembly.Location);

        /// <summary>The LIST block of each entity on a layer.</summary>
        private static string[] Listed(string output, string type, string layer) =>
            Regex.Split(output, "\n(?= {18}[A-Z])").Where(block => block.TrimStart().StartsWith(type + "  Layer: \"" + layer + "\"")).ToArray();

        /// <summary>
        /// The X and Y of every "at point" line; Z is dropped.
        /// </summary>
        private static double[][] Vertices(string block) =>
            Regex.Matches(block, @"at point X=(\S+)  Y=(\S+)  Z=(\S+)").Cast<Match>()
                .Select(m => new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) }).ToArray();

        /// <summary>The object a one-ObjectId Xrecord under the key of an object's extension dictionary points to.</summary>
        private static ObjectId Linked(Database database, ObjectId owner, string key)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = (DBDictionary)transaction.GetObject(transaction.GetObject(owner, OpenMode.ForRead).ExtensionDictionary, OpenMode.ForRead);
                // Single throws unless the Xrecord holds exactly one value.
                return (ObjectId)((Xrecord)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForRead)).Data.AsArray().Single().Value;
            }
        }

        // ---- WLFX / HS_GRAIN ----

        [Fact]
        public void GrainLabelIsWrittenUnderEachSelectedImageAndLinkedBothWays()
        {
            // A 320-pixel picture 1000 wide is scaled 3.125, so it is 750 high. WLFX ALL also
            // selects the line, which is not labelled.
            string output = Host.Run(Attach(StripedPicture(0), "0,0", 1000)
                .Concat(new[] { "LINE", "0,-50", "100,-50", "", "WLFX", "ALL", "", "LIST", "ALL", "" }).ToArray());

            Assert.Contains("\nstripes0.png：横纹（WCS角度 0.0°）", output);
            Assert.Contains("\n纹路分析完成：标注 1 张（无明显方向 0 张），失败 0 张。", output);
            string label = Assert.Single(Listed(output, "MTEXT", "HS_石材纹路"));
            // The label sits centred under the image: X = 1000 / 2 = 500, and Y is 100 below the
            // bottom edge at 0.
            Assert.Contains("Location: X=500.0  Y=-100.0  Z=0.0", label);
            Assert.Contains("Text height: 100.0  Attachment: TopCenter", label);
            Assert.Contains("Contents: 横纹", label);
            // Handles come in creation order: image, line, label.
            string[] handles = Host.Handles(output);
            var database = CommandLine.Current.Documents.MdiActiveDocument.Database;
            ObjectId image = database.GetObjectId(false, new Handle(Convert.ToInt64(handles[0], 16)), 0);
            ObjectId text = database.GetObjectId(false, new Handle(Convert.ToInt64(handles[2], 16)), 0);
            // The link must hold both ways, image to label and label to image.
            Assert.Equal(text, Linked(database, image, "HS_GRAIN_LABEL"));
            Assert.Equal(image, Linked(database, text, "HS_GRAIN_SOURCE"));
        }

        [Fact]
        public void PickFirstImageOfATurnedPictureIsLabelledInDrawingDirectionAndRelabelledInPlace()
        {
            // Stripes across the picture, which is turned a quarter: they run up the drawing.
            string output = Host.Run(Attach(StripedPicture(0), "0,0", 1000, 90)
                .Concat(new[] { "(sssetfirst nil (ssget \"X\"))", "HS_GRAIN", "(sssetfirst nil (ssget \"X\"))", "HS_GRAIN", "LIST", "ALL", "" }).ToArray());

            // Horizontal picture stripes turned 90° run up the drawing. The second HS_GRAIN leaves
            // one label, not two.
            Assert.Contains("\nstripes0.png：竖纹（WCS角度 90.0°）", output);
            string label = Assert.Single(Listed(output, "MTEXT", "HS_石材纹路"));
            // Turned 90° about 0,0, the 1000 by 750 image spans X from -750 to 0, so the label's
            // centre is -375.
            Assert.Contains("Location: X=-375.0  Y=-100.0  Z=0.0", label);
            Assert.Contains("Contents: 竖纹", label);
        }

        [Fact]
        public void ImageOnALockedLabelLayerIsSkippedWithItsReason()
        {
            // The label layer is made and locked before WLFX runs, so the image counts as failed
            // with a reason instead of being labelled.
            string output = Host.Run(new[] { "-LAYER", "M", "HS_石材纹路", "LO", "HS_石材纹路", "" }
                .Concat(Attach(StripedPicture(0), "0,0", 1000)).Concat(new[] { "WLFX", "L", "" }).ToArray());

            Assert.Matches("\n图片 [0-9A-F]+ 跳过：请先解锁、打开并解冻 HS_石材纹路 图层。", output);
            Assert.Contains("\n纹路分析完成：标注 0 张（无明显方向 0 张），失败 1 张。", output);
        }

        // ---- hs-xga-photo-info ----

        [Fact]
        public void PhotoInfoGivesTheOutlineAndGrainWithoutChangingTheDrawing()
        {
            // 400 pixels attached 400 wide give one drawing unit a pixel.
            string output = Host.Run(Attach(StonePhoto(45), "0,0", 400).Concat(new[] { "(hs-xga-photo-info (entlast) 0 20 1 1)", "LIST", "ALL", "" }).ToArray());

            // One drawing unit a pixel, rows upward: pixel (x, y) lies at (x + 0.5, 299.5 - y).
            string value = output.Split('\n').Single(line => line.StartsWith("(\"ok\""));
            double[][] points = Regex.Matches(value, @"\(([-\d.]+) ([-\d.]+) 0\.0\)").Cast<Match>()
                .Select(m => new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) }).ToArray();
            // Five corners found, each within 4 units of a slab corner.
            Assert.Equal(Slab.Length, points.Length);
            foreach (OpenCvSharp.Point corner in Slab)
                Assert.Contains(points, p => Math.Abs(p[0] - (corner.X + 0.5)) <= 4 && Math.Abs(p[1] - (299.5 - corner.Y)) <= 4);
            // Stripes down to the right in the picture run up to the left in the drawing.
            AssertGrain(value, 3, 135);
            // LIST ALL shows only the image, so the call added nothing.
            Assert.Single(Host.Handles(output));
        }

        /// <summary>The grain code and WCS angle (degrees, either way along the line) that end a printed ("ok" ...) list.</summary>
        private static void AssertGrain(string value, int code, double? angle)
        {
            // The last two items of the list are the code and the angle, or nil for the angle.
            Match grain = Regex.Match(value, @" (\d+) (nil|[\d.]+)\)$");
            Assert.Equal(code, int.Parse(grain.Groups[1].Value, CultureInfo.InvariantCulture));
            if (angle == null) Assert.Equal("nil", grain.Groups[2].Value);
            else Assert.InRange(Math.Abs(Math.IEEERemainder(double.Parse(grain.Groups[2].Value, CultureInfo.InvariantCulture) - angle.Value, 180)), 0, 2);
        }

        /// <summary>
        /// Picture angles run with rows downward, so drawing angles mirror them: 45 becomes 135 and
        /// 135 becomes 45. Code 0 goes with a nil angle.
        /// </summary>
        [Theory]
        [InlineData(0.0, 1, 0.0)]
        [InlineData(90.0, 2, 90.0)]
        [InlineData(45.0, 3, 135.0)]
        [InlineData(135.0, 4, 45.0)]
        [InlineData(null, 0, null)]
        public void StripesGiveTheirDirectionAsGrainCode(double? stripes, int code, double? angle)
        {
            string output = Host.Run(Attach(StripedPicture(stripes), "0,0", 320).Concat(new[] { "(hs-xga-photo-info (entlast) 0 20 0 1)" }).ToArray());

            string value = output.Split('\n').Single(line => line.StartsWith("(\"ok\" nil "));
            AssertGrain(value, code, angle);
        }

        /// <summary>
        /// The short call has a picture present, so it fails on its arguments alone.
        /// </summary>
        [Theory]
        [InlineData("(hs-xga-photo-info (entlast) 0 20 1 1)", "DARK", "未检测到有效板面；请检查图片或减小内缩量。")]
        [InlineData("(hs-xga-photo-info (entlast) 0 20 1 1)", "LINE", "仅处理当前空间直接插入的栅格图片。")]
        [InlineData("(hs-xga-photo-info (entlast) 0 20)", "DARK", "照片识别参数无效。")]
        public void PhotoInfoGivesAnErrorList(string call, string drawn, string message)
        {
            string[] drawing = drawn == "LINE" ? new[] { "LINE", "0,0", "10,10", "" } : Attach(DarkPicture(), "0,0", 320);

            string output = Host.Run(drawing.Concat(new[] { call }).ToArray());

            // The error list is the last thing printed.
            Assert.EndsWith("\n(\"error\" \"" + message + "\")\n", output);
        }

        // ---- hs-garriria-start, HS_GARRIRIA_CORE, HS_STONEOUTLINE ----

        [Fact]
        public void QueuedOutlineStopsAtThePairingHandshake()
        {
            string[] drawing = Attach(StonePhoto(null), "0,0", 400);
            // The handle comes from a separate run of the same drawing; the later run relies on
            // the replay giving the image the same handle.
            string image = Host.Handles(Host.Run(drawing.Concat(new[] { "LIST", "L", "" }).ToArray())).Single();

            string output = Host.Run(drawing.Concat(new[] { "(hs-garriria-start \"" + image + "\" 0 20)", "HS_STONEOUTLINE", "LIST", "ALL", "" }).ToArray());

            // The start call answers T and queues HS_GARRIRIA_CORE, which refuses without a passed
            // handshake.
            Assert.Contains("\nT\nCommand: HS_GARRIRIA_CORE\nGARRIRIA 握手未通过，请重新运行 GARRIRIA。", output);
            // The request was used up by the refused run, so typing the command only guides.
            Assert.Contains("\nCommand: HS_STONEOUTLINE\n请先加载 garriria.lsp，并通过 GARRIRIA 命令使用图像边界。", output);
            // The image is still the only entity.
            Assert.Single(Host.Handles(output));
        }

        [Theory]
        [InlineData(0, 1, 0)]
        [InlineData(1, 0, 1)]
        [InlineData(2, 1, 1)]
        public void OutlineBehindTheHandshakeIsWrittenPerImageInItsOutputMode(int mode, int outlines, int rectangles)
        {
            // The slab photo goes at the origin and the dark picture at 1000,0. Both handles are
            // sent comma-joined in one argument.
            string[] drawing = Attach(StonePhoto(null), "0,0", 400).Concat(Attach(DarkPicture(), "1000,0", 320)).ToArray();
            string[] images = Host.Handles(Host.Run(drawing.Concat(new[] { "LIST", "ALL", "" }).ToArray()));

            // The mode is the fifth argument. Per the cases, 0 writes outlines only, 1 rectangles
            // only, 2 both.
            string output = RunWithQueueHelper(drawing.Concat(new[] { "(list (hs-garriria-start \"" + string.Join(",", images) + "\" 0 20 0 " + mode + ") (test-garriria-run))", "LIST", "ALL", "" }).ToArray());

            // The photo without a slab fails alone.
            Assert.Contains("\n图像边界成功生成 1 张,未成功 1 张。\n(T T)", output);
            string[] outline = Listed(output, "LWPOLYLINE", "HS_石材轮廓");
            string[] rectangle = Listed(output, "LWPOLYLINE", "HS_石材外框矩形");
            Assert.Equal(outlines, outline.Length);
            Assert.Equal(rectangles, rectangle.Length);
            foreach (string block in outline)
            {
                Assert.Contains("Closed", block);
                Assert.Equal(Slab.Length, Vertices(block).Length);
                // Outline vertices stay within 5 units of the slab's extents (x 60..360, y about
                // 40..260).
                Assert.All(Vertices(block), p => Assert.True(p[0] > 55 && p[0] < 365 && p[1] > 35 && p[1] < 265));
            }
            foreach (string block in rectangle)
            {
                double[][] corners = Vertices(block);
                Assert.Equal(4, corners.Length);
                // Rectangle corners stay strictly inside those extents.
                Assert.All(corners, p => Assert.True(p[0] > 60 && p[0] < 360 && p[1] > 40 && p[1] < 260));
            }
        }

        [Fact]
        public void WholeImageOutlineFollowsTheTurnedImageFrame()
        {
            // 320 by 240 pixels attached 640 wide scale by 2, giving 640 by 480, turned 30°.
            string[] drawing = Attach(StripedPicture(0), "1000,0", 640, 30);
            string image = Host.Handles(Host.Run(drawing.Concat(new[] { "LIST", "L", "" }).ToArray())).Single();

            string output = RunWithQueueHelper(drawing.Concat(new[] { "(list (hs-garriria-start \"" + image + "\" 5 20 1) (test-garriria-run))", "LIST", "ALL", "" }).ToArray());

            double[][] corners = Vertices(Assert.Single(Listed(output, "LWPOLYLINE", "HS_石材轮廓")));
            double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            // The frame's corners are the insertion point plus the turned sides, (640c, 640s) and
            // (-480s, 480c). For example, the second corner is about (1554.26, 320).
            double[][] frame = { new[] { 1000.0, 0 }, new[] { 1000 + 640 * c, 640 * s }, new[] { 1000 + 640 * c - 480 * s, 640 * s + 480 * c }, new[] { 1000 - 480 * s, 480 * c } };
            Assert.Equal(4, corners.Length);
            // The 1e-6 tolerance asks for the exact turned frame, not a traced one.
            foreach (double[] corner in frame) Assert.Contains(corners, p => Math.Abs(p[0] - corner[0]) < 1e-6 && Math.Abs(p[1] - corner[1]) < 1e-6);
        }

        /// <summary>
        /// The cases are an unknown handle, a negative inset, mode 3 and too few arguments. Each
        /// answers nil and queues nothing.
        /// </summary>
        [Theory]
        [InlineData("\"ZZ\" 0 20", "\n图像边界参数：")]
        [InlineData("\"D\" -1 20", "\n图像边界参数：内缩距离必须是大于或等于零的有限数值。")]
        [InlineData("\"D\" 0 20 0 3", null)]
        [InlineData("\"D\" 0", null)]
        public void BadStartArgumentsQueueNothing(string arguments, string message)
        {
            string output = Host.Run(Attach(StonePhoto(null), "0,0", 400).Concat(new[] { "(hs-garriria-start " + arguments + ")" }).ToArray());

            Assert.EndsWith("\nnil\n", output);
            Assert.DoesNotContain("HS_GARRIRIA_CORE", output);
            if (message != null) Assert.Contains(message, output);
        }

        [Fact]
        public void SecondRequestIsRefusedWhileOneIsQueued()
        {
            string[] drawing = Attach(StonePhoto(null), "0,0", 400);
            string image = Host.Handles(Host.Run(drawing.Concat(new[] { "LIST", "L", "" }).ToArray())).Single();

            string output = Host.Run(drawing.Concat(new[] { "(list (hs-garriria-start \"" + image + "\" 0 20) (hs-garriria-start \"" + image + "\" 0 20))" }).ToArray());

            // The first start queues and answers T; the second, with that request still queued,
            // answers nil.
            Assert.Contains("\n(T nil)\n", output);
        }
    }
}
