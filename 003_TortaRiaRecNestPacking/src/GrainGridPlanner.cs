/*
 * Tries to beat a baseline nesting plan when every part is the same size and the parts sit on a
 * complete, evenly spaced source grid. It checks that the grid is full, regular and small, then
 * builds masks for each board: slot maps at lattice phases that show which grid positions fit
 * inside the board's usable area. For each of four tie-break directions, it goes board by board
 * and shifts the source grid over every mask, greedily keeping the shift that covers the most
 * unassigned cells. Cells left over go to later boards or stay unplaced. Each resulting plan is
 * passed through the refill and toolpath passes, then validated and compared with the best plan so
 * far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Geom = TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>
    /// Finite-lattice optimizer for same-size parts laid out on a regular
    /// source grid. Every phase lies on a valid board-wide panel lattice;
    /// unassigned slots remain available to later boards.
    /// </summary>
    internal static class GrainGridPlanner
    {
        /// <summary>
        /// Absolute tolerance used to merge grid coordinates and to compare sizes, steps and
        /// phases.
        /// </summary>
        private const double Tolerance = 1e-7;

        /// <summary>
        /// Returns either the baseline or a candidate that is valid and scored better by
        /// GrainBoardFitLayout.IsBetter; any failed precondition returns the baseline unchanged.
        /// </summary>
        internal static NestingPlan Improve(
            NestingPlan baseline,
            IReadOnlyList<GrainSource> sources,
            IReadOnlyList<NestingBoard> boards,
            PackingOptions options)
        {
            // Size caps bound the search. Single quantities and distinct source ids ensure each
            // grid cell stands for exactly one part.
            if (sources.Count < 4 || sources.Count > 128 || boards.Count > 32 ||
                options.HasToolpathRestriction ||
                sources.Any(source => source.Quantity != 1) ||
                sources.Select(source => source.Part.SourceId).Distinct().Count() != sources.Count ||
                boards.Any(board => board.UsablePolygon != null && board.UsablePolygon.Points.Count > 256))
                return baseline;
            // The first part's size is the reference that every other part must match within
            // Tolerance.
            double width = sources[0].Part.Width;
            double height = sources[0].Part.Height;
            if (sources.Any(source => Math.Abs(source.Part.Width - width) > Tolerance ||
                        Math.Abs(source.Part.Height - height) > Tolerance))
                return baseline;
            // Distinct X and Y values give the grid's column and row coordinates.
            double[] columns = Coordinates(sources.Select(source => source.SourceBounds.X));
            double[] rows = Coordinates(sources.Select(source => source.SourceBounds.Y));
            // The product test requires a complete grid: for example, 3 columns by 4 rows needs
            // exactly 12 sources.
            if (columns.Length < 2 || rows.Length < 2 || columns.Length > 32 ||
                rows.Length > 32 || columns.Length * rows.Length != sources.Count)
                return baseline;
            // Steps are taken from the first two coordinates. Later checks require gaps no smaller
            // than the part and at most max(5, Spacing) wider, and every coordinate to sit at
            // first + index * step.
            double stepX = columns[1] - columns[0];
            double stepY = rows[1] - rows[0];
            if (stepX < width - Tolerance || stepY < height - Tolerance ||
                stepX - width > Math.Max(5.0, options.Spacing) ||
                stepY - height > Math.Max(5.0, options.Spacing) ||
                columns.Where((value, index) => Math.Abs(value - columns[0] - index * stepX) > Tolerance).Any() ||
                rows.Where((value, index) => Math.Abs(value - rows[0] - index * stepY) > Tolerance).Any())
                return baseline;
            // Rounding turns each source position into integer lattice indices.
            Cell[] cells = sources.Select(source => new Cell(source,
                (int)Math.Round((source.SourceBounds.X - columns[0]) / stepX),
                (int)Math.Round((source.SourceBounds.Y - rows[0]) / stepY))).ToArray();
            // Two sources on the same cell would be counted as one, so that case returns the
            // baseline.
            if (cells.Select(cell => Tuple.Create(cell.Column, cell.Row)).Distinct().Count() != cells.Length)
                return baseline;
            var masks = boards.Select(board => Masks(board, options.ProcessEdge, width, height, stepX, stepY,
                columns.Length, rows.Length)).ToArray();
            NestingPlan best = baseline;
            // Shared work budget, reduced by the unassigned count at each tried shift across all
            // directions; when it runs out, the best plan found so far is returned.
            long search = 4000000;
            // Bit 0 of direction flips the column preference and bit 1 flips the row preference in
            // the order tie-break.
            for (int direction = 0; direction < 4; direction++)
            {
                NestingSearchScope.Checkpoint("GrainGridPlanner");
                // Each direction starts again from all cells, so its plan does not depend on the
                // other directions.
                var unassigned = cells.ToList();
                var placements = new List<Placement>();
                for (int boardIndex = 0; boardIndex < boards.Count && unassigned.Count > 0; boardIndex++)
                {
                    NestingSearchScope.Checkpoint("GrainGridPlanner");
                    Match selected = null;
                    // The shift ranges cover every offset at which at least one source cell can
                    // land inside the mask.
                    foreach (var mask in masks[boardIndex])
                        for (int shiftRow = 1 - rows.Length; shiftRow < mask.Rows; shiftRow++)
                            for (int shiftColumn = 1 - columns.Length; shiftColumn < mask.Columns; shiftColumn++)
                            {
                                NestingSearchScope.Checkpoint("GrainGridPlanner");
                                search -= unassigned.Count;
                                if (search < 0)
                                    return best;
                                Cell[] members = unassigned.Where(cell => mask.Contains(cell.Column + shiftColumn,
                                    cell.Row + shiftRow)).ToArray();
                                // Shifts covering fewer cells than the current choice cannot win,
                                // so they are skipped before scoring.
                                if (members.Length == 0 || (selected != null && members.Length < selected.Members.Length))
                                    continue;
                                // Adjacency counts right and below neighbour pairs inside the
                                // covered set, which favours compact blocks.
                                int adjacency = 0;
                                foreach (var cell in members)
                                    adjacency += members.Count(other => (other.Column == cell.Column + 1 && other.Row == cell.Row) ||
                                        (other.Row == cell.Row + 1 && other.Column == cell.Column));
                                // Lower order wins ties. For direction 0 with 3 rows, cell (1,2)
                                // adds 1*3 - 2 = 1, so low columns and high rows are preferred.
                                int order = members.Sum(cell => ((direction & 1) == 0 ? cell.Column : -cell.Column)
                                    * rows.Length + ((direction & 2) == 0 ? -cell.Row : cell.Row));
                                // Ranking is: more members, then higher adjacency, then lower
                                // order.
                                if (selected == null || members.Length > selected.Members.Length ||
                                    adjacency > selected.Adjacency || (adjacency == selected.Adjacency && order < selected.Order))
                                    selected = new Match(mask, shiftColumn, shiftRow, members, adjacency, order);
                            }
                    // A board with no usable mask gets no parts, and the cells stay for later
                    // boards.
                    if (selected == null)
                        continue;
                    foreach (var cell in selected.Members)
                    {
                        NestingSearchScope.Checkpoint("GrainGridPlanner");
                        var part = cell.Source.Part;
                        // Each placed part is a copy tagged with a board-specific string; its size
                        // and identifiers are kept.
                        var copy = new NestingPart(part.SourceId, part.SourceIndex, part.Width, part.Height,
                            part.CanRotate, "$GRAIN-GRID-" + boardIndex, part.Identifier);
                        // Source offset plus mask origin plus shift times step puts the cell at
                        // lattice slot (Column + shift, Row + shift) on the board.
                        placements.Add(new Placement(copy, boardIndex,
                            selected.Mask.Origin.X + selected.Column * stepX + cell.Source.SourceBounds.X - columns[0],
                            selected.Mask.Origin.Y + selected.Row * stepY + cell.Source.SourceBounds.Y - rows[0],
                            part.Width, part.Height, false));
                        // Removing placed cells keeps later boards from placing them again.
                        unassigned.Remove(cell);
                    }
                }
                // Unassigned cells become the plan's unplaced parts.
                var candidate = new NestingPlan(placements, unassigned.Select(cell => cell.Source.Part).ToArray());
                candidate = GrainSubsetRefill.Improve(candidate, sources, boards, options);
                candidate = GrainPlacedToolpathOptimizer.Improve(candidate, boards, options);
                // The candidate from the later passes is checked again, so a plan that breaks
                // geometry is never kept.
                if (Valid(candidate, boards, options) && GrainBoardFitLayout.IsBetter(candidate, best, sources, options))
                    best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Sorts values and keeps only those more than Tolerance above the last kept value; for
        /// example, 0, 1e-8 and 10 give [0, 10].
        /// </summary>
        private static double[] Coordinates(IEnumerable<double> values) =>
            values.OrderByScoped(value => value).Aggregate(new List<double>(), (all, value) =>
            {
                if (all.Count == 0 || value - all[all.Count - 1] > Tolerance)
                    all.Add(value);
                return all;
            }).ToArray();

        /// <summary>
        /// Builds one slot mask for each lattice phase on a board. An empty array means the board
        /// is skipped.
        /// </summary>
        private static Mask[] Masks(NestingBoard board, double edge, double width, double height,
            double stepX, double stepY, int sourceColumns, int sourceRows)
        {
            double usableWidth = board.Width - 2.0 * edge;
            double usableHeight = board.Height - 2.0 * edge;
            // Boards where the part does not fit, or where more than 32 steps fit in either
            // direction, get no masks.
            if (usableWidth < width || usableHeight < height || usableWidth / stepX > 32 ||
                usableHeight / stepY > 32)
                return new Mask[0];
            // The process-edge corner is always the first phase.
            var origins = new List<Geom.Point2> { new Geom.Point2(edge, edge) };
            // With a usable polygon, extra phases come from feasible origins of blocks from 1x1 up
            // to 5x5 cells, so lattices can line up with irregular usable areas.
            if (board.UsablePolygon != null)
                for (int rowsUsed = 1; rowsUsed <= Math.Min(5, sourceRows); rowsUsed++)
                    for (int columnsUsed = 1; columnsUsed <= Math.Min(5, sourceColumns); columnsUsed++)
                    {
                        NestingSearchScope.Checkpoint("GrainGridPlanner");
                        // Band and girth are the block's outer width and height: one part plus
                        // (count - 1) steps.
                        double band = width + (columnsUsed - 1) * stepX;
                        double girth = height + (rowsUsed - 1) * stepY;
                        if (band > usableWidth || girth > usableHeight)
                            continue;
                        // At most the 16 lowest feasible origins, ordered by Y then X, are used
                        // for each block size.
                        foreach (var point in board.UsablePolygon.FeasibleRectangleOrigins(band, girth,
                            edge, edge, board.Width - edge - band, board.Height - edge - girth, 1e-9)
                                .OrderByScoped(item => item.Y).ThenByScoped(item => item.X).Take(16))
                        {
                            NestingSearchScope.Checkpoint("GrainGridPlanner");
                            // Reducing an origin modulo the step gives its lattice phase, in
                            // [edge, edge + step). Origins of one lattice therefore share a phase
                            // and are deduplicated.
                            double phaseX = edge + (point.X - edge) % stepX;
                            double phaseY = edge + (point.Y - edge) % stepY;
                            // Phases already listed are skipped, and the list is capped at 128.
                            if (origins.Any(existing => Math.Abs(existing.X - phaseX) < Tolerance &&
                                    Math.Abs(existing.Y - phaseY) < Tolerance) || origins.Count >= 128)
                                continue;
                            origins.Add(new Geom.Point2(phaseX, phaseY));
                        }
                    }
            var masks = new List<Mask>();
            foreach (var origin in origins)
            {
                NestingSearchScope.Checkpoint("GrainGridPlanner");
                // Slot count along each axis: for a width of 100, edge 5, origin 5, part 20 and
                // step 22, floor(70/22) = 3 gives 4 columns. The 1e-10 absorbs rounding at exact
                // fits.
                int columns = Math.Max(0, 1 + (int)Math.Floor((board.Width - edge - origin.X - width) / stepX + 1e-10));
                int rows = Math.Max(0, 1 + (int)Math.Floor((board.Height - edge - origin.Y - height) / stepY + 1e-10));
                var mask = new Mask(origin, columns, rows);
                for (int row = 0; row < rows; row++)
                    for (int column = 0; column < columns; column++)
                        mask.Slots[column, row] = board.UsablePolygon == null || board.UsablePolygon.Contains(
                            new Geom.Rect2(origin.X + column * stepX, origin.Y + row * stepY, width, height), 1e-9);
                masks.Add(mask);
            }
            return masks.ToArray();
        }

        /// <summary>
        /// Rejects a plan if a placement leaves the process-edge margin or the usable polygon, or
        /// if two placements on one board overlap within the required spacing.
        /// </summary>
        private static bool Valid(NestingPlan plan, IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            foreach (var placement in plan.Placements)
            {
                NestingSearchScope.Checkpoint("GrainGridPlanner");
                var board = boards[placement.BoardIndex];
                if (placement.X < options.ProcessEdge - 1e-9 || placement.Y < options.ProcessEdge - 1e-9 ||
                    placement.X + placement.Width > board.Width - options.ProcessEdge + 1e-9 ||
                    placement.Y + placement.Height > board.Height - options.ProcessEdge + 1e-9 ||
                    (board.UsablePolygon != null && !board.UsablePolygon.Contains(placement.Bounds, 1e-9)))
                    return false;
            }
            for (int first = 0; first < plan.Placements.Count; first++)
                for (int second = first + 1; second < plan.Placements.Count; second++)
                {
                    NestingSearchScope.Checkpoint("GrainGridPlanner");
                    var a = plan.Placements[first];
                    var b = plan.Placements[second];
                    if (a.BoardIndex != b.BoardIndex)
                        continue;
                    // Parts that share a non-null spacing group are checked with zero spacing.
                    double spacing = a.Part.SpacingGroupId != null && a.Part.SpacingGroupId == b.Part.SpacingGroupId
                        ? 0.0 : options.Spacing;
                    if (LinkRectNestEngine.RectanglesOverlap(a.Bounds, b.Bounds, spacing))
                        return false;
                }
            return true;
        }

        /// <summary>
        /// Source part together with its integer lattice column and row.
        /// </summary>
        private sealed class Cell
        {
            internal readonly GrainSource Source;
            internal readonly int Column;
            internal readonly int Row;
            internal Cell(GrainSource source, int column, int row)
            {
                Source = source; Column = column; Row = row;
            }
        }

        /// <summary>
        /// Slot grid for one lattice phase on a board; true marks a usable slot.
        /// </summary>
        private sealed class Mask
        {
            internal readonly Geom.Point2 Origin;
            internal readonly int Columns;
            internal readonly int Rows;
            internal readonly bool[,] Slots;
            internal Mask(Geom.Point2 origin, int columns, int rows)
            {
                Origin = origin; Columns = columns; Rows = rows;
                Slots = new bool[columns, rows];
            }
            /// <summary>
            /// Indices outside the grid count as unusable, which allows shifts into negative
            /// offsets.
            /// </summary>
            internal bool Contains(int column, int row) =>
                column >= 0 && row >= 0 && column < Columns && row < Rows && Slots[column, row];
        }

        /// <summary>
        /// Best shift found so far on one board, with the cells it covers and its tie-break scores.
        /// </summary>
        private sealed class Match
        {
            internal readonly Mask Mask;
            internal readonly int Column;
            internal readonly int Row;
            internal readonly int Adjacency;
            internal readonly int Order;
            internal readonly Cell[] Members;
            internal Match(Mask mask, int column, int row, Cell[] members, int adjacency, int order)
            { Mask = mask; Column = column; Row = row; Members = members; Adjacency = adjacency; Order = order; }
        }
    }

    /// <summary>
    /// Source part with its original bounds and copy count; the constructor rejects null arguments
    /// and quantities below 1.
    /// </summary>
    public sealed class GrainSource
    {
        public GrainSource(NestingPart part, Geom.Rect2 sourceBounds, int quantity)
        {
            if (part == null) throw new ArgumentNullException("part");
            if (sourceBounds == null) throw new ArgumentNullException("sourceBounds");
            if (quantity < 1) throw new ArgumentOutOfRangeException("quantity");
            Part = part;
            SourceBounds = sourceBounds;
            Quantity = quantity;
        }

        public NestingPart Part { get; private set; }
        public Geom.Rect2 SourceBounds { get; private set; }
        public int Quantity { get; private set; }
    }
}
