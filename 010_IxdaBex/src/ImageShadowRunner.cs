/*
 * Adds drop shadows, bevel highlights and ink-line shadows to a raster image, then writes the
 * result as a PNG. Apply decodes the input into a 24bpp copy and maps CAD-space polygons into
 * pixels through the window rectangle. By mode, it runs the ink pass, the solid-region pass, or
 * the ink pass followed by the solid pass, all on that copy. ApplyToBitmap turns polygons, or a
 * detected foreground mask, into ShadowRegion objects and builds shadow and bevel fields on a grid
 * whose long side is at most 2000. It then blends those fields into full-resolution pixels with
 * bilinear sampling. ApplyInkShadow averages ink into a grid capped at 4000, shifts and blurs it,
 * then darkens non-solid pixels. Both passes keep the bitmap locked for their whole run and unlock
 * it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace IxdaBex
{
    public static class ImageShadowRunner
    {
        /// <summary>
        /// Long-side cap for the attribute-field grid in ApplyToBitmap: a 5000x3000 image gets
        /// scale 0.4 and a 2000x1200 grid, while anything up to 2000 keeps scale 1.
        /// </summary>
        private const int LowResLimit = 2000;
        /// <summary>
        /// With image y pointing down, lightX = cos120° = -0.5 and lightY = -sin120° ≈ -0.866, so
        /// the light sits to the upper left. Shadows are offset the opposite way, to the right and
        /// down.
        /// </summary>
        private const double LightAngleDeg = 120;
        /// <summary>
        /// Elevation of the light for bevel shading only; it gives lz = sin30° = 0.5 in
        /// BuildFields.
        /// </summary>
        private const double LightAltitudeDeg = 30;

        // ---------------------------------------------------------------
        // 入口
        // ---------------------------------------------------------------
        public static bool Apply(string inputPath, string outputPath,
            string window, string polygons, int level, int mode = 0, string imagePolygons = null)
        {
            // Returns false before any file is written when the input is missing or the output
            // path is blank.
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath) ||
                string.IsNullOrWhiteSpace(outputPath))
                return false;

            // The bytes are decoded from a MemoryStream and copied into a new 24bpp bitmap before
            // the stream and the decoded source are disposed. Every later pass therefore works on
            // 3-byte BGR pixels and holds no handle on the input file.
            Bitmap work;
            using (var ms = new MemoryStream(File.ReadAllBytes(inputPath)))
            using (var src = new Bitmap(ms))
                work = CopyTo24bpp(src);

            using (work)
            {
                // When the window does not parse or is degenerate, hasWindow is false and every
                // PixelRegions call below yields an empty list.
                double[] win;
                bool hasWindow = TryParseWindow(window, out win);
                var opt = ShadowOptions.ForLevel(level);

                // Parsed once and reused by both the ink pass and the mode 1/3 solid pass.
                List<PointF[]> imagePix = PixelRegions(imagePolygons);

                // Mode 2 lets solids cast ink shadow, and mode 3 does not. In mode 3 the ink pass
                // runs first, so the later solid pass draws its bevels and shadows over the ink
                // shadow.
                if (mode == 2 || mode == 3) // 墨线阴影
                    ApplyInkShadow(work, imagePix, mode == 2, opt);

                // Mode 0 uses the polygons argument and allows white-background foreground
                // detection. Modes 1 and 3 use imagePolygons without that fallback and do nothing
                // when the list is empty. Any other mode value only re-saves the 24bpp copy.
                if (mode == 0) // 实体
                    ApplyToBitmap(work, PixelRegions(polygons), opt);
                else if (mode == 1 || mode == 3) // 图像上的实体
                {
                    if (imagePix.Count > 0)
                        ApplyToBitmap(work, imagePix, opt, fallbackForeground: false);
                }

                // The PNG goes to a sibling temp path first, and an existing output is deleted
                // only after that save has returned. The delete is needed because File.Move throws
                // when the destination exists.
                string dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = outputPath + ".hs_shadow_tmp";
                work.Save(tmp, ImageFormat.Png);
                if (File.Exists(outputPath)) File.Delete(outputPath);
                File.Move(tmp, outputPath);

                // Local function capturing win, hasWindow and work: it parses the text, maps it to
                // pixel space, and returns an empty list if no polygon parsed or the window is
                // invalid.
                List<PointF[]> PixelRegions(string text)
                {
                    var polys = ParsePolygons(text);
                    return polys.Count > 0 && hasWindow
                        ? MapToPixels(polys, win, work.Width, work.Height)
                        : new List<PointF[]>();
                }
            }
            // Success is judged only by the output file existing after the move.
            return File.Exists(outputPath);
        }

        // ---------------------------------------------------------------
        // 共享：属性计算 + 求值 + 合成
        // ---------------------------------------------------------------
        /// <summary>
        /// opt：强度参数；fallbackForeground：没有矢量轮廓时是否按白底识图补一层阴影。
        /// </summary>
        public static void ApplyToBitmap(Bitmap bmp, IList<PointF[]> pixelPolys,
            ShadowOptions opt, bool fallbackForeground = true)
        {
            int width = bmp.Width, height = bmp.Height;
            var full = new Rectangle(0, 0, width, height);

            // 属性场与低分辨率像素同网格，采样点在像素中心。
            double scale = Math.Min(1.0, LowResLimit / (double)Math.Max(width, height));
            int lw = Math.Max(1, (int)Math.Ceiling(width * scale));
            int lh = Math.Max(1, (int)Math.Ceiling(height * scale));

            // One lock covers the whole image; every region's Composite writes straight into this
            // buffer, so later regions see earlier regions' output.
            var data = bmp.LockBits(full, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                var regions = new List<ShadowRegion>();
                // Polygons under three points or with absolute area below 16 square pixels are
                // skipped. A 3x5 rectangle (area 15) is dropped, while a 4x4 square just passes.
                foreach (var p in pixelPolys)
                    if (p.Length >= 3 && Math.Abs(SignedArea(p)) >= 16)
                        regions.Add(ShadowRegion.FromPolygon(p, width, height, scale, lw, lh));
                regions = Dedupe(regions);

                // Foreground detection runs only when no polygon region survived. It returns null
                // when every pixel is edge-connected near-white, so regions can stay empty.
                if (regions.Count == 0 && fallbackForeground)
                {
                    byte[] auto = ForegroundFromWhiteBackground(data, width, height);
                    if (auto != null)
                        regions.Add(ShadowRegion.FromMask(auto, width, height, scale, lw, lh));
                }

                // Early exit with nothing drawn; the finally block still unlocks the bitmap.
                if (regions.Count == 0) return;

                // 阴影长度按"所有区域合并边界框较长边"的比例计算（而不是短边）：
                // 框画得窄长时短边取到的只是线宽，阴影会贴着线而非离开线。
                int refLen = Math.Max(
                    regions.Max(r => r.Bounds.Right) - regions.Min(r => r.Bounds.Left),
                    regions.Max(r => r.Bounds.Bottom) - regions.Min(r => r.Bounds.Top));
                double lr = LightAngleDeg * Math.PI / 180.0;
                double lightX = Math.Cos(lr);
                double lightY = -Math.Sin(lr); // 图像空间向下为正
                // Offsets are in full-resolution pixels. With refLen 390 and level 1 (distance
                // 0.010), the offset length is 3.9, so dx ≈ 1.95 and dy ≈ 3.38, which is right and
                // down.
                double shadowDx = -lightX * opt.ShadowDistance * refLen;
                double shadowDy = -lightY * opt.ShadowDistance * refLen;
                // Blur radius in full pixels; BuildFields multiplies it by scale to get grid
                // cells.
                double shadowBlur = opt.ShadowBlur * refLen;

                // Larger regions composite first, so smaller regions drawn later put their bevels
                // and shadows on top of the larger ones' result.
                foreach (var region in regions.OrderByDescending(r => r.Area))
                {
                    int shortSide = Math.Min(region.Bounds.Width, region.Bounds.Height);
                    // The bevel is capped at 12% of the region's shorter bounding side. With
                    // refLen 1000 at level 1 the bevel would be 10 px, but a shape 40 px wide gets
                    // min(10, 4.8) = 4.8.
                    double bevel = Math.Min(opt.BevelSize * refLen, shortSide * 0.12);
                    var fields = BuildFields(region, lw, lh, scale,
                        shadowDx, shadowDy, shadowBlur, bevel, lightX, lightY);

                    // 只合成形体边界框外扩到影子所及范围（偏移 + 3 倍模糊 + 4px）的区域。
                    int ext = (int)Math.Ceiling(Math.Abs(shadowDx) + Math.Abs(shadowDy) + shadowBlur * 3 + 4);
                    // Using the level 1 numbers above with blur 3.51, ext = ceil(1.95 + 3.38 +
                    // 10.53 + 4) = 20. Intersecting with the full rectangle keeps Composite inside
                    // the locked bitmap.
                    var area = Rectangle.Intersect(full,
                        Rectangle.Inflate(region.Bounds, ext, ext));
                    Composite(data, area, region, fields, scale, lw, lh, opt);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        // ---------------------------------------------------------------
        // 墨线阴影：
        //   按栅格的墨量（实体可整块计入）算出阴影场，平移+模糊后压暗非实体像素；
        //   实体本体不加阴影。
        // ---------------------------------------------------------------
        public static void ApplyInkShadow(Bitmap bmp, IList<PointF[]> solidPolys,
            bool solidCasts, ShadowOptions opt)
        {
            int width = bmp.Width, height = bmp.Height;
            // Here the reference length is the image's long side, not the regions' bounds as in
            // ApplyToBitmap.
            int refLen = Math.Max(width, height);
            // 限制工作分辨率（长边封顶 4000）：模糊/平移的计算量随分辨率平方增长；
            // 先累灰降采样，阴影经模糊后再按原分辨率逐像素合成。
            const int inkMax = 4000;
            // Example: 10000x6000 gives iscale 0.4 and a 4000x2400 ink grid; images within 4000
            // keep iscale 1.
            double iscale = Math.Min(1.0, inkMax / (double)refLen);
            int iw = Math.Max(1, (int)Math.Ceiling(width * iscale));
            int ih = Math.Max(1, (int)Math.Ceiling(height * iscale));
            // Only Bounds and FillRow of these regions are used below, so the low mask is built on
            // a single 1x1 cell. Filtering matches ApplyToBitmap: at least three points and area
            // of at least 16.
            var solids = solidPolys.Where(p => p.Length >= 3 && Math.Abs(SignedArea(p)) >= 16)
                .Select(p => ShadowRegion.FromPolygon(p, width, height, 1.0 / refLen, 1, 1)).ToList();
            var data = bmp.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                // Buffers reused for every row. solidRow is also the value FillSolidRow returns,
                // so each result must be consumed before the next call.
                var row = new byte[width * 3];
                var solidRow = new bool[width];
                var tmpRow = new bool[width];
                var acc = new float[iw * ih];   // 降采样的"该格内墨量"
                var cnt = new float[iw * ih];   // 该格内像素数
                // First pass: every full-resolution pixel counts toward exactly one grid cell,
                // whose index is found by truncating the scaled coordinate and clamping to the
                // last cell.
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    var insideSolids = FillSolidRow(y);
                    int gy = Math.Min(ih - 1, (int)(y * iscale));
                    for (int x = 0; x < width; x++)
                    {
                        int gi = gy * iw + Math.Min(iw - 1, (int)(x * iscale));
                        cnt[gi] += 1f;
                        if (insideSolids[x])
                        {
                            // When solids do not cast, a solid pixel still counts in cnt but adds
                            // no ink. A cell half covered by such a solid therefore has its
                            // average diluted by half.
                            if (solidCasts) acc[gi] += 1f; // 必须整块实面计入，不能按轮廓厚度：
                                                           // 厚度阈值会让不同墙厚填出不同阴影宽度。
                            continue;
                        }
                        acc[gi] += InkAlpha(row, x * 3); // 只有非实体像素才有的墨
                    }
                }
                // After division, each cell holds the mean ink of its pixels in [0,1].
                for (int i = 0; i < acc.Length; i++)
                    if (cnt[i] > 0f) acc[i] /= cnt[i];
                double lr = LightAngleDeg * Math.PI / 180.0;
                // dx=-cos(θ)，dy=sin(θ)（图像空间向下为正）
                double dxPx = (-Math.Cos(lr)) * opt.InkDistance * refLen * iscale;
                double dyPx = Math.Sin(lr) * opt.InkDistance * refLen * iscale;
                // Example at level 1 with refLen 10000 and iscale 0.4: the length is
                // 0.003·10000·0.4 = 12 cells, so sdx = 6 and sdy = round(10.39) = 10.
                int sdx = (int)Math.Round(dxPx), sdy = (int)Math.Round(dyPx);
                // Each cell takes the value from sdx, sdy cells up-left of it; cells whose source
                // falls off the grid stay 0.
                var shifted = new float[iw * ih];
                for (int y = 0; y < ih; y++)
                {
                    int sy = y - sdy;
                    if (sy < 0 || sy >= ih) continue;
                    for (int x = 0; x < iw; x++)
                    {
                        int sx = x - sdx;
                        if (sx < 0 || sx >= iw) continue;
                        shifted[y * iw + x] = acc[sy * iw + sx];
                    }
                }
                // Same example: 0.0025·10000·0.4 = 10 cells; tiny images are clamped to radius 1.
                int blurR = Math.Max(1, (int)Math.Round(opt.InkBlur * refLen * iscale));
                BoxBlur3(shifted, iw, ih, blurR);
                // Radius 10 gives 6.67, which is capped at 4; radius 1 gives 0.67, which is raised
                // to 1.
                double gain = Math.Min(4.0, Math.Max(1.0, blurR / 1.5)); // 模糊会摊薄灰度值
                // Second pass re-reads each row, because the first pass only read pixels.
                for (int y = 0; y < height; y++) // 原分辨率逐像素：边缘保持清晰
                {
                    var ptr = data.Scan0 + y * data.Stride;
                    Marshal.Copy(ptr, row, 0, row.Length);
                    var inside = FillSolidRow(y);
                    // Maps the pixel center into grid coordinates; with iscale 1 this is exactly
                    // y, so no interpolation occurs.
                    double gy = (y + 0.5) * iscale - 0.5;
                    bool dirty = false;
                    for (int x = 0; x < width; x++)
                    {
                        if (inside[x])
                            continue; // 实体本体永不加阴影
                        // The boosted field is clamped to 1 before the opacity factor, so the
                        // strongest darkening equals InkOpacity.
                        double shadow = Math.Min(1.0, Sample(shifted, iw, ih, (x + 0.5) * iscale - 0.5, gy)
                            * gain) * opt.InkOpacity;
                        if (shadow <= 0.002) continue;
                        int si = x * 3;
                        // Example: shadow 0.6 on a pixel whose darkest channel is 200 gives ink
                        // (250-200)/180 ≈ 0.278 and sc = 1 - 0.6·0.722 ≈ 0.567. A channel of 200
                        // becomes 113, while full-ink pixels keep sc = 1.
                        double sc = 1.0 - shadow * (1.0 - InkAlpha(row, si)); // 纸面底 255→被压暗到 1-shadow
                        row[si] = ClampByte(row[si] * sc);
                        row[si + 1] = ClampByte(row[si + 1] * sc);
                        row[si + 2] = ClampByte(row[si + 2] * sc);
                        dirty = true;
                    }
                    // Only rows that changed are copied back.
                    if (dirty) Marshal.Copy(row, 0, ptr, row.Length);
                }

                // ORs the coverage of every solid whose bounds span the row, filling full-width
                // rows from x0 = 0.
                bool[] FillSolidRow(int yy)
                {
                    Array.Clear(solidRow, 0, width);
                    foreach (var r in solids)
                    {
                        if (yy < r.Bounds.Top || yy >= r.Bounds.Bottom) continue;
                        r.FillRow(yy, 0, tmpRow);
                        for (int x = 0; x < width; x++) solidRow[x] |= tmpRow[x];
                    }
                    return solidRow;
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// 墨量：深墨≈1、纯白纸面（≥250）=0、中间线性；分母 180。
        /// </summary>
        private static float InkAlpha(byte[] row, int o)
        {
            // Uses the darkest channel: 250 or above gives 0, 160 gives 0.5, and 70 or below gives
            // 1.
            int m = Math.Min(row[o], Math.Min(row[o + 1], row[o + 2]));
            return Math.Max(0f, Math.Min(1f, (250 - m) / 180f));
        }

        // ---------------------------------------------------------------
        // 属性场
        // ---------------------------------------------------------------
        private sealed class Fields
        {
            /// <summary>
            /// All three arrays are lw·lh grids indexed y·lw + x and read through Sample in
            /// Composite.
            /// </summary>
            public float[] Shadow = Array.Empty<float>();    // 落在背景上的阴影不透明度 [0,1]
            public float[] Highlight = Array.Empty<float>(); // 光边不透明度 [0,1]
            public float[] Dark = Array.Empty<float>();      // 暗边强度 [0,1]
        }

        /// <summary>
        /// Builds the low-resolution shadow, highlight and dark fields for one region from its
        /// coverage mask, using grid-cell units throughout.
        /// </summary>
        private static Fields BuildFields(ShadowRegion region, int lw, int lh, double scale,
            double shadowDx, double shadowDy, double shadowBlur, double bevel,
            double lightX, double lightY)
        {
            var alpha = region.LowMask;

            // ① 阴影：同网格整数偏移后模糊。
            int odx = (int)Math.Round(shadowDx * scale);
            // Offsets are rounded to whole cells. For example, dx 1.95 at scale 0.5 gives 0.975,
            // which rounds to 1.
            int ody = (int)Math.Round(shadowDy * scale);
            // Cells whose source falls outside the grid keep 0, so the shadow never wraps around
            // edges.
            var shadow = new float[lw * lh];
            for (int y = 0; y < lh; y++)
            {
                int y2 = y - ody;
                if (y2 < 0 || y2 >= lh) continue;
                for (int x = 0; x < lw; x++)
                {
                    int x2 = x - odx;
                    if (x2 < 0 || x2 >= lw) continue;
                    shadow[y * lw + x] = alpha[y2 * lw + x2];
                }
            }
            // Three box passes of radius r spread roughly 3r cells, which matches the
            // three-times-blur term of ext in ApplyToBitmap.
            BoxBlur3(shadow, lw, lh, Math.Max(1, (int)Math.Round(shadowBlur * scale)));

            // ② 斜面：对形体做盒式模糊，由其梯度得到近似外向法线。
            double bevelPx = Math.Max(1.0, bevel * scale); // 光边/暗边宽度
            var blurred = (float[])alpha.Clone();
            // Blur radius of half the bevel width, with a minimum of 1 cell.
            BoxBlur3(blurred, lw, lh, Math.Max(1, (int)Math.Round(bevelPx / 2.0)));

            // 梯度必须取自模糊后的 blurred，不能用二值的 alpha，
            // 否则过渡带只有 1px、边缘出现刚性分界线。法线斜率按 1.6*bevel 放大。
            const double altitude = LightAltitudeDeg * Math.PI / 180.0;
            // Horizontal parts are scaled by cos(altitude) so the light vector stays unit length:
            // (-0.433, -0.75, 0.5).
            double lx = lightX * Math.Cos(altitude);
            double ly = lightY * Math.Cos(altitude);
            double lz = Math.Sin(altitude);
            double k = 1.6 * bevelPx;

            var highlight = new float[lw * lh];
            var dark = new float[lw * lh];
            // The outermost ring of cells is skipped so the central differences stay in range;
            // those cells get no bevel.
            for (int y = 1; y < lh - 1; y++)
                for (int x = 1; x < lw - 1; x++)
                {
                    int i = y * lw + x;
                    if (alpha[i] <= 0f) continue; // 只在形体内缘起算

                    // Coverage rises toward the shape's interior, so the gradient points inward
                    // and n = -g·k points outward. Flat cells with zero gradient are skipped.
                    double gx = (blurred[i + 1] - blurred[i - 1]) * 0.5;
                    double gy = (blurred[i + lw] - blurred[i - lw]) * 0.5;
                    if (gx == 0 && gy == 0) continue;

                    double nx = -gx * k, ny = -gy * k;
                    double nl = Math.Sqrt(nx * nx + ny * ny + 1);
                    // A flat surface gives exactly 0. A right-facing edge (n = (1,0,1)/√2) gives
                    // 0.047 - 0.5 = -0.453, so dark ≈ 0.906. A left-facing edge gives 0.66 - 0.5 =
                    // 0.16, so highlight = 0.32.
                    double shaded = (nx * lx + ny * ly + lz) / nl - lz;
                    if (shaded > 0)
                        highlight[i] = (float)Math.Min(1.0, shaded / (1.0 - lz));
                    else
                        dark[i] = (float)Math.Min(1.0, -shaded / lz);
                }

            return new Fields { Shadow = shadow, Highlight = highlight, Dark = dark };
        }

        /// <summary>
        /// Blends one region's fields into the pixels inside area, row by row, with a pixel-exact
        /// inside test from the region.
        /// </summary>
        private static void Composite(BitmapData data, Rectangle area, ShadowRegion region,
            Fields f, double scale, int lw, int lh, ShadowOptions opt)
        {
            // Buffers span only the area, so FillRow is asked for this slice with offset
            // area.Left.
            var row = new byte[area.Width * 3];
            var inside = new bool[area.Width];
            for (int y = area.Top; y < area.Bottom; y++)
            {
                IntPtr ptr = data.Scan0 + y * data.Stride + area.Left * 3;
                Marshal.Copy(ptr, row, 0, row.Length);
                region.FillRow(y, area.Left, inside);
                // Pixel centers map to grid coordinates as (p + 0.5)·scale - 0.5, so grid and
                // pixel centers line up.
                double gy = (y + 0.5) * scale - 0.5;
                bool dirty = false;

                for (int i = 0; i < area.Width; i++)
                {
                    double gx = (area.Left + i + 0.5) * scale - 0.5;
                    int o = i * 3;

                    // Pixels inside the region only receive bevel, and pixels outside only receive
                    // shadow. The shadow still darkens other regions' pixels that lie outside this
                    // one.
                    if (inside[i])
                    {
                        // 光边：向白提亮；暗边：压暗。
                        double hl = Sample(f.Highlight, lw, lh, gx, gy) * opt.HighlightOpacity;
                        double bs = Sample(f.Dark, lw, lh, gx, gy) * opt.BevelShadowOpacity;
                        if (hl <= 0.002 && bs <= 0.002) continue;
                        for (int c = 0; c < 3; c++)
                        {
                            double v = row[o + c];
                            // Highlight lerps toward white, then the dark edge multiplies. For
                            // example, v = 100 with hl 0.3 and bs 0 gives 146.5, stored as 147.
                            v += (255 - v) * hl;
                            v *= 1.0 - bs;
                            row[o + c] = ClampByte(v);
                        }
                        dirty = true;
                    }
                    else
                    {
                        double sh = Sample(f.Shadow, lw, lh, gx, gy) * opt.ShadowOpacity;
                        if (sh <= 0.002) continue;
                        // A shadow of 0.5 halves every channel.
                        double k = 1.0 - sh;
                        for (int c = 0; c < 3; c++)
                            row[o + c] = ClampByte(row[o + c] * k);
                        dirty = true;
                    }
                }

                if (dirty) Marshal.Copy(row, 0, ptr, row.Length);
            }
        }

        // ---------------------------------------------------------------
        // 区域表示：全部按像素求值（多边形扫描线 / 白底掩码），
        // 保证蒙版与阴影分界没有亚像素偏差。
        // ---------------------------------------------------------------
        private sealed class ShadowRegion
        {
            /// <summary>
            /// Full-resolution pixel rectangle with exclusive right and bottom edges, clamped to
            /// the image for polygon regions.
            /// </summary>
            public Rectangle Bounds;
            public double Area;
            public float[] LowMask = Array.Empty<float>(); // 覆盖率（边缘 AA）

            /// <summary>
            /// Exactly one of poly and fullMask is set, by FromPolygon or FromMask respectively;
            /// FillRow picks its path by which one is non-null.
            /// </summary>
            private PointF[] poly;
            /// <summary>
            /// Reused list, cleared at the start of each polygon FillRow.
            /// </summary>
            private readonly List<float> crossings = new List<float>();
            private byte[] fullMask;
            private int fullWidth;

            /// <summary>
            /// Right and bottom use ceiling plus one: x from 10.2 to 50.7 gives Left 10 and Right
            /// 52.
            /// </summary>
            public static ShadowRegion FromPolygon(PointF[] poly, int width, int height, double scale, int lw, int lh)
            {
                float minX = poly.Min(p => p.X), minY = poly.Min(p => p.Y);
                float maxX = poly.Max(p => p.X), maxY = poly.Max(p => p.Y);
                var bounds = Rectangle.FromLTRB(
                    Math.Max(0, (int)Math.Floor(minX)), Math.Max(0, (int)Math.Floor(minY)),
                    Math.Min(width, (int)Math.Ceiling(maxX) + 1), Math.Min(height, (int)Math.Ceiling(maxY) + 1));

                // The scaled polygon is drawn anti-aliased in white on black, then the green byte
                // (index 1 in BGRA order) divided by 255 gives per-cell coverage. Alternate fill
                // gives even-odd holes, the same rule FillRow applies.
                var mask = new float[lw * lh];
                using (var low = new Bitmap(lw, lh, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(low))
                    {
                        // 黑底白填：G 通道即覆盖率
                        g.Clear(System.Drawing.Color.Black);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        var pp = poly.Select(p => new PointF((float)(p.X * scale), (float)(p.Y * scale))).ToArray();
                        g.FillPolygon(Brushes.White, pp, FillMode.Alternate);
                    }
                    var d = low.LockBits(new Rectangle(0, 0, lw, lh), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    var buf = new byte[lw * 4];
                    for (int y = 0; y < lh; y++)
                    {
                        Marshal.Copy(d.Scan0 + y * d.Stride, buf, 0, buf.Length);
                        for (int x = 0; x < lw; x++) mask[y * lw + x] = buf[x * 4 + 1] / 255f;
                    }
                    low.UnlockBits(d);
                }

                return new ShadowRegion { Bounds = bounds, Area = Math.Abs(SignedArea(poly)), LowMask = mask, poly = poly };
            }

            // 自动识别：白底前提下，与图边连通的白即背景，其余为形体。
            public static ShadowRegion FromMask(byte[] mask, int width, int height, double scale, int lw, int lh)
            {
                // Extremes start inverted so an all-zero mask leaves maxX at -1 and produces
                // Rectangle.Empty.
                int minX = width, minY = height, maxX = -1, maxY = -1;
                long area = 0;
                var mask2 = new float[lw * lh];
                var cover = new int[lw * lh];
                for (int y = 0; y < height; y++)
                {
                    int my = Math.Min(lh - 1, (int)(y * scale));
                    for (int x = 0; x < width; x++)
                    {
                        // Box downsampling: at scale 0.5 each cell collects four pixels, and three
                        // foreground pixels give coverage 0.75.
                        int mi = my * lw + Math.Min(lw - 1, (int)(x * scale));
                        cover[mi]++;
                        if (mask[y * width + x] == 0) continue;
                        mask2[mi] += 1f;
                        area++;
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                    }
                }
                for (int i = 0; i < mask2.Length; i++)
                    if (cover[i] > 0) mask2[i] /= cover[i];
                // fullMask is kept so FillRow reads exact per-pixel membership instead of the
                // coarse grid.
                return new ShadowRegion
                {
                    Bounds = maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1),
                    Area = area,
                    LowMask = mask2,
                    fullMask = mask,
                    fullWidth = width,
                };
            }

            /// <summary>
            /// Sets inside[i] for pixel x0 + i of row y; the buffer length defines the span.
            /// </summary>
            public void FillRow(int y, int x0, bool[] inside)
            {
                Array.Clear(inside, 0, inside.Length);
                // Reads the mask row directly, which needs x0 + inside.Length to stay within
                // fullWidth.
                if (fullMask != null)
                {
                    int off = y * fullWidth + x0;
                    for (int i = 0; i < inside.Length; i++) inside[i] = fullMask[off + i] != 0;
                    return;
                }
                var p = poly;
                // Scans through pixel centers. The half-open test (yi <= sy) != (yj <= sy) counts
                // a vertex on the line once and never divides by zero on horizontal edges.
                double sy = y + 0.5;
                crossings.Clear();
                for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                {
                    double yi = p[i].Y, yj = p[j].Y;
                    if ((yi <= sy) != (yj <= sy))
                    {
                        double t = (sy - yi) / (yj - yi);
                        crossings.Add((float)(p[i].X + t * (p[j].X - p[i].X)));
                    }
                }
                if (crossings.Count < 2) return;
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // A pixel is inside when its center lies in [c0, c1). Crossings 10.3 and 20.5
                    // give a = 10 and b = 20, which fills pixels 10 to 19.
                    int a = (int)Math.Ceiling(crossings[i] - 0.5) - x0;
                    int b = (int)Math.Ceiling(crossings[i + 1] - 0.5) - x0;
                    a = Math.Max(0, a); b = Math.Min(inside.Length, b);
                    for (int x = a; x < b; x++) inside[x] = true;
                }
            }
        }

        // ---------------------------------------------------------------
        // 几何小工具
        // ---------------------------------------------------------------
        /// <summary>
        /// 三次盒式模糊（可分离实现），近似高斯。
        /// </summary>
        public static void BoxBlur3(float[] a, int w, int h, int r)
        {
            // Each of the three passes blurs horizontally into tmp, then vertically back into a,
            // so the result ends up in place.
            var tmp = new float[a.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                BoxBlurH(a, tmp, w, h, r);
                BoxBlurV(tmp, a, w, h, r);
            }
        }

        private static void BoxBlurH(float[] src, float[] dst, int w, int h, int r)
        {
            // Running-sum box filter: each output is the mean of 2r+1 neighbors, with indices
            // clamped so edge values repeat. The cost per row does not depend on r.
            double iarr = 1.0 / (2 * r + 1);
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                double acc = 0;
                for (int x = -r; x <= r; x++)
                    acc += src[row + Math.Max(0, Math.Min(w - 1, x))];
                for (int x = 0; x < w; x++)
                {
                    dst[row + x] = (float)(acc * iarr);
                    acc += src[row + Math.Min(w - 1, x + r + 1)] - src[row + Math.Max(0, x - r)];
                }
            }
        }

        private static void BoxBlurV(float[] src, float[] dst, int w, int h, int r)
        {
            // Same running-sum filter down each column, with the edge row repeated.
            double iarr = 1.0 / (2 * r + 1);
            for (int x = 0; x < w; x++)
            {
                double acc = 0;
                for (int y = -r; y <= r; y++)
                    acc += src[Math.Max(0, Math.Min(h - 1, y)) * w + x];
                for (int y = 0; y < h; y++)
                {
                    dst[y * w + x] = (float)(acc * iarr);
                    acc += src[Math.Min(h - 1, y + r + 1) * w + x] - src[Math.Max(0, y - r) * w + x];
                }
            }
        }

        /// <summary>
        /// Bilinear lookup with coordinates clamped to the grid. For example, x = 2.25 returns
        /// 0.75·f[2] + 0.25·f[3] along that row.
        /// </summary>
        private static double Sample(float[] field, int w, int h, double x, double y)
        {
            if (x < 0) x = 0; if (y < 0) y = 0;
            if (x > w - 1) x = w - 1; if (y > h - 1) y = h - 1;
            int x0 = (int)x, y0 = (int)y;
            int x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
            double fx = x - x0, fy = y - y0;
            double v0 = field[y0 * w + x0] + (field[y0 * w + x1] - field[y0 * w + x0]) * fx;
            double v1 = field[y1 * w + x0] + (field[y1 * w + x1] - field[y1 * w + x0]) * fx;
            return v0 + (v1 - v0) * fy;
        }

        private static byte ClampByte(double v)
        {
            // Rounds half up after clamping: 146.5 becomes 147.
            if (v <= 0) return 0;
            if (v >= 255) return 255;
            return (byte)(v + 0.5);
        }

        private static List<ShadowRegion> Dedupe(List<ShadowRegion> regions)
        {
            // 只去边界框几乎完全重合且面积相近的区（描边与填充面的重绘）。
            var kept = new List<ShadowRegion>();
            // Larger areas are kept first, so a smaller near-copy is dropped. For a kept box 1000
            // px wide the tolerance is max(2, 5) = 5 px per edge, and area must match within 2% of
            // the kept area.
            foreach (var r in regions.OrderByDescending(r => r.Area))
            {
                if (kept.Any(k =>
                {
                    double tol = Math.Max(2, Math.Max(k.Bounds.Width, k.Bounds.Height) * 0.005);
                    return Math.Abs(k.Bounds.Left - r.Bounds.Left) <= tol &&
                           Math.Abs(k.Bounds.Top - r.Bounds.Top) <= tol &&
                           Math.Abs(k.Bounds.Right - r.Bounds.Right) <= tol &&
                           Math.Abs(k.Bounds.Bottom - r.Bounds.Bottom) <= tol &&
                           Math.Abs(k.Area - r.Area) <= k.Area * 0.02;
                })) continue;
                kept.Add(r);
            }
            return kept;
        }

        private static byte[] ForegroundFromWhiteBackground(BitmapData data, int width, int height)
        {
            // 与图边连通的近白像素为背景，其余为前景。
            var white = new byte[width * height];
            var row = new byte[width * 3];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < width; x++)
                {
                    int o = x * 3;
                    if (row[o] >= 250 && row[o + 1] >= 250 && row[o + 2] >= 250)
                        white[y * width + x] = 1; // 近白
                }
            }

            var stack = new Stack<int>();
            // 从图边的白像素开始泛洪，标记为背景（2）。
            for (int x = 0; x < width; x++) { Seed(x, 0); Seed(x, height - 1); }
            // Every border pixel is a seed, so white touching any edge starts the fill.
            for (int y = 0; y < height; y++) { Seed(0, y); Seed(width - 1, y); }
            // A pixel is marked 2 before it is pushed, so each pixel enters the stack at most
            // once; the fill is 4-connected.
            void Seed(int x, int y)
            {
                int i = y * width + x;
                if (white[i] == 1) { white[i] = 2; stack.Push(i); }
            }
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                int x = i % width, y = i / width;
                if (x > 0) Seed(x - 1, y);
                if (x < width - 1) Seed(x + 1, y);
                if (y > 0) Seed(x, y - 1);
                if (y < height - 1) Seed(x, y + 1);
            }
            // 1 = 形体, 0 = 背景
            bool found = false;
            // Everything not reached by the fill is foreground, including white areas enclosed by
            // a closed outline. Null is returned when there is no foreground.
            for (int i = 0; i < white.Length; i++)
            {
                bool fg = white[i] != 2;
                white[i] = (byte)(fg ? 1 : 0);
                found |= fg;
            }
            return found ? white : null;
        }

        private static Bitmap CopyTo24bpp(Bitmap source)
        {
            int width = source.Width, height = source.Height;
            var dest = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            // The copy proceeds in 512-row strips: 1300 rows become strips of 512, 512 and 276.
            // LockBits in 24bpp converts the source pixel format on read, and any alpha is not
            // carried into the destination.
            const int stripH = 512;
            byte[] stripRow = new byte[0];
            for (int y0 = 0; y0 < height; y0 += stripH)
            {
                int sh = Math.Min(stripH, height - y0);
                var rect = new Rectangle(0, y0, width, sh);
                var sd = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var dd = dest.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                int rowBytes = width * 3;
                // The row length is constant, so the buffer is allocated on the first strip only.
                if (stripRow.Length != rowBytes) stripRow = new byte[rowBytes];
                for (int y = 0; y < sh; y++)
                {
                    Marshal.Copy(sd.Scan0 + y * sd.Stride, stripRow, 0, rowBytes);
                    Marshal.Copy(stripRow, 0, dd.Scan0 + y * dd.Stride, rowBytes);
                }
                dest.UnlockBits(dd);
                source.UnlockBits(sd);
            }
            return dest;
        }

        /// <summary>
        /// Polygons are separated by '|', points by ';', and coordinates written as "x,y" in
        /// invariant culture. Unparsable pairs and extra components are skipped, and polygons left
        /// with fewer than three points are dropped, so "0,0;10,0;10,5|bad" yields one triangle.
        /// </summary>
        internal static List<PointF[]> ParsePolygons(string text)
        {
            var list = new List<PointF[]>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (var one in text.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var points = new List<PointF>();
                foreach (var pair in one.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split(',');
                    if (parts.Length < 2) continue;
                    if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double y))
                        points.Add(new PointF((float)x, (float)y));
                }
                if (points.Count >= 3) list.Add(points.ToArray());
            }
            return list;
        }

        /// <summary>
        /// Expects "x1,y1,x2,y2"; null is treated as empty, extra parts are ignored, and zero width
        /// or height returns false.
        /// </summary>
        internal static bool TryParseWindow(string text, out double[] win)
        {
            win = new double[4];
            var parts = (text ?? string.Empty).Split(',');
            if (parts.Length < 4) return false;
            for (int i = 0; i < 4; i++)
                if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out win[i]))
                    return false;
            return Math.Abs(win[2] - win[0]) > 1e-9 && Math.Abs(win[3] - win[1]) > 1e-9;
        }

        /// <summary>CAD 坐标 → 图像像素坐标的等比映射（图像中心对齐）。</summary>
        public static List<PointF[]> MapToPixels(IList<PointF[]> cadPolys,
            double[] win, int width, int height)
        {
            // Uniform fit centered in the image with y flipped. Window 0,0,100,50 on 400x300 gives
            // sc = 4, ox = 0, oy = 50, so (0,0) maps to (0,250) and (100,50) to (400,50).
            double x1 = Math.Min(win[0], win[2]), x2 = Math.Max(win[0], win[2]);
            double y1 = Math.Min(win[1], win[3]), y2 = Math.Max(win[1], win[3]);
            double sc = Math.Min(width / (x2 - x1), height / (y2 - y1));
            double ox = (width - (x2 - x1) * sc) / 2.0;
            double oy = (height - (y2 - y1) * sc) / 2.0;
            return cadPolys.Select(poly => poly.Select(p => new PointF(
                (float)(ox + (p.X - x1) * sc), (float)(oy + (y2 - p.Y) * sc))).ToArray()).ToList();
        }

        /// <summary>
        /// Shoelace formula; the sign follows winding, so callers use the absolute value. The
        /// square (0,0),(4,0),(4,4),(0,4) gives 16.
        /// </summary>
        private static double SignedArea(PointF[] p)
        {
            double s = 0;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                s += (double)p[j].X * p[i].Y - (double)p[i].X * p[j].Y;
            return s / 2.0;
        }

        public sealed class ShadowOptions
        {
            // 各项距离按参考长度的比例给出
            public double ShadowDistance;   // 落影偏移
            public double ShadowBlur;       // 落影模糊
            public double ShadowOpacity;    // 落影最深透明度
            public double BevelSize;        // 光边/暗边宽度
            public double HighlightOpacity; // 光边透明度
            public double BevelShadowOpacity; // 暗边透明度
            public double InkDistance;      // 墨线阴影偏移（按栅格较长边）
            public double InkBlur;          // 墨线阴影半径（按栅格较长边）
            public double InkOpacity;       // 墨线阴影最大压暗

            /// <summary>
            /// Level is clamped to 0..2, so -1 acts as 0 and 5 acts as 2; every parameter grows
            /// with the level.
            /// </summary>
            public static ShadowOptions ForLevel(int level)
            {
                level = Math.Max(0, Math.Min(2, level));
                return new ShadowOptions
                {
                    ShadowDistance = new[] { .006, .010, .015 }[level],
                    ShadowBlur = new[] { .006, .009, .013 }[level],
                    ShadowOpacity = new[] { .35, .50, .65 }[level],
                    BevelSize = new[] { .007, .010, .014 }[level],
                    HighlightOpacity = new[] { .45, .60, .75 }[level],
                    BevelShadowOpacity = new[] { .35, .50, .62 }[level],
                    InkDistance = new[] { .002, .003, .0045 }[level],
                    InkBlur = new[] { .0015, .0025, .0035 }[level],
                    InkOpacity = new[] { .45, .60, .75 }[level],
                };
            }
        }
    }
}
