/*
 * Holds the parts that could not be nested on the sheet, and builds a text list of them. Each
 * instance validates its inputs once in the private constructor and then never changes, since
 * every setter is private. The marker center and radius are derived from the source bounds.
 * Deduplicate merges entries that share a source ID into one entry per source. FormatSummary then
 * turns that list into numbered lines of identifier and size under a fixed header.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using TortaRia.RecNest.Cad;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing;

/// <summary>A nested part that cannot fit inside the current sheet dimensions.</summary>
public sealed class RejectedPart
{
    /// <summary>
    /// Each public factory comes through here, so every instance has a non-empty source ID and
    /// reason, non-null bounds and positive finite dimensions; a null identifier becomes an empty
    /// string.
    /// </summary>
    private RejectedPart(string sourceId, string reason, Rect2 sourceBounds,
        string identifier, double width, double height)
    {
        if (string.IsNullOrEmpty(sourceId)) throw new ArgumentException("Source ID is required.", nameof(sourceId));
        if (string.IsNullOrEmpty(reason)) throw new ArgumentException("Reason is required.", nameof(reason));
        SourceId = sourceId;
        Reason = reason;
        SourceBounds = sourceBounds ?? throw new ArgumentNullException(nameof(sourceBounds));
        if (width <= 0.0 || height <= 0.0 || double.IsNaN(width) || double.IsNaN(height)
            || double.IsInfinity(width) || double.IsInfinity(height))
            throw new ArgumentOutOfRangeException(nameof(width), "Part dimensions must be positive and finite.");
        Identifier = identifier ?? string.Empty;
        Width = width;
        Height = height;
        // The marker sits at the bounds' center with half the longer side as radius, e.g. bounds
        // at (10, 20) sized 40 by 30 give center (30, 35) and radius 20.
        Center = new Point2(sourceBounds.X + sourceBounds.Width / 2.0,
                            sourceBounds.Y + sourceBounds.Height / 2.0);
        Radius = System.Math.Max(sourceBounds.Width, sourceBounds.Height) / 2.0;
        // Zero-sized or non-finite bounds give a radius that is not positive and finite, so they
        // are rejected here even when the explicit width and height are valid.
        if (Radius <= 0.0 || double.IsNaN(Radius) || double.IsInfinity(Radius))
            throw new ArgumentOutOfRangeException(nameof(sourceBounds), "Marker radius must be positive and finite.");
    }

    public string SourceId { get; private set; }
    public string Reason { get; private set; }
    public Rect2 SourceBounds { get; private set; }
    public string Identifier { get; private set; }
    public double Width { get; private set; }
    public double Height { get; private set; }
    public Point2 Center { get; private set; }
    public double Radius { get; private set; }

    /// <summary>
    /// The reported size is taken from the bounds. The null check must come first because the
    /// bounds' Width and Height are read before the constructor's own check runs.
    /// </summary>
    public static RejectedPart Create(string sourceId, string reason, Rect2 sourceBounds)
    {
        if (sourceBounds == null) throw new ArgumentNullException(nameof(sourceBounds));
        return new RejectedPart(sourceId, reason, sourceBounds,
            string.Empty, sourceBounds.Width, sourceBounds.Height);
    }

    public static RejectedPart Create(
        string sourceId, string reason, Rect2 sourceBounds,
        string identifier, double width, double height)
    {
        return new RejectedPart(sourceId, reason, sourceBounds, identifier, width, height);
    }

    /// <summary>
    /// Groups entries by exact (ordinal) source ID and keeps groups in first-seen order. For
    /// example, A, B, A gives A then B. Each result is rebuilt through Create, so it passes the
    /// same validation as any new entry.
    /// </summary>
    public static IReadOnlyList<RejectedPart> Deduplicate(IEnumerable<RejectedPart> rejected)
    {
        if (rejected == null) throw new ArgumentNullException(nameof(rejected));
        var order = new List<string>();
        var reasons = new Dictionary<string, List<RejectedPart>>(StringComparer.Ordinal);
        foreach (var part in rejected)
        {
            if (part == null) throw new ArgumentException("Rejected parts cannot contain null.", nameof(rejected));
            if (!reasons.TryGetValue(part.SourceId, out List<RejectedPart> partsForSource))
            {
                partsForSource = new List<RejectedPart>();
                reasons.Add(part.SourceId, partsForSource);
                order.Add(part.SourceId);
            }
            partsForSource.Add(part);
        }
        var result = new List<RejectedPart>(order.Count);
        foreach (var sourceId in order)
        {
            var parts = reasons[sourceId];
            // Repeated reasons appear only once, and the remaining ones are joined with a fixed
            // separator into a single reason string.
            string combinedReason = string.Join("；",
                parts.Select(p => p.Reason).Distinct(StringComparer.Ordinal));
            // Bounds, identifier and size come from the first entry seen for that source; later
            // entries contribute only their reasons.
            RejectedPart first = parts[0];
            result.Add(Create(sourceId, combinedReason, first.SourceBounds,
                first.Identifier, first.Width, first.Height));
        }
        return new ReadOnlyCollection<RejectedPart>(result);
    }

    /// <summary>
    /// Produces the fixed header and a blank line, then one numbered line per part with no trailing
    /// newline. An empty list yields only the header and its blank line.
    /// </summary>
    public static string FormatSummary(IReadOnlyList<RejectedPart> rejected)
    {
        if (rejected == null) throw new ArgumentNullException(nameof(rejected));
        var text = new StringBuilder("未排零件清单\n\n");
        for (int i = 0; i < rejected.Count; i++)
        {
            var part = rejected[i];
            if (part == null) throw new ArgumentException("Rejected parts cannot contain null.", nameof(rejected));
            if (i > 0) text.Append('\n');
            // Numbering starts at 1, and a blank or whitespace-only identifier is replaced by a
            // fixed placeholder. Sizes use invariant culture with at most six decimals and no
            // trailing zeros, so 12.5 by 100 prints as "12.5 X 100".
            text.Append(i + 1).Append(". ")
                .Append(string.IsNullOrWhiteSpace(part.Identifier)
                    ? "无编号"
                    : part.Identifier.Trim())
                .Append(' ')
                .Append(part.Width.ToString("0.######", CultureInfo.InvariantCulture))
                .Append(" X ")
                .Append(part.Height.ToString("0.######", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }
}
