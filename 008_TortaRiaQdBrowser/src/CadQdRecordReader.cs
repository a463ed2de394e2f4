/*
 * Builds browser records from selected AutoCAD text entities by reading their XData. Each text may
 * be swapped for an original text reached through its copy links, and duplicates and texts without
 * QD fields are dropped. ReadFromObjectIds reads all ids in one transaction and calls
 * ReadKnownXData for each entity. ReadKnownXData groups string values by registered application
 * name, collects link handles and manual-row chunks, and removes table-cell values that
 * StaleTableCellApps judges outdated. Each surviving entity becomes a QdRecord through
 * QdRecordFactory, with decoded manual rows attached, and the list is reversed and then sorted by
 * number. Public static helpers expose the same text, field and manual-row reading for single
 * entities.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TortaRia.QdBrowser
{
    public sealed class CadQdRecordReader
    {
        /// <summary>
        /// Any exception for one id only drops that id, so the result may be empty but a bad
        /// selection never aborts the whole read.
        /// </summary>
        public IReadOnlyList<QdRecord> ReadFromObjectIds(
            Database database,
            IEnumerable<ObjectId> selectedIds)
        {
            var records = new List<QdRecord>();
            // Keyed by the handle of the entity that finally supplies the record, so two selected
            // copies linking to one original yield one record; case-insensitive because handles
            // are hex text.
            var seenHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in selectedIds)
                {
                    try
                    {
                        if (!id.IsValid || id.IsErased)
                        {
                            continue;
                        }

                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || !IsText(entity))
                        {
                            continue;
                        }
                        KnownXData xdata = ReadKnownXData(entity);
                        // When the copy links lead to another text that has QD fields, that text
                        // replaces the selected one, and the record takes its handle, text,
                        // position and XData.
                        var original = OriginalNumberText(tr, database, entity, xdata);
                        if (original != null)
                        {
                            entity = original.Value.Entity;
                            xdata = original.Value.XData;
                        }
                        else if (IsOrphanTableText(entity))
                        {
                            // Reached only without a resolved original: table text on a layer not
                            // matching the numbering checks is skipped rather than listed on its
                            // own.
                            continue;
                        }
                        // Deduplication runs after the original is resolved, so it compares
                        // originals, not the copies that were selected.
                        string handle = entity.Handle.ToString();
                        if (!seenHandles.Add(handle))
                        {
                            continue;
                        }

                        if (!QdRecordFactory.HasQdFields(xdata.Fields))
                        {
                            continue;
                        }

                        string text = GetText(entity);
                        Point3d center = GetEntityCenter(entity);
                        QdRecord record = QdRecordFactory.FromTextAndXData(
                            text,
                            xdata.Fields,
                            handle,
                            center.X,
                            center.Y,
                            center.Z,
                            xdata.LinkedHandles);
                        // Chunks come from the resolved entity and are decoded with its handle, so
                        // attached rows belong to the same record they are listed under.
                        if (xdata.ManualRowChunks.Count > 0)
                        {
                            var rows = QdManualRowCodec.Decode(xdata.ManualRowChunks, handle);
                            record = record.With(attachedManualRows: rows);
                        }

                        records.Add(record);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                    catch (System.ArgumentException)
                    {
                    }
                    // Missing/erased one record should not fail the whole browser.
                    catch
                    {
                    }
                }

                // Only read access was used; committing just ends the transaction.
                tr.Commit();
            }

            // Reversal comes before sorting, so any order SortByNumber keeps among equal numbers
            // starts from the reversed selection order.
            records.Reverse();
            return QdRowOrder.SortByNumber(records);
        }

        /// <summary>
        /// Returns false for any layer whose name contains "编号" (case-sensitive) or "BH" (any
        /// case). Otherwise it returns true only when XData exists under "QD清单表文字"; the buffer's
        /// contents are never read.
        /// </summary>
        private static bool IsOrphanTableText(Entity entity)
        {
            string layer = entity.Layer ?? string.Empty;
            if (layer.IndexOf("编号", StringComparison.Ordinal) >= 0
                || layer.IndexOf("BH", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            using (ResultBuffer buffer = entity.GetXDataForApplication("QD清单表文字"))
            {
                return buffer != null;
            }
        }

        public static IReadOnlyDictionary<string, string> ReadFieldXData(Entity entity)
        {
            return ReadKnownXData(entity).Fields;
        }

        /// <summary>
        /// Tries the linked handles in order and returns the first one that parses as a positive
        /// hex number and resolves to a live text entity other than the current one with QD fields;
        /// for example, "1A3" parses to 419. It returns null when no link qualifies, and a link
        /// that throws is skipped.
        /// </summary>
        private static (Entity Entity, KnownXData XData)? OriginalNumberText(
            Transaction tr, Database database, Entity entity, KnownXData current)
        {
            foreach (string linked in current.LinkedHandles)
            {
                try
                {
                    if (!long.TryParse(linked, NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out long value) || value <= 0)
                    {
                        continue;
                    }
                    ObjectId id = database.GetObjectId(false, new Handle(value), 0);
                    if (!id.IsValid || id.IsErased || id == entity.ObjectId)
                    {
                        continue;
                    }
                    var linkedEntity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (linkedEntity == null || !IsText(linkedEntity))
                    {
                        continue;
                    }
                    KnownXData linkedData = ReadKnownXData(linkedEntity);
                    if (QdRecordFactory.HasQdFields(linkedData.Fields))
                    {
                        return (linkedEntity, linkedData);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
                catch (System.ArgumentException) { }
            }
            return null;
        }

        public static IReadOnlyList<QdManualRow> ReadManualRows(Entity entity)
        {
            return QdManualRowCodec.Decode(
                ReadKnownXData(entity).ManualRowChunks,
                entity.Handle.ToString());
        }

        /// <summary>
        /// Fixed field application names: their values are always kept as fields, and stale-cell
        /// pruning never removes them even when they also look like table-cell names.
        /// </summary>
        private static readonly string[] FieldApps =
        {
            "01石材分箱", "02施工部位", "03材料名称",
            "04石材编号", "09清单编号全文",
            "05石材长度", "06石材高度",
            "QD_05石材长度", "QD_06石材高度", "QD最终长度", "QD最终高度", "07石材厚度", "08加工说明", "QD数量", "QD实际面积",
            "实际面积", "面积", "QD面积",
            "QD加工统计", "QD图块统计", "QD粘条面积", "QD粘条材料面积",
            "QD粘条行",
            "21粘条宽度",
            "QD左W1", "QD右W2", "QD上H1", "QD下H2"
        };

        public static string ReadText(Entity entity)
        {
            return GetText(entity);
        }

        /// <summary>
        /// XData is a flat list in which each application-name entry starts a group that owns the
        /// values up to the next name. Values are routed by group: link handles, manual-row chunks,
        /// or one string field per application.
        /// </summary>
        private static KnownXData ReadKnownXData(Entity entity)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var links = new List<string>();
            var addedRows = new List<string>();
            var fieldApps = new HashSet<string>(FieldApps, StringComparer.Ordinal);
            var cellApps = new List<string>();

            // XData returns a new buffer that this method disposes; an entity without XData yields
            // empty fields, links and rows.
            using (ResultBuffer buffer = entity.XData)
            {
                if (buffer == null)
                {
                    return new KnownXData(
                        result,
                        links, addedRows);
                }

                string currentApp = null;
                foreach (TypedValue tv in buffer)
                {
                    // Cell application names are recorded in the order they occur, repeats
                    // included, because StaleTableCellApps depends on that order.
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        currentApp = SafeValueAsString(tv);
                        if (currentApp != null && IsQdTableCellApp(currentApp))
                        {
                            cellApps.Add(currentApp);
                        }
                        continue;
                    }
                    // Values that appear before any application name belong to no group and are
                    // ignored.
                    if (currentApp == null)
                    {
                        continue;
                    }

                    // In the copy-link group only handle entries (code 1005) are collected; blank
                    // handles are dropped.
                    if (string.Equals(currentApp, "HS_TEXT_COPY_LINK", StringComparison.Ordinal)
                        && tv.TypeCode == 1005)
                    {
                        string handle = SafeValueAsString(tv);
                        if (!string.IsNullOrWhiteSpace(handle))
                        {
                            links.Add(handle);
                        }
                        continue;
                    }

                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                    {
                        continue;
                    }

                    // Every non-null string chunk of the manual-row application is kept in order,
                    // so the codec can join them back together.
                    if (string.Equals(currentApp, QdManualRowCodec.AppName, StringComparison.Ordinal))
                    {
                        string row = SafeValueAsString(tv);
                        if (row != null)
                        {
                            addedRows.Add(row);
                        }
                        continue;
                    }

                    string value = SafeValueAsString(tv);
                    // The first non-blank string per application wins; whitespace-only values are
                    // skipped, so a later real value in the same group can still be taken.
                    if (value != null
                        && (fieldApps.Contains(currentApp) || IsQdTableCellApp(currentApp))
                        && value.Trim().Length > 0
                        && !result.ContainsKey(currentApp))
                    {
                        result[currentApp] = value;
                    }
                }
            }

            // Stale cell values are removed after the whole walk, but fixed field names are
            // exempt.
            foreach (string app in StaleTableCellApps(cellApps))
            {
                if (!fieldApps.Contains(app))
                {
                    result.Remove(app);
                }
            }

            return new KnownXData(result, links, addedRows);
        }

        /// <summary>
        /// Picks outdated table-cell names from an ordered list. "QD_04编号" is stale when it is the
        /// only kind of non-fixed cell name or when another cell name also ends in "编号". The last
        /// name with "01" at positions 3–4 starts the current block; if it is missing or first,
        /// nothing else is stale. Example: [QD_01A, QD_02B, QD_01C, QD_02D] gives the current block
        /// [QD_01C, QD_02D]; QD_01A shares index "01" with QD_01C but differs, so QD_01A and QD_02B
        /// are stale.
        /// </summary>
        public static IReadOnlyList<string> StaleTableCellApps(IReadOnlyList<string> cellAppsInOrder)
        {
            var cells = cellAppsInOrder.Where(app => !IsFixedQdApp(app)).ToList();
            var stale = new List<string>();
            if (cells.Contains("QD_04编号")
                && (cells.Any(app => app != "QD_04编号" && app.Length > 5
                        && app.Substring(5) == "编号")
                    || cells.All(app => app == "QD_04编号")))
            {
                cells.Remove("QD_04编号");
                stale.Add("QD_04编号");
            }
            int currentStart = cells.FindLastIndex(app =>
                app.Length > 5 && app[3] == '0' && app[4] == '1');
            if (currentStart <= 0)
            {
                return stale;
            }
            List<string> current = cells.Skip(currentStart).ToList();
            var currentByIndex = current
                .GroupBy(app => app.Substring(3, 2))
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var oldPrefix = cells.Take(currentStart)
                .Where(app => !current.Contains(app))
                .ToList();
            // A single index clash marks the whole older prefix stale, not only the clashing
            // names.
            if (oldPrefix.Any(app =>
                currentByIndex.TryGetValue(app.Substring(3, 2), out string currentApp)
                && !StringComparer.Ordinal.Equals(currentApp, app)))
            {
                stale.AddRange(oldPrefix);
            }
            return stale;
        }

        /// <summary>
        /// Looks at the text after the first five characters: "QD_05石材长度" has the suffix "石材长度" and
        /// is fixed. Names of five characters or fewer have an empty suffix and are never fixed.
        /// </summary>
        public static bool IsFixedQdApp(string app)
        {
            string suffix = app.Length > 5 ? app.Substring(5) : string.Empty;
            return suffix.StartsWith("石材", StringComparison.Ordinal)
                || suffix.StartsWith("最终", StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts with the invariant culture, so numeric values do not depend on locale; a null
        /// value or any conversion failure gives null.
        /// </summary>
        private static string SafeValueAsString(TypedValue typedValue)
        {
            try
            {
                return typedValue.Value == null
                    ? null
                    : Convert.ToString(typedValue.Value, CultureInfo.InvariantCulture);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
            // Some old AutoCAD entities contain binary/reserved XData codes.
            // Those cannot be exposed as strings and must not break scanning.
            catch
            {
                return null;
            }
        }

        private static bool IsText(Entity entity)
        {
            return entity is DBText || entity is MText;
        }

        /// <summary>
        /// Requires "QD_", two digits and at least one more character: "QD_05石材长度" matches, "QD_05"
        /// does not.
        /// </summary>
        private static bool IsQdTableCellApp(string appName)
        {
            return appName.Length > 5
                && appName.StartsWith("QD_", StringComparison.Ordinal)
                && char.IsDigit(appName[3])
                && char.IsDigit(appName[4]);
        }

        /// <summary>
        /// MText yields its stored Contents, so any inline format codes stay in the returned text.
        /// </summary>
        private static string GetText(Entity entity)
        {
            var dbText = entity as DBText;
            if (dbText != null)
            {
                return dbText.TextString;
            }

            var mText = entity as MText;
            if (mText != null)
            {
                return mText.Contents;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the midpoint of the geometric extents. If the extents throw, it falls back to the
        /// DBText position or MText location, and to the origin for other entities.
        /// </summary>
        private static Point3d GetEntityCenter(Entity entity)
        {
            try
            {
                Extents3d extents = entity.GeometricExtents;
                return new Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                    (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                var dbText = entity as DBText;
                if (dbText != null)
                {
                    return dbText.Position;
                }

                var mText = entity as MText;
                return mText == null ? Point3d.Origin : mText.Location;
            }
        }

        /// <summary>
        /// Result of one XData walk: fields by application name, copy-link handles and raw
        /// manual-row chunks, each kept in the order read.
        /// </summary>
        private sealed class KnownXData
        {
            public KnownXData(
                Dictionary<string, string> fields,
                IReadOnlyList<string> linkedHandles,
                IReadOnlyList<string> manualRowChunks)
            {
                Fields = fields;
                LinkedHandles = linkedHandles;
                ManualRowChunks = manualRowChunks;
            }

            public IReadOnlyList<string> ManualRowChunks { get; }

            public Dictionary<string, string> Fields { get; }

            public IReadOnlyList<string> LinkedHandles { get; }
        }
    }
}
