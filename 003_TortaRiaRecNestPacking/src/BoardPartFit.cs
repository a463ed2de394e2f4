/*
 * Decides whether a part's bounding rectangle fits on a board while keeping a margin of
 * processEdge on every side. The part is tried at 0 degrees first, and at 90 degrees only when
 * rotation is allowed. CanFitAnyPart runs CanFit over a list and stops at the first success. Both
 * paths end in FitsOrientation, which checks the margin box and then asks the board's usable
 * polygon, if it has one, for at least one feasible origin.
 */
using System;
using System.Collections.Generic;

namespace TortaRia.RecNest.Packing
{
    public static class BoardPartFit
    {
        public static bool CanFit(
            NestingBoard board,
            NestingPart part,
            bool allowRotation,
            double processEdge,
            double tolerance)
        {
            if (board == null) throw new ArgumentNullException("board");
            if (part == null) throw new ArgumentNullException("part");
            // The swapped orientation is tried only when both the caller and the part allow
            // rotation. It is also skipped when width and height differ by no more than tolerance,
            // because the swap would test the same box again.
            return FitsOrientation(board, part.Width, part.Height, processEdge, tolerance) || (allowRotation && part.CanRotate && Math.Abs(part.Width - part.Height) > tolerance
                && FitsOrientation(board, part.Height, part.Width, processEdge, tolerance));
        }

        public static bool CanFitAnyPart(
            NestingBoard board,
            IReadOnlyList<NestingPart> parts,
            bool allowRotation,
            double processEdge,
            double tolerance)
        {
            if (parts == null) throw new ArgumentNullException("parts");
            for (int index = 0; index < parts.Count; index++)
                if (CanFit(board, parts[index], allowRotation, processEdge, tolerance)) return true;
            return false;
        }

        private static bool FitsOrientation(NestingBoard board, double width, double height,
            double processEdge, double tolerance)
        {
            // The highest origin coordinates that still leave processEdge free on the far side;
            // valid origins lie between processEdge and these values.
            double maxX = board.Width - processEdge - width;
            double maxY = board.Height - processEdge - height;
            // Example: board width 1000, processEdge 10, part width 985 gives maxX 5, which is
            // below 10 minus tolerance, so the part is rejected.
            if (maxX < processEdge - tolerance || maxY < processEdge - tolerance) return false;
            // A board without a polygon counts as fully usable inside the margin box.
            if (board.UsablePolygon == null) return true;
            return board.UsablePolygon.FeasibleRectangleOrigins(width, height,
                processEdge, processEdge, maxX, maxY, tolerance).Count != 0;
        }
    }
}
