/*
 * Explains why each part stayed unplaced by testing it alone against every board with
 * BoardPartFit.CanFit. If at least one board could hold the part in an allowed orientation, the
 * reason is CandidateSpaceExhausted; otherwise it is NoBoardCanFit. DiagnoseAll returns one
 * diagnostic per part, in input order. Each diagnostic's message embeds the part's SourceId.
 */
using System;
using System.Collections.Generic;

namespace TortaRia.RecNest.Packing
{
    public static class NestingDiagnostics
    {
        public static IReadOnlyList<UnplacedPartDiagnostic> DiagnoseAll(
            IReadOnlyList<NestingPart> parts,
            IReadOnlyList<NestingBoard> boards,
            bool allowRotation,
            double processEdge,
            double tolerance)
        {
            // Boards are not checked here; Diagnose rejects a null list for the first part, so an
            // empty parts list with null boards returns an empty result.
            if (parts == null) throw new ArgumentNullException("parts");
            var diagnostics = new List<UnplacedPartDiagnostic>(parts.Count);
            for (int index = 0; index < parts.Count; index++)
                diagnostics.Add(Diagnose(parts[index], boards, allowRotation, processEdge, tolerance));
            return diagnostics.AsReadOnly();
        }

        public static UnplacedPartDiagnostic Diagnose(
            NestingPart part,
            IReadOnlyList<NestingBoard> boards,
            bool allowRotation,
            double processEdge,
            double tolerance)
        {
            if (part == null) throw new ArgumentNullException("part");
            if (boards == null) throw new ArgumentNullException("boards");
            // The first board that fits ends the search. An empty board list falls through to
            // NoBoardCanFit.
            for (int boardIndex = 0; boardIndex < boards.Count; boardIndex++)
                if (BoardPartFit.CanFit(boards[boardIndex], part, allowRotation, processEdge, tolerance))
                    return new UnplacedPartDiagnostic(
                        part.SourceId,
                        UnplacedReason.CandidateSpaceExhausted,
                        "未排零件 " + part.SourceId + "：存在能够容纳该零件的大板，但没有剩余的可用排版位置。");
            return new UnplacedPartDiagnostic(
                part.SourceId,
                UnplacedReason.NoBoardCanFit,
                "未排零件 " + part.SourceId + "：所有可用大板均过小，0/90 度方向都无法放入。");
        }
    }
}
