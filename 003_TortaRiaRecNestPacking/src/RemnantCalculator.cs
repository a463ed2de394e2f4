/*
 * Finds the unused rectangular areas on each output board after nesting and groups equal-sized
 * ones. Calculate takes each board's placements and passes them to PartitionBoard. PartitionBoard
 * cuts the board into a grid along every relevant edge, marks which cells are free and usable, and
 * greedily takes non-overlapping rectangles. Pieces that are too small are dropped. Group then
 * sorts the pieces by their sides regardless of rotation. It writes a shared identifier back into
 * every piece, so pieces have an identifier only after Group has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TortaRia.RecNest.Cad;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing;

/// <summary>One local rectangle unused by nested parts on one output board.</summary>
public sealed class RemnantPiece
{
    public RemnantPiece(int boardIndex, Rect2 bounds)
    {
        BoardIndex = boardIndex;
        Bounds = bounds ?? throw new ArgumentNullException(nameof(bounds));
    }

    public int BoardIndex { get; private set; }
    public Rect2 Bounds { get; private set; }
    /// <summary>
    /// Null until Group assigns the group's identifier; running Group again overwrites it.
    /// </summary>
    public string Identifier { get; internal set; }
}

/// <summary>Remnants sharing the same normalized long-side and short-side dimensions.</summary>
public sealed class RemnantGroup
{
    internal RemnantGroup(string identifier, double length, double height,
        IList<RemnantPiece> pieces)
    {
        Identifier = identifier;
        Length = length;
        Height = height;
        Pieces = new ReadOnlyCollection<RemnantPiece>(pieces);
    }

    public string Identifier { get; private set; }
    public double Length { get; private set; }
    public double Height { get; private set; }
    /// <summary>
    /// Derived from the piece list, so it always matches the number of pieces.
    /// </summary>
    public int Quantity { get { return Pieces.Count; } }
    public IReadOnlyList<RemnantPiece> Pieces { get; private set; }
}

public static class RemnantCalculator
{
    /// <summary>
    /// Results are ordered board by board, and within a board in the row-by-row order of
    /// PartitionBoard. A placement is used only on the board whose list position equals its
    /// BoardIndex.
    /// </summary>
    public static IReadOnlyList<RemnantPiece> Calculate(
        NestingPlan plan, IReadOnlyList<ResultBoardRegion> boards,
        double minimumAreaSquareMeters, double tolerance)
    {
        if (plan == null || boards == null) throw new ArgumentNullException(nameof(plan));
        if (!Finite(minimumAreaSquareMeters) || minimumAreaSquareMeters < 0.0)
            throw new ArgumentOutOfRangeException(nameof(minimumAreaSquareMeters));
        // Converts square metres to the squared coordinate unit, square millimetres, so 0.05
        // becomes 50000.
        double minimumArea = minimumAreaSquareMeters * 1000000.0;
        var remnants = new List<RemnantPiece>();
        for (int boardIndex = 0; boardIndex < boards.Count; boardIndex++)
        {
            PartitionBoard(boardIndex, boards[boardIndex],
                plan.Placements.Where(p => p.BoardIndex == boardIndex).ToList(),
                minimumArea, tolerance, remnants);
        }
        return new ReadOnlyCollection<RemnantPiece>(remnants);
    }

    /// <summary>
    /// Pieces match when their long and short sides agree after rounding to six decimals. A 300 by
    /// 200 piece and a 200 by 300 piece therefore share a group, and groups keep first-seen order.
    /// </summary>
    public static IReadOnlyList<RemnantGroup> Group(IEnumerable<RemnantPiece> pieces)
    {
        if (pieces == null) throw new ArgumentNullException(nameof(pieces));
        var order = new List<string>();
        var groups = new Dictionary<string, List<RemnantPiece>>(StringComparer.Ordinal);
        foreach (var piece in pieces)
        {
            if (piece == null) throw new ArgumentException("Remnants cannot contain null.", nameof(pieces));
            double a = System.Math.Max(piece.Bounds.Width, piece.Bounds.Height);
            double b = System.Math.Min(piece.Bounds.Width, piece.Bounds.Height);
            string key = a.ToString("0.######", CultureInfo.InvariantCulture) + "x" +
                b.ToString("0.######", CultureInfo.InvariantCulture);
            if (!groups.TryGetValue(key, out List<RemnantPiece> group))
            {
                group = new List<RemnantPiece>();
                groups.Add(key, group);
                order.Add(key);
            }
            group.Add(piece);
        }
        var result = new List<RemnantGroup>();
        for (int groupIndex = 0; groupIndex < order.Count; groupIndex++)
        {
            var pieceList = groups[order[groupIndex]];
            // Identifiers are a fixed prefix plus the 1-based group position, and every piece in
            // the group is changed in place to carry it.
            string id = "余料" + (groupIndex + 1).ToString(CultureInfo.InvariantCulture);
            for (int pieceIndex = 0; pieceIndex < pieceList.Count; pieceIndex++)
                pieceList[pieceIndex].Identifier = id;
            // The group's length and height come from its first piece; the other pieces match it
            // only to six decimals.
            result.Add(new RemnantGroup(id, System.Math.Max(pieceList[0].Bounds.Width, pieceList[0].Bounds.Height),
                System.Math.Min(pieceList[0].Bounds.Width, pieceList[0].Bounds.Height), pieceList));
        }
        return new ReadOnlyCollection<RemnantGroup>(result);
    }

    /// <summary>
    /// The rectangles found never overlap, because each one's cells are cleared before the scan
    /// moves on.
    /// </summary>
    private static void PartitionBoard(int boardIndex, ResultBoardRegion board,
        IList<Placement> placements, double minimumArea, double tolerance,
        IList<RemnantPiece> output)
    {
        // Grid lines come from the board edges, every usable-polygon vertex and each placement's
        // edges. This lets every cell be wholly free or wholly blocked.
        var xs = new List<double> { board.X, board.X + board.Width };
        var ys = new List<double> { board.Y, board.Y + board.Height };
        if (board.UsablePolygon != null)
            foreach (var point in board.UsablePolygon.Points) { xs.Add(point.X); ys.Add(point.Y); }
        foreach (var placement in placements)
        {
            // Placement edges are clamped to the board so that parts reaching past it do not add
            // lines outside the board.
            xs.Add(System.Math.Max(board.X, placement.X));
            xs.Add(System.Math.Min(board.X + board.Width, placement.X + placement.Width));
            ys.Add(System.Math.Max(board.Y, placement.Y));
            ys.Add(System.Math.Min(board.Y + board.Height, placement.Y + placement.Height));
        }
        xs = DistinctSorted(xs, tolerance);
        ys = DistinctSorted(ys, tolerance);
        // In this grid true means free and usable; cells outside the
        // usable polygon or under a placement are false.
        var free = new bool[xs.Count - 1, ys.Count - 1];
        for (int column = 0; column < xs.Count - 1; column++)
        for (int row = 0; row < ys.Count - 1; row++)
        {
            var cell = new Rect2(xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row]);
            bool usable = board.UsablePolygon == null || board.UsablePolygon.Contains(cell, tolerance);
            // A cell is free only if it lies inside the usable polygon, when one exists, and
            // overlaps no placement by more than the tolerance.
            free[column, row] = usable && !placements.Any(p => Overlap(cell, p.Bounds, tolerance));
        }

        for (int row = 0; row < ys.Count - 1; row++)
        for (int column = 0; column < xs.Count - 1; column++)
        {
            if (!free[column, row]) continue;
            int width = 1;
            int height = 1;
            // Remove the largest all-true rectangle anchored at this top-left cell
            // so local rectangles never overlap.
            int maximumWidth = int.MaxValue;
            double bestArea = 0.0;
            // Grows the rectangle one row at a time and narrows its width to the shortest run of
            // free cells so far, keeping the largest real area. For example, with 100-wide
            // columns, 50-tall rows and runs of 3, 2, 2, the areas are 15000, 20000 and 30000, so
            // it picks 2 columns by 3 rows.
            for (int candidateHeight = 1; row + candidateHeight <= ys.Count - 1; candidateHeight++)
            {
                int candidateWidth = 0;
                while (column + candidateWidth < xs.Count - 1 &&
                    free[column + candidateWidth, row + candidateHeight - 1]) candidateWidth++;
                maximumWidth = System.Math.Min(maximumWidth, candidateWidth);
                // A blocked cell directly under the anchor ends growth, since no taller rectangle
                // can include it.
                if (maximumWidth == 0) break;
                double area = (xs[column + maximumWidth] - xs[column]) *
                    (ys[row + candidateHeight] - ys[row]);
                if (area > bestArea) { bestArea = area; width = maximumWidth; height = candidateHeight; }
            }
            // Cells are cleared even when the rectangle is later dropped as too small, so those
            // cells are not reused in a later rectangle.
            for (int clearColumn = column; clearColumn < column + width; clearColumn++)
            for (int clearRow = row; clearRow < row + height; clearRow++)
                free[clearColumn, clearRow] = false;
            var remnant = new Rect2(xs[column], ys[row], xs[column + width] - xs[column],
                ys[row + height] - ys[row]);
            // The area must be strictly greater than the minimum, so with a minimum of zero any
            // rectangle of positive area is kept.
            if (remnant.Width * remnant.Height > minimumArea) output.Add(new RemnantPiece(boardIndex, remnant));
        }
    }

    /// <summary>
    /// Drops non-finite values and merges each value into the last kept one when within tolerance.
    /// With tolerance 0.5, the values 0, 0.4 and 0.8 become 0 and 0.8.
    /// </summary>
    private static List<double> DistinctSorted(IEnumerable<double> values, double tolerance)
    {
        var ordered = values.Where(Finite).OrderBy(v => v).ToList();
        var result = new List<double>();
        foreach (var value in ordered)
            if (result.Count == 0 || value - result[result.Count - 1] > tolerance) result.Add(value);
        return result;
    }

    /// <summary>
    /// Rectangles must overlap by more than the tolerance on both axes. A cell at x 0 to 10 and a
    /// part at x 10 to 20 only touch, so this returns false.
    /// </summary>
    private static bool Overlap(Rect2 a, Rect2 b, double tolerance)
    {
        return a.X < b.X + b.Width - tolerance && b.X < a.X + a.Width - tolerance &&
               a.Y < b.Y + b.Height - tolerance && b.Y < a.Y + a.Height - tolerance;
    }
    private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
}
