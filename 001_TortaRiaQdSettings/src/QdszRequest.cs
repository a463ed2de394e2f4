using System.Collections.Generic;

namespace TortaRia.QdSettings
{
    /// <summary>
    /// What the form asks Commands to do. Commands keeps it in a static field until its queued
    /// command runs, so it is a class that can be null.
    /// </summary>
    public sealed class QdszRequest
    {
        public QdszRequest(QdszRequestKind kind)
        {
            Kind = kind;
        }

        public QdszRequestKind Kind { get; }

        /// <summary>The items to write, for Apply; null for the other kinds.</summary>
        public QdszEdit Edit { get; set; }

        /// <summary>The field app a PickValue fills, e.g. "03材料名称".</summary>
        public string App { get; set; } = string.Empty;

        /// <summary>The totals text for OutputStats, one entry per line; empty otherwise.</summary>
        public List<string> Lines { get; set; } = new List<string>();
    }
}
