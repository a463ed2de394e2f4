/*
 * Computes a comparison tolerance for plan geometry that grows with the largest absolute
 * coordinate but stays below a tenth of the smallest positive clearance. ForPlan scans the board
 * rectangles, board outlines and placement bounds to find that largest coordinate and the smallest
 * positive gap, then passes both to ForExtents.
 */
using System;
using System.Collections.Generic;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad
{
    public static class GeometryTolerance
    {
        public const double Minimum = 0.001d;
        private const double DoubleEpsilon = 2.220446049250313E-16d;

        public static double ForExtents(double maximumAbsoluteCoordinate, double smallestPositiveClearance)
        {
            var magnitude = Math.Max(1d, Math.Abs(maximumAbsoluteCoordinate));
            // This is sixteen double epsilons per unit of magnitude, floored at Minimum; at
            // magnitude 1e6 it is about 3.6e-9, so 0.001 is returned, and only magnitudes above
            // roughly 2.8e12 lift it past Minimum.
            var scaled = Math.Max(Minimum, magnitude * 16d * DoubleEpsilon);
            // The negated comparison also catches NaN, so zero, negative and NaN clearances leave
            // the scaled value untouched.
            if (!(smallestPositiveClearance > 0d)) return scaled;
            // With a clearance of 0.005 the result is min(0.001, 0.0005) = 0.0005, keeping the
            // tolerance well under the narrowest gap.
            return Math.Min(scaled, smallestPositiveClearance * 0.1d);
        }

        public static double ForPlan(NestingPlan plan, IReadOnlyList<ResultBoardRegion> boards, double spacing)
        {
            var maximum = 1d;
            // Positive infinity marks "no clearance found yet" and is turned into 0 before
            // ForExtents, which then skips the clearance cap.
            var clearance = spacing > 0d ? spacing : double.PositiveInfinity;
            for (var index = 0; index < boards.Count; index++)
            {
                var board = boards[index];
                maximum = MaxAbs(maximum, board.X, board.Y, board.X + board.Width, board.Y + board.Height,
                    board.OutlineX, board.OutlineY, board.OutlineX + board.OutlineWidth, board.OutlineY + board.OutlineHeight);
                // Margins between the usable rectangle and the outline count as clearances; zero
                // or negative margins are ignored by AddClearance.
                AddClearance(board.X - board.OutlineX, ref clearance);
                AddClearance(board.Y - board.OutlineY, ref clearance);
                AddClearance(board.OutlineX + board.OutlineWidth - board.X - board.Width, ref clearance);
                AddClearance(board.OutlineY + board.OutlineHeight - board.Y - board.Height, ref clearance);
            }
            for (var index = 0; index < plan.Placements.Count; index++)
            {
                var bounds = plan.Placements[index].Bounds;
                maximum = MaxAbs(maximum, bounds.X, bounds.Y, bounds.X + bounds.Width, bounds.Y + bounds.Height);
            }
            return ForExtents(maximum, double.IsPositiveInfinity(clearance) ? 0d : clearance);
        }

        private static void AddClearance(double value, ref double clearance)
        {
            if (value > 0d && value < clearance) clearance = value;
        }

        private static double MaxAbs(double current, params double[] values)
        {
            for (var index = 0; index < values.Length; index++) current = Math.Max(current, Math.Abs(values[index]));
            return current;
        }
    }
}
