/*
 * Comparisons of board counts and unplaced area that treat small differences as ties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRia.RecNest.Packing
{
    internal static class GrainBoardAllowance
    {
        internal const double Ratio = 0.05;

        internal static int Extra(int candidateBoards, int baselineBoards)
        {
            // The allowance is 5% of the smaller count, rounded down: 20 gives 1, 39 gives 1, 19
            // gives 0.
            return (int)Math.Floor(Math.Min(candidateBoards, baselineBoards) * Ratio + 0.000000001);
        }

        internal static int CompareUnplacedArea(IEnumerable<NestingPart> candidate, IEnumerable<NestingPart> baseline)
        {
            var difference = candidate.Sum(part => part.Width * part.Height) - baseline.Sum(part => part.Width * part.Height);
            // A finite difference within 1.0 counts as equal; anything else, including NaN, goes
            // to XgaNestEngine.
            return !double.IsNaN(difference) && !double.IsInfinity(difference)
                && Math.Abs(difference) <= 1.0 ? 0 : XgaNestEngine.CompareUnplacedAreas(candidate, baseline);
        }

        internal static int CompareBoardsBeyondAllowance(int candidateBoards, int baselineBoards)
        {
            // Example: 40 against 43 allows 2 extra, so the gap of 3 gives a negative result.
            return Math.Abs(candidateBoards - baselineBoards) <= Extra(candidateBoards, baselineBoards)
                ? 0
                : candidateBoards.CompareTo(baselineBoards);
        }
    }
}
