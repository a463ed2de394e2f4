// Stand-in for AutoCAD: XData, extension dictionaries, Xrecords, registered applications, text
// styles, texts (TEXT, MTEXT), colours and extents of Autodesk.AutoCAD.DatabaseServices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Start = 0,
        Text = 1,
        LayerName = 8,
        SoftPointerId = 330,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataReal = 1040,
        ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071,
    }

    public partial class DBObject
    {
        // Each registered application's section, in the order they were set; replaced whole, never changed in place.
        private List<KeyValuePair<string, TypedValue[]>> xdata = new List<KeyValuePair<string, TypedValue[]>>();
        private ObjectId extensionDictionary;

        /// <summary>
        /// This stub always returns true, whatever the open mode. In AutoCAD it is true only for an
        /// object opened for write.
        /// </summary>
        public bool IsWriteEnabled => true;
        public ObjectId ExtensionDictionary => extensionDictionary;

        /// <summary>All sections, each a 1001 application name and its values; null where there are none.</summary>
        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.SelectMany(s => new[] { new TypedValue(1001, s.Key) }.Concat(s.Value)).ToArray());
            set
            {
                // Setting replaces the sections of the applications it names; one with no data is removed.
                string app = null;
                var values = new List<TypedValue>();
                foreach (TypedValue typed in value ?? new ResultBuffer())
                {
                    if (typed.TypeCode == 1001)
                    {
                        if (app != null) SetSection(app, values);
                        app = (string)typed.Value;
                        values = new List<TypedValue>();
                    }
                    else if (app != null) values.Add(typed);
                    else throw new Runtime.Exception(ErrorStatus.InvalidInput, "XData must start with an application name (1001).");
                }
                if (app != null) SetSection(app, values);
            }
        }

        private void SetSection(string app, List<TypedValue> values)
        {
            if (OwningDatabase != null && !((RegAppTable)OwningDatabase.Lookup(OwningDatabase.RegAppTableId)).Has(app))
                throw new Runtime.Exception(ErrorStatus.RegAppIdNotFound, "eRegappIdNotFound: " + app);
            int index = xdata.FindIndex(s => string.Equals(s.Key, app, StringComparison.OrdinalIgnoreCase));
            var section = new KeyValuePair<string, TypedValue[]>(app, values.ToArray());
            if (values.Count == 0)
            {
                if (index >= 0) xdata.RemoveAt(index);
            }
            else if (index >= 0) xdata[index] = section;
            else xdata.Add(section);
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var section = xdata.FirstOrDefault(s => string.Equals(s.Key, applicationName, StringComparison.OrdinalIgnoreCase));
            return section.Key == null ? null : new ResultBuffer(new[] { new TypedValue(1001, section.Key) }.Concat(section.Value).ToArray());
        }

        public void CreateExtensionDictionary()
        {
            if (!extensionDictionary.IsNull) return;
            OwningDatabase.Touch(this);
            extensionDictionary = OwningDatabase.AddObject(new DBDictionary(), ObjectId);
        }

        /// <summary>The lines LIST prints for the XData.</summary>
        internal IEnumerable<string> DescribeXData()
        {
            foreach (var section in xdata)
            {
                yield return "XData " + section.Key + ": " + string.Join(" ", section.Value.Select(v => v.TypeCode + "=" + AcadHost.Lisp.Print(AcadHost.Lisp.FromResult(v.Value))));
            }
        }
    }

    public sealed class RegAppTable : SymbolTable { }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class TextStyleTable : SymbolTable { }

    public sealed partial class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public string FileName { get; set; } = string.Empty;
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>A dictionary of named objects; keys compare case-insensitively.</summary>
    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<KeyValuePair<string, ObjectId>> entries = new List<KeyValuePair<string, ObjectId>>();

        // An erased object leaves its dictionary, as in AutoCAD.
        public int Count => entries.Count(e => !e.Value.IsErased);

        private int Find(string key) => entries.FindIndex(e => !e.Value.IsErased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string entryName) => Find(entryName) >= 0;

        public ObjectId GetAt(string entryName)
        {
            int index = Find(entryName);
            if (index < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            return entries[index].Value;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Database.Touch(this);
            ObjectId id = Database.AddObject(newValue, ObjectId);
            int index = Find(searchKey);
            var entry = new KeyValuePair<string, ObjectId>(searchKey, id);
            if (index >= 0) entries[index] = entry;
            else entries.Add(entry);
            return id;
        }

        public ObjectId Remove(string key)
        {
            ObjectId id = GetAt(key);
            Database.Touch(this);
            entries.RemoveAt(Find(key));
            return id;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        private TypedValue[] data = new TypedValue[0];

        public ResultBuffer Data
        {
            get => new ResultBuffer(data);
            set => data = value?.AsArray() ?? new TypedValue[0];
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d point)
        {
            if (MinPoint.X > MaxPoint.X)
            {
                MinPoint = MaxPoint = point;
                return;
            }
            MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
        }

        public void AddExtents(Extents3d other)
        {
            AddPoint(other.MinPoint);
            AddPoint(other.MaxPoint);
        }

        /// <summary>Extents that hold no point yet.</summary>
        internal static Extents3d Empty => new Extents3d(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
    }

    public abstract partial class Entity
    {
        public Color Color
        {
            get => Color.FromColorIndex(ColorMethod.ByAci, (short)ColorIndex);
            // Only the index is kept, so an RGB colour set here reads back as index 256, which is
            // ByLayer.
            set => ColorIndex = value.ColorIndex;
        }

        /// <summary>The box around the entity: curves are sampled, texts take their height and an estimated width.</summary>
        public virtual Extents3d GeometricExtents
        {
            get
            {
                // Only curves have extents in this stub; any other entity throws eInvalidExtents,
                // though AutoCAD gives extents for most entities. A curve is sampled at 64 points
                // per parameter unit, so an arc's box can come out slightly smaller than the exact
                // box AutoCAD computes.
                if (!(this is Curve curve) || double.IsInfinity(curve.EndParam) || double.IsInfinity(curve.StartParam))
                    throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                Extents3d extents = Extents3d.Empty;
                int spans = Math.Max(1, (int)Math.Ceiling(curve.EndParam - curve.StartParam)) * 64;
                for (int i = 0; i <= spans; i++) extents.AddPoint(curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / spans));
                return extents;
            }
        }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }

    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    /// <summary>A single-line text (TEXT).</summary>
    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public string TextString { get; set; } = string.Empty;
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }

        /// <summary>
        /// AutoCAD measures the glyphs of the style's font. This estimate ignores the text style
        /// and the horizontal and vertical modes, and always starts at Position.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                // A character is taken as wide as 0.8 of the height, turned with the text.
                double length = Height * WidthFactor * 0.8 * TextString.Length;
                var along = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
                var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
                Extents3d extents = Extents3d.Empty;
                foreach (Point3d p in new[] { Position, Position + along * length, Position + up * Height, Position + along * length + up * Height }) extents.AddPoint(p);
                return extents;
            }
        }

        internal override IEnumerable<string> Describe()
        {
            yield return "text \"" + TextString + "\"";
            yield return "start point " + Format.Point(Position);
            yield return "height " + Format.Number(Height) + "  rotation " + Format.Number(Rotation * 180 / Math.PI);
        }
    }

    public partial class AttributeReference : DBText
    {
        internal override string DxfName => "ATTRIB";
        public string Tag { get; set; } = string.Empty;
    }

    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3,
        MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
    }

    /// <summary>A paragraph text (MTEXT); Contents holds the format codes, Text the plain text.</summary>
    public class MText : Entity
    {
        internal override string DxfName => "MTEXT";
        public string Contents { get; set; } = string.Empty;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;

        /// <summary>The contents without format codes: \P is a line break, groups and switches are dropped.</summary>
        public string Text
        {
            get
            {
                string text = Regex.Replace(Contents, @"\\[PpNn]", "\r\n");
                text = Regex.Replace(text, @"\\[A-OQ-Za-oq-z~][^;\\{}]*;", "");
                text = Regex.Replace(text, @"(?<!\\)[{}]", "");
                return Regex.Replace(text, @"\\([\\{}])", "$1");
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                string[] lines = Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
                double width = Width > 0 ? Width : TextHeight * 0.8 * lines.Max(l => l.Length);
                double height = TextHeight * (1.667 * (lines.Length - 1) + 1);
                int column = ((int)Attachment - 1) % 3, row = ((int)Attachment - 1) / 3;
                double left = Location.X - width * column / 2.0, top = Location.Y + height * row / 2.0;
                return new Extents3d(new Point3d(left, top - height, Location.Z), new Point3d(left + width, top, Location.Z));
            }
        }

        internal override IEnumerable<string> Describe()
        {
            yield return "Location: " + Format.Point(Location);
            yield return "Width: " + Format.Number(Width) + "  Text height: " + Format.Number(TextHeight) + "  Attachment: " + Attachment;
            yield return "Contents: " + Contents;
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 0xC0,
        ByBlock = 0xC1,
        ByColor = 0xC2,
        ByAci = 0xC3,
        None = 0xC8,
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, System.Drawing.Color rgb)
        {
            ColorMethod = method;
            ColorIndex = index;
            ColorValue = rgb;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public System.Drawing.Color ColorValue { get; }
        public bool IsByLayer => ColorIndex == 256;

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            new Color(colorIndex == 256 ? ColorMethod.ByLayer : colorIndex == 0 ? ColorMethod.ByBlock : colorMethod, colorIndex, System.Drawing.Color.Empty);

        /// <summary>
        /// An RGB colour gets index 256, so IsByLayer is true for it in this stub. AutoCAD's
        /// IsByLayer is true only for the ByLayer colour method.
        /// </summary>
        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, 256, System.Drawing.Color.FromArgb(red, green, blue));

        public override string ToString() => ColorMethod == ColorMethod.ByColor ? ColorValue.R + "," + ColorValue.G + "," + ColorValue.B : ColorIndex == 256 ? "BYLAYER" : ColorIndex.ToString();
    }
}
