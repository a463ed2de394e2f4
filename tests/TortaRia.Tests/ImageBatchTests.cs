using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TortaRia.ImageCompress;
using TortaRia.ImageInsert;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>Batch image insert HS_IITP_CORE (011), batch image compress HS_TXYS_CORE (015) and their rules.</summary>
    public class ImageBatchTests : IDisposable
    {
        /// <summary>
        /// Dialog settings are read from these keys. Preset fills them before a run, and Dispose
        /// removes them so later runs start from scratch.
        /// </summary>
        private const string InsertKey = @"Software\HS_Toolbox\HS_INSERT_IMAGES";
        private const string CompressKey = @"Software\HS_Toolbox\DORNETEC";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "tortaria-batch-" + Guid.NewGuid().ToString("N"));

        public ImageBatchTests() => Directory.CreateDirectory(dir);

        public void Dispose()
        {
            Directory.Delete(dir, true);
            Registry.CurrentUser.DeleteSubKeyTree(InsertKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(CompressKey, false);
        }

        private string Picture(string name, int width, int height, ImageFormat format)
        {
            string path = Path.Combine(dir, name);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Teal);
                bitmap.Save(path, format);
            }
            return path;
        }

        private static void Preset(string key, params string[] nameValues)
        {
            // Deleted first so that values left by an earlier run don't mix in.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(key))
                for (int i = 0; i < nameValues.Length; i += 2) settings.SetValue(nameValues[i], nameValues[i + 1]);
        }

        /// <summary>
        /// Accepts the settings dialog, then picks the files in the file dialog by typing their
        /// quoted names, as a user does. Each is pressed again every 200 ms while it stays open,
        /// since a dialog may not take input yet when it first shows.
        /// </summary>
        private static void AnswerDialogs(Type settingsDialog, params string[] fileNames)
        {
            // A background thread, so a dialog that never shows cannot keep the process alive.
            new Thread(() =>
            {
                bool picked = false;
                // 1000 polls 20 ms apart, about 20 s, before giving up.
                for (int i = 0; i < 1000; i++, Thread.Sleep(20))
                {
                    Form[] forms = OpenForms().Where(f => f.Visible).ToArray();
                    Form picker = forms.FirstOrDefault(f => f.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm");
                    Form settings = forms.FirstOrDefault(f => f.GetType() == settingsDialog);
                    // The thread stops only after the file dialog has been seen and then closed.
                    // The settings dialog shows before it.
                    if (picker == null && picked)
                    {
                        return;
                    }

                    // The thread acts on every tenth poll, that is every 200 ms.
                    if (i % 10 != 0)
                    {
                        continue;
                    }

                    if (picker != null)
                    {
                        picked = true;
                        // Controls are touched on the thread that owns the form, hence
                        // BeginInvoke.
                        picker.BeginInvoke(new Action(() =>
                        {
                            // The exact ComboBox type in DropDown style is the file name box;
                            // subclasses and list-only boxes are skipped.
                            ComboBox fileName = Controls(picker).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                            // Several quoted names separated by spaces select several files at
                            // once.
                            fileName.Text = string.Join(" ", fileNames.Select(f => "\"" + f + "\""));
                            ((Button)picker.AcceptButton).PerformClick();
                        }));
                    }
                    else if (settings != null)
                    {
                        settings.BeginInvoke(new Action(() => ((Button)settings.AcceptButton).PerformClick()));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The open forms; the UI thread may change the list while it is read, then it is read again.</summary>
        private static Form[] OpenForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Depth-first, every parent before its children.
        /// </summary>
        private static IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        [Fact]
        public void InsertLaysTheImagesOutInAGridWithCaptions()
        {
            Picture("a.png", 40, 20, ImageFormat.Png);
            Picture("b.png", 10, 30, ImageFormat.Png);
            Picture("c.jpg", 30, 30, ImageFormat.Jpeg);
            // Set size 100 by 50 and two images per row, so b starts at 10 + 100 + 10 = 120. c
            // starts a new row 50 + 20 below: 20 - 70 = -50.
            Preset(InsertKey, "image_width", "100", "image_height", "50", "row_count", "2", "h_spacing", "10", "v_spacing", "20",
                "actual_size", "0", "set_size", "1", "show_filename", "1");
            AnswerDialogs(typeof(IitpSettingsDialog), "a.png", "b.png", "c.jpg");

            string output = Host.Run("SAVEAS", Path.Combine(dir, "drawing"), "HS_IITP_CORE", "10,20", "LIST", "ALL", "");

            Assert.Contains("\n完成！共插入 3 个图片文件。", output);
            Assert.Contains("IMAGE  Layer: \"图片\"", output);
            Assert.Contains("Saved path: .\\a.png\n                 Active path: " + Path.Combine(dir, "a.png") + "\n                 Insertion point: X=10.0  Y=20.0  Z=0.0\n                 Width: 100.0  Height: 50.0", output);
            Assert.Contains("Saved path: .\\b.png\n                 Active path: " + Path.Combine(dir, "b.png") + "\n                 Insertion point: X=120.0  Y=20.0  Z=0.0", output);
            Assert.Contains("Saved path: .\\c.jpg\n                 Active path: " + Path.Combine(dir, "c.jpg") + "\n                 Insertion point: X=10.0  Y=-50.0  Z=0.0", output);
            // The pixel size stays that of the file whatever size it is drawn at.
            Assert.Contains("Image size in pixels: width= 10, height= 30", output);
            // The caption sits a twentieth of the width below the corner, a thirtieth of it high.
            Assert.Contains("TEXT  Layer: \"图片\"", output);
            // For c, 100 / 20 = 5 below the corner gives -55, and 100 / 30 gives a height of 3.33.
            Assert.Contains("text \"c\"\n                 start point X=10.0  Y=-55.0  Z=0.0\n                 height 3.33333333", output);
        }

        [Fact]
        public void CompressWritesSmallerCopiesIntoANewFolder()
        {
            Picture("a.png", 200, 100, ImageFormat.Png);
            // libgdiplus writes a JPEG without density units; it reads back as 0 DPI, which falls back to 75.
            Picture("b.jpg", 160, 120, ImageFormat.Jpeg);
            Preset(CompressKey, "pixel_percent", "50", "jpeg_quality", "80", "output_mode", "CompressedFolder");
            AnswerDialogs(typeof(CompressionSettingsDialog), "a.png", "b.jpg");

            string output = Host.Run("SAVEAS", Path.Combine(dir, "drawing"), "HS_TXYS_CORE");

            // At 50% the DPI halves with the pixels: 96 becomes 48, and the JPEG's 75 becomes
            // 37.5, shown as 38.
            Assert.Contains("，DPI 48x48，像素 200x100 -> 100x50", output);
            Assert.Contains("，DPI 38x38，像素 160x120 -> 81x61", output);
            Assert.Contains("\nTXYS完成：成功 2 个，失败 0 个。", output);
            // Copies go into 压缩图片 beside the sources; the originals stay as they were.
            foreach (var written in new[] { ("a.png", new Size(100, 50)), ("b.jpg", new Size(81, 61)) })
                using (var image = Image.FromFile(Path.Combine(dir, "压缩图片", written.Item1)))
                    Assert.Equal(written.Item2, image.Size);
        }

        /// <summary>
        /// Target 100 by 50, two images a row, spacing 10 across and 20 down.
        /// </summary>
        private static InsertSettings Settings(bool actualSize, bool setSize) =>
            new InsertSettings(100, 50, 2, 10, 20, actualSize, setSize, false);

        private static readonly ImageInfo[] Images =
        {
            new ImageInfo("wide.png", 200, 100),
            new ImageInfo("narrow.png", 20, 40),
            new ImageInfo("square.png", 30, 30),
        };

        [Theory]
        // Fixed width: each height follows its aspect; columns 100 + 10 apart; the next row 20 below the tallest so far.
        [InlineData(false, false, "0,0 100x50|110,0 100x200|0,-220 100x100")]
        // Set size: every image 100 by 50.
        [InlineData(false, true, "0,0 100x50|110,0 100x50|0,-70 100x50")]
        // Actual size: each column starts after the previous image's own width plus the spacing.
        [InlineData(true, false, "0,0 200x100|210,0 20x40|0,-120 30x30")]
        public void PlannerPlacesRowsOfImagesDownward(bool actualSize, bool setSize, string expected)
        {
            // Fixed width: narrow's 100x200 is the tallest in the first row, so square drops to
            // -(200 + 20) = -220. Actual size: wide's 200 + 10 puts narrow at 210.
            var plans = InsertPlanner.Build(Settings(actualSize, setSize), Images, new CadPoint(0, 0, 0));

            Assert.Equal(expected, string.Join("|", plans.Select(p => $"{p.X},{p.Y} {p.Width}x{p.Height}")));
        }

        [Fact]
        public void DefinitionKeyIsTheStemAndAHashOfTheFullPathWhateverItsCase()
        {
            string key = ImageDefinitionKey.FromPath("/data/photos/Stone.JPG");

            // The stem keeps its case, followed by 12 hex digits of the hash.
            Assert.Matches("^Stone_[0-9a-f]{12}$", key);
            // The hash ignores case, so only the stem's case differs.
            Assert.Equal(key, ImageDefinitionKey.FromPath("/DATA/Photos/stone.jpg").Replace("stone_", "Stone_"));
            // The same name in another folder gets another hash.
            Assert.NotEqual(key, ImageDefinitionKey.FromPath("/data/other/Stone.JPG"));
        }

        [Theory]
        [InlineData("/work/job/img/a.png", "/work/job/drawing.dwg", ".\\img/a.png")]
        [InlineData("/work/jobs/a.png", "/work/job/drawing.dwg", "/work/jobs/a.png")]
        [InlineData("/work/job/a.png", "", "/work/job/a.png")]
        public void SourcePathIsRelativeOnlyUnderTheDrawingsFolder(string image, string drawing, string expected)
        {
            // /work/jobs is not under /work/job even though its name starts with it. A drawing
            // with no path keeps the full image path.
            Assert.Equal(expected, ImageSourcePath.ForImageDef(image, drawing));
        }

        [Theory]
        // A PNG without a resolution reads as 96 DPI; a JPEG without density units as 0, which becomes 75.
        [InlineData("p.png", 96.0)]
        [InlineData("j.jpg", 75.0)]
        public void DimensionsUseTheDpiOrItsFallback(string name, double dpi)
        {
            string path = Picture(name, 300, 150, name.EndsWith("png") ? ImageFormat.Png : ImageFormat.Jpeg);

            ImageInfo info = ImageDimensionReader.Read(path);

            // Millimetres = pixels * 25.4 / DPI; for example 300 px at 96 DPI is 79.375 mm.
            Assert.Equal(300 * 25.4 / dpi, info.WidthMm, 6);
            Assert.Equal(150 * 25.4 / dpi, info.HeightMm, 6);
        }

        [Fact]
        public void OutputPlannerFollowsTheMode()
        {
            string a = Picture("a.png", 4, 4, ImageFormat.Png);
            string b = Picture("b.jpg", 4, 4, ImageFormat.Jpeg);
            var sources = new[] { a, b };

            Assert.Equal(a, CompressionOutputPlanner.Plan(sources, CompressionOutputMode.OverwriteOriginal, "")[a]);
            Assert.Equal(Path.Combine(dir, "压缩图片", "b.jpg"), CompressionOutputPlanner.Plan(sources, CompressionOutputMode.CompressedFolder, "")[b]);
            // The first folder exists now, so the next run gets a new one.
            Assert.Equal(Path.Combine(dir, "压缩图片1", "a.png"), CompressionOutputPlanner.Plan(sources, CompressionOutputMode.CompressedFolder, "")[a]);
            Assert.Equal(Path.Combine(dir, "out", "b.jpg"), CompressionOutputPlanner.Plan(sources, CompressionOutputMode.CustomFolder, Path.Combine(dir, "out"))[b]);
            Assert.True(Directory.Exists(Path.Combine(dir, "out")));
            // A blank custom folder is refused with IOException.
            Assert.Throws<IOException>(() => CompressionOutputPlanner.Plan(sources, CompressionOutputMode.CustomFolder, " "));
        }
    }
}
