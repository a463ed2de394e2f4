/*
 * Serialises manual rows, keeping only their ids and header/value pairs, to JSON with
 * DataContractJsonSerializer. The JSON is stored as the "v1" marker followed by chunks of at most
 * 100 characters. Decode checks the marker, rejoins the chunks in order and rebuilds the rows with
 * the anchor handle the caller passes in, since the handle is not stored. Input that fails to
 * parse decodes to an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Stores manual rows as a version marker followed by fixed-length chunks of JSON.
    /// </summary>
    public static class QdManualRowCodec
    {
        public const string AppName = "HS_QDD_ADDROWS";
        private const string Version = "v1";
        private const int ChunkLength = 100;

        public static IReadOnlyList<string> Encode(IEnumerable<QdManualRow> rows)
        {
            var list = rows.ToList();
            // No rows give no chunks at all, not even the marker; Decode treats that as empty.
            if (list.Count == 0) return Array.Empty<string>();
            var json = Serialize(list.Select(row => new RowJson
            {
                Id = row.Id,
                Cells = row.Cells.Select(cell => new CellJson { H = cell.Header, V = cell.Value }).ToArray()
            }).ToArray());
            var chunks = new List<string> { Version };
            var i = 0;
            while (i < json.Length)
            {
                var length = Math.Min(ChunkLength, json.Length - i);
                // A surrogate pair is never split across chunks. If a 150-character string has a
                // high surrogate at position 99, the first chunk is shortened to 99 characters and
                // the second holds the remaining 51.
                if (length > 1 && i + length < json.Length && char.IsHighSurrogate(json[i + length - 1])) length--;
                chunks.Add(json.Substring(i, length));
                i += length;
            }
            return chunks;
        }

        public static IReadOnlyList<QdManualRow> Decode(IEnumerable<string> chunks, string anchorHandle)
        {
            var pieces = (chunks ?? Enumerable.Empty<string>()).ToList();
            // The marker plus at least one data chunk is required; any other marker decodes to
            // nothing.
            if (pieces.Count < 2 || !string.Equals(pieces[0], Version, StringComparison.Ordinal)) return Array.Empty<QdManualRow>();
            try
            {
                // The chunks must arrive in their original order, because they are concatenated
                // back into one JSON string.
                var decoded = Deserialize(string.Concat(pieces.Skip(1)));
                // Null rows and cells are skipped. A missing id becomes empty, which makes
                // QdManualRow generate a new one, and cells with blank headers are dropped by its
                // constructor.
                return decoded == null ? Array.Empty<QdManualRow>() : decoded
                    .Where(row => row != null)
                    .Select(row => new QdManualRow(row.Id ?? string.Empty, anchorHandle,
                        (row.Cells ?? Array.Empty<CellJson>()).Where(cell => cell != null)
                            .Select(cell => new QdManualCell(cell.H ?? string.Empty, cell.V ?? string.Empty))))
                    .ToArray();
            }
            catch (SerializationException) { return Array.Empty<QdManualRow>(); }
            catch (XmlException) { return Array.Empty<QdManualRow>(); }
            catch (ArgumentException) { return Array.Empty<QdManualRow>(); }
            // Mono's serializer reads through reflection and hands the same errors on wrapped.
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is SerializationException || ex.InnerException is XmlException) { return Array.Empty<QdManualRow>(); }
        }

        private static string Serialize(RowJson[] rows)
        {
            var serializer = new DataContractJsonSerializer(typeof(RowJson[]));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, rows);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static RowJson[]? Deserialize(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(RowJson[]));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as RowJson[];
            }
        }

        /// <summary>
        /// The JSON keys id, cells, h and v are part of the stored format; renaming them would stop
        /// existing stored data from decoding.
        /// </summary>
        [DataContract]
        private sealed class RowJson
        {
            [DataMember(Name = "id", Order = 1)]
            public string? Id { get; set; }

            [DataMember(Name = "cells", Order = 2)]
            public CellJson[]? Cells { get; set; }
        }

        [DataContract]
        private sealed class CellJson
        {
            [DataMember(Name = "h", Order = 1)]
            public string? H { get; set; }

            [DataMember(Name = "v", Order = 2)]
            public string? V { get; set; }
        }
    }
}
