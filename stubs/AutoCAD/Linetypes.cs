// Stand-in for AutoCAD: linetypes of Autodesk.AutoCAD.DatabaseServices (the linetype table with
// ByBlock, ByLayer and Continuous, a layer's linetype, LTSCALE and an entity's linetype scale), and
// the command line's -LINETYPE (Load from a .lin file) and CHPROP (LType) that set them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class LinetypeTable : SymbolTable { }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = string.Empty;

        /// <summary>The length of one repeat of the pattern: the sum of its dash and gap lengths.</summary>
        public double PatternLength { get; set; }
    }

    public sealed partial class Database
    {
        private ObjectId linetypeTableId;

        /// <summary>The linetype table; a drawing starts with ByBlock, ByLayer and Continuous.</summary>
        public ObjectId LinetypeTableId
        {
            get
            {
                if (linetypeTableId.IsNull)
                {
                    // Made on first use, outside any transaction, as if the drawing had always held it.
                    var table = new LinetypeTable();
                    linetypeTableId = AddStandingObject(table, ObjectId.Null);
                    foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
                    {
                        var record = new LinetypeTableRecord { Name = name };
                        table.Records.Add(AddStandingObject(record, linetypeTableId));
                    }
                }
                return linetypeTableId;
            }
        }

        /// <summary>LTSCALE, the global linetype scale.</summary>
        public double Ltscale { get; set; } = 1.0;

        private ObjectId AddStandingObject(DBObject obj, ObjectId owner)
        {
            obj.OwningDatabase = this;
            obj.HandleValue = nextHandle++;
            objects[obj.HandleValue] = obj;
            obj.OwnerId = owner;
            return obj.ObjectId;
        }
    }

    public sealed partial class LayerTableRecord
    {
        private ObjectId linetypeObjectId;

        /// <summary>The layer's linetype; Continuous until one is set.</summary>
        public ObjectId LinetypeObjectId
        {
            get
            {
                if (!linetypeObjectId.IsNull || Database == null) return linetypeObjectId;
                var table = (LinetypeTable)Database.Lookup(Database.LinetypeTableId);
                return table["Continuous"];
            }
            set => linetypeObjectId = value;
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
        /// -LINETYPE: Load reads the named linetypes from a .lin file ("*NAME,description" then
        /// "A,dash,gap,..."); Enter ends.
        /// </summary>
        private void LinetypeCommand()
        {
            while (true)
            {
                string option = Ask("\nEnter an option [?/Load]: ").ToUpperInvariant();
                if (option.Length == 0) return;
                if (option == "?")
                {
                    var table = (LinetypeTable)Database.Lookup(Database.LinetypeTableId);
                    foreach (ObjectId id in table) Write("\n" + ((LinetypeTableRecord)Database.Lookup(id)).Name);
                    continue;
                }
                if (option != "L" && option != "LOAD") continue;
                string[] names = Ask("\nEnter linetype(s) to load: ").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
                string file = Ask("\nEnter name of linetype file to search <acadiso.lin>: ");
                if (file.Length == 0) file = "acadiso.lin";
                if (!File.Exists(file))
                {
                    Write("\nCannot find file \"" + file + "\".");
                    continue;
                }
                Dictionary<string, (string description, double length)> definitions = ReadLinFile(file);
                using (Transaction transaction = Database.TransactionManager.StartTransaction())
                {
                    var table = (LinetypeTable)transaction.GetObject(Database.LinetypeTableId, OpenMode.ForWrite);
                    foreach (string name in names)
                    {
                        if (!definitions.TryGetValue(name, out var definition))
                        {
                            Write("\nLinetype \"" + name + "\" not found in " + file + ".");
                            continue;
                        }
                        if (table.Has(name))
                        {
                            Write("\nLinetype \"" + name + "\" is already loaded.");
                            continue;
                        }
                        table.Add(new LinetypeTableRecord { Name = name, AsciiDescription = definition.description, PatternLength = definition.length });
                        Write("\nLinetype " + name + " loaded.");
                    }
                    transaction.Commit();
                }
            }
        }

        private static Dictionary<string, (string description, double length)> ReadLinFile(string path)
        {
            var result = new Dictionary<string, (string, double)>(StringComparer.OrdinalIgnoreCase);
            string name = null, description = null;
            foreach (string raw in File.ReadAllLines(path))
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
                    // Complex elements in square brackets add no length of their own.
                    double length = line.Substring(2).Split(',')
                        .Select(part => double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? Math.Abs(value) : 0.0)
                        .Sum();
                    result[name] = (description, length);
                    name = null;
                }
            }
            return result;
        }

        /// <summary>CHPROP: the selected entities' linetype (LType); Enter ends.</summary>
        private void ChangePropertiesCommand()
        {
            List<ObjectId> ids = ReadSelection();
            while (true)
            {
                string option = Ask("\nEnter property to change [LType]: ").ToUpperInvariant();
                if (option.Length == 0) return;
                if (option != "LT") continue;
                string name = Ask("\nEnter new linetype name <ByLayer>: ");
                if (name.Length == 0) name = "ByLayer";
                using (Transaction transaction = Database.TransactionManager.StartTransaction())
                {
                    var table = (LinetypeTable)transaction.GetObject(Database.LinetypeTableId, OpenMode.ForRead);
                    if (!table.Has(name))
                    {
                        Write("\nLinetype " + name + " not found.  Use LINETYPE command to load it.");
                        continue;
                    }
                    string loaded = ((LinetypeTableRecord)transaction.GetObject(table[name], OpenMode.ForRead)).Name;
                    foreach (ObjectId id in ids) ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).Linetype = loaded;
                    transaction.Commit();
                }
            }
        }
    }
}
