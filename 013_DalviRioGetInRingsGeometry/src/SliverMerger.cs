/*
 * Splits faces into those RingFilter accepts and narrow, sparse wedge slivers, then grows accepted
 * faces by joining adjacent slivers to them. Faces that fit neither group are dropped, and slivers
 * that join no face are dropped too. Union drops each edge shared in opposite directions by the
 * two faces and re-chains what is left into one closed loop. It gives null if the edges do not
 * form one clean loop or the area changes. Output follows the input order of accepted faces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalviRio.GetInRings.Geometry;

/// <summary>
/// 合并被小型裂缝切分的房间残面。判定依据局部矩形宽度，而不是面积下限。
/// </summary>
internal static class SliverMerger
{
    // 小裂缝会让相邻房间形成核形状的 L 形面：一段窄但仍有实面积。
    // 仅将这类材料足够少的楔形小碎片并入邻域，避免误吞标准窄走廊。
    private const double WedgeAreaRatio = 0.6;

    /// <summary>
    /// Faces that fail the filter and are not wedge slivers are dropped; each wedge sliver is
    /// merged into the first accepted face sharing an edge key with it that it can be joined to.
    /// </summary>
    internal static IReadOnlyList<Face> Apply(IReadOnlyList<Face> faces, RingLimits limits)
    {
        var accepted = new List<Face>();
        var wedgeSlivers = new List<Face>();
        foreach (var face in faces)
        {
            if (RingFilter.Accept(face, limits))
            {
                accepted.Add(face);
            }
            else if (IsWedgeSliver(face, limits))
            {
                wedgeSlivers.Add(face);
            }
        }
        if (wedgeSlivers.Count == 0)
        {
            return accepted;
        }
        // Edge key sets are built once per sliver and reused for every accepted face.
        var sliverKeys = wedgeSlivers.Select(sliver => new HashSet<string>(sliver.Edges.Select(EdgeKey))).ToList();
        // Marks merged slivers so each is joined to at most one face.
        var used = new bool[wedgeSlivers.Count];
        var merged = new List<Face>(accepted.Count);
        foreach (var original in accepted)
        {
            // Keys come from the original face and are not refreshed after a merge, so a sliver
            // touching only an earlier sliver is not found here.
            var originalKeys = new HashSet<string>(original.Edges.Select(EdgeKey));
            var result = original;
            for (var index = 0; index < wedgeSlivers.Count; index++)
            {
                if (used[index] || !sliverKeys[index].Overlaps(originalKeys))
                {
                    continue;
                }
                // A failed union leaves the sliver free for later accepted faces.
                var combined = Union(result, wedgeSlivers[index]);
                if (combined != null)
                {
                    result = combined;
                    used[index] = true;
                }
            }
            merged.Add(result);
        }
        return merged;
    }

    private static bool IsWedgeSliver(Face face, RingLimits limits)
    {
        // The negated test also treats NaN as disabled.
        if (!(limits.MinWidth > 0))
        {
            return false;
        }
        var bounds = RingFilter.Measure(face, limits.Tolerance);
        // Example: minimum width 1, rectangle 0.5 by 8 (area 4); a face with area up to 2.4 counts
        // as a wedge.
        return bounds.Width < limits.MinWidth &&
               face.Area <= bounds.Width * bounds.Length * WedgeAreaRatio;
    }

    private static Face Union(Face first, Face second)
    {
        // Edges are grouped by direction-free key; an exact pair running in opposite directions is
        // the shared boundary and vanishes, while other groups stay.
        var remaining = first.Edges.Concat(second.Edges)
            .GroupBy(EdgeKey)
            .SelectMany(group => group.Count() == 2 && group.First().Start.Equals(group.Last().End) &&
                                  group.First().End.Equals(group.Last().Start)
                ? Enumerable.Empty<FaceEdge>()
                : group)
            .ToList();
        // No cancelled pair means the faces share no boundary; fewer than two edges cannot close a
        // loop.
        if (remaining.Count < 2 || remaining.Count == first.Edges.Count + second.Edges.Count)
        {
            return null!;
        }
        var outgoing = new Dictionary<Point2, FaceEdge>();
        foreach (var edge in remaining)
        {
            // Two edges leaving one vertex would make the walk ambiguous, so such pinched outlines
            // are rejected.
            if (outgoing.ContainsKey(edge.Start))
            {
                return null!;
            }
            outgoing.Add(edge.Start, edge);
        }
        var ordered = new List<FaceEdge>(remaining.Count);
        // Starting on a surviving edge of the first face keeps the loop beginning on the accepted
        // face's boundary.
        var cursorEdge = first.Edges.FirstOrDefault(edge => remaining.Contains(edge)) ?? remaining[0];
        while (ordered.Count < remaining.Count)
        {
            ordered.Add(cursorEdge);
            if (!outgoing.TryGetValue(cursorEdge.End, out cursorEdge))
            {
                return null!;
            }
            if (ReferenceEquals(cursorEdge, ordered[0]))
            {
                break;
            }
        }
        // A loop that closes before using every edge means the remainder forms several loops.
        if (ordered.Count != remaining.Count || !ordered[ordered.Count - 1].End.Equals(ordered[0].Start))
        {
            return null!;
        }
        var combinedFace = new Face(ordered);
        var expectedArea = first.Area + second.Area;
        // Allowed error is max(1e-6, |expected| × 1e-9), so expected area 1000 still allows 1e-6.
        if (!(Math.Abs(combinedFace.Area - expectedArea) <=
              Math.Max(1e-6, Math.Abs(expectedArea) * 1e-9)))
        {
            return null!;
        }
        return combinedFace;
    }

    /// <summary>
    /// Endpoints are ordered by X then Y so both directions give the same key; round-trip
    /// coordinates keep endpoints exact, and the six-decimal midpoint separates different curves
    /// sharing endpoints.
    /// </summary>
    private static string EdgeKey(FaceEdge edge)
    {
        var start = Compare(edge.Start, edge.End) <= 0 ? edge.Start : edge.End;
        var end = start.Equals(edge.Start) ? edge.End : edge.Start;
        var middle = edge.Primitive.PointAt(0.5);
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}|{1:R},{2:R}|{3:R},{4:R}|{5:F6},{6:F6}",
            edge.Primitive.Kind,
            start.X,
            start.Y,
            end.X,
            end.Y,
            middle.X,
            middle.Y);
    }

    private static int Compare(Point2 first, Point2 second)
    {
        var x = first.X.CompareTo(second.X);
        return x == 0 ? first.Y.CompareTo(second.Y) : x;
    }
}
