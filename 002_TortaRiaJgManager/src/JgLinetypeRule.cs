/*
 * Holds linetype definitions as dash sequences and draws a one-line preview of them into a
 * rectangle. Each JgDash has a signed length: positive draws a stroke, negative leaves a gap, and
 * zero draws a dot. A dash may also place text or a shape marker just after its end. Draw converts
 * pattern units to pixels, then repeats the pattern from left to right until the right edge. It
 * returns false without drawing when the pattern cannot be previewed usefully, so the caller can
 * tell nothing was painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace TortaRia.JgManager
{
    /// <summary>从 AutoCAD 读取的线型定义。</summary>
    public sealed class JgDash
    {
        public string Text { get; set; } = string.Empty;
        public double Length { get; set; }
        public bool HasShape { get; set; }
        public double Scale { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double Rotation { get; set; }
    }

    public sealed class JgLinetypeInfo
    {
        public JgLinetypeInfo(string name, IReadOnlyList<JgDash> dashes, string description)
        {
            Name = name;
            Dashes = dashes;
            Description = description;
        }

        /// <summary>
        /// Builds plain dashes from bare lengths, with no text or shape.
        /// </summary>
        public JgLinetypeInfo(string name, double[] lengths, string description)
            : this(name, lengths.Select(l => new JgDash { Length = l }).ToList(), description)
        {
        }

        public string Name { get; }
        public IReadOnlyList<JgDash> Dashes { get; }
        public string Description { get; }
        public bool HasText => Dashes.Any(d => d.Text.Length > 0);
    }

    /// <summary>按 AutoCAD 线型规则绘制缩略图。</summary>
    public static class JgLinetypePreview
    {
        public static bool Draw(Graphics g, Rectangle bounds, JgLinetypeInfo info, Color color, Font font)
        {
            float y = bounds.Top + bounds.Height / 2f;
            float left = bounds.Left + 2;
            float right = bounds.Right - 2;
            var dashes = info.Dashes;
            double total = dashes.Sum(d => Math.Abs(d.Length));
            // Returns false when the area is under 8 px wide, when the pattern is empty or has
            // zero total length, or when every dash is a gap.
            if (right - left < 8 || dashes.Count == 0 || total <= 1e-9 || !dashes.Any(d => d.Length >= 0))
                return false;

            double drawn = dashes.Where(d => d.Length > 0).Sum(d => d.Length);
            // Text-free patterns that use shapes, or whose strokes cover under 5% of the length,
            // are refused when a description exists. For example, strokes of 0.1 in a total of 4
            // (2.5%) with description "x" return false. With a blank description the pattern is
            // still drawn.
            if (!info.HasText && (dashes.Any(d => d.HasShape) || drawn < total * 0.05))
            {
                if (info.Description.Trim().Length > 0) return false;
            }

            // With text, pixels per unit make the largest text scale at most 11 px or 60% of the
            // height. For example, scale 2.5 in a 20 px box gives min(11, 12) / 2.5 = 4.4. Without
            // text, one repetition spans total×30 px, clamped between 14 px and 60% of the width.
            // For example, total 1 in a 100 px box gives min(30, 57.6) / 1 = 30.
            double maxScale = dashes.Where(d => d.Text.Length > 0).Select(d => d.Scale).DefaultIfEmpty(0).Max();
            double px = maxScale > 1e-9
                ? Math.Min(11, bounds.Height * 0.6) / maxScale
                : Math.Min(Math.Max(total * 30, 14), (right - left) * 0.6) / total;
            // The caller's smoothing mode and clip are saved so they can be restored after drawing
            // inside the clipped bounds.
            SmoothingMode oldSmoothing = g.SmoothingMode;
            Region oldClip = g.Clip;
            g.SetClip(bounds);
            g.SmoothingMode = SmoothingMode.None;

            using (var pen = new Pen(color, 2))
            using (var brush = new SolidBrush(color))
            using (var font2 = maxScale > 1e-9
                ? new Font(font.FontFamily, (float)Math.Max(6, maxScale * px), FontStyle.Regular, GraphicsUnit.Pixel)
                : null)
            {
                double x = left;
                int guard = 0;
                // Each dash advances x by at least 1 px. The guard also stops after 500 full
                // repetitions of the pattern.
                while (x < right && guard++ < 500)
                {
                    foreach (var d in dashes)
                    {
                        double size;
                        if (d.Length > 1e-9)
                        {
                            // Strokes are at least 4 px long and are cut off at the right edge.
                            size = Math.Max(d.Length * px, 4);
                            g.DrawLine(pen, (float)x, y, (float)Math.Min(x + size, right), y);
                        }
                        else if (d.Length < -1e-9)
                        {
                            // Gaps are at least 3 px, or at least 1 px when a text font is in use.
                            size = Math.Max(-d.Length * px, font2 != null ? 1 : 3);
                        }
                        else
                        {
                            g.FillRectangle(brush, (float)x, y - 1, 2, 2);
                            size = 2;
                        }

                        double copyStart = x + size;
                        bool textDrawn = false;
                        if (d.Text.Length > 0 && font2 != null)
                        {
                            // Screen y grows downward, so the offset is subtracted. Adding half
                            // the text scale and centring vertically puts the text's middle at
                            // that height.
                            float tx = (float)(copyStart + d.OffsetX * px);
                            float ty = (float)(y - (d.OffsetY + d.Scale / 2) * px);
                            using (var format = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center })
                                g.DrawString(d.Text, font2, brush, new PointF(tx, ty), format);
                            textDrawn = true;
                        }
                        // A shape without drawn text becomes a 4×4 square centred on the dash's
                        // end.
                        if (!textDrawn && d.HasShape)
                            g.FillRectangle(brush, (float)copyStart - 2, y - 2, 4, 4);
                        x = copyStart;
                        // Stops partway through the pattern once the right edge is reached, which
                        // also ends the outer loop.
                        if (x >= right) break;
                    }
                }
                g.SmoothingMode = oldSmoothing;
                g.Clip = oldClip;
                return true;
            }
        }
    }
}
