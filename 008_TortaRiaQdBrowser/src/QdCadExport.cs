/*
 * Places and builds the title of an exported CAD table, and edits the extended data (XData) and
 * text of DBText and MText entities in an AutoCAD drawing. A row edit finds text entities by hex
 * handle and plans changes against each entity's current field XData. It then rewrites that XData
 * under registered app names, and the text too when the plan gives new text. All of this runs in
 * one locked-document transaction that is committed only if at least one entity changed. A
 * manual-row change re-encodes the added rows onto one anchor text's XData after checking an
 * estimated byte total against a cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace TortaRia.QdBrowser
{
    public readonly struct QdCadTitlePoint
    {
        public QdCadTitlePoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    public readonly struct QdCadTitleLayout
    {
        public QdCadTitleLayout(QdCadTitlePoint location, double width, string attachment)
        {
            Location = location;
            Width = width;
            Attachment = attachment;
        }

        public QdCadTitlePoint Location { get; }

        public double Width { get; }

        public string Attachment { get; }

        /// <summary>
        /// Same as the full overload with no extra top offset.
        /// </summary>
        public static QdCadTitleLayout Build(double left, double top, double z, double tableWidth)
        {
            return Build(left, top, z, tableWidth, 0d);
        }

        public static QdCadTitleLayout Build(
            double left,
            double top,
            double z,
            double tableWidth,
            double topOffset)
        {
            // Negative offsets are clamped to zero, so the title never moves below the top: with
            // top 100, an offset of -5 gives y 100 and an offset of 12 gives y 112.
            var origin = new QdCadTitlePoint(left, top + Math.Max(0.0, topOffset), z);
            // With the "TopLeft" attachment the location is the top-left corner of the text box,
            // and its width matches the table.
            return new QdCadTitleLayout(origin, tableWidth, "TopLeft");
        }
    }

    public static class QdCadTitleText
    {
        public static string Build(QdTableSnapshot snapshot, QdCadExportOptions options)
        {
            // Null options fall back to the defaults.
            options = options ?? QdCadExportOptions.Default;
            var lines = new System.Collections.Generic.List<string>();
            if (options.ShowTitle) lines.Add("石材下料清单");

            // The whole note is trimmed once; then blank lines are dropped while kept lines stay
            // untrimmed, so "A\n\n B" yields "A" and " B".
            string note = QdTableSnapshot.NormalizeLineBreaks(snapshot.HeaderNote ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(note))
            {
                lines.AddRange(note
                    .Split(new[] { '\n' })
                    .Where(line => !string.IsNullOrWhiteSpace(line)));
            }

            return string.Join("\n", lines);
        }
    }

    public static class QdCadXDataEditor
    {
        /// <summary>
        /// Byte cap for the estimated XData on one anchor, kept below AutoCAD's 16 KB per-object
        /// XData limit.
        /// </summary>
        private const int MaxXDataBytes = 15000;

        /// <summary>
        /// Returns how many text entities were changed; sticky strip rows are planned by their
        /// strip index, and other rows are planned against the entity's current text.
        /// </summary>
        public static int ApplyRowEdit(Document document, QdRowEditRequest request)
        {
            Database database = document.Database;
            int changed = 0;
            using (document.LockDocument())
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                foreach (string handle in QdEditRules.TargetHandles(request.Record))
                {
                    Entity text = OpenText(tr, database, handle);
                    if (text == null) continue;
                    var current = CadQdRecordReader.ReadFieldXData(text);

                    var plan = request.Record.IsStickyStrip
                        ? QdXDataEditPlanner.PlanStickyRow(request.Changes, current, request.Record.StickyStripIndex)
                        : QdXDataEditPlanner.Plan(request.Changes, current, CadQdRecordReader.ReadText(text));
                    // An empty plan skips the entity before it is opened for write, so unchanged
                    // entities are left untouched.
                    if (plan.IsEmpty) continue;

                    text = OpenForWrite(tr, text);
                    // An empty value becomes an app entry with no strings, and writing only the
                    // app name clears that app's data; a non-empty value is stored as one string.
                    var apps = plan.XData.ToDictionary(
                        pair => pair.Key,
                        pair => (IReadOnlyList<string>)(pair.Value.Length == 0
                            ? Array.Empty<string>()
                            : new[] { pair.Value }));
                    WriteApps(tr, database, text, apps);
                    if (plan.NewText != null) SetText(text, plan.NewText);
                    changed++;
                }
                // Throwing here disposes the transaction without a commit, so no partial edits
                // from earlier handles are kept.
                if (changed == 0) throw new QdEditException("没有找到这一行对应的编号文字，可能已经删除。");
                tr.Commit();
            }

            // Redraws the changed text after the commit; a failure here is ignored because the
            // edit is already saved.
            try
            {
                document.TransactionManager.QueueForGraphicsFlush();
                document.TransactionManager.FlushGraphics();
            }
            catch (System.Exception)
            {
            }
            return changed;
        }

        public static void ApplyManualRowChange(Document document, QdManualRowChangeRequest request)
        {
            Database database = document.Database;
            using (document.LockDocument())
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                Entity anchor = OpenText(tr, database, request.Row.AnchorHandle)
                    ?? throw new QdEditException("新增行所跟的编号文字找不到了，可能已经删除。");
                var existing = CadQdRecordReader.ReadManualRows(anchor);
                // The request is applied to the rows already stored on the anchor, and the full
                // result is encoded again.
                var chunks = QdManualRowCodec.Encode(request.ApplyTo(existing));
                // Estimate: each chunk's UTF-8 bytes plus 4, plus the anchor's XData for other
                // apps. For example, chunks of 1000 and 500 bytes with 3000 other bytes give 1004
                // + 504 + 3000 = 4508.
                int bytes = chunks.Sum(chunk => System.Text.Encoding.UTF8.GetByteCount(chunk) + 4) + ExistingXDataBytes(anchor);
                if (bytes > MaxXDataBytes)
                    throw new QdEditException("这个编号下的新增行太多，编号文字的扩展数据放不下了，请挂到其它编号下面。");

                anchor = OpenForWrite(tr, anchor);
                // Only the manual-row app is in the buffer, so the XData of other apps on the
                // anchor is left in place.
                WriteApps(tr, database, anchor, new Dictionary<string, IReadOnlyList<string>>
                {
                    [QdManualRowCodec.AppName] = chunks
                });
                tr.Commit();
            }
        }

        private static Entity OpenForWrite(Transaction tr, Entity entity)
        {
            // Reopens the same object for write, also when its layer is locked (the last
            // argument).
            return (Entity)tr.GetObject(entity.ObjectId, OpenMode.ForWrite, false, true);
        }

        /// <summary>
        /// Parses the handle as hex; returns null for a blank or malformed handle, one not in the
        /// database, an erased object, or an entity that is not DBText or MText.
        /// </summary>
        private static Entity OpenText(Transaction tr, Database database, string handleText)
        {
            if (string.IsNullOrWhiteSpace(handleText)) return null;
            try
            {
                var handle = new Handle(Convert.ToInt64(handleText, 16));
                if (!database.TryGetObjectId(handle, out ObjectId id) || id.IsNull || id.IsErased) return null;
                Entity entity = tr.GetObject(id, OpenMode.ForRead, false, true) as Entity;
                return entity is DBText || entity is MText ? entity : null;
            }
            catch (FormatException) { return null; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        /// <summary>
        /// Builds one buffer in which each app name is followed by its strings; every app is
        /// registered first, because XData needs a registered app name.
        /// </summary>
        private static void WriteApps(
            Transaction tr,
            Database database,
            Entity entity,
            IReadOnlyDictionary<string, IReadOnlyList<string>> apps)
        {
            var values = new System.Collections.Generic.List<TypedValue>();
            foreach (var app in apps)
            {
                EnsureRegApp(tr, database, app.Key);
                values.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
                foreach (string value in app.Value)
                    values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, value));
            }
            // With no apps nothing is assigned, so the existing XData stays as it is.
            if (values.Count == 0) return;
            using (var buffer = new ResultBuffer(values.ToArray()))
                entity.XData = buffer;
        }

        /// <summary>
        /// Strings count their UTF-8 bytes plus 4, and other values a flat 16; everything under the
        /// manual-row app, its name entry included, is skipped because that data is about to be
        /// replaced.
        /// </summary>
        private static int ExistingXDataBytes(Entity entity)
        {
            using (ResultBuffer buffer = entity.XData)
            {
                if (buffer == null) return 0;

                int bytes = 0;
                string app = null;
                foreach (TypedValue value in buffer)
                {
                    if (value.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        // The current app is tracked so that the values following each name entry
                        // are attributed to that app.
                        app = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                    }

                    if (StringComparer.Ordinal.Equals(app, QdManualRowCodec.AppName)) continue;
                    bytes += value.Value is string text
                        ? System.Text.Encoding.UTF8.GetByteCount(text) + 4
                        : 16;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Other entity types are ignored.
        /// </summary>
        private static void SetText(Entity entity, string text)
        {
            if (entity is DBText dbText) dbText.TextString = text;
            else if (entity is MText mText) mText.Contents = text;
        }

        private static void EnsureRegApp(Transaction tr, Database database, string appName)
        {
            // Opened for read and upgraded only when the name is missing, so repeated calls add no
            // duplicate records.
            var table = (RegAppTable)tr.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (table.Has(appName)) return;
            table.UpgradeOpen();
            var record = new RegAppTableRecord { Name = appName };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
    }
}
