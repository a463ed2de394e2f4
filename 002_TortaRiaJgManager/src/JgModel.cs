/*
 * Defines the serialized processing settings. A document holds schemes, and each scheme holds
 * optional rectangular regions and rows that pair a linetype and layer list with measuring
 * settings. JgMeasure normalizes measure codes, units and width strings so that comparisons and
 * validation ignore blanks, case and spacing. JgDocumentModel.Normalize repairs null lists and
 * strings, then leaves exactly one global scheme, region-free, at index 0. Serializing, creating
 * defaults and merging all rely on that state, and Global throws without a flagged scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;

namespace TortaRia.JgManager
{
    [DataContract]
    public sealed class JgRow
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; } = string.Empty;

        [DataMember(Name = "linetype", Order = 2)]
        public string Linetype { get; set; } = string.Empty;

        [DataMember(Name = "layers", Order = 3)]
        public string Layers { get; set; } = string.Empty;

        [DataMember(Name = "detail", Order = 4)]
        public string Detail { get; set; } = string.Empty;

        /// <summary>
        /// The getter returns null for an empty value, and EmitDefaultValue=false then omits "unit"
        /// from the JSON. On read, a JSON null becomes string.Empty. The "measure" and "sticky"
        /// wrappers below work the same way.
        /// </summary>
        [DataMember(Name = "unit", Order = 5, EmitDefaultValue = false)]
        private string UnitJson { get { return string.IsNullOrEmpty(Unit) ? null : Unit; } set { Unit = value ?? string.Empty; } }

        [DataMember(Name = "measure", Order = 6, EmitDefaultValue = false)]
        private string MeasureJson { get { return string.IsNullOrEmpty(Measure) ? null : Measure; } set { Measure = value ?? string.Empty; } }

        public string Unit { get; set; } = string.Empty;
        public string Measure { get; set; } = string.Empty;

        [DataMember(Name = "sticky", Order = 8, EmitDefaultValue = false)]
        private string StickyWidthJson { get { return string.IsNullOrEmpty(StickyWidth) ? null : StickyWidth; } set { StickyWidth = value ?? string.Empty; } }

        public string StickyWidth { get; set; } = string.Empty;

        /// <summary>
        /// A row with only whitespace text is still not blank when it has a non-default unit or
        /// measure. For example, unit "个" alone keeps the row.
        /// </summary>
        public bool IsBlank => string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Linetype) &&
            string.IsNullOrWhiteSpace(Layers) && string.IsNullOrWhiteSpace(Detail) &&
            string.IsNullOrWhiteSpace(StickyWidth) && !HasMeasureSettings;

        /// <summary>
        /// A blank unit counts as "米", and any measure other than count or area counts as length.
        /// So Measure "LEN " or "foo" with an empty unit means no measure settings.
        /// </summary>
        public bool HasMeasureSettings => !JgMeasure.IsDefaultUnit(Unit) || JgMeasure.Normalize(Measure) != JgMeasure.Length;

        public JgRow Clone()
        {
            return new JgRow { Name = Name, Linetype = Linetype, Layers = Layers, Detail = Detail, Unit = Unit, Measure = Measure, StickyWidth = StickyWidth };
        }

        /// <summary>
        /// Copies only the three measuring fields. Name, linetype, layers and detail are left
        /// unchanged.
        /// </summary>
        public void CopySettingsFrom(JgRow other)
        {
            Unit = other.Unit;
            Measure = other.Measure;
            StickyWidth = other.StickyWidth;
        }

        /// <summary>
        /// Compares normalized forms. For example, units "" and "米" match, and widths "2 × 3" and
        /// "2*3" match.
        /// </summary>
        public bool SameSettings(JgRow other)
        {
            return JgMeasure.UnitText(Unit) == JgMeasure.UnitText(other.Unit) &&
                JgMeasure.Normalize(Measure) == JgMeasure.Normalize(other.Measure) &&
                JgMeasure.NormalizeWidth(StickyWidth) == JgMeasure.NormalizeWidth(other.StickyWidth);
        }
    }

    /// <summary>计量方式与单位。</summary>
    public static class JgMeasure
    {
        public const string Length = "len";
        public const string Count = "count";
        public const string Area = "area";
        /// <summary>
        /// Codes and Labels are parallel arrays. Label and FromLabel look up one by the other's
        /// index, so both must keep the same length and order.
        /// </summary>
        public static readonly string[] Codes = { Length, Count, Area };
        public static readonly string[] Labels = { "按长度", "按个数", "按板面积" };
        public static readonly string[] UnitChoices = { "米", "个", "套", "平方", "片" };
        public const string DefaultUnit = "米";

        public static string Normalize(string code)
        {
            string c = (code ?? string.Empty).Trim().ToLowerInvariant();
            return c == Count || c == Area ? c : Length;
        }

        public static string Label(string code)
        {
            // Normalize always returns an entry of Codes, so IndexOf never yields -1 here.
            return Labels[Array.IndexOf(Codes, Normalize(code))];
        }

        public static string FromLabel(string label)
        {
            int i = Array.IndexOf(Labels, (label ?? string.Empty).Trim());
            // An unknown or blank label maps to length.
            return i >= 0 ? Codes[i] : Length;
        }

        public static string UnitText(string unit)
        {
            string u = (unit ?? string.Empty).Trim();
            return u.Length > 0 ? u : DefaultUnit;
        }

        public static bool IsDefaultUnit(string unit) => UnitText(unit) == DefaultUnit;

        private static readonly Regex SpaceBeforeAsterisk = new Regex(@"\s*\*\s*", RegexOptions.Compiled);
        private static readonly Regex MultiSpace = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Full-width "＊" and "×" become "*", whitespace around "*" is removed, and other
        /// whitespace runs collapse to one space. For example, " 12 ×3   5 " becomes "12*3 5".
        /// </summary>
        public static string NormalizeWidth(string width)
        {
            string w = (width ?? string.Empty).Replace('＊', '*').Replace('×', '*').Trim();
            w = SpaceBeforeAsterisk.Replace(w, "*");
            return MultiSpace.Replace(w, " ");
        }

        /// <summary>
        /// Accepts an empty string, or space-separated items. Each item is a positive number,
        /// optionally followed by "*" and a positive integer. For example, "1.5*2 3" is valid,
        /// while "0*2", "2*1.5", "2*" and "2*3*4" are not.
        /// </summary>
        public static bool IsValidWidth(string width)
        {
            string w = NormalizeWidth(width);
            if (w.Length == 0) return true;
            foreach (string part in w.Split(' '))
            {
                string[] wh = part.Split('*');
                if (wh.Length > 2) return false;
                if (!double.TryParse(wh[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) || b <= 0) return false;
                if (wh.Length == 2 && (!int.TryParse(wh[1], out int h) || h <= 0)) return false;
            }
            return true;
        }
    }

    [DataContract]
    public sealed class JgRect
    {
        public JgRect() { }

        /// <summary>
        /// Sorts each pair of coordinates, so Min ≤ Max whatever order the corners are given in.
        /// </summary>
        public JgRect(double x1, double y1, double x2, double y2)
        {
            MinX = Math.Min(x1, x2); MinY = Math.Min(y1, y2);
            MaxX = Math.Max(x1, x2); MaxY = Math.Max(y1, y2);
        }

        [DataMember(Name = "minX", Order = 1)] public double MinX { get; set; }
        [DataMember(Name = "minY", Order = 2)] public double MinY { get; set; }
        [DataMember(Name = "maxX", Order = 3)] public double MaxX { get; set; }
        [DataMember(Name = "maxY", Order = 4)] public double MaxY { get; set; }

        /// <summary>
        /// Negative extents, which can come from property setters or deserialized data, count as
        /// zero area. Contains includes the edges.
        /// </summary>
        public double Area => Math.Max(0, MaxX - MinX) * Math.Max(0, MaxY - MinY);
        public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
    }

    [DataContract]
    public sealed class JgScheme
    {
        public const string GlobalName = "全图";

        [DataMember(Name = "name", Order = 1)] public string Name { get; set; } = string.Empty;
        [DataMember(Name = "global", Order = 2)] public bool IsGlobal { get; set; }
        [DataMember(Name = "regions", Order = 3)] public List<JgRect> Regions { get; set; } = new List<JgRect>();
        [DataMember(Name = "rows", Order = 4)] public List<JgRow> Rows { get; set; } = new List<JgRow>();

        public JgScheme Clone()
        {
            // Makes a deep copy of regions and rows. Null lists in the source become empty lists
            // in the copy.
            return new JgScheme
            {
                Name = Name,
                IsGlobal = IsGlobal,
                Regions = (Regions ?? new List<JgRect>()).Select(r => new JgRect(r.MinX, r.MinY, r.MaxX, r.MaxY)).ToList(),
                Rows = (Rows ?? new List<JgRow>()).Select(r => r.Clone()).ToList()
            };
        }
    }

    [DataContract]
    public sealed class JgDocumentModel
    {
        public const int FormatVersion = 1;

        [DataMember(Name = "version", Order = 1)] public int Version { get; set; } = FormatVersion;
        [DataMember(Name = "schemes", Order = 2)] public List<JgScheme> Schemes { get; set; } = new List<JgScheme>();

        /// <summary>
        /// First throws InvalidOperationException when no scheme is flagged global. A normalized
        /// model always has one.
        /// </summary>
        public JgScheme Global => Schemes.First(s => s.IsGlobal);
        /// <summary>
        /// Also true when there are no schemes at all. Regions are not considered.
        /// </summary>
        public bool IsEmpty => Schemes.All(s => (s.Rows?.Count ?? 0) == 0);

        public JgDocumentModel Normalize()
        {
            // Data-contract deserialization does not run constructors or property initializers, so
            // members missing from the JSON arrive as null and are replaced here.
            if (Schemes == null) Schemes = new List<JgScheme>();
            Schemes.RemoveAll(s => s == null);
            foreach (var scheme in Schemes)
            {
                if (scheme.Name == null) scheme.Name = string.Empty;
                if (scheme.Regions == null) scheme.Regions = new List<JgRect>();
                if (scheme.Rows == null) scheme.Rows = new List<JgRow>();
                scheme.Rows.RemoveAll(r => r == null);
                foreach (var row in scheme.Rows)
                {
                    if (row.Name == null) row.Name = string.Empty;
                    if (row.Linetype == null) row.Linetype = string.Empty;
                    if (row.Layers == null) row.Layers = string.Empty;
                    if (row.Detail == null) row.Detail = string.Empty;
                    if (row.Unit == null) row.Unit = string.Empty;
                    if (row.Measure == null) row.Measure = string.Empty;
                    if (row.StickyWidth == null) row.StickyWidth = string.Empty;
                }
            }

            // Prefers a flagged scheme. Otherwise it picks a region-less scheme whose trimmed name
            // is exactly "全图". Otherwise it creates a new one.
            JgScheme global = Schemes.FirstOrDefault(s => s.IsGlobal)
                ?? Schemes.FirstOrDefault(s => s.Regions.Count == 0 && StringComparer.Ordinal.Equals(s.Name.Trim(), JgScheme.GlobalName));
            if (global == null) global = new JgScheme { Name = JgScheme.GlobalName, IsGlobal = true };
            global.IsGlobal = true;
            // Clears the flag on every other scheme that was also marked global.
            foreach (var other in Schemes.Where(s => s.IsGlobal && !ReferenceEquals(s, global)))
                other.IsGlobal = false;
            // Moves the chosen scheme to the front. For a newly created scheme, Remove finds
            // nothing and Insert adds it.
            Schemes.Remove(global);
            Schemes.Insert(0, global);
            // The global scheme never keeps regions, even if a file gave it some.
            global.Regions.Clear();
            if (string.IsNullOrWhiteSpace(global.Name)) global.Name = JgScheme.GlobalName;
            Version = FormatVersion;
            return this;
        }

        public JgDocumentModel Clone()
        {
            return new JgDocumentModel { Version = Version, Schemes = Schemes.Select(s => s.Clone()).ToList() };
        }

        /// <summary>
        /// Returns a filtered clone and leaves this model's rows untouched.
        /// </summary>
        public JgDocumentModel WithoutBlankRows()
        {
            var model = Clone();
            foreach (var scheme in model.Schemes)
                scheme.Rows.RemoveAll(r => r.IsBlank);
            return model;
        }

        public static JgDocumentModel CreateDefault()
        {
            // The result contains only one empty global scheme named "全图".
            return new JgDocumentModel().Normalize();
        }

        /// <summary>把外部文档合并进来：全图并入全图，同名方案并入同名方案，线型与图层都相同的行跳过。</summary>
        public void MergeFrom(JgDocumentModel other)
        {
            // Merges a normalized clone, so the other document is never modified and incoming
            // schemes can be added directly. This model must already be normalized, because Global
            // is read here.
            foreach (JgScheme incoming in other.Clone().Normalize().Schemes)
            {
                // Non-global schemes match by exact, case-sensitive name.
                JgScheme existing = incoming.IsGlobal
                    ? Global
                    : Schemes.FirstOrDefault(s => !s.IsGlobal && StringComparer.Ordinal.Equals(s.Name, incoming.Name));
                if (existing == null)
                {
                    Schemes.Add(incoming);
                    continue;
                }
                foreach (var row in incoming.Rows.Where(r => !r.IsBlank))
                {
                    // Treats a row as a duplicate when its trimmed linetype matches
                    // case-insensitively and its layer list satisfies JgResolver.SameLayerSet.
                    // Rows added earlier in this same merge also count.
                    bool dup = existing.Rows.Any(r => !r.IsBlank &&
                        StringComparer.OrdinalIgnoreCase.Equals(r.Linetype.Trim(), row.Linetype.Trim()) &&
                        JgResolver.SameLayerSet(r.Layers, row.Layers));
                    if (dup) continue;
                    // A new row fills the first blank row before any row is appended.
                    var blank = existing.Rows.FindIndex(r => r.IsBlank);
                    if (blank >= 0) existing.Rows[blank] = row;
                    else existing.Rows.Add(row);
                }
                // Incoming regions are adopted only when the existing non-global scheme has none.
                if (existing.Regions.Count == 0 && !existing.IsGlobal)
                    existing.Regions.AddRange(incoming.Regions);
            }
        }
    }
}
