// Stand-in for AutoCAD: Autodesk.AutoCAD.DatabaseServices, an in-memory drawing database with
// hex handles, symbol tables and transactions that roll back what they do not commit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2,
    }

    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database database;
        private readonly long handle;

        internal ObjectId(Database database, long handle)
        {
            this.database = database;
            this.handle = handle;
        }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => database == null;
        public bool IsValid => database != null && database.Lookup(this) != null;
        public bool IsErased => database?.Lookup(this)?.IsErased ?? false;
        public Database Database => database;
        public Handle Handle => new Handle(handle);
        public bool Equals(ObjectId other) => database == other.database && handle == other.handle;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : "(" + Handle + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { items.AddRange(ids); }
        public int Count => items.Count;
        public ObjectId this[int index] => items[index];
        public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
        public bool Contains(ObjectId id) => items.Contains(id);
        public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DBObject : IDisposable
    {
        internal Database OwningDatabase;
        internal long HandleValue;
        internal bool Erased;

        public ObjectId ObjectId => OwningDatabase == null ? ObjectId.Null : new ObjectId(OwningDatabase, HandleValue);
        public ObjectId OwnerId { get; internal set; }
        public Database Database => OwningDatabase;
        public Handle Handle => new Handle(HandleValue);
        public bool IsErased => Erased;

        public void UpgradeOpen() => OwningDatabase?.Touch(this);

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            OwningDatabase?.Touch(this);
            Erased = erasing;
        }

        public virtual void Dispose() { }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private FieldInfo[] StateFields()
        {
            Type type = GetType();
            if (!FieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                fields = list.ToArray();
                FieldCache[type] = fields;
            }
            return fields;
        }

        /// <summary>A copy of every field, with lists and dictionaries copied, for a rollback.</summary>
        internal object[] CaptureState() => StateFields().Select(f => CopyValue(f.GetValue(this))).ToArray();

        internal void RestoreState(object[] state)
        {
            FieldInfo[] fields = StateFields();
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i].SetValue(this, CopyValue(state[i]));
            }
        }

        private static object CopyValue(object value)
        {
            if (value == null) return null;
            if (value is Array array) return array.Clone();
            if (value is ICloneable cloneable && !(value is string)) return cloneable.Clone();
            Type type = value.GetType();
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
            {
                return Activator.CreateInstance(type, value);
            }
            return value;
        }
    }

    public sealed partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database() : this(true, true) { }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            var blocks = new BlockTable();
            BlockTableId = AddObject(blocks, ObjectId.Null);
            var layers = new LayerTable();
            LayerTableId = AddObject(layers, ObjectId.Null);
            var layer0 = new LayerTableRecord { Name = "0" };
            layers.AddRecord(layer0);
            Clayer = layer0.ObjectId;
            var regApps = new RegAppTable();
            RegAppTableId = AddObject(regApps, ObjectId.Null);
            regApps.AddRecord(new RegAppTableRecord { Name = "ACAD" });
            var styles = new TextStyleTable();
            TextStyleTableId = AddObject(styles, ObjectId.Null);
            Textstyle = styles.AddRecord(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            LinetypeTableId = AddLinetypeTable();
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blocks.AddRecord(model);
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            blocks.AddRecord(paper);
            CurrentSpaceId = model.ObjectId;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId Textstyle { get; set; }
        public ObjectId CurrentSpaceId { get; internal set; }
        public ObjectId Clayer { get; set; }
        public string Filename { get; internal set; } = string.Empty;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (objects.ContainsKey(objHandle.Value))
            {
                return new ObjectId(this, objHandle.Value);
            }
            throw new Runtime.Exception(ErrorStatus.InvalidKey);
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        public void Dispose() { }

        internal DBObject Lookup(ObjectId id) =>
            id.Database == this && objects.TryGetValue(id.Handle.Value, out DBObject obj) ? obj : null;

        /// <summary>Gives an object its handle and owner; a transaction that rolls back removes it again.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj.OwningDatabase == null)
            {
                obj.OwningDatabase = this;
                obj.HandleValue = nextHandle++;
                objects[obj.HandleValue] = obj;
                TransactionManager.Top?.Created(obj);
            }
            obj.OwnerId = owner;
            return obj.ObjectId;
        }

        internal void RemoveObject(DBObject obj)
        {
            objects.Remove(obj.HandleValue);
            obj.OwningDatabase = null;
        }

        /// <summary>Records the state of an object before the active transaction changes it.</summary>
        internal void Touch(DBObject obj) => TransactionManager.Top?.Track(obj);

        /// <summary>Every entity of model space, in the order it was added.</summary>
        internal IEnumerable<Entity> ModelSpaceEntities()
        {
            var model = (BlockTableRecord)Lookup(((BlockTable)Lookup(BlockTableId))[BlockTableRecord.ModelSpace]);
            return model.EntityIds.Select(Lookup).OfType<Entity>().Where(e => !e.IsErased);
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database database;
        private readonly List<Transaction> active = new List<Transaction>();

        internal TransactionManager(Database database) { this.database = database; }

        internal Transaction Top => active.Count == 0 ? null : active[active.Count - 1];

        public Transaction StartTransaction() => Push(new Transaction(database, this));
        public OpenCloseTransaction StartOpenCloseTransaction() => (OpenCloseTransaction)Push(new OpenCloseTransaction(database, this));

        public DBObject GetObject(ObjectId id, OpenMode mode) => Transaction.Open(database, id, mode, false);

        private Transaction Push(Transaction transaction)
        {
            active.Add(transaction);
            return transaction;
        }

        internal void End(Transaction transaction)
        {
            int index = active.IndexOf(transaction);
            if (index >= 0) active.RemoveAt(index);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;
        private readonly TransactionManager manager;
        private readonly Dictionary<DBObject, object[]> saved = new Dictionary<DBObject, object[]>();
        private readonly List<DBObject> created = new List<DBObject>();
        private bool ended;

        internal Transaction(Database database, TransactionManager manager)
        {
            this.database = database;
            this.manager = manager;
        }

        public TransactionManager TransactionManager => manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => Open(database, id, mode, openErased);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => Open(database, id, mode, openErased);

        internal static DBObject Open(Database database, ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            DBObject obj = id.Database.Lookup(id) ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) id.Database.Touch(obj);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.OwningDatabase != null && !created.Contains(obj)) created.Add(obj);
        }

        internal void Created(DBObject obj)
        {
            if (!created.Contains(obj)) created.Add(obj);
        }

        internal void Track(DBObject obj)
        {
            if (!saved.ContainsKey(obj) && !created.Contains(obj)) saved[obj] = obj.CaptureState();
        }

        public void Commit()
        {
            if (ended) return;
            ended = true;
            manager.End(this);
            // A nested transaction hands what it saved to the one around it, which may still roll back.
            Transaction outer = manager.Top;
            if (outer != null)
            {
                foreach (var pair in saved)
                {
                    if (!outer.saved.ContainsKey(pair.Key) && !outer.created.Contains(pair.Key)) outer.saved[pair.Key] = pair.Value;
                }
                foreach (DBObject obj in created) outer.Created(obj);
            }
        }

        public void Abort()
        {
            if (ended) return;
            ended = true;
            manager.End(this);
            foreach (var pair in saved) pair.Key.RestoreState(pair.Value);
            foreach (DBObject obj in created) database.RemoveObject(obj);
        }

        public void Dispose() => Abort();
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database database, TransactionManager manager) : base(database, manager) { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<ObjectId> Records = new List<ObjectId>();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);

        public ObjectId Add(SymbolTableRecord record) => AddRecord(record);

        internal ObjectId AddRecord(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey);
            Database.Touch(this);
            ObjectId id = Database.AddObject(record, ObjectId);
            Records.Add(id);
            return id;
        }

        private SymbolTableRecord Find(string name) =>
            Records.Select(id => Database.Lookup(id)).OfType<SymbolTableRecord>()
                .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(id => !id.IsErased).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }

    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal List<ObjectId> EntityIds = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Touch(this);
            ObjectId id = Database.AddObject(entity, ObjectId);
            EntityIds.Add(id);
            entity.OnAppended();
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => EntityIds.Where(id => !id.IsErased).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : SymbolTable { }

    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable, ICloneable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }

        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public object Clone() => new ResultBuffer(values.ToArray());
        public void Dispose() { }
    }

    public sealed class DBObjectCollection : IEnumerable, IDisposable
    {
        internal readonly List<DBObject> Items = new List<DBObject>();
        public int Count => Items.Count;
        public DBObject this[int index] => Items[index];
        public void Add(DBObject obj) => Items.Add(obj);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public void Dispose() { }
    }
}
