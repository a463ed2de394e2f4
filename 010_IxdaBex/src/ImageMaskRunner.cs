using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxdaBex
{
    /// <summary>
    /// 多边形裁剪与轮廓外刷色。Polygons use ImageShadowRunner's text: points "x,y" separated by ';',
    /// polygons by '|'; the inside is taken even-odd, so a polygon inside another is a hole.
    /// </summary>
    public static class ImageMaskRunner
    {
        // ---------------------------------------------------------------
        // 多边形裁剪
        // ---------------------------------------------------------------
        /// <summary>
        /// polygon is in pixels of the photo after its orientation tag is applied, y downwards. The
        /// output is the polygon's bounding box clipped to the picture, transparent outside the
        /// polygon; false when that box is empty.
        /// </summary>
        public static bool CropPolygon(string inputPath, string outputPath, string polygon)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath) ||
                string.IsNullOrWhiteSpace(outputPath))
                return false;

            var polys = ImageShadowRunner.ParsePolygons(polygon);
            if (polys.Count == 0)
                throw new ArgumentException("裁剪多边形至少需要三个点：" + polygon);

            using (var raw = ExifOrientation.LoadBitmap(inputPath))
            {
                var all = polys.SelectMany(p => p).ToArray();
                var box = Rectangle.FromLTRB(
                    (int)Math.Floor(all.Min(p => p.X)), (int)Math.Floor(all.Min(p => p.Y)),
                    (int)Math.Ceiling(all.Max(p => p.X)), (int)Math.Ceiling(all.Max(p => p.Y)));
                box = Rectangle.Intersect(box, new Rectangle(0, 0, raw.Width, raw.Height));
                if (box.Width <= 0 || box.Height <= 0)
                    return false;

                float[] inside = InsideMask(polys, box);
                using (var cropped = raw.Clone(box, PixelFormat.Format32bppArgb))
                {
                    var data = cropped.LockBits(new Rectangle(0, 0, box.Width, box.Height),
                        ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        var row = new byte[box.Width * 4];
                        for (int y = 0; y < box.Height; y++)
                        {
                            var ptr = data.Scan0 + y * data.Stride;
                            Marshal.Copy(ptr, row, 0, row.Length);
                            for (int x = 0; x < box.Width; x++)
                                if (inside[y * box.Width + x] == 0f)
                                    Array.Clear(row, x * 4, 4);
                            Marshal.Copy(row, 0, ptr, row.Length);
                        }
                    }
                    finally
                    {
                        cropped.UnlockBits(data);
                    }

                    string dir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    cropped.Save(outputPath, ImageFormat.Png);
                }
            }
            return File.Exists(outputPath);
        }

        // ---------------------------------------------------------------
        // 轮廓外刷色（打印出的 PNG）
        // ---------------------------------------------------------------
        /// <summary>
        /// Paints a plotted PNG with rgb ("r,g,b") outside the contour and writes it back in place.
        /// window is the plotted CAD window "x1,y1,x2,y2" and polygons are in CAD units; they are
        /// mapped as ImageShadowRunner.MapToPixels maps them. feather is the blur radius in pixels
        /// of the edge between kept and painted pixels; 0 gives a hard edge.
        /// </summary>
        public static bool MaskPlot(string plotPath, string window, string polygons, string rgb, int feather)
        {
            if (string.IsNullOrWhiteSpace(plotPath) || !File.Exists(plotPath))
                return false;

            double[] win;
            if (!ImageShadowRunner.TryParseWindow(window, out win))
                throw new ArgumentException("窗口格式错误：" + window);
            var polys = ImageShadowRunner.ParsePolygons(polygons);
            if (polys.Count == 0)
                throw new ArgumentException("轮廓至少需要三个点：" + polygons);
            Color paint = ParseRgb(rgb);

            Bitmap work;
            using (var ms = new MemoryStream(File.ReadAllBytes(plotPath)))
            using (var src = new Bitmap(ms))
                work = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppArgb);

            using (work)
            {
                int width = work.Width, height = work.Height;
                var pixelPolys = ImageShadowRunner.MapToPixels(polys, win, width, height);
                float[] keep = InsideMask(pixelPolys, new Rectangle(0, 0, width, height));
                if (feather > 0)
                    ImageShadowRunner.BoxBlur3(keep, width, height, feather);

                var data = work.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        var ptr = data.Scan0 + y * data.Stride;
                        Marshal.Copy(ptr, row, 0, row.Length);
                        for (int x = 0; x < width; x++)
                        {
                            // keep 1 leaves the pixel, 0 paints it, in between blends the two.
                            double k = Math.Max(0f, Math.Min(1f, keep[y * width + x]));
                            if (k >= 1.0) continue;
                            int o = x * 4;
                            row[o] = (byte)Math.Round(row[o] * k + paint.B * (1 - k));
                            row[o + 1] = (byte)Math.Round(row[o + 1] * k + paint.G * (1 - k));
                            row[o + 2] = (byte)Math.Round(row[o + 2] * k + paint.R * (1 - k));
                            row[o + 3] = (byte)Math.Round(row[o + 3] * k + 255 * (1 - k));
                        }
                        Marshal.Copy(row, 0, ptr, row.Length);
                    }
                }
                finally
                {
                    work.UnlockBits(data);
                }

                // As in ImageShadowRunner, the plot is replaced only after a full PNG is saved.
                string tmp = plotPath + ".hs_mask_tmp";
                work.Save(tmp, ImageFormat.Png);
                File.Delete(plotPath);
                File.Move(tmp, plotPath);
            }
            return File.Exists(plotPath);
        }

        // ---------------------------------------------------------------
        // 小工具
        // ---------------------------------------------------------------
        /// <summary>
        /// 1 for the pixels of box whose centres lie inside the polygons (even-odd), else 0; row by
        /// row, indexed from box's top-left corner.
        /// </summary>
        private static float[] InsideMask(IList<PointF[]> polys, Rectangle box)
        {
            var mask = new float[box.Width * box.Height];
            var crossings = new List<double>();
            for (int y = 0; y < box.Height; y++)
            {
                // Half-open test at the pixel centre, as ShadowRegion.FillRow scans.
                double sy = box.Top + y + 0.5;
                crossings.Clear();
                foreach (var p in polys)
                {
                    for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                    {
                        double yi = p[i].Y, yj = p[j].Y;
                        if ((yi <= sy) != (yj <= sy))
                            crossings.Add(p[i].X + (sy - yi) / (yj - yi) * (p[j].X - p[i].X));
                    }
                }
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    int a = Math.Max(0, (int)Math.Ceiling(crossings[i] - 0.5) - box.Left);
                    int b = Math.Min(box.Width, (int)Math.Ceiling(crossings[i + 1] - 0.5) - box.Left);
                    for (int x = a; x < b; x++) mask[y * box.Width + x] = 1f;
                }
            }
            return mask;
        }

        private static Color ParseRgb(string text)
        {
            var parts = (text ?? string.Empty).Split(',');
            var c = new int[3];
            if (parts.Length != 3 || Enumerable.Range(0, 3).Any(i =>
                    !int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out c[i]) ||
                    c[i] < 0 || c[i] > 255))
                throw new ArgumentException("颜色格式错误（应为 R,G,B）：" + text);
            return Color.FromArgb(c[0], c[1], c[2]);
        }
    }
}
