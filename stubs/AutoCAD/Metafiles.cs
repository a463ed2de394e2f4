// Stand-in for AutoCAD: WMFOUT, which writes the selected objects as a Windows metafile (with the
// placeable header that picture readers size it by), and DWGPREFIX, the drawing's folder that such
// files are written beside. Curves and the curves inside block references are drawn as lines of
// black; texts are left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>The folder of the drawing's file, ending in a separator; a drawing not saved yet has the working folder.</summary>
        internal string DrawingPrefix
        {
            get
            {
                string folder = string.IsNullOrEmpty(Database.Filename) ? Environment.CurrentDirectory : Path.GetDirectoryName(Path.GetFullPath(Database.Filename));
                return folder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? folder : folder + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>WMFOUT: the file name (Enter: the drawing's name beside it), then the objects.</summary>
        private void WmfOut()
        {
            string fallback = Path.Combine(DrawingPrefix, Path.ChangeExtension(Document.Name, ".wmf"));
            string file = Ask("\nEnter file name <" + fallback + ">: ").Trim('"');
            if (file.Length == 0) file = fallback;
            if (!Path.HasExtension(file)) file += ".wmf";
            var lines = new List<List<Point3d>>();
            foreach (ObjectId id in ReadSelection()) AddLines((Entity)Database.Lookup(id), p => p, lines);
            if (lines.Count == 0)
            {
                Write("\nNo curves selected, no file written.");
                return;
            }
            File.WriteAllBytes(file, Metafile(lines));
        }

        /// <summary>The lines that show an entity: a curve sampled along its parameter, a block reference's entities moved where it shows them.</summary>
        private static void AddLines(Entity entity, Func<Point3d, Point3d> place, List<List<Point3d>> lines)
        {
            if (entity is BlockReference reference)
            {
                foreach (Entity inner in reference.DefinitionEntities()) AddLines(inner, p => place(p.TransformBy(reference.BlockTransform)), lines);
            }
            else if (entity is Curve curve && !double.IsInfinity(curve.StartParam) && !double.IsInfinity(curve.EndParam))
            {
                double span = curve.EndParam - curve.StartParam;
                int steps = curve is Line ? 1 : 64 * Math.Max(1, (int)Math.Ceiling(span));
                lines.Add(Enumerable.Range(0, steps + 1).Select(i => place(curve.GetPointAtParameter(curve.StartParam + span * i / steps))).ToList());
            }
        }

        /// <summary>A placeable metafile: the lines fitted into 2000 units on the longer side (1000 to the inch), y downwards.</summary>
        private static byte[] Metafile(List<List<Point3d>> lines)
        {
            List<Point3d> all = lines.SelectMany(l => l).ToList();
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            double margin = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-9) * 0.02;
            minX -= margin; maxX += margin; minY -= margin; maxY += margin;
            double scale = 2000 / Math.Max(maxX - minX, maxY - minY);
            int width = Math.Max(1, (int)Math.Round((maxX - minX) * scale)), height = Math.Max(1, (int)Math.Round((maxY - minY) * scale));

            var records = new List<ushort>();
            int largest = 0;
            void Record(int function, params int[] values)
            {
                int size = 3 + values.Length;
                largest = Math.Max(largest, size);
                records.Add((ushort)(size & 0xFFFF));
                records.Add((ushort)(size >> 16));
                records.Add((ushort)function);
                records.AddRange(values.Select(v => (ushort)(short)v));
            }
            Record(0x0103, 8);                                      // META_SETMAPMODE anisotropic: the window fills the picture
            Record(0x020B, 0, 0);                                   // META_SETWINDOWORG y, x
            Record(0x020C, height, width);                          // META_SETWINDOWEXT y, x
            Record(0x02FA, 0, Math.Max(1, width / 250), 0, 0, 0);   // META_CREATEPENINDIRECT solid, width, black
            Record(0x012D, 0);                                      // META_SELECTOBJECT the pen
            foreach (List<Point3d> line in lines)
            {
                // META_POLYLINE: the count, then x, y of each point.
                Record(0x0325, new[] { line.Count }.Concat(line.SelectMany(p => new[] { (int)Math.Round((p.X - minX) * scale), (int)Math.Round((maxY - p.Y) * scale) })).ToArray());
            }
            Record(0x0000);                                         // META_EOF

            var bytes = new List<byte>();
            void Word(int value) { bytes.Add((byte)value); bytes.Add((byte)(value >> 8)); }
            // Placeable header: key, handle, bounds, units to the inch, reserved, then the XOR of its ten words.
            foreach (int value in new[] { 0xCDD7, 0x9AC6, 0, 0, 0, width, height, 1000, 0, 0 }) Word(value);
            int checksum = 0;
            for (int i = 0; i < 20; i += 2) checksum ^= bytes[i] | bytes[i + 1] << 8;
            Word(checksum);
            // Metafile header: in memory, 9 words, version 3, size in words, one object, largest record, no parameters.
            int total = 9 + records.Count;
            foreach (int value in new[] { 1, 9, 0x0300, total & 0xFFFF, total >> 16, 1, largest & 0xFFFF, largest >> 16, 0 }) Word(value);
            foreach (ushort word in records) Word(word);
            return bytes.ToArray();
        }
    }
}
