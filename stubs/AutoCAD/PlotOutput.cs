// Stand-in for AutoCAD: what its plot engine draws. A page holds the strokes (lines, arcs, circles,
// polylines with bulges, block contents) and the texts (glyph outlines) of the entities in the plot
// window, on layers that plot, in black on white, scaled and turned onto the media as the plot
// settings say; it is written as a PNG (raster devices) or as PDF pages (PDF and printers).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadHost
{
    /// <summary>A text to draw: lines of text laid along a baseline direction, aligned about an anchor.</summary>
    internal sealed class PlotText
    {
        internal string[] Lines;
        internal double Height;
        internal Point3d Anchor;
        /// <summary>One text unit along the baseline, and up, in world coordinates.</summary>
        internal Vector3d Along;
        internal Vector3d Up;
        /// <summary>0 left, 0.5 centre, 1 right: where the anchor lies across each line.</summary>
        internal double AlignX;
        /// <summary>The first line's baseline above the anchor, in text units.</summary>
        internal double FirstBaseline;

        internal const double LineSpacing = 1.667;

        internal Point3d At(double x, double y) => Anchor + Along * x + Up * y;

        /// <summary>The text's box as the stand-in estimates it (a character 0.8 of the height wide), in world coordinates.</summary>
        internal IEnumerable<Point3d> Corners
        {
            get
            {
                double width = Height * 0.8 * Lines.Max(l => l.Length);
                double left = -AlignX * width;
                double bottom = FirstBaseline - (Lines.Length - 1) * LineSpacing * Height;
                double top = FirstBaseline + Height;
                return new[] { At(left, bottom), At(left + width, bottom), At(left + width, top), At(left, top) };
            }
        }
    }

    internal static class PlotDrawing
    {
        /// <summary>
        /// Goes through the entities (into block definitions, carried by each reference's transform),
        /// handing each curve over as a stroke of world points and each text as a PlotText, with the
        /// layer it is drawn on (an entity on layer 0 in a block takes the reference's layer).
        /// Unbounded lines (XLINE, RAY) draw nothing.
        /// </summary>
        internal static void Walk(IEnumerable<Entity> entities, Matrix3d transform, LayerTableRecord outerLayer,
            Action<Point3d[], LayerTableRecord> stroke, Action<PlotText, LayerTableRecord> text)
        {
            foreach (Entity entity in entities)
            {
                var layer = entity.Database?.Lookup(entity.LayerId) as LayerTableRecord;
                if (outerLayer != null && (layer == null || layer.Name == "0")) layer = outerLayer;
                switch (entity)
                {
                    case BlockReference reference:
                        Walk(reference.DefinitionEntities(), transform * reference.BlockTransform, layer, stroke, text);
                        break;
                    case Autodesk.AutoCAD.DatabaseServices.Region region:
                        var curves = new DBObjectCollection();
                        region.Explode(curves);
                        Walk(curves.Items.OfType<Entity>(), transform, layer, stroke, text);
                        break;
                    case DBText single:
                        if (single.TextString.Length > 0) text(Transform(SingleLine(single), transform), layer);
                        break;
                    case MText paragraph:
                        if (paragraph.Text.Length > 0) text(Transform(Paragraph(paragraph), transform), layer);
                        break;
                    case Curve curve:
                        Point3d[] points = Sample(curve);
                        if (points.Length > 1) stroke(points.Select(p => p.TransformBy(transform)).ToArray(), layer);
                        break;
                }
            }
        }

        /// <summary>Points along a curve: a line's ends, 24 a bulged polyline segment, 96 a full turn of an arc.</summary>
        private static Point3d[] Sample(Curve curve)
        {
            double start = curve.StartParam, end = curve.EndParam;
            if (double.IsInfinity(start) || double.IsInfinity(end)) return new Point3d[0];
            if (curve is Line line) return new[] { line.StartPoint, line.EndPoint };
            var points = new List<Point3d> { curve.GetPointAtParameter(start) };
            if (curve is Polyline polyline)
            {
                for (int segment = 0; segment < (int)Math.Round(end); segment++)
                {
                    int steps = polyline.GetBulgeAt(segment) == 0 ? 1 : 24;
                    for (int k = 1; k <= steps; k++) points.Add(curve.GetPointAtParameter(segment + (double)k / steps));
                }
                return points.ToArray();
            }
            int count = curve is Circle || curve is Arc || curve is Ellipse
                ? Math.Max(8, (int)Math.Ceiling((end - start) / (2 * Math.PI) * 96))
                : Math.Min(4096, Math.Max(1, (int)Math.Ceiling(end - start)) * 16);
            for (int k = 1; k <= count; k++) points.Add(curve.GetPointAtParameter(start + (end - start) * k / count));
            return points.ToArray();
        }

        /// <summary>A TEXT: at its position when left and on the baseline, else about its alignment point.</summary>
        private static PlotText SingleLine(DBText single)
        {
            bool fromPosition = single.HorizontalMode == TextHorizontalMode.TextLeft && single.VerticalMode == TextVerticalMode.TextBase;
            double alignX = single.HorizontalMode == TextHorizontalMode.TextRight ? 1
                : single.HorizontalMode == TextHorizontalMode.TextLeft ? 0 : 0.5;
            double baseline = single.HorizontalMode == TextHorizontalMode.TextMid || single.VerticalMode == TextVerticalMode.TextVerticalMid ? -0.5
                : single.VerticalMode == TextVerticalMode.TextTop ? -1 : 0;
            return new PlotText
            {
                Lines = new[] { single.TextString },
                Height = single.Height,
                Anchor = fromPosition ? single.Position : single.AlignmentPoint,
                Along = new Vector3d(Math.Cos(single.Rotation), Math.Sin(single.Rotation), 0) * single.WidthFactor,
                Up = new Vector3d(-Math.Sin(single.Rotation), Math.Cos(single.Rotation), 0),
                AlignX = alignX,
                FirstBaseline = baseline * single.Height,
            };
        }

        /// <summary>An MTEXT: its lines from the top of its box, placed about the location by the attachment.</summary>
        private static PlotText Paragraph(MText paragraph)
        {
            string[] lines = paragraph.Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            int column = ((int)paragraph.Attachment - 1) % 3, row = ((int)paragraph.Attachment - 1) / 3;
            double height = paragraph.TextHeight * (PlotText.LineSpacing * (lines.Length - 1) + 1);
            Vector3d along = paragraph.Direction.GetNormal();
            return new PlotText
            {
                Lines = lines,
                Height = paragraph.TextHeight,
                Anchor = paragraph.Location,
                Along = along,
                Up = paragraph.Normal.CrossProduct(along).GetNormal(),
                AlignX = column / 2.0,
                FirstBaseline = height * row / 2.0 - paragraph.TextHeight,
            };
        }

        private static PlotText Transform(PlotText text, Matrix3d transform)
        {
            text.Anchor = text.Anchor.TransformBy(transform);
            text.Along = text.Along.TransformBy(transform);
            text.Up = text.Up.TransformBy(transform);
            return text;
        }
    }

    /// <summary>A filled outline: points and their GDI+ path types (start, line, Bézier, close).</summary>
    internal sealed class PlotFill
    {
        internal PointF[] Points;
        internal byte[] Types;
    }

    /// <summary>One plotted page: strokes and fills in media units (y up), inside a clip box.</summary>
    internal sealed class PlotPage
    {
        internal double Width;
        internal double Height;
        internal RectangleF Clip;
        internal readonly List<PointF[]> Strokes = new List<PointF[]>();
        internal readonly List<PlotFill> Fills = new List<PlotFill>();

        /// <summary>
        /// Lays the plot window onto the media: turned by the plot rotation (counter-clockwise),
        /// scaled to fit (else 1 media unit a drawing unit), centred when asked, else from the lower
        /// left. The window is taken in the plan view of the world, which the command line shows;
        /// the Display plot type plots the drawing's extents.
        /// </summary>
        internal static PlotPage Compose(Database database, PlotSettings settings)
        {
            PlotMedia media = PlotDevice.Find(settings.PlotConfigurationName).FindMedia(settings.CanonicalMediaName);
            var page = new PlotPage { Width = media.Width, Height = media.Height };
            List<Entity> entities = database.ModelSpaceEntities().ToList();
            Extents2d window = settings.PlotType == PlotType.Window ? settings.PlotWindowArea : DrawingExtents(entities);
            double windowWidth = window.MaxPoint.X - window.MinPoint.X, windowHeight = window.MaxPoint.Y - window.MinPoint.Y;
            if (windowWidth <= 0 || windowHeight <= 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput, "eInvalidInput: the plot area is empty");
            int quarterTurns = (int)settings.PlotRotation;
            double availableWidth = quarterTurns % 2 == 0 ? media.Width : media.Height;
            double availableHeight = quarterTurns % 2 == 0 ? media.Height : media.Width;
            double scale = settings.StdScaleType == StdScaleType.ScaleToFit || !settings.UseStandardScale
                ? Math.Min(availableWidth / windowWidth, availableHeight / windowHeight)
                : 1;
            double offsetX = settings.PlotCentered ? (availableWidth - windowWidth * scale) / 2 : 0;
            double offsetY = settings.PlotCentered ? (availableHeight - windowHeight * scale) / 2 : 0;

            PointF ToMedia(Point3d p)
            {
                double x = (p.X - window.MinPoint.X) * scale + offsetX, y = (p.Y - window.MinPoint.Y) * scale + offsetY;
                switch (quarterTurns)
                {
                    case 1: return new PointF((float)(media.Width - y), (float)x);
                    case 2: return new PointF((float)(media.Width - x), (float)(media.Height - y));
                    case 3: return new PointF((float)y, (float)(media.Height - x));
                    default: return new PointF((float)x, (float)y);
                }
            }

            PointF corner1 = ToMedia(new Point3d(window.MinPoint.X, window.MinPoint.Y, 0));
            PointF corner2 = ToMedia(new Point3d(window.MaxPoint.X, window.MaxPoint.Y, 0));
            page.Clip = RectangleF.FromLTRB(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), Math.Max(corner1.X, corner2.X), Math.Max(corner1.Y, corner2.Y));

            // What lies wholly outside the window is left out; what crosses its edge is clipped.
            PlotDrawing.Walk(entities, Matrix3d.Identity, null,
                (stroke, layer) =>
                {
                    PointF[] points = stroke.Select(ToMedia).ToArray();
                    if (Plots(layer) && page.Shows(points)) page.Strokes.Add(points);
                },
                (text, layer) => { if (Plots(layer)) page.Fills.AddRange(Glyphs(text, ToMedia).Where(f => page.Shows(f.Points))); });
            return page;
        }

        private bool Shows(PointF[] points) =>
            points.Max(p => p.X) >= Clip.Left && points.Min(p => p.X) <= Clip.Right && points.Max(p => p.Y) >= Clip.Top && points.Min(p => p.Y) <= Clip.Bottom;

        private static bool Plots(LayerTableRecord layer) => layer == null || (layer.IsPlottable && !layer.IsOff && !layer.IsFrozen);

        private static Extents2d DrawingExtents(IEnumerable<Entity> entities)
        {
            Extents3d extents = Extents3d.Empty;
            foreach (Entity entity in entities)
            {
                try
                {
                    extents.AddExtents(entity.GeometricExtents);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }
            }
            return new Extents2d(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
        }

        private const float GlyphEm = 100f;

        /// <summary>
        /// The outlines of a text's glyphs in a sans-serif face whose capitals are as tall as the
        /// text height, each line aligned by its own drawn width, carried onto the media.
        /// </summary>
        private static IEnumerable<PlotFill> Glyphs(PlotText text, Func<Point3d, PointF> toMedia)
        {
            FontFamily family = FontFamily.GenericSansSerif;
            float ascent = GlyphEm * family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular);
            double unit = text.Height / (GlyphEm * 0.72);
            for (int i = 0; i < text.Lines.Length; i++)
            {
                if (text.Lines[i].Length == 0) continue;
                using (var path = new GraphicsPath())
                {
                    path.AddString(text.Lines[i], family, (int)FontStyle.Regular, GlyphEm, new PointF(0, 0), StringFormat.GenericTypographic);
                    if (path.PointCount == 0) continue;
                    RectangleF bounds = path.GetBounds();
                    double shift = -text.AlignX * (bounds.Right * unit);
                    double baseline = text.FirstBaseline - i * PlotText.LineSpacing * text.Height;
                    yield return new PlotFill
                    {
                        Points = path.PathPoints.Select(p => toMedia(text.At(p.X * unit + shift, baseline + (ascent - p.Y) * unit))).ToArray(),
                        Types = path.PathTypes,
                    };
                }
            }
        }
    }

    internal static class PlotFiles
    {
        /// <summary>A PNG of the page's pixel size: white, the strokes one pixel wide and the texts filled, in black.</summary>
        internal static void WritePng(PlotPage page, string path)
        {
            int width = Math.Max(1, (int)Math.Round(page.Width)), height = Math.Max(1, (int)Math.Round(page.Height));
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 1))
            {
                graphics.Clear(Color.White);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                PointF Pixel(PointF p) => new PointF(p.X, height - p.Y);
                graphics.SetClip(RectangleF.FromLTRB(page.Clip.Left, height - page.Clip.Bottom, page.Clip.Right, height - page.Clip.Top));
                foreach (PointF[] stroke in page.Strokes) graphics.DrawLines(pen, stroke.Select(Pixel).ToArray());
                foreach (PlotFill fill in page.Fills)
                {
                    using (var outline = new GraphicsPath(fill.Points.Select(Pixel).ToArray(), fill.Types, FillMode.Alternate))
                    {
                        graphics.FillPath(Brushes.Black, outline);
                    }
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>A PDF with one page for each plotted page, each the media's size (mm), drawn in black.</summary>
        internal static void WritePdf(IList<PlotPage> pages, string path)
        {
            const double PointsPerMm = 72 / 25.4;
            var objects = new List<byte[]>();
            string kids = string.Join(" ", pages.Select((p, i) => (3 + 2 * i) + " 0 R"));
            objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(Ascii("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>"));
            for (int i = 0; i < pages.Count; i++)
            {
                PlotPage page = pages[i];
                var content = new StringBuilder();
                content.Append(Number(PointsPerMm)).Append(" 0 0 ").Append(Number(PointsPerMm)).Append(" 0 0 cm\n");
                content.Append(Number(page.Clip.Left)).Append(' ').Append(Number(page.Clip.Top)).Append(' ')
                    .Append(Number(page.Clip.Width)).Append(' ').Append(Number(page.Clip.Height)).Append(" re W n\n");
                content.Append("0 G 0 g 0.25 w 1 J 1 j\n");
                foreach (PointF[] stroke in page.Strokes)
                {
                    for (int k = 0; k < stroke.Length; k++) content.Append(Number(stroke[k].X)).Append(' ').Append(Number(stroke[k].Y)).Append(k == 0 ? " m\n" : " l\n");
                    content.Append("S\n");
                }
                foreach (PlotFill fill in page.Fills)
                {
                    for (int k = 0; k < fill.Points.Length; k++)
                    {
                        int type = fill.Types[k] & 0x07;
                        if (type == 3)
                        {
                            content.Append(Number(fill.Points[k].X)).Append(' ').Append(Number(fill.Points[k].Y)).Append(' ')
                                .Append(Number(fill.Points[k + 1].X)).Append(' ').Append(Number(fill.Points[k + 1].Y)).Append(' ')
                                .Append(Number(fill.Points[k + 2].X)).Append(' ').Append(Number(fill.Points[k + 2].Y)).Append(" c\n");
                            k += 2;
                        }
                        else content.Append(Number(fill.Points[k].X)).Append(' ').Append(Number(fill.Points[k].Y)).Append(type == 0 ? " m\n" : " l\n");
                        if ((fill.Types[k] & 0x80) != 0) content.Append("h\n");
                    }
                    content.Append("f*\n");
                }
                byte[] stream = Ascii(content.ToString());
                objects.Add(Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(page.Width * PointsPerMm) + " " + Number(page.Height * PointsPerMm) + "] /Contents " + (4 + 2 * i) + " 0 R /Resources << >> >>"));
                objects.Add(Ascii("<< /Length " + stream.Length + " >>\nstream\n").Concat(stream).Concat(Ascii("endstream")).ToArray());
            }

            using (var output = new MemoryStream())
            {
                void Put(byte[] bytes) => output.Write(bytes, 0, bytes.Length);
                Put(Ascii("%PDF-1.4\n"));
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Put(Ascii((i + 1) + " 0 obj\n"));
                    Put(objects[i]);
                    Put(Ascii("\nendobj\n"));
                }
                long xref = output.Position;
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) table.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Put(Ascii(table.ToString()));
                File.WriteAllBytes(path, output.ToArray());
            }
        }

        private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The stand-in's own folders beside acad.exe: Plotters (AutoCAD's printer configuration path,
    /// where it finds .pc3 files), Plot Styles (the style sheets it lists) and Spool (what a printer
    /// would get, as PDF files).
    /// </summary>
    internal static class StandInFolders
    {
        internal static string Plotters => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plotters");

        internal static string PlotStyles => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plot Styles");

        internal static IEnumerable<string> PlotStyleSheets() =>
            Directory.Exists(PlotStyles)
                ? Directory.GetFiles(PlotStyles).Select(Path.GetFileName)
                    .Where(n => n.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".stb", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                : Enumerable.Empty<string>();

        /// <summary>Spool/&lt;printer&gt;/&lt;drawing&gt;-NNN.pdf, the next number free.</summary>
        internal static string NextSpoolFile(string printer, string documentName)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spool", new string(printer.Select(c => invalid.Contains(c) ? '_' : c).ToArray()));
            Directory.CreateDirectory(folder);
            string stem = string.IsNullOrWhiteSpace(documentName) ? "plot" : Path.GetFileNameWithoutExtension(documentName);
            for (int number = 1; ; number++)
            {
                string path = Path.Combine(folder, stem + "-" + number.ToString("000", CultureInfo.InvariantCulture) + ".pdf");
                if (!File.Exists(path)) return path;
            }
        }
    }
}
