// Stand-in for AutoCAD: the linetype table of Autodesk.AutoCAD.DatabaseServices (name, description,
// dashes with their texts), the layers' linetypes, LTSCALE and an entity's linetype scale, and the
// commands that make and give linetypes: -LINETYPE (Create, Load from a .lin file) and CHPROP
// (LAyer, LType).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class LinetypeTable : SymbolTable { }

    /// <summary>A linetype: its description and its dashes (positive a dash, negative a gap, zero a dot), each with an optional text.</summary>
    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        internal struct Dash
        {
            public double Length;
            public string Text;
            public double Scale;
            public double Rotation;
            public double OffsetX;
            public double OffsetY;
        }

        internal List<Dash> Dashes = new List<Dash>();

        public string Comments { get; set; } = string.Empty;
        public string AsciiDescription { get; set; } = string.Empty;
        public int NumDashes => Dashes.Count;
        public double PatternLength => Dashes.Sum(d => Math.Abs(d.Length));
        public double DashLengthAt(int index) => Dashes[index].Length;
        public string TextAt(int index) => Dashes[index].Text ?? string.Empty;
        /// <summary>Shapes from shape files are not held here; a dash has a text or nothing.</summary>
        public int ShapeNumberAt(int index) => 0;
        public double ShapeScaleAt(int index) => Dashes[index].Scale;
        public double ShapeRotationAt(int index) => Dashes[index].Rotation;
        public Vector2d ShapeOffsetAt(int index) => new Vector2d(Dashes[index].OffsetX, Dashes[index].OffsetY);
    }

    public sealed partial class Database
    {
        public ObjectId LinetypeTableId { get; private set; }

        /// <summary>LTSCALE, the global linetype scale.</summary>
        public double Ltscale { get; set; } = 1.0;

        private ObjectId AddLinetypeTable()
        {
            var linetypes = new LinetypeTable();
            ObjectId id = AddObject(linetypes, ObjectId.Null);
            linetypes.AddRecord(new LinetypeTableRecord { Name = "ByBlock" });
            linetypes.AddRecord(new LinetypeTableRecord { Name = "ByLayer" });
            linetypes.AddRecord(new LinetypeTableRecord { Name = "Continuous", Comments = "Solid line" });
            return id;
        }
    }

    public sealed partial class LayerTableRecord
    {
        private ObjectId linetypeId;

        /// <summary>The layer's linetype; Continuous until one is given.</summary>
        public ObjectId LinetypeObjectId
        {
            get => linetypeId.IsNull && Database != null ? ((LinetypeTable)Database.Lookup(Database.LinetypeTableId))["Continuous"] : linetypeId;
            set => linetypeId = value;
        }
    }

    public abstract partial class Entity
    {
        public double LinetypeScale { get; set; } = 1.0;
    }
}

