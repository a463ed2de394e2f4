using System;
using System.Collections.Generic;
using App.Strings;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;

namespace TortaRia.RecNest.Cad;

/// <summary>
/// Runs a result write only after the approved plan has passed validation.
/// </summary>
public static class ResultWriteBoundary
{
    public static void ExecuteValidated(
        NestingPlan plan,
        IReadOnlyList<ResultBoardRegion> boards,
        IReadOnlyList<string> sourceIds,
        double spacing,
        double tolerance,
        Action write)
    {
        // Validation runs before the null check on the callback and before writing, so a plan that
        // fails validation throws and nothing is written.
        PlanValidator.Validate(plan, boards, sourceIds, spacing, tolerance);
        if (write == null)
            throw new ArgumentNullException(StringTable.GetString497());
        write();
    }
}
