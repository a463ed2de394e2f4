/*
 * Repacks the parts that a baseline plan put on rectangular sheets into straight-cut layouts,
 * either shared-column grids or best-fit strips, then passes the merged plan to
 * PolygonToolpathOptimizer.Improve. Improve first tries to place every rectangular-sheet part at
 * once through FindComplete, and falls back to repacking sheet by sheet, keeping the baseline
 * placements wherever no layout is found. FindComplete tries each layout direction, rotation
 * policy, column count and group ordering, and fills sheets in order with BuildGrid or
 * BuildStrips. Both builders consume entries from one shared remaining list, and Better picks the
 * winner.
 */
namespace TortaRia.RecNest.Packing {
    using global::Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using TortaRia.RecNest.Geometry;

/// <summary>Rearranges parts on rectangular sheets into straight-cut grids or strips within the toolpath loss budget.</summary>
static class QuickToolpathPlanner {
    /// <summary>
    /// Geometric slack for fit checks. IsRectangular scales it by the sheet area.
    /// </summary>
    const double Epsilon = 1e-09;
    /// <summary>
    /// Two entries whose cross sizes differ by no more than this share a grid row group.
    /// </summary>
    const double DimensionTolerance = 1e-06;
    /// <summary>
    /// Returns a new plan whose QuickToolpathReport lists the repacked boards, the count of boards
    /// still left unrepacked after the polygon pass, and the highest board index holding a
    /// placement.
    /// </summary>
    internal static NestingPlan Improve(IReadOnlyList<NestingBoard> boards, PackingOptions options, NestingPlan baseline) {
        var occupied = ScopedSearchOrdering.OrderByScoped(baseline.Placements.Select(p => p.BoardIndex).Distinct(), index => index, null).ToArray();
        var rectangular = occupied.Where(index => IsRectangular(boards[index])).ToArray();
        var rectangularSet = new HashSet<int>(rectangular);
        var baselineRectanglePlacements = baseline.Placements.Where(p => rectangularSet.Contains(p.BoardIndex)).Select(p => p.Part).ToArray();
        // Highest occupied non-rectangular board index, or -1 if there is none. FindComplete uses
        // it so that rectangular sheets before a kept sheet must stay within the loss budget.
        int fixedBoardIndex = occupied.Where(index => !rectangularSet.Contains(index)).DefaultIfEmpty(-1).Max();
        var complete = FindComplete(baselineRectanglePlacements, rectangular, boards, options, fixedBoardIndex);
        // If the occupied rectangular sheets cannot hold everything, the search is retried over
        // every rectangular board in the list, but only when that adds sheets.
        if (complete == null && baselineRectanglePlacements.Length > 0) {
            int[] indices = Enumerable.Range(0, boards.Count).Where(index => IsRectangular(boards[index])).ToArray();
            if (indices.Length > rectangular.Length) complete = FindComplete(baselineRectanglePlacements, indices, boards, options, fixedBoardIndex);
        }
        List<Placement> placements = new List<Placement>();
        int failedBoards = 0;
        // Fallback path: each occupied board is repacked on its own, and the whole plan is not
        // retried.
        if (complete == null) {
            complete = new List<QuickToolpathBoard>();
            foreach (int boardIndex in occupied) {
                NestingSearchScope.Checkpoint("QuickToolpathPlanner");
                Placement[] boardPlacements = baseline.Placements.Where(placed => placed.BoardIndex == boardIndex).ToArray();
                // Non-rectangular boards get null at once. For a rectangular board, the highest
                // other occupied index serves as the limit, so this board's loss is only exempt
                // when it comes after all other used boards.
                List<QuickToolpathBoard> single = IsRectangular(boards[boardIndex]) ? FindComplete(boardPlacements.Select(placed => placed.Part).ToArray(), new[] { boardIndex }, boards, options, occupied.Where(other => other != boardIndex).DefaultIfEmpty(-1).Max()) : null;
                // A board with no acceptable layout keeps its baseline placements and counts as
                // failed.
                if (single == null) { placements.AddRange(boardPlacements); failedBoards++; continue; }
                complete.AddRange(single);
                placements.AddRange(single.SelectMany(grid => grid.Placements));
            }
        } else {
            placements.AddRange(complete.SelectMany(grid => grid.Placements));
            // After a complete repack, non-rectangular boards still hold their original placements
            // and are counted as failed for the report.
            foreach (int index in occupied.Where(index => !rectangularSet.Contains(index))) {
                NestingSearchScope.Checkpoint("QuickToolpathPlanner");
                placements.AddRange(baseline.Placements.Where(placed => placed.BoardIndex == index));
                failedBoards++;
            }
        }
        // Unplaced parts from the baseline carry over unchanged. Only placements are rearranged
        // here.
        NestingPlan result = PolygonToolpathOptimizer.Improve(
            boards, options, new NestingPlan(placements, baseline.UnplacedParts.ToArray()), true
        );
        // Boards that the polygon pass reports as handled are subtracted from the failed count.
        // The last argument is the highest board index in use, or -1 when nothing is placed.
        result.QuickToolpathReport = new QuickToolpathReport(
            complete, failedBoards - (result.PolygonToolpathReport == null ? 0 : result.PolygonToolpathReport.Boards),
            options.ToolpathLossPercent, placements.Select(p => p.BoardIndex).DefaultIfEmpty(-1).Max()
        );
        return result;
    }
    internal static bool IsRectangular(NestingBoard board) {
        // A board without a usable polygon counts as its full Width × Height rectangle.
        if (board.UsablePolygon == null) return true;
        double rectangleArea = board.Width * board.Height;
        // Needs the polygon area to match the rectangle and the polygon to contain the rectangle.
        // For a 100 × 50 sheet, the area may differ from 5000 by at most 5e-6.
        return Math.Abs(board.UsablePolygon.Area - rectangleArea) <= Epsilon * Math.Max(1.0, rectangleArea) &&
            board.UsablePolygon.Contains(new Rect2(0.0, 0.0, board.Width, board.Height), Epsilon);
    }
    /// <summary>
    /// Returns the best layout that places every part across boardIndices, or null if none does. An
    /// empty part list succeeds with no boards.
    /// </summary>
    static List<QuickToolpathBoard> FindComplete(IReadOnlyList<NestingPart> parts, int[] boardIndices, IReadOnlyList<NestingBoard> boards, PackingOptions options, int lastOtherBoard) {
        if (parts.Count == 0) return new List<QuickToolpathBoard>();
        List<QuickToolpathBoard> best = null;
        // Policy 0 keeps the native orientation. Policies 1 and 2 exist only when rotation is
        // allowed and at least one part may rotate.
        int orientationPolicies = options.AllowRotation && parts.Any(part => part.CanRotate) ? 3 : 1;
        foreach (bool vertical in new[] { false, true }) {
            for (int orientationPolicy = 0; orientationPolicy < orientationPolicies; orientationPolicy++) {
                NestingSearchScope.Checkpoint("QuickToolpathPlanner");
                List<Entry> oriented = Orient(parts, options, vertical, orientationPolicy);
                // When every entry has the same cross size, reordering groups changes nothing, so
                // only one ordering is tried.
                var crossOrders = oriented.All(entry => entry.Cross == oriented[0].Cross) ? new[] { 0 } : new[] { 0, 1 };
                // Column count 0 is appended so that strip packing is always tried after the grid
                // counts.
                foreach (int columns in ColumnCounts(oriented, boardIndices, boards, options, vertical).Concat(new[] { 0 })) for (int crossOrder = 0; crossOrder < crossOrders.Length; crossOrder++) {
                    NestingSearchScope.Checkpoint("QuickToolpathPlanner");
                    List<Entry> remaining = new List<Entry>(oriented);
                    var boardsFound = new List<QuickToolpathBoard>();
                    foreach (int boardIndex in boardIndices) {
                        NestingSearchScope.Checkpoint("QuickToolpathPlanner");
                        if (remaining.Count == 0) break;
                        // BuildGrid and BuildStrips remove the entries they place from remaining,
                        // so this copy lets a rejected board be undone.
                        List<Entry> beforeBoard = new List<Entry>(remaining);
                        var board = columns == 0 ? BuildStrips(remaining, boardIndex, boards[boardIndex], options, vertical, crossOrder)
                            : BuildGrid(remaining, boardIndex, boards[boardIndex], options, vertical, columns, crossOrder);
                        // A null board places nothing. Its parts stay in remaining for the next
                        // board in boardIndices.
                        if (board == null) continue;
                        // A toolpath repair may spoil at most the budgeted share of its own sheet. Unplaced required
                        // material stays visible in the result instead of being hidden behind an earlier repaired sheet.
                        if ((remaining.Count > 0 || boardIndex < lastOtherBoard) && board.LossPercent > options.ToolpathLossPercent + 0.00000001) {
                            remaining = beforeBoard;
                            continue;
                        }
                        boardsFound.Add(board);
                    }
                    // A sheet over the loss budget is accepted only if it is the last used board,
                    // counting the kept non-rectangular boards as well.
                    int lastUsedBoard = Math.Max(lastOtherBoard, boardsFound.Select(grid => grid.BoardIndex).DefaultIfEmpty(-1).Max());
                    // A candidate counts only if it places every part, each sheet is within budget
                    // or is the last one, and each sheet has one part or at least one straight
                    // cut.
                    if (remaining.Count == 0 && boardsFound.All(grid => (grid.BoardIndex == lastUsedBoard || grid.LossPercent <= options.ToolpathLossPercent + 0.00000001) && (grid.Placements.Count == 1 || grid.VerticalCuts.Count + grid.HorizontalCuts.Count > 0)) && (best == null || Better(boardsFound, best, boards))) best = boardsFound;
                }
            }
        }
        return best;
    }
    /// <summary>
    /// Ranks layouts in this order: smaller total sheet area (Width × Height), then fewer sheets,
    /// then less padding, then smaller footprint. Each step uses Epsilon to detect ties.
    /// </summary>
    static bool Better(IReadOnlyList<QuickToolpathBoard> candidate, IReadOnlyList<QuickToolpathBoard> current, IReadOnlyList<NestingBoard> boards) {
        double candidateUsableArea = candidate.Sum(grid => boards[grid.BoardIndex].Width * boards[grid.BoardIndex].Height);
        double currentUsableArea = current.Sum(grid => boards[grid.BoardIndex].Width * boards[grid.BoardIndex].Height);
        if (Math.Abs(candidateUsableArea - currentUsableArea) > Epsilon) return candidateUsableArea < currentUsableArea;
        if (candidate.Count != current.Count) return candidate.Count < current.Count;
        double padding = candidate.Sum(grid => grid.PaddingArea) - current.Sum(grid => grid.PaddingArea);
        if (Math.Abs(padding) > Epsilon) return padding < 0;
        return Footprint(candidate) < Footprint(current) - Epsilon;
    }
    /// <summary>
    /// Sums, over all boards, the area of the bounding box around that board's placements. Every
    /// board here has at least one placement, so Max and Min have data.
    /// </summary>
    static double Footprint(IReadOnlyList<QuickToolpathBoard> grids) {
        return grids.Sum(grid => (grid.Placements.Max(placed => placed.X + placed.Width) - grid.Placements.Min(placed => placed.X)) *
            (grid.Placements.Max(placed => placed.Y + placed.Height) - grid.Placements.Min(placed => placed.Y)));
    }
    /// <summary>
    /// One part in the orientation chosen for this pass. Along runs in the packing direction, Cross
    /// runs across it, and Index is the part's position in the input list, used as its identity.
    /// </summary>
    sealed class Entry { internal Entry(NestingPart part, int index, double along, double cross, bool rotated) { Part = part; Index = index; Along = along; Cross = cross; Rotated = rotated; } internal NestingPart Part { get; } internal int Index { get; } internal double Along { get; } internal double Cross { get; } internal bool Rotated { get; } }
    /// <summary>
    /// Maps each part to an Entry for one direction and policy. When vertical is false, Along is
    /// the part's Width and Cross its Height, and a rotated entry swaps them.
    /// </summary>
    static List<Entry> Orient(IReadOnlyList<NestingPart> parts, PackingOptions options, bool vertical, int policy) {
        // Counts how many parts could take each cross size, keyed by the size rounded to 6
        // decimals. A rotatable non-square part adds to both of its sizes.
        var multiplicity = new Dictionary<double, int>();
        foreach (NestingPart part in parts) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); double w = vertical ? part.Width : part.Height, h = vertical ? part.Height : part.Width;
            foreach (double cross in options.AllowRotation && part.CanRotate ? new[] { w, h }.Distinct() : new[] { w }) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); double key = Math.Round(cross, 6); multiplicity.TryGetValue(key, out int v); multiplicity[key] = v + 1; } }
        var entries = new List<Entry>(); for (int i = 0; i < parts.Count; i++) {
            NestingSearchScope.Checkpoint("QuickToolpathPlanner");
            // Despite its name, defaultCross holds the unrotated Along size, and alongWhenRotated
            // holds the unrotated Cross size.
            var part = parts[i]; double defaultCross = vertical ? part.Height : part.Width, alongWhenRotated = vertical ? part.Width : part.Height;
            // Policy 1 rotates a part so that its longer side runs along. Policy 2 rotates when
            // the resulting cross size is shared by more parts than the native one, which helps
            // form full rows.
            bool rotate = options.AllowRotation && part.CanRotate && (policy == 1 ? defaultCross < alongWhenRotated : policy == 2 && multiplicity[Math.Round(defaultCross, 6)] > multiplicity[Math.Round(alongWhenRotated, 6)]);
            entries.Add(new Entry(part, i, rotate ? alongWhenRotated : defaultCross, rotate ? defaultCross : alongWhenRotated, rotate)); }
        return entries;
    }
    /// <summary>
    /// Lists candidate column counts for BuildGrid: 1 to 8, the total count, its rounded-up square
    /// root, and the three largest same-cross group sizes. It also adds the counts that fit each
    /// board.
    /// </summary>
    static IEnumerable<int> ColumnCounts(List<Entry> entries, int[] boardIndices, IReadOnlyList<NestingBoard> boards, PackingOptions options, bool vertical) {
        var counts = new HashSet<int>(Enumerable.Range(1, Math.Min(8, entries.Count))); counts.Add(entries.Count); counts.Add((int)Math.Ceiling(Math.Sqrt(entries.Count)));
        foreach (int count in ScopedSearchOrdering.OrderByDescendingScoped(entries.GroupBy(entry => Math.Round(entry.Cross, 6)).Select(group => group.Count()), count => count, null).Take(3)) counts.Add(count);
        double[] alongSamples = { entries.Min(entry => entry.Along), entries.Average(entry => entry.Along), entries.Max(entry => entry.Along) };
        int maximumColumns = 0;
        // Counts how many parts of the min, average and max Along size fit in a row. With a limit
        // of 1000, spacing 10 and along 240, floor(1010 / 250) gives 4. The result is capped at
        // the entry count.
        foreach (int boardIndex in boardIndices) foreach (double along in alongSamples) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); double alongLimit = (vertical ? boards[boardIndex].Height : boards[boardIndex].Width) - 2.0 * options.ProcessEdge; if (alongLimit <= 0) continue; int columns = (int)Math.Min(entries.Count, Math.Floor((alongLimit + options.Spacing + Epsilon) / (along + options.Spacing))); counts.Add(columns); maximumColumns = Math.Max(maximumColumns, columns); }
        // When all entries are identical, the widest count that fits is the only useful one.
        if (maximumColumns > 0 && entries.All(entry => entry.Along == entries[0].Along && entry.Cross == entries[0].Cross)) return new[] { maximumColumns };
        // Counts above every board's fit are dropped. If no board has room, the list is empty and
        // only strips are tried.
        return ScopedSearchOrdering.OrderByScoped(counts.Where(count => count > 0 && count <= maximumColumns), count => count, null);
    }
    /// <summary>
    /// Builds a grid on one board. Columns are shared by all rows, and each column is as wide as
    /// its widest entry, so the cuts between columns and between rows run straight across the
    /// sheet. Returns null when no row fits.
    /// </summary>
    static QuickToolpathBoard BuildGrid(List<Entry> remaining, int boardIndex, NestingBoard board, PackingOptions options, bool vertical, int columns, int ordering) {
        double alongLimit = (vertical ? board.Height : board.Width) - 2.0 * options.ProcessEdge, crossLimit = (vertical ? board.Width : board.Height) - 2.0 * options.ProcessEdge;
        if (alongLimit <= 0 || crossLimit <= 0) return null;
        double materialScale = alongLimit * crossLimit; var groups = new List<List<Entry>>();
        bool alreadyCanonical = remaining.All(entry => entry.Along == remaining[0].Along && entry.Cross == remaining[0].Cross);
        // Orders by cross descending, then along descending, then index, so that equal cross sizes
        // sit together. Identical entries keep their incoming order.
        IEnumerable<Entry> ordered = alreadyCanonical ? (IEnumerable<Entry>)remaining : ScopedSearchOrdering.ThenByScoped(ScopedSearchOrdering.ThenByDescendingScoped(ScopedSearchOrdering.OrderByDescendingScoped(remaining, entry => entry.Cross, null), entry => entry.Along, null), entry => entry.Index, null);
        // Each entry is compared with the first entry of the current group, so a group never spans
        // more than DimensionTolerance from its first value.
        foreach (Entry entry in ordered) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); if (groups.Count == 0 || Math.Abs(groups[groups.Count - 1][0].Cross - entry.Cross) > DimensionTolerance) groups.Add(new List<Entry>()); groups[groups.Count - 1].Add(entry); }
        // Ordering 1 stacks the most populous groups first, breaking ties by larger cross size.
        if (ordering != 0) groups = ScopedSearchOrdering.ThenByDescendingScoped(ScopedSearchOrdering.OrderByDescendingScoped(groups, group => group.Count, null), group => group[0].Cross, null).ToList();
        var rows = new List<Row>(); var columnWidths = new List<double>(); var consumed = new HashSet<int>(); double used = 0;
        // Entries larger than the sheet are filtered out here and stay in remaining for later
        // boards.
        foreach (List<Entry> source in groups) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); var group = source.Where(entry => entry.Along <= alongLimit + Epsilon && entry.Cross <= crossLimit + Epsilon);
            IEnumerable<Entry> orderedGroup = alreadyCanonical ? group : ScopedSearchOrdering.ThenByScoped(ScopedSearchOrdering.OrderByDescendingScoped(group, entry => entry.Along, null), entry => entry.Index, null);
            // A row is as tall as the largest cross size in its group.
            var queue = orderedGroup.ToList(); double rowHeight = queue.Count == 0 ? 0 : queue.Max(entry => entry.Cross);
            while (queue.Count > 0) { NestingSearchScope.Checkpoint("QuickToolpathPlanner");
                // Once the next row would overflow across the sheet, this group stops. Later
                // groups may still fit if their rows are thinner.
                if (used + (rows.Count == 0 ? 0 : options.Spacing) + rowHeight > crossLimit + Epsilon) break;
                bool rowAdded = false; int take = 0; double currentAlong = columnWidths.Sum() + Math.Max(0, columnWidths.Count - 1) * options.Spacing;
                // Counts how many leading entries fit if existing columns only widen to their
                // Along size and new columns add spacing. The count is capped at the column count.
                for (int i = 0; i < Math.Min(columns, queue.Count); i++) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); double extra = i < columnWidths.Count ? Math.Max(0, queue[i].Along - columnWidths[i]) : queue[i].Along + (i == 0 ? 0 : options.Spacing); if (currentAlong + extra > alongLimit + Epsilon) break; currentAlong += extra; take++; }
                // Tries the widest row first and shrinks it until the widened column set,
                // including spacing, fits the along limit.
                for (int width = take; width > 0; width--) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); var candidateEntries = queue.Take(width).ToList(); var candidateWidths = new List<double>(columnWidths); for (int i = 0; i < width; i++) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); if (i == candidateWidths.Count) candidateWidths.Add(candidateEntries[i].Along); else candidateWidths[i] = Math.Max(candidateWidths[i], candidateEntries[i].Along); } if (candidateWidths.Sum() + (candidateWidths.Count - 1) * options.Spacing > alongLimit + Epsilon) continue;
                    used += (rows.Count == 0 ? 0 : options.Spacing) + rowHeight; rows.Add(new Row(queue.Take(width).ToList())); columnWidths = candidateWidths; foreach (Entry entry in rows[rows.Count - 1].Entries) consumed.Add(entry.Index);
                    queue.RemoveRange(0, width); rowAdded = true; break; }
                if (!rowAdded) break; } }
        // Only the entries placed in rows leave remaining. Entries that did not fit wait for the
        // next board.
        if (rows.Count == 0) return null; remaining.RemoveAll(entry => consumed.Contains(entry.Index));
        var placements = new List<Placement>(); var xCuts = new List<double>(); var yCuts = new List<double>(); double orthogonal = options.ProcessEdge;
        // Cuts fall in the middle of each column gap. With ProcessEdge 5, a first column of 100
        // and spacing 10, the first cut is at 110.
        for (int i = 0; i + 1 < columnWidths.Count; i++) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); orthogonal += columnWidths[i]; xCuts.Add(orthogonal + options.Spacing / 2.0); orthogonal += options.Spacing; }
        double along = options.ProcessEdge;
        // Each entry sits at the left edge of its cell in the along direction. The part keeps its
        // own size, and the rest of the cell becomes padding.
        for (int r = 0; r < rows.Count; r++) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); var row = rows[r]; orthogonal = options.ProcessEdge; for (int c = 0; c < row.Entries.Count; c++) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); var entry = row.Entries[c]; placements.Add(new Placement(entry.Part, boardIndex, vertical ? along : orthogonal, vertical ? orthogonal : along, vertical ? entry.Cross : entry.Along, vertical ? entry.Along : entry.Cross, entry.Rotated)); orthogonal += columnWidths[c] + options.Spacing; }
            along += row.Height; if (r + 1 < rows.Count) yCuts.Add(along + options.Spacing / 2.0); along += options.Spacing; }
        // The column-gap and row-gap lists are swapped for vertical layouts, so the X positions
        // always come first.
        return new QuickToolpathBoard(boardIndex, placements, PaddingArea(rows, columnWidths), materialScale, vertical, vertical ? yCuts : xCuts, vertical ? xCuts : yCuts, board.Width * board.Height);
    }
    /// <summary>
    /// Caps the number of open-strip checks in one BuildStrips call. Going past it abandons the
    /// board.
    /// </summary>
    const int StripSearchBudget = 200000;
    /// <summary>
    /// Compact first-fit strip packing: each part goes into the open strip that leaves the smallest remainder, or
    /// opens a new strip while the sheet still has room across.
    /// </summary>
    static QuickToolpathBoard BuildStrips(List<Entry> remaining, int boardIndex, NestingBoard board, PackingOptions options, bool vertical, int ordering) {
        double alongLimit = (vertical ? board.Height : board.Width) - 2.0 * options.ProcessEdge;
        double crossLimit = (vertical ? board.Width : board.Height) - 2.0 * options.ProcessEdge;
        var strips = new List<List<Entry>>(); var stripAlong = new List<double>(); var openStrips = new List<int>(); var crosses = new List<double>();
        // remaining is never empty here, because FindComplete stops before calling a builder when
        // nothing is left.
        double minimumLength = remaining.Min(entry => entry.Along);
        int iterations = 0;
        var consumed = new HashSet<int>(); double totalUsedCross = 0;
        // Ordering 0 places the thickest parts first. Other orderings place the longest parts
        // first. Index breaks ties so the order is repeatable.
        foreach (Entry entry in ordering == 0 ? ScopedSearchOrdering.ThenByScoped(ScopedSearchOrdering.ThenByDescendingScoped(ScopedSearchOrdering.OrderByDescendingScoped(remaining, e => e.Cross, null), e => e.Along, null), e => e.Index, null) : ScopedSearchOrdering.ThenByScoped(ScopedSearchOrdering.ThenByDescendingScoped(ScopedSearchOrdering.OrderByDescendingScoped(remaining, e => e.Along, null), e => e.Cross, null), e => e.Index, null)) {
            NestingSearchScope.Checkpoint("QuickToolpathPlanner");
            if (entry.Along > alongLimit + Epsilon || entry.Cross > crossLimit + Epsilon) continue;
            int stripIndex = -1; double best = double.MaxValue;
            // Past the budget the whole board returns null, and FindComplete moves on to the next
            // board.
            foreach (int candidate in openStrips) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); if (++iterations > StripSearchBudget) return null;
                // Joining a strip lengthens it by spacing plus the part's along size, and thickens
                // the strip if this part is thicker, which uses more of the cross budget.
                double along = stripAlong[candidate] + options.Spacing + entry.Along, newTotal = totalUsedCross + Math.Max(0, entry.Cross - crosses[candidate]);
                if (along > alongLimit + Epsilon || newTotal > crossLimit + Epsilon) continue;
                double remainder = alongLimit - along; if (remainder < best) { stripIndex = candidate; best = remainder; } }
            // With no fitting open strip, a new strip opens if the part's cross size, plus spacing
            // after the first strip, still fits. Otherwise the part is skipped on this board.
            if (stripIndex < 0) { double extraCross = entry.Cross + (strips.Count == 0 ? 0 : options.Spacing); if (totalUsedCross + extraCross > crossLimit + Epsilon) continue;
                stripIndex = strips.Count; openStrips.Add(stripIndex); strips.Add(new List<Entry>()); stripAlong.Add(0); crosses.Add(entry.Cross); totalUsedCross += extraCross; }
            else { totalUsedCross += Math.Max(0, entry.Cross - crosses[stripIndex]); crosses[stripIndex] = Math.Max(crosses[stripIndex], entry.Cross); }
            stripAlong[stripIndex] += (strips[stripIndex].Count == 0 ? 0 : options.Spacing) + entry.Along; strips[stripIndex].Add(entry);
            // A strip closes once its remaining length cannot hold spacing plus the shortest part
            // in remaining.
            if (alongLimit - stripAlong[stripIndex] < options.Spacing + minimumLength - Epsilon) openStrips.Remove(stripIndex);
            consumed.Add(entry.Index);
        }
        // Returns null if no part fit, so FindComplete skips this board.
        if (consumed.Count == 0) return null;
        var placements = new List<Placement>(); double cross = options.ProcessEdge, padding = 0;
        for (int s = 0; s < strips.Count; s++) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); double along = options.ProcessEdge;
            // Padding is the strip area beside each part that is thinner than its strip, summed
            // over all parts.
            foreach (Entry entry in strips[s]) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); placements.Add(new Placement(entry.Part, boardIndex, vertical ? cross : along, vertical ? along : cross, vertical ? entry.Cross : entry.Along, vertical ? entry.Along : entry.Cross, entry.Rotated)); padding += entry.Along * (crosses[s] - entry.Cross); along += entry.Along + options.Spacing; }
            cross += crosses[s] + options.Spacing; }
        remaining.RemoveAll(entry => consumed.Contains(entry.Index));
        // Unlike grids, strip cuts are found afterwards from the gaps between the placed parts.
        return new QuickToolpathBoard(boardIndex, placements, padding, alongLimit * crossLimit, vertical, StraightCuts(placements, options.Spacing, true), StraightCuts(placements, options.Spacing, false), board.Width * board.Height);
    }
    /// <summary>
    /// Sweeps placements in order of start position, tracking the furthest end so far. A gap of at
    /// least spacing gets a cut at its midpoint. For example, an end at 105 and a next start at 115
    /// with spacing 10 give a cut at 110.
    /// </summary>
    internal static List<double> StraightCuts(IReadOnlyList<Placement> placements, double spacing, bool vertical) {
        var cuts = new List<double>(); var ordered = ScopedSearchOrdering.OrderByScoped(placements, placed => vertical ? placed.X : placed.Y, null).ToArray(); if (ordered.Length == 0) return cuts;
        double coveredEnd = vertical ? ordered[0].X + ordered[0].Width : ordered[0].Y + ordered[0].Height;
        foreach (Placement placed in ordered.Skip(1)) { NestingSearchScope.Checkpoint("QuickToolpathPlanner"); double start = vertical ? placed.X : placed.Y; if (start - coveredEnd >= spacing - Epsilon) cuts.Add((start + coveredEnd) / 2.0); coveredEnd = Math.Max(coveredEnd, start + (vertical ? placed.Width : placed.Height)); }
        return cuts;
    }
    /// <summary>
    /// A row's height is its thickest entry's cross size.
    /// </summary>
    sealed class Row { internal Row(IList<Entry> entries) { Entries = entries; Height = entries.Max(entry => entry.Cross); } internal IList<Entry> Entries { get; } internal double Height { get; } }
    /// <summary>
    /// Sums, for each grid cell, the cell area (row height × column width) minus the part area.
    /// Cells never count as negative.
    /// </summary>
    static double PaddingArea(IEnumerable<Row> rows, IReadOnlyList<double> widths) { double area = 0; foreach (Row row in rows) for (int i = 0; i < row.Entries.Count; i++) area += Math.Max(0, row.Height * widths[i] - row.Entries[i].Along * row.Entries[i].Cross); return area; }
}
}
