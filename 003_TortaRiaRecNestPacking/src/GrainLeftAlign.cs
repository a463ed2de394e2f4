/*
 * Slides every placement on a board left by one common distance, as far as the process edge and
 * the board's usable polygon allow. Candidate shifts are the full distance to the process edge
 * plus distances that bring a member's left or right side onto a point of the polygon boundary at
 * the member's height. Candidates are tried from largest to smallest, and the first one that keeps
 * every shifted rectangle valid is applied to that whole board.
 */
using TortaRia.RecNest.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    internal static class GrainLeftAlign
    {
        internal static NestingPlan Improve(NestingPlan source, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            var shifts = new Dictionary<int, double>();
            foreach (var board in source.Placements.GroupBy(placed => placed.BoardIndex))
            {
                NestingSearchScope.Checkpoint("GrainLeftAlign");
                var placements = board.ToArray();
                var usable = boards[board.Key];
                // The largest possible shift: the leftmost X minus the process edge. For example,
                // a leftmost X of 35 and an edge of 10 allow 25.
                var minimum = placements.Min(member => member.X) - options.ProcessEdge;
                if (minimum <= 1e-7) continue;
                var candidates = new SortedSet<double> { minimum };
                if (usable.UsablePolygon != null)
                {
                    var points = usable.UsablePolygon.Points;
                    foreach (var member in placements)
                    {
                        NestingSearchScope.Checkpoint("GrainLeftAlign");
                        if (candidates.Count > 4096) break;
                        for (var index = 0; index < points.Count; index++)
                        {
                            NestingSearchScope.Checkpoint("GrainLeftAlign");
                            var start = points[index]; var end = points[(index + 1) % points.Count];
                            // A polygon vertex within the member's vertical span gives shifts that
                            // land either member side on that vertex's X.
                            if (start.Y >= member.Y && start.Y <= member.Y + member.Height)
                            {
                                candidates.Add(member.X - start.X); candidates.Add(member.X + member.Width - start.X);
                            }
                            // Horizontal edges are skipped because they have no single crossing X
                            // at a given Y, and the division below would be by near zero.
                            if (Math.Abs(end.Y - start.Y) < 1e-9) continue;
                            foreach (var y in new[] { member.Y, member.Y + member.Height })
                            {
                                NestingSearchScope.Checkpoint("GrainLeftAlign");
                                var fraction = (y - start.Y) / (end.Y - start.Y);
                                if (fraction < 0 || fraction > 1) continue;
                                var x = start.X + fraction * (end.X - start.X);
                                candidates.Add(member.X - x); candidates.Add(member.X + member.Width - x);
                            }
                        }
                    }
                }
                // Only positive shifts no larger than the edge limit are tried, largest first, so
                // the first one that fits is the biggest valid one among the candidates.
                foreach (var proposed in candidates.Reverse().Where(value => value > 1e-7 && value <= minimum + 1e-9).Take(4096))
                {
                    NestingSearchScope.Checkpoint("GrainLeftAlign");
                    if (!placements.All(member => member.X - proposed >= options.ProcessEdge - 1e-9
                        && (usable.UsablePolygon == null || usable.UsablePolygon.Contains(
                        new Rect2(member.X - proposed, member.Y, member.Width, member.Height), 1e-9)))) continue;
                    shifts.Add(board.Key, proposed); break;
                }
            }
            if (shifts.Count == 0) return source;
            // Boards that found a shift have every placement moved by it; other boards and the
            // unplaced parts stay as they were.
            return new NestingPlan(source.Placements.Select(member =>
                shifts.ContainsKey(member.BoardIndex)
                    ? new Placement(member.Part, member.BoardIndex, member.X - shifts[member.BoardIndex], member.Y, member.Width, member.Height, member.Rotated)
                    : member).ToArray(), source.UnplacedParts.ToArray());
        }
    }
}
