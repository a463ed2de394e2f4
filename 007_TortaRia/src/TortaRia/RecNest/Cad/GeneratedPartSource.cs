/*
 * Pairs a source id with an identifier; both must be non-empty when constructed and cannot be
 * changed afterwards, since their setters are private.
 */
using System;
using App.Strings;

namespace TortaRia.RecNest.Cad {
    public sealed class GeneratedPartSource {
        private string sourceId;
        private string identifier;

        public GeneratedPartSource(string sourceId, string identifier) {
            // Empty strings are rejected like null, so both properties are non-empty for every
            // instance.
            if (string.IsNullOrEmpty(sourceId)) throw new ArgumentException(StringTable.GetString401());
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException(StringTable.GetString402());
            SourceId = sourceId;
            Identifier = identifier;
        }

        public string SourceId { get { return this.sourceId; } private set { this.sourceId = value; } }
        public string Identifier { get { return this.identifier; } private set { this.identifier = value; } }
    }
}
