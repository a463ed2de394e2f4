// Stand-in for AutoCAD: the drawing commands of the command line that the jobs' inputs need
// (LINE, CIRCLE, ARC, PLINE, LIST), in their usual prompt order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        private Point3d lastPoint;

        /// <summary>"x,y[,z]", or "@dx,dy[,dz]" from the last point.</summary>
        internal bool TryParsePoint(string input, out Point3d point)
        {
            point = default(Point3d);
            bool relative = input.StartsWith("@", StringComparison.Ordinal);
            // Polar input such as "@10<45" fails here, though AutoCAD's command line accepts it.
            string[] parts = input.TrimStart('@').Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var values = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            }
            point = relative
                ? new Point3d(lastPoint.X + values[0], lastPoint.Y + values[1], lastPoint.Z + values[2])
                : new Point3d(values[0], values[1], values[2]);
            lastPoint = point;
            return true;
        }

        private Point3d AskPoint(string prompt)
        {
            while (true)
            {
                if (TryParsePoint(Ask(prompt), out Point3d point)) return point;
                Write("\nInvalid point.");
            }
        }

        private double AskDistance(string prompt)
        {
            while (true)
            {
                string input = Ask(prompt);
                if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0) return value;
                Write("\nRequires a positive number.");
            }
        }

        private ObjectId Append(Entity entity)
        {
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId id = space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                transaction.Commit();
                return id;
            }
        }

        private void DrawLine()
        {
            Point3d first = AskPoint("\nSpecify first point: ");
            Point3d previous = first;
            while (true)
            {
                string input = Ask("\nSpecify next point or [Close/Undo]: ");
                if (input.Length == 0) return;
                // U is offered in the prompt but not handled here, so it is reported as an invalid
                // point; AutoCAD's LINE removes the last segment instead.
                if (input.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    Append(new Line(previous, first));
                    return;
                }
                if (!TryParsePoint(input, out Point3d next))
                {
                    Write("\nInvalid point.");
                    continue;
                }
                Append(new Line(previous, next));
                previous = next;
            }
        }

        private void DrawCircle()
        {
            Point3d center = AskPoint("\nSpecify center point for circle: ");
            string input = Ask("\nSpecify radius of circle or [Diameter]: ");
            double radius = input.Equals("D", StringComparison.OrdinalIgnoreCase)
                ? AskDistance("\nSpecify diameter of circle: ") / 2
                : double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) && r > 0 ? r : AskDistance("\nSpecify radius of circle: ");
            Append(new Circle(center, Vector3d.ZAxis, radius));
        }

        private void DrawArc()
        {
            string input = Ask("\nSpecify start point of arc or [Center]: ");
            if (input.Equals("C", StringComparison.OrdinalIgnoreCase))
            {
                Point3d center = AskPoint("\nSpecify center point of arc: ");
                Point3d start = AskPoint("\nSpecify start point of arc: ");
                Point3d end = AskPoint("\nSpecify end point of arc: ");
                Append(new Arc(center, start.DistanceTo(center), Angle(center, start), Angle(center, end)));
                return;
            }
            if (!TryParsePoint(input, out Point3d p1)) p1 = AskPoint("\nSpecify start point of arc: ");
            Point3d p2 = AskPoint("\nSpecify second point of arc: ");
            Point3d p3 = AskPoint("\nSpecify end point of arc: ");
            // The circle through three points: its centre is where the chords' bisectors meet.
            double ax = p2.X - p1.X, ay = p2.Y - p1.Y, bx = p3.X - p1.X, by = p3.Y - p1.Y;
            double d = 2 * (ax * by - ay * bx);
            if (Math.Abs(d) < 1e-12)
            {
                Write("\nInvalid: the three points lie on a line.");
                return;
            }
            double cx = p1.X + (by * (ax * ax + ay * ay) - ay * (bx * bx + by * by)) / d;
            double cy = p1.Y + (ax * (bx * bx + by * by) - bx * (ax * ax + ay * ay)) / d;
            var c = new Point3d(cx, cy, p1.Z);
            // Counter-clockwise from p1 to p3 when p2 lies to the left of p1->p3's turn, else the other way.
            bool ccw = d > 0;
            Append(new Arc(c, c.DistanceTo(p1), Angle(c, ccw ? p1 : p3), Angle(c, ccw ? p3 : p1)));
        }

        private static double Angle(Point3d center, Point3d point)
        {
            double angle = Math.Atan2(point.Y - center.Y, point.X - center.X);
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        /// <summary>
        /// PLINE: points; A switches to arcs (a point gives a tangent arc, A then an included angle
        /// in degrees then a point gives that arc), L back to lines; C or CL closes.
        /// </summary>
        private void DrawPolyline()
        {
            var points = new List<Point2d>();
            var bulges = new List<double>();
            Point3d start = AskPoint("\nSpecify start point: ");
            points.Add(new Point2d(start.X, start.Y));
            bulges.Add(0);
            bool arcs = false;
            bool closed = false;
            while (true)
            {
                string input = Ask(arcs
                    ? "\nSpecify endpoint of arc or [Angle/CLose/Line/Undo]: "
                    : "\nSpecify next point or [Arc/Close/Undo]: ");
                string word = input.ToUpperInvariant();
                if (input.Length == 0) break;
                if (word == "U")
                {
                    if (points.Count > 1)
                    {
                        points.RemoveAt(points.Count - 1);
                        bulges.RemoveAt(bulges.Count - 1);
                        bulges[bulges.Count - 1] = 0;
                    }
                    continue;
                }
                if (!arcs && word == "A" || arcs && word == "L")
                {
                    arcs = !arcs;
                    continue;
                }
                if (!arcs && word == "C" || arcs && word == "CL")
                {
                    if (arcs) bulges[bulges.Count - 1] = TangentBulge(points, bulges, points[0]);
                    closed = true;
                    break;
                }
                double? bulge = null;
                if (arcs && word == "A")
                {
                    double degrees;
                    while (!double.TryParse(Ask("\nSpecify included angle: "), NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
                        Write("\nRequires a number.");
                    bulge = Math.Tan(degrees * Math.PI / 180 / 4);
                    input = Ask("\nSpecify endpoint of arc: ");
                }
                if (!TryParsePoint(input, out Point3d next))
                {
                    Write("\nInvalid point or option keyword required.");
                    continue;
                }
                var point = new Point2d(next.X, next.Y);
                if (arcs) bulges[bulges.Count - 1] = bulge ?? TangentBulge(points, bulges, point);
                points.Add(point);
                bulges.Add(0);
            }
            if (points.Count < 2) return;
            var polyline = new Polyline(points.Count);
            for (int i = 0; i < points.Count; i++) polyline.AddVertexAt(i, points[i], bulges[i], 0, 0);
            polyline.Elevation = start.Z;
            polyline.Closed = closed;
            Append(polyline);
        }

        /// <summary>The bulge of an arc from the last point to the next that goes on along the last segment's direction.</summary>
        private static double TangentBulge(List<Point2d> points, List<double> bulges, Point2d next)
        {
            int last = points.Count - 1;
            var direction = new Vector2d(1, 0);
            if (last > 0)
            {
                Vector2d chord = points[last] - points[last - 1];
                double sweep = 4 * Math.Atan(bulges[last - 1]);
                // An arc leaves its end turned by half its sweep from its chord.
                double angle = Math.Atan2(chord.Y, chord.X) + sweep / 2;
                direction = new Vector2d(Math.Cos(angle), Math.Sin(angle));
            }
            Vector2d toNext = next - points[last];
            double between = Math.Atan2(direction.X * toNext.Y - direction.Y * toNext.X, direction.DotProduct(toNext));
            return Math.Tan(between / 2);
        }

        private double AskNumber(string prompt, double defaultValue)
        {
            while (true)
            {
                string input = Ask(prompt);
                if (input.Length == 0) return defaultValue;
                if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return value;
                Write("\nRequires a number.");
            }
        }

        /// <summary>TEXT: start point, height, rotation in degrees, then the text (spaces kept).</summary>
        private void DrawText()
        {
            Point3d position = AskPoint("\nSpecify start point of text: ");
            // The default height is fixed at 2.5 here; AutoCAD's TEXT offers the current TEXTSIZE.
            double height = AskNumber("\nSpecify height <2.5>: ", 2.5);
            double rotation = AskNumber("\nSpecify rotation angle of text <0>: ", 0);
            string text = ReadPromptInput("\nEnter text: ") ?? throw new CancelException();
            Append(new DBText { Position = position, AlignmentPoint = position, Height = height, Rotation = rotation * Math.PI / 180, TextString = text, TextStyleId = Database.Textstyle });
        }

        /// <summary>MTEXT: two corners (the width), then lines of text until an empty one.</summary>
        private void DrawMText()
        {
            Point3d first = AskPoint("\nSpecify first corner: ");
            Point3d second = AskPoint("\nSpecify opposite corner: ");
            var lines = new List<string>();
            string line;
            while ((line = ReadPromptInput("\nEnter text: ")) != null && line.Length > 0) lines.Add(line);
            Append(new MText
            {
                Location = new Point3d(Math.Min(first.X, second.X), Math.Max(first.Y, second.Y), first.Z),
                Width = Math.Abs(second.X - first.X),
                TextHeight = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TEXTSIZE"), CultureInfo.InvariantCulture),
                Contents = string.Join("\\P", lines),
                TextStyleId = Database.Textstyle,
            });
        }

        private void EraseEntities()
        {
            List<ObjectId> ids = ReadSelection();
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids) transaction.GetObject(id, OpenMode.ForWrite).Erase();
                transaction.Commit();
            }
        }

        /// <summary>-LAYER: Make, Set, New, Color, LOck, Unlock, ON, OFF, Freeze, Thaw; Enter ends.</summary>
        private void LayerCommand()
        {
            while (true)
            {
                string option = Ask("\nEnter an option [Make/Set/New/Color/LOck/Unlock/ON/OFF/Freeze/Thaw]: ").ToUpperInvariant();
                if (option.Length == 0) return;
                using (Transaction transaction = Database.TransactionManager.StartTransaction())
                {
                    var layers = (LayerTable)transaction.GetObject(Database.LayerTableId, OpenMode.ForWrite);
                    short color = 7;
                    // A color name such as red falls back to 7 here, and numbers outside 1-255
                    // pass unchecked; AutoCAD's -LAYER accepts color names and rejects such
                    // numbers.
                    if (option == "C" && !short.TryParse(Ask("\nEnter color name or number (1-255): "), out color)) color = 7;
                    foreach (string name in Ask("\nEnter name list of layer(s): ").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
                    {
                        if (!layers.Has(name))
                        {
                            if (option != "M" && option != "N")
                            {
                                Write("\nCannot find layer \"" + name + "\".");
                                continue;
                            }
                            layers.Add(new LayerTableRecord { Name = name });
                        }
                        var layer = (LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForWrite);
                        switch (option)
                        {
                            case "M": case "S": Database.Clayer = layer.ObjectId; break;
                            case "C": layer.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color); break;
                            case "LO": layer.IsLocked = true; break;
                            case "U": layer.IsLocked = false; break;
                            case "ON": layer.IsOff = false; break;
                            case "OFF": layer.IsOff = true; break;
                            // This freezes even the current layer, which AutoCAD's -LAYER refuses
                            // to do.
                            case "F": layer.IsFrozen = true; break;
                            case "T": layer.IsFrozen = false; break;
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        private void ListEntities()
        {
            foreach (ObjectId id in ReadSelection())
            {
                var entity = (Entity)Database.Lookup(id);
                Write("\n                  " + entity.DxfName + "  Layer: \"" + entity.Layer + "\"");
                // Always prints model space here, even for an entity in paper space, which
                // AutoCAD's LIST reports as paper space.
                Write("\n                            Space: Model space");
                Write("\n                   Handle = " + id.Handle.ToString().ToLowerInvariant());
                if (entity.ColorIndex != 256 || !entity.Linetype.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) Write("\n                 Color: " + (entity.ColorIndex == 256 ? "BYLAYER" : entity.ColorIndex.ToString(CultureInfo.InvariantCulture)) + "    Linetype: " + entity.Linetype);
                foreach (string line in entity.Describe().Concat(entity.DescribeXData())) Write("\n                 " + line);
            }
        }
    }
}
