/*
 * Groups rectangular grain sources into composite nesting parts and turns packed composites back
 * into their member parts. Create links sources whose bounds lie within an adjacency gap, splits
 * each cluster up to a size cap, and emits one composite per copy. CreatePreserved instead emits
 * one composite per group the caller supplies. Each composite's id keys a member list, where every
 * member keeps its offset from the composite's minimum corner. Expand uses that map to swap each
 * placed or unplaced composite for its members, and SearchKey serializes the same parts and map
 * into a string.
 */
using TortaRia.RecNest.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Temporary expanded members for a preserved grain composite.</summary>
    public sealed class GrainLayout
    {
        /// <summary>
        /// Composite parts in creation order; each one's SourceId is the key under which its
        /// members are stored.
        /// </summary>
        public IReadOnlyList<NestingPart> Parts { get; private set; }
        /// <summary>
        /// Member lists keyed by composite id with ordinal comparison; each offset is measured from
        /// the smallest X and Y among that composite's source bounds.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<GrainMember>> members;
        /// <summary>
        /// Side-by-side rectangles must share more than 0.01 of edge length to count as adjacent,
        /// so corner-only contact never links them.
        /// </summary>
        internal const double AlignmentTolerance = 0.01;
        private GrainLayout(IList<NestingPart> parts, Dictionary<string, IReadOnlyList<GrainMember>> members)
        { Parts = new ReadOnlyCollection<NestingPart>(new List<NestingPart>(parts)); this.members = members; }
        /// <summary>
        /// Writes the part count, then each composite's fields, its member count and each member's
        /// fields and offsets, in list order, and Base64-encodes the bytes. Two layouts get equal
        /// keys only when parts, members, offsets and order all match.
        /// </summary>
        internal string SearchKey()
        {
            using (var buffer = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(buffer))
            {
                writer.Write(Parts.Count);
                foreach (var part in Parts)
                {
                    NestingSearchScope.Checkpoint("GrainLayout");
                    WritePart(writer, part);
                    // Every composite was added to the map under its own SourceId, so this lookup
                    // finds it.
                    var nested = members[part.SourceId];
                    writer.Write(nested.Count);
                    foreach (var member in nested)
                    {
                        NestingSearchScope.Checkpoint("GrainLayout");
                        WritePart(writer, member.Part);
                        writer.Write(member.OffsetX);
                        writer.Write(member.OffsetY);
                    }
                }
                writer.Flush();
                return Convert.ToBase64String(buffer.ToArray());
            }
        }
        private static void WritePart(System.IO.BinaryWriter writer, NestingPart part)
        {
            writer.Write(part.SourceId); writer.Write(part.SourceIndex); writer.Write(part.Width); writer.Write(part.Height); writer.Write(part.CanRotate);
            // The presence flag comes before the optional group id, so a null id and a written id
            // can never produce the same byte sequence.
            writer.Write(part.SpacingGroupId != null); if (part.SpacingGroupId != null) writer.Write(part.SpacingGroupId); writer.Write(part.Identifier);
        }
        public static GrainLayout Create(IReadOnlyList<GrainSource> sources, double spacing)
        { return Create(sources, spacing, int.MaxValue); }
        public static GrainLayout Create(IReadOnlyList<GrainSource> sources, double spacing, int maximumGroupSize)
        {
            if (sources == null) throw new ArgumentNullException("sources");
            if (sources.Any(s => s == null)) throw new ArgumentException("Sources cannot contain null.", "sources");
            if (double.IsNaN(spacing) || double.IsInfinity(spacing) || spacing < 0) throw new ArgumentOutOfRangeException("spacing");
            if (maximumGroupSize < 1) throw new ArgumentOutOfRangeException("maximumGroupSize");
            // Spacing is floored at 20, so sources up to 20 apart still join a group even when
            // spacing is zero.
            double tolerance = AdjacencyGap(spacing);
            var connected = BuildConnectedGroups(sources, spacing);
            var groups = new List<List<GrainSource>>();
            // Each connected cluster may break into several subgroups, and every subgroup holds at
            // most maximumGroupSize sources.
            foreach (var sourceGroup in connected) groups.AddRange(SplitGroup(sourceGroup, maximumGroupSize, tolerance));
            var parts = new List<NestingPart>(); var map = new Dictionary<string, IReadOnlyList<GrainMember>>(StringComparer.Ordinal);
            var partIndex = 0; var groupIndex = 0;
            foreach (var group in groups)
            {
                NestingSearchScope.Checkpoint("GrainLayout");
                // Copies common to all members become full composites and the extra copies become
                // single-source composites. For example, A with quantity 3 and B with quantity 1
                // give one A+B composite, then two A-only composites.
                var uniformQuantity = group.Min(s => s.Quantity);
                for (var copy = 0; copy < uniformQuantity; copy++) AddComposite(group, ref partIndex, ref groupIndex, parts, map);
                foreach (var remainder in group) for (var copy = uniformQuantity; copy < remainder.Quantity; copy++) AddComposite(new List<GrainSource>{remainder}, ref partIndex, ref groupIndex, parts, map);
            }
            return new GrainLayout(parts, map);
        }
        internal static IReadOnlyList<IReadOnlyList<GrainSource>> BuildConnectedGroups(
            IReadOnlyList<GrainSource> sources, double spacing)
        {
            if (sources == null) throw new ArgumentNullException("sources");
            if (sources.Any(s => s == null)) throw new ArgumentException("Sources cannot contain null.", "sources");
            if (double.IsNaN(spacing) || double.IsInfinity(spacing) || spacing < 0) throw new ArgumentOutOfRangeException("spacing");
            // Sorting by SourceIndex, then by ordinal SourceId, fixes the search start order, so
            // the same sources give the same groups whatever their input order.
            return ConnectedGroups(sources.OrderByScoped(s => s.Part.SourceIndex)
                .ThenByScoped(s => s.Part.SourceId, StringComparer.Ordinal).ToList(), AdjacencyGap(spacing)).ToList();
        }
        internal static GrainLayout CreatePreserved(IReadOnlyList<IReadOnlyList<GrainSource>> groups)
        { return CreatePreserved(groups, null); }
        internal static GrainLayout CreatePreserved(
            IReadOnlyList<IReadOnlyList<GrainSource>> groups, Func<GrainSource, bool> allowSingleRotation)
        {
            if (groups == null) throw new ArgumentNullException("groups");
            if (groups.Any(group => group == null || group.Count == 0 || group.Any(source => source == null))) throw new ArgumentException("Groups must contain non-empty, non-null sources.", "groups");
            var parts = new List<NestingPart>(); var map = new Dictionary<string, IReadOnlyList<GrainMember>>(StringComparer.Ordinal);
            var known = new HashSet<string>(groups.SelectMany(group => group).Select(source => source.Part.SourceId), StringComparer.Ordinal);
            var partIndex = 0; var groupIndex = 0;
            foreach (var group in groups)
            {
                NestingSearchScope.Checkpoint("GrainLayout");
                string assigned = null;
                // A multi-source group, or a single source whose id is already a key, gets a
                // generated id. Adding that id to known makes the loop skip any value that equals
                // a source id or an id generated earlier.
                if (group.Count > 1 || map.ContainsKey(group[0].Part.SourceId)) do { assigned = "$GRAIN-PRESERVE-" + groupIndex++; } while (!known.Add(assigned));
                // Only a single-source group can rotate, and only when the caller's predicate
                // allows it; without a predicate, nothing rotates.
                var allowRotation = group.Count == 1 && allowSingleRotation != null && allowSingleRotation(group[0]);
                AddComposite(group, ref partIndex, ref groupIndex, parts, map, allowRotation, true, assigned);
            }
            return new GrainLayout(parts, map);
        }
        /// <summary>Replace every composite member with its original exact geometry.</summary>
        public NestingPlan Expand(NestingPlan compositePlan)
        {
            if (compositePlan == null) throw new ArgumentNullException("compositePlan");
            var placements = new List<Placement>();
            foreach (var placed in compositePlan.Placements)
            {
                NestingSearchScope.Checkpoint("GrainLayout");
                var nested = GetMembers(placed.Part);
                foreach (var member in nested)
                {
                    NestingSearchScope.Checkpoint("GrainLayout");
                    // Only single-source composites can be rotatable, so a rotated composite is
                    // taken as one member with width and height swapped. Members of larger
                    // composites stay unrotated at their offsets.
                    bool single = nested.Count == 1 && placed.Rotated;
                    placements.Add(new Placement(member.Part, placed.BoardIndex, placed.X + member.OffsetX, placed.Y + member.OffsetY, single ? member.Part.Height : member.Part.Width, single ? member.Part.Width : member.Part.Height, single));
                }
            }
            // An unplaced composite contributes all of its members to the unplaced list.
            var unplaced = new List<NestingPart>(); foreach (var part in compositePlan.UnplacedParts) unplaced.AddRange(GetMembers(part).Select(member => member.Part)); return new NestingPlan(placements, unplaced);
        }
        /// <summary>
        /// A null part, or a part whose SourceId was not created by this layout, throws
        /// ArgumentException.
        /// </summary>
        private IReadOnlyList<GrainMember> GetMembers(NestingPart part)
        { IReadOnlyList<GrainMember> nested; if (part == null || !members.TryGetValue(part.SourceId, out nested)) throw new ArgumentException("Plan contains a part outside this grain layout.", "part"); return nested; }
        private static void AddComposite(IReadOnlyList<GrainSource> sources, ref int partIndex, ref int groupIndex, IList<NestingPart> parts, IDictionary<string, IReadOnlyList<GrainMember>> map)
        {
            AddComposite(sources, ref partIndex, ref groupIndex, parts, map, true, false, null);
        }
        private static void AddComposite(
            IReadOnlyList<GrainSource> sources, ref int partIndex, ref int groupIndex, IList<NestingPart> parts,
            IDictionary<string, IReadOnlyList<GrainMember>> map, bool allowSingleRotation,
            bool preserveSourceIdentity, string assignedId)
        {
            // Taking the smallest X and Y puts the composite's minimum corner at 0,0, so a single
            // source always gets offset 0,0.
            var minX = sources.Min(s => s.SourceBounds.X); var minY = sources.Min(s => s.SourceBounds.Y);
            var members = new List<GrainMember>(sources.Count);
            string id;
            if (assignedId != null) id = assignedId;
            else
            {
                // A preserved single source keeps its own SourceId; any other case gets a
                // "$GRAIN-" id numbered by groupIndex, which rises after every composite.
                id = preserveSourceIdentity && sources.Count == 1
                    ? sources[0].Part.SourceId : "$GRAIN-" + groupIndex;
                groupIndex++;
            }
            foreach (var source in sources)
            {
                NestingSearchScope.Checkpoint("GrainLayout");
                // Each member copy keeps its source fields and carries the composite id in the
                // slot after CanRotate, which the composite itself leaves null.
                var copy = new NestingPart(source.Part.SourceId, source.Part.SourceIndex, source.Part.Width,
                    source.Part.Height, source.Part.CanRotate, id, source.Part.Identifier);
                partIndex++; members.Add(new GrainMember(copy, source.SourceBounds.X - minX, source.SourceBounds.Y - minY));
            }
            // Size is the farthest member extent from the origin. For example, members 100x50 at
            // 0,0 and 80x40 at 0,60 give a composite of 100x100.
            var width = members.Max(m => m.OffsetX + m.Part.Width); var height = members.Max(m => m.OffsetY + m.Part.Height);
            // Rotation requires one source, a source that allows it and a caller that permits it;
            // multi-member composites are never rotatable.
            var rotation = allowSingleRotation && sources.Count == 1 && sources[0].Part.CanRotate;
            // Preserved composites take the lowest SourceIndex of their members; otherwise the
            // index is the composite's position in the parts list.
            var originalIndex = preserveSourceIdentity ? sources.Min(source => source.Part.SourceIndex) : parts.Count;
            var identifier = preserveSourceIdentity && sources.Count == 1 ? sources[0].Part.Identifier : null;
            var compositePart = new NestingPart(id, originalIndex, width, height, rotation, null, identifier);
            // The relative member placements sit on board 0 and are unrotated, so the composite
            // describes its members' layout.
            compositePart.ToolpathMembers = new ReadOnlyCollection<Placement>(members.Select(member =>
                new Placement(member.Part, 0, member.OffsetX, member.OffsetY, member.Part.Width, member.Part.Height, false)).ToArray());
            parts.Add(compositePart);
            // Dictionary.Add throws on a duplicate id, so a repeated assigned or source id in the
            // same layout fails here.
            map.Add(id, new ReadOnlyCollection<GrainMember>(members));
        }
        /// <summary>
        /// Breadth-first search that tests every pair, so it takes quadratic time. Each finished
        /// group is re-sorted by SourceIndex and SourceId.
        /// </summary>
        private static List<List<GrainSource>> ConnectedGroups(IReadOnlyList<GrainSource> sources, double tolerance)
        {
            var result = new List<List<GrainSource>>(); var seen = new bool[sources.Count];
            for (var start = 0; start < sources.Count; start++)
            {
                NestingSearchScope.Checkpoint("GrainLayout");
                if (seen[start]) continue;
                var group = new List<GrainSource>(); var queue = new Queue<int>(); seen[start] = true; queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    NestingSearchScope.Checkpoint("GrainLayout");
                    var current = queue.Dequeue(); group.Add(sources[current]);
                    for (var other = 0; other < sources.Count; other++) if (!seen[other] && AreAdjacent(sources[current].SourceBounds, sources[other].SourceBounds, tolerance)) { seen[other] = true; queue.Enqueue(other); }
                }
                result.Add(group.OrderByScoped(s => s.Part.SourceIndex).ThenByScoped(s => s.Part.SourceId, StringComparer.Ordinal).ToList());
            }
            return result;
        }
        /// <summary>
        /// Greedy: each subgroup starts from the first remaining source and repeatedly adds the
        /// first remaining source that is adjacent to some member and overlaps none. It stops at
        /// the size cap or when nothing fits, and leftovers start further subgroups.
        /// </summary>
        internal static IEnumerable<List<GrainSource>> SplitGroup(IReadOnlyList<GrainSource> sourceGroup, int maximumSize, double tolerance)
        {
            var remaining = new List<GrainSource>(sourceGroup);
            while (remaining.Count > 0)
            {
                NestingSearchScope.Checkpoint("GrainLayout");
                var subgroup = new List<GrainSource> { remaining[0] }; remaining.RemoveAt(0);
                var grew = true;
                while (subgroup.Count < maximumSize && grew)
                {
                    NestingSearchScope.Checkpoint("GrainLayout");
                    grew = false;
                    for (var index = 0; index < remaining.Count; index++)
                    {
                        // AreAdjacent only checks the one pair, so the extra overlap test rejects
                        // a candidate that touches one member but cuts into another.
                        if (!subgroup.Any(existing => AreAdjacent(existing.SourceBounds, remaining[index].SourceBounds, tolerance)) || subgroup.Any(existing => InteriorsOverlap(existing.SourceBounds, remaining[index].SourceBounds))) continue;
                        subgroup.Add(remaining[index]); remaining.RemoveAt(index); grew = true; break;
                    }
                }
                yield return subgroup;
            }
        }
        internal static double AdjacencyGap(double spacing) { return Math.Max(spacing, 20.0); }
        internal static bool AreAdjacent(Rect2 first, Rect2 second, double tolerance)
        {
            if (InteriorsOverlap(first, second)) return false;
            // The gap on each axis is zero when the two projections overlap or touch, and
            // otherwise it is the distance between the nearer edges.
            var xGap = first.X + first.Width < second.X ? second.X - first.X - first.Width
                : second.X + second.Width < first.X ? first.X - second.X - second.Width : 0;
            var yGap = first.Y + first.Height < second.Y ? second.Y - first.Y - first.Height
                : second.Y + second.Height < first.Y ? first.Y - second.Y - second.Height : 0;
            var overlapX = Math.Min(first.X + first.Width, second.X + second.Width)
                - Math.Max(first.X, second.X);
            var overlapY = Math.Min(first.Y + first.Height, second.Y + second.Height)
                - Math.Max(first.Y, second.Y);
            // Example: (0,0,100,50) and (110,10,100,50) give xGap 10 and overlapY 40, so they are
            // adjacent whenever tolerance is at least 10. Diagonal neighbours have negative
            // overlap on both axes and fail.
            return (xGap <= tolerance && overlapY > AlignmentTolerance)
                || (yGap <= tolerance && overlapX > AlignmentTolerance);
        }
        /// <summary>
        /// Strict comparisons mean rectangles that only share an edge do not overlap.
        /// </summary>
        internal static bool InteriorsOverlap(Rect2 first, Rect2 second)
        { return first.X < second.X + second.Width && second.X < first.X + first.Width && first.Y < second.Y + second.Height && second.Y < first.Y + first.Height; }
        private sealed class GrainMember { public GrainMember(NestingPart part, double offsetX, double offsetY){Part=part;OffsetX=offsetX;OffsetY=offsetY;} public NestingPart Part{get;private set;} public double OffsetX{get;private set;} public double OffsetY{get;private set;}}
    }
}
