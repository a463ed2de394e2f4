using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Writes a QF record onto its number label as the per-field XData apps that CadQdRecordReader
    /// reads back, so a later QDD selection of the label shows the same row.
    /// </summary>
    public static class QfXDataWriter
    {
        /// <summary>
        /// The label must already be open for write. Values QF computes (sizes, quantity, area,
        /// notes, stats, sticky strip) are always written, and an empty one removes its app, so a
        /// rerun leaves no stale value. Location, material and thickness come from the QF
        /// settings and are written only when given, so values set on the label before are kept.
        /// </summary>
        public static void WriteBasicRecord(Transaction transaction, Database database, Entity label, QdRecord record)
        {
            var apps = new List<KeyValuePair<string, string>>();
            AddIfGiven(apps, QdXDataKeys.Location, record.Location);
            AddIfGiven(apps, QdXDataKeys.Material, record.Material);
            AddIfGiven(apps, QdXDataKeys.Thickness, record.Thickness);
            apps.Add(Pair(QdXDataKeys.Number, record.Number));
            apps.Add(Pair(QdXDataKeys.Length, record.Length));
            apps.Add(Pair(QdXDataKeys.Height, record.Height));
            apps.Add(Pair(QdXDataKeys.Quantity, record.Quantity));
            apps.Add(Pair(QdXDataKeys.QdArea, record.Area));
            apps.Add(Pair(QdXDataKeys.ProcessingNotes, QdXDataKeys.ToMText(record.ProcessingNotes)));
            apps.Add(Pair(QdXDataKeys.ProcessingStats, record.LineProcessingStats));
            apps.Add(Pair("QD图块统计", record.BlockProcessingStats));
            apps.Add(Pair(QdXDataKeys.StickyStripArea, record.StickyStripArea));
            apps.Add(Pair(QdXDataKeys.StickyStripMaterialArea, record.StickyStripMaterialArea));
            apps.Add(Pair("21粘条宽度", record.StickyStripWidth));

            var values = new List<TypedValue>();
            foreach (var app in apps)
            {
                EnsureRegApp(transaction, database, app.Key);
                values.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
                // An app with no string is written as its name alone, which removes it.
                if (!string.IsNullOrWhiteSpace(app.Value))
                {
                    values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, app.Value));
                }
            }
            using (var buffer = new ResultBuffer(values.ToArray()))
            {
                label.XData = buffer;
            }
        }

        private static KeyValuePair<string, string> Pair(string app, string value)
        {
            return new KeyValuePair<string, string>(app, value ?? string.Empty);
        }

        private static void AddIfGiven(List<KeyValuePair<string, string>> apps, string app, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                apps.Add(Pair(app, value));
            }
        }

        private static void EnsureRegApp(Transaction transaction, Database database, string appName)
        {
            var table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (table.Has(appName)) return;
            table.UpgradeOpen();
            var record = new RegAppTableRecord { Name = appName };
            table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
    }
}
