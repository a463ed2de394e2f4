/*
 * Stores a drawing's schemes in one dictionary under the named-objects dictionary and reads them
 * back, one Xrecord per scheme. Write normalizes a clone, erases every existing entry and writes
 * fresh records keyed S000, S001 and so on. Read walks the entries in ordinal key order, decodes
 * each record's flat group-code list into a scheme and normalizes the model. Read returns null
 * when no stored dictionary exists, which callers can tell apart from an empty model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TortaRia.JgManager
{
    public static class JgDrawingStore
    {
        public const string DictionaryName = "ZALROREX";

        private const int CodeVersion = 70; // Int16: 版本号
        private const int CodeName = 1;     // String: 方案名称
        // 统一方案：新写法 71，旧图纸写的是 280，都要认
        private const int CodeGlobal = 71;        // Int16: 统一方案
        private const int LegacyCodeGlobal = 280; // Int16: 统一方案（旧写法）
        private const int CodeRegionMin = 10;     // Point3d: 区域最小角点
        private const int CodeRegionMax = 11;     // Point3d: 区域最大角点
        private const int CodeRowName = 300;      // String: 加工名称
        private const int CodeRowLinetype = 301;  // String: 线型名
        private const int CodeRowLayers = 302;    // String: 图层名
        private const int CodeRowDetail = 303;    // String: 加工明细名称
        private const int CodeRowUnit = 304;      // String: 单位
        private const int CodeRowSticky = 305;    // String: 粘条宽度（同名共用）
        private const int CodeRowMeasure = 306;   // String: 量取方式（缺省 = "len"）

        public static JgDocumentModel Read(Database db, Transaction tr)
        {
            DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!named.Contains(DictionaryName))
            {
                return null;
            }

            // An entry under this name that is not a dictionary is treated the same as no data.
            DBDictionary store = tr.GetObject(named.GetAt(DictionaryName), OpenMode.ForRead) as DBDictionary;
            if (store == null)
            {
                return null;
            }

            JgDocumentModel model = new JgDocumentModel();
            // Ordinal order on the keys written by Write restores scheme order. The three-digit
            // padding keeps S002 ahead of S010; unpadded keys would put S10 before S2.
            foreach (KeyValuePair<string, ObjectId> entry in Entries(store).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                Xrecord record = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                // Entries that are not Xrecords, or that carry no data, are skipped and not added
                // as empty schemes.
                if (record != null && record.Data != null)
                {
                    model.Schemes.Add(ReadScheme(record.Data.AsArray()));
                }
            }

            return model.Normalize();
        }

        public static JgDocumentModel Read(Database db)
        {
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                JgDocumentModel model = Read(db, tr);
                tr.Commit();
                return model;
            }
        }

        public static void Write(Database db, Transaction tr, JgDocumentModel model)
        {
            // Normalize runs on a clone, so the data is normalized before storing without calling
            // Normalize on the caller's model.
            JgDocumentModel copy = model.Clone().Normalize();
            DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary store;
            if (named.Contains(DictionaryName))
            {
                store = (DBDictionary)tr.GetObject(named.GetAt(DictionaryName), OpenMode.ForWrite);
                // The ids are copied into a list first, so erasing does not happen while the
                // dictionary is being enumerated. Every write replaces all records, so when the
                // scheme count shrinks no stale records remain.
                foreach (ObjectId id in Entries(store).Select(e => e.Value).ToList())
                {
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                }
            }
            else
            {
                // The named-objects dictionary was opened for read and is upgraded only on this
                // branch, where a new entry must be added.
                named.UpgradeOpen();
                store = new DBDictionary();
                named.SetAt(DictionaryName, store);
                // The new dictionary, like each record below, must be registered with the
                // transaction so that it is committed along with it.
                tr.AddNewlyCreatedDBObject(store, true);
            }

            for (int i = 0; i < copy.Schemes.Count; i++)
            {
                Xrecord record = new Xrecord
                {
                    Data = new ResultBuffer(WriteScheme(copy.Schemes[i]).ToArray())
                };
                // The key comes from the position in the normalized list: index 7 gives S007.
                store.SetAt("S" + i.ToString("000", CultureInfo.InvariantCulture), record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
        }

        /// <summary>
        /// Collects key and id pairs whether the enumerator yields DBDictionaryEntry items or
        /// non-generic DictionaryEntry items. Anything else is ignored.
        /// </summary>
        private static List<KeyValuePair<string, ObjectId>> Entries(DBDictionary dict)
        {
            List<KeyValuePair<string, ObjectId>> output = new List<KeyValuePair<string, ObjectId>>();
            foreach (object item in dict)
            {
                if (item is DBDictionaryEntry)
                {
                    DBDictionaryEntry entry = (DBDictionaryEntry)item;
                    output.Add(new KeyValuePair<string, ObjectId>(entry.Key, entry.Value));
                    continue;
                }

                if (!(item is System.Collections.DictionaryEntry))
                {
                    continue;
                }

                System.Collections.DictionaryEntry pair = (System.Collections.DictionaryEntry)item;
                string key = Convert.ToString(pair.Key) ?? string.Empty;
                // If the value is not an ObjectId, the id is looked up again by key. A key that
                // does not resolve gives a null id, and that entry is dropped.
                ObjectId id = pair.Value is ObjectId ? (ObjectId)pair.Value : (dict.Contains(key) ? dict.GetAt(key) : ObjectId.Null);
                if (!id.IsNull)
                {
                    output.Add(new KeyValuePair<string, ObjectId>(key, id));
                }
            }
            return output;
        }

        /// <summary>
        /// Decodes the flat value list in one pass while tracking two things: a pending region
        /// minimum and the row most recently started. The version value is not examined.
        /// </summary>
        private static JgScheme ReadScheme(TypedValue[] values)
        {
            JgScheme scheme = new JgScheme();
            Point3d? regionMin = null;
            JgRow current = null;
            foreach (TypedValue item in values)
            {
                // Non-string values become empty text, so a row field holding an unexpected type
                // reads as empty instead of failing.
                string text = item.Value as string ?? string.Empty;
                switch (item.TypeCode)
                {
                    case CodeName:
                        scheme.Name = text;
                        break;
                    case CodeGlobal:
                    case LegacyCodeGlobal:
                        // Both the current and the legacy code set the flag, and any non-zero
                        // number means true.
                        scheme.IsGlobal = Convert.ToInt32(item.Value, CultureInfo.InvariantCulture) != 0;
                        break;
                    case CodeRegionMin:
                        // The minimum waits for the next maximum. A second minimum that arrives
                        // before a maximum replaces the first.
                        regionMin = (Point3d)item.Value;
                        break;
                    case CodeRegionMax:
                        // A maximum with no pending minimum is ignored. Z is dropped, so min
                        // (0,0,z) followed by max (5,3,z) becomes JgRect(0,0,5,3).
                        if (regionMin.HasValue)
                        {
                            Point3d p = (Point3d)item.Value;
                            scheme.Regions.Add(new JgRect(regionMin.Value.X, regionMin.Value.Y, p.X, p.Y));
                            regionMin = null;
                        }
                        break;
                    case CodeRowName:
                        current = new JgRow { Name = text };
                        scheme.Rows.Add(current);
                        break;
                    case CodeRowLinetype:
                        // Row fields that come before any row name have no row to go into and are
                        // dropped.
                        if (current != null)
                        {
                            current.Linetype = text;
                        }
                        break;
                    case CodeRowLayers:
                        if (current != null)
                        {
                            current.Layers = text;
                        }
                        break;
                    case CodeRowDetail:
                        if (current != null)
                        {
                            current.Detail = text;
                        }
                        break;
                    case CodeRowUnit:
                        if (current != null)
                        {
                            current.Unit = text;
                        }
                        break;
                    case CodeRowSticky:
                        if (current != null)
                        {
                            current.StickyWidth = text;
                        }
                        break;
                    case CodeRowMeasure:
                        if (current != null)
                        {
                            current.Measure = text;
                        }
                        break;
                }
            }
            return scheme;
        }

        private static IEnumerable<TypedValue> WriteScheme(JgScheme scheme)
        {
            // Always writes version 1 and the newer code for the shared flag, never the legacy
            // one, so a rewritten drawing carries only the newer code.
            yield return new TypedValue(CodeVersion, (short)1);
            yield return new TypedValue(CodeName, scheme.Name);
            yield return new TypedValue(CodeGlobal, (short)(scheme.IsGlobal ? 1 : 0));
            foreach (JgRect rect in scheme.Regions)
            {
                yield return new TypedValue(CodeRegionMin, new Point3d(rect.MinX, rect.MinY, 0.0));
                yield return new TypedValue(CodeRegionMax, new Point3d(rect.MaxX, rect.MaxY, 0.0));
            }
            foreach (JgRow row in scheme.Rows)
            {
                // Name, linetype, layers and detail are always written, with null stored as empty
                // text.
                yield return new TypedValue(CodeRowName, row.Name ?? string.Empty);
                yield return new TypedValue(CodeRowLinetype, row.Linetype ?? string.Empty);
                yield return new TypedValue(CodeRowLayers, row.Layers ?? string.Empty);
                yield return new TypedValue(CodeRowDetail, row.Detail ?? string.Empty);
                // Unit, sticky width and measure are written only when they differ from their
                // defaults or are non-empty. When one is left out, reading leaves that JgRow field
                // untouched; for example, a row whose measure normalizes to JgMeasure.Length
                // produces no measure value.
                if (!JgMeasure.IsDefaultUnit(row.Unit))
                {
                    yield return new TypedValue(CodeRowUnit, JgMeasure.UnitText(row.Unit));
                }
                string sticky = JgMeasure.NormalizeWidth(row.StickyWidth);
                if (sticky.Length > 0)
                {
                    yield return new TypedValue(CodeRowSticky, sticky);
                }
                string mode = JgMeasure.Normalize(row.Measure);
                if (mode != JgMeasure.Length)
                {
                    yield return new TypedValue(CodeRowMeasure, mode);
                }
            }
        }
    }
}