namespace AcadHost
{
    public sealed partial class CommandLine
    {
        /// <summary>
        /// -LINETYPE: Create makes a linetype in the drawing (name, description, pattern); Load reads
        /// the named ones from a .lin file ("*NAME,description" then "A,dash,gap,..."); ? lists them.
        /// </summary>
        private void LinetypeCommand()
        {
            while (true)
            {
                // AutoCAD's -LINETYPE also offers Set, which makes a linetype current; this stub
                // has no such option.
                string option = Ask("\nEnter an option [?/Create/Load]: ").ToUpperInvariant();
                if (option.Length == 0) return;
                using (Transaction transaction = Database.TransactionManager.StartTransaction())
                {
                    var table = (LinetypeTable)transaction.GetObject(Database.LinetypeTableId, OpenMode.ForWrite);
                    if (option == "?")
                    {
                        foreach (ObjectId id in table)
                        {
                            var record = (LinetypeTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                            Write("\n" + record.Name.PadRight(16) + record.Comments);
                        }
                    }
                    else if (option == "C")
                    {
                        string name = Ask("\nEnter name of linetype to create: ");
                        string description = ReadPromptInput("\nDescriptive text: ") ?? throw new CancelException();
                        string pattern = Ask("\nEnter linetype pattern (on next line):\nA,");
                        if (table.Has(name)) Write("\nLinetype " + name + " already exists.");
                        else if (!TryParsePattern(pattern, out List<LinetypeTableRecord.Dash> dashes)) Write("\nInvalid linetype pattern.");
                        else table.Add(new LinetypeTableRecord { Name = name, Comments = description.Trim(), Dashes = dashes });
                    }
                    else if (option == "L" || option == "LOAD") LoadLinetypes(table);
                    else Write("\nInvalid option keyword.");
                    transaction.Commit();
                }
            }
        }

        private void LoadLinetypes(LinetypeTable table)
        {
            // Names are matched whole here; AutoCAD also takes wildcards such as * to load every
            // linetype in the file.
            string[] names = Ask("\nEnter linetype(s) to load: ").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
            string file = Ask("\nEnter name of linetype file to search <acadiso.lin>: ");
            if (file.Length == 0) file = "acadiso.lin";
            if (!File.Exists(file))
            {
                Write("\nCannot find file \"" + file + "\".");
                return;
            }
            var definitions = new Dictionary<string, (string description, string pattern)>(StringComparer.OrdinalIgnoreCase);
            string name = null, description = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("*", StringComparison.Ordinal))
                {
                    int comma = line.IndexOf(',');
                    name = (comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1)).Trim();
                    description = comma < 0 ? string.Empty : line.Substring(comma + 1).Trim();
                }
                else if (name != null && line.StartsWith("A,", StringComparison.OrdinalIgnoreCase))
                {
                    definitions[name] = (description, line);
                    name = null;
                }
            }
            foreach (string wanted in names)
            {
                // An already loaded linetype is only reported here, where AutoCAD asks whether to
                // reload it.
                if (!definitions.TryGetValue(wanted, out var definition) || !TryParsePattern(definition.pattern, out List<LinetypeTableRecord.Dash> dashes))
                    Write("\nLinetype \"" + wanted + "\" not found in " + file + ".");
                else if (table.Has(wanted)) Write("\nLinetype \"" + wanted + "\" is already loaded.");
                else
                {
                    table.Add(new LinetypeTableRecord { Name = wanted, Comments = definition.description, AsciiDescription = definition.description, Dashes = dashes });
                    Write("\nLinetype " + wanted + " loaded.");
                }
            }
        }

        /// <summary>
        /// A pattern as in a .lin file, "A," optional: lengths, and after a length a text element
        /// ["TEXT",STYLE,S=scale,R=degrees,X=x,Y=y] that belongs to that length.
        /// </summary>
        private static bool TryParsePattern(string pattern, out List<LinetypeTableRecord.Dash> dashes)
        {
            dashes = new List<LinetypeTableRecord.Dash>();
            string text = pattern.Trim();
            if (text.StartsWith("A,", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            foreach (string part in SplitTopLevel(text))
            {
                if (part.StartsWith("[", StringComparison.Ordinal))
                {
                    List<string> items = SplitTopLevel(part.Trim('[', ']'));
                    if (dashes.Count == 0 || !part.EndsWith("]", StringComparison.Ordinal) || items.Count < 2 || !items[0].StartsWith("\"", StringComparison.Ordinal)) return false;
                    LinetypeTableRecord.Dash dash = dashes[dashes.Count - 1];
                    dash.Text = items[0].Trim('"');
                    dash.Scale = 1;
                    // The text style (the second item) must be present but is not kept; AutoCAD
                    // keeps it as the dash's shape style.
                    foreach (string item in items.Skip(2))
                    {
                        string[] pair = item.Split('=');
                        if (pair.Length != 2 || !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return false;
                        switch (pair[0].Trim().ToUpperInvariant())
                        {
                            case "S": dash.Scale = value; break;
                            // R, A and U all set only the angle here; in AutoCAD A makes the
                            // rotation absolute and U keeps the text upright.
                            case "R": case "A": case "U": dash.Rotation = value * Math.PI / 180; break;
                            case "X": dash.OffsetX = value; break;
                            case "Y": dash.OffsetY = value; break;
                            default: return false;
                        }
                    }
                    dashes[dashes.Count - 1] = dash;
                    continue;
                }
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double length)) return false;
                dashes.Add(new LinetypeTableRecord.Dash { Length = length });
            }
            return dashes.Count > 0;
        }

        /// <summary>Splits at the commas that are outside brackets and quotes.</summary>
        private static List<string> SplitTopLevel(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == ',' && depth == 0 && !quoted)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (text[i] == '"') quoted = !quoted;
                else if (!quoted && text[i] == '[') depth++;
                else if (!quoted && text[i] == ']') depth--;
            }
            return parts;
        }

        /// <summary>CHPROP: the selected entities take a layer (LA) or a linetype (LT); Enter ends.</summary>
        private void ChangeProperties()
        {
            List<ObjectId> ids = ReadSelection();
            if (ids.Count == 0) return;
            while (true)
            {
                // Only LAyer and LType are offered; AutoCAD's CHPROP also changes colour, linetype
                // scale, lineweight and thickness.
                string option = Ask("\nEnter property to change [LAyer/LType]: ").ToUpperInvariant();
                if (option.Length == 0) return;
                using (Transaction transaction = Database.TransactionManager.StartTransaction())
                {
                    if (option == "LA")
                    {
                        string layer = Ask("\nEnter new layer name: ");
                        if (!((LayerTable)transaction.GetObject(Database.LayerTableId, OpenMode.ForRead)).Has(layer)) Write("\nCannot find layer \"" + layer + "\".");
                        else foreach (ObjectId id in ids) ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).Layer = layer;
                    }
                    else if (option == "LT")
                    {
                        string name = Ask("\nEnter new linetype name <ByLayer>: ");
                        var table = (LinetypeTable)transaction.GetObject(Database.LinetypeTableId, OpenMode.ForRead);
                        if (!table.Has(name.Length == 0 ? "ByLayer" : name)) Write("\nLinetype " + name + " not found. Use the LINETYPE command to load it.");
                        else
                        {
                            string linetype = ((LinetypeTableRecord)transaction.GetObject(table[name.Length == 0 ? "ByLayer" : name], OpenMode.ForRead)).Name;
                            foreach (ObjectId id in ids) ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).Linetype = linetype;
                        }
                    }
                    else Write("\nInvalid option keyword.");
                    transaction.Commit();
                }
            }
        }
    }
}
