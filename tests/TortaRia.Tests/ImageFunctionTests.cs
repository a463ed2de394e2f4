using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using IxdaBex;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>The LISP image functions of 010 (warp, shadow, crop, mask) and the rules they rest on.</summary>
    public class ImageFunctionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own directory, and
        /// Dispose removes it with everything written there.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "tortaria-image-" + Guid.NewGuid().ToString("N"));

        public ImageFunctionTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        private string PathOf(string name) => Path.Combine(dir, name);

        /// <summary>A 40x20 grey picture with 5x5 corners: red top-left, lime top-right, blue bottom-right, yellow bottom-left.</summary>
        private string Corners()
        {
            string path = PathOf("corners.png");
            using (var bitmap = new Bitmap(40, 20))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Gray);
                g.FillRectangle(Brushes.Red, 0, 0, 5, 5);
                g.FillRectangle(Brushes.Lime, 35, 0, 5, 5);
                g.FillRectangle(Brushes.Blue, 35, 15, 5, 5);
                g.FillRectangle(Brushes.Yellow, 0, 15, 5, 5);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>A white 200x100 plot with a blue box over pixels x 50..99, y 30..59 (CAD 50..100 x 40..70 in window 0,0,200,100).</summary>
        private string Plot()
        {
            string path = PathOf("plot.png");
            using (var bitmap = new Bitmap(200, 100))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Blue, 50, 30, 50, 30);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private static Bitmap Open(string path)
        {
            // The file is read into memory and the bitmap is copied, so no handle stays open on
            // it. That matters because the mask test rewrites the file it reads, and Dispose
            // deletes the directory.
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (var image = new Bitmap(stream))
                return new Bitmap(image);
        }

        private static int Argb(Bitmap b, int x, int y) => b.GetPixel(x, y).ToArgb();

        [Fact]
        public void QuadWarpPutsTheCornersOnTheDestinationQuad()
        {
            // The four destination points take the source corners in order: top-left, top-right,
            // bottom-right, bottom-left. With Y flipped, (10,40) lands at pixel (15,0), so red
            // shows at (18,2).
            string output = Host.Run($"(IXDABEX \"{Corners()}\" \"{PathOf("warp.png")}\" \"10,40;50,40;60,0;0,0\")");

            Assert.Equal("\"T\"", Host.LastValue(output));
            using (Bitmap warp = Open(PathOf("warp.png")))
            {
                // 60x40 units at 1.5 px a unit, Y flipped: the top edge is the shorter one.
                Assert.Equal(new Size(90, 60), warp.Size);
                // The top edge starts at x 15, so pixel (2,2) lies outside the quad and stays
                // transparent.
                Assert.Equal(0, warp.GetPixel(2, 2).A);
                Assert.Equal(Color.Red.ToArgb(), Argb(warp, 18, 2));
                Assert.Equal(Color.Lime.ToArgb(), Argb(warp, 72, 2));
                Assert.Equal(Color.Blue.ToArgb(), Argb(warp, 87, 57));
                Assert.Equal(Color.Yellow.ToArgb(), Argb(warp, 2, 57));
            }
        }

        [Fact]
        public void QuadOfThreePointsGivesNil()
        {
            string output = Host.Run($"(IXDABEX \"{Corners()}\" \"{PathOf("warp.png")}\" \"10,40;50,40;60,0\")");

            // The message is matched verbatim, including the space before the line break.
            Assert.EndsWith("\n图像四边形变形出错：四边形必须包含四组坐标点。 \nnil\n", output);
            Assert.False(File.Exists(PathOf("warp.png")));
        }

        [Fact]
        public void CurvedWarpFillsTheBoundaryWithItsArcs()
        {
            // Bottom and top straight; the right side bulges out by 8 units, the left side bulges in by 8.
            string output = Host.Run($"(HS_IMAGE_CURVED_WARP \"{Corners()}\" \"{PathOf("curved.png")}\" \"0,0,0;60,0,0.4;60,40,0;0,40,-0.4\" \"0,0;39,0;39,19;0,19\")");

            Assert.Equal("\"T\"", Host.LastValue(output));
            using (Bitmap curved = Open(PathOf("curved.png")))
            {
                // The size is (60 + 8) × 1.5 = 102 wide and 40 × 1.5 = 60 high. The inward left
                // bulge does not widen the box.
                Assert.Equal(new Size(102, 60), curved.Size);
                // At mid-height the left arc sits 8 units (12 px) in, so x 4 is outside. The right
                // arc reaches x 102, so x 98 is inside.
                Assert.Equal(0, curved.GetPixel(4, 30).A);
                Assert.Equal(Color.Gray.ToArgb(), Argb(curved, 98, 30));
                Assert.Equal(Color.Red.ToArgb(), Argb(curved, 5, 4));
                Assert.Equal(Color.Lime.ToArgb(), Argb(curved, 86, 4));
                Assert.Equal(Color.Blue.ToArgb(), Argb(curved, 86, 56));
                Assert.Equal(Color.Yellow.ToArgb(), Argb(curved, 5, 56));
            }
        }

        [Fact]
        public void ShadowFallsBelowThePolygon()
        {
            // The window maps CAD units to pixels one to one with Y flipped. CAD y 40..70 becomes
            // pixel rows 30..60, which is exactly the blue box of Plot.
            string output = Host.Run($"(HS_IMAGE_SHADOW \"{Plot()}\" \"{PathOf("shadow.png")}\" \"0,0,200,100\" \"50,40;100,40;100,70;50,70\" 2 0)");

            Assert.Equal("\"T\"", Host.LastValue(output));
            using (Bitmap shadow = Open(PathOf("shadow.png")))
            {
                // The light comes from the upper left: the edge below darkens, the edge above does not.
                Assert.True(shadow.GetPixel(75, 62).R < 240);
                Assert.Equal(255, shadow.GetPixel(75, 27).R);
                Assert.Equal(Color.White.ToArgb(), Argb(shadow, 180, 90));
            }
        }

        [Fact]
        public void PolygonCropKeepsTheInsideOfItsBoundingBox()
        {
            // These points are pixels. The triangle's box from (2,2) to (38,18) gives 36x16, and
            // output (1,0) is source (3,2), inside the red corner.
            string output = Host.Run($"(HS_IMAGE_CROP_POLY \"{Corners()}\" \"{PathOf("poly.png")}\" \"2,2;38,2;20,18\")");

            Assert.Equal("\"T\"", Host.LastValue(output));
            using (Bitmap poly = Open(PathOf("poly.png")))
            {
                Assert.Equal(new Size(36, 16), poly.Size);
                Assert.Equal(Color.Red.ToArgb(), Argb(poly, 1, 0));
                Assert.Equal(Color.Gray.ToArgb(), Argb(poly, 18, 8));
                // Output (1,15) is source (3,17), which lies left of the triangle's slanted edge.
                Assert.Equal(0, poly.GetPixel(1, 15).A);
            }
        }

        [Fact]
        public void MaskPaintsOutsideTheContourInPlace()
        {
            string plot = Plot();
            // There is no output path, so the picture is rewritten in place. The contour covers
            // pixels x 40..110 and y 20..70. Everything outside it turns 0,255,0, which is
            // Color.Lime.
            string output = Host.Run($"(HS_IMAGE_MASK \"{plot}\" \"0,0,200,100\" \"40,30;110,30;110,80;40,80\" \"0,255,0\" 0)");

            Assert.Equal("\"T\"", Host.LastValue(output));
            using (Bitmap masked = Open(plot))
            {
                Assert.Equal(Color.Lime.ToArgb(), Argb(masked, 10, 10));
                Assert.Equal(Color.Lime.ToArgb(), Argb(masked, 120, 50));
                Assert.Equal(Color.White.ToArgb(), Argb(masked, 45, 25));
                Assert.Equal(Color.Blue.ToArgb(), Argb(masked, 60, 40));
            }
        }

        [Theory]
        [InlineData(30, 10, 100, 100, 10, 10)]
        [InlineData(-5, -5, 10, 10, 5, 5)]
        public void CropRectangleIsClippedToThePicture(int x, int y, int width, int height, int keptWidth, int keptHeight)
        {
            string output = Host.Run($"(HS_IMAGE_CROP \"{Corners()}\" \"{PathOf("crop.png")}\" {x} {y} {width} {height})");

            Assert.Equal("\"T\"", Host.LastValue(output));
            using (Bitmap crop = Open(PathOf("crop.png")))
                Assert.Equal(new Size(keptWidth, keptHeight), crop.Size);
        }

        [Fact]
        public void CropOutsideThePictureGivesNil()
        {
            // x 40 is the right edge of the 40-wide picture, so nothing is left to crop.
            string output = Host.Run($"(HS_IMAGE_CROP \"{Corners()}\" \"{PathOf("crop.png")}\" 40 0 10 10)");

            Assert.Equal("nil", Host.LastValue(output));
            Assert.False(File.Exists(PathOf("crop.png")));
        }

        [Fact]
        public void HomographyMapsTheFourCornersExactly()
        {
            var source = new[] { new PointF(0, 0), new PointF(399, 0), new PointF(399, 299), new PointF(0, 299) };
            var destination = new[] { new PointF(12, 30), new PointF(250, 5), new PointF(300, 180), new PointF(-20, 150) };
            var homography = Homography.FromQuadToQuad(source, destination);

            for (int i = 0; i < 4; i++)
            {
                // Destination points are mapped back to the source, and each corner must return to
                // its own within three decimals.
                Assert.True(homography.TryMapDestinationToSource(destination[i].X, destination[i].Y, out var x, out var y));
                Assert.Equal(source[i].X, x, 3);
                Assert.Equal(source[i].Y, y, 3);
            }
        }

        [Fact]
        public void CoonsPatchMeetsItsFourBoundaryCurves()
        {
            var boundary = CurvedBoundary.Parse("0,0,0.2;100,0,-0.3;100,60,0.25;0,60,0.1");
            // The constructor takes Top, Left, Bottom, Right, but Evaluate(t, 0) gives the bottom
            // curve and Evaluate(0, t) the left one. Keep that order when building a patch.
            var patch = new CoonsPatch(boundary.Top, boundary.Left, boundary.Bottom, boundary.Right);

            foreach (float t in new[] { 0f, 0.2f, 0.5f, 0.85f, 1f })
            {
                AssertNear(boundary.Bottom.Evaluate(t), patch.Evaluate(t, 0));
                AssertNear(boundary.Top.Evaluate(t), patch.Evaluate(t, 1));
                AssertNear(boundary.Left.Evaluate(t), patch.Evaluate(0, t));
                AssertNear(boundary.Right.Evaluate(t), patch.Evaluate(1, t));
            }
        }

        private static void AssertNear(PointF expected, PointF actual)
        {
            Assert.Equal(expected.X, actual.X, 3);
            Assert.Equal(expected.Y, actual.Y, 3);
        }

        [Theory]
        [InlineData(false, 32, 16)]
        [InlineData(true, 16, 32)]
        public void OrientationTagTurnsThePictureOnlyWhenEnabled(bool enabled, int width, int height)
        {
            string path = PathOf("tagged.jpg");
            // The probe is stored 32x16. When the tag is honoured, its sides swap.
            ExifOrientation.WriteProbeImage(path);
            // Enabled is static. It is restored in finally so that later tests see the setting
            // they started with.
            bool before = ExifOrientation.Enabled;
            try
            {
                ExifOrientation.Enabled = enabled;
                using (Bitmap bitmap = ExifOrientation.LoadBitmap(path))
                    Assert.Equal(new Size(width, height), bitmap.Size);
            }
            finally
            {
                ExifOrientation.Enabled = before;
            }
        }
    }
}
