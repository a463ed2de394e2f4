/*
 * Plans cutting layouts of rectangular parts on boards and returns placements, unplaced parts and
 * a diagnostics dictionary. Plan may run the planning pass twice, once on the boards as given and
 * once with each board polygon replaced by a rectangle found inside it, and keeps the result that
 * leaves less unplaced area. Each pass shrinks the boards, builds one or more candidate plans with
 * the strip or link-rect engines or the grain planners, and shifts rectangle-board placements back
 * to board coordinates. Every candidate is validated against the request, and rejected candidates
 * may be salvaged by unplacing offending parts. Surviving candidates are ranked by a fixed chain
 * of tie-breakers, so equal inputs give the same result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TortaRia.RecNest.Geometry;

namespace TortaRia.RecNest.Packing
{
    /// <summary>Deterministic exact-dimension XGA nesting.</summary>
    public sealed class XgaNestEngine
    {
        /// <summary>
        /// Slack for geometric comparisons: polygon creation and offsetting, polygon containment,
        /// and the rotated-dimension check in ValidateResult.
        /// </summary>
        const double Tolerance = 1e-9;
        /// <summary>
        /// Looser slack for output checks: board bounds, grain relative offsets and spacing in
        /// ValidateResult, and the inscribed-rectangle search in InscribedRequest.
        /// </summary>
        const double ValidationTolerance = 0.1;

        /// <summary>
        /// Chooses between the board polygons and their inscribed rectangles according to
        /// BoardShapePolicy, and records the choice under the "board-shape" diagnostic.
        /// </summary>
        public XgaNestingResult Plan(XgaNestingRequest request)
        {
            // Request is checked before Options is read on the next line.
            if (request == null) throw new ArgumentNullException("request");
            var policy = request.Options.BoardShape;
            // Polygon policy plans on the boards as given and never builds the inscribed variant.
            if (policy == BoardShapePolicy.Polygon) return WithShape(PlanShape(request),
                "polygon");
            var inscribed = InscribedRequest(request);
            // A null inscribed request means no board produced an inscribed rectangle, so only the
            // polygon plan is possible, whatever the policy is.
            if (inscribed == null) return WithShape(PlanShape(request), "polygon");
            if (policy == BoardShapePolicy.InscribedRectangle)
                return WithShape(PlanShape(inscribed), "inscribed-rectangle");
            // Any other policy plans both shapes and compares them; only XgaNestingException is
            // caught, so other exceptions still propagate.
            XgaNestingResult polygon = null;
            XgaNestingResult rectangle = null;
            XgaNestingException polygonError = null;
            try { polygon = PlanShape(request); } catch (XgaNestingException e) { polygonError = e; }
            // When the rectangle pass fails, the polygon error is rethrown only if the polygon
            // pass also failed; otherwise rectangle stays null and the polygon result is returned
            // below.
            try { rectangle = PlanShape(inscribed); } catch (XgaNestingException) {
                if (polygon == null) throw polygonError; }
            if (rectangle == null) return WithShape(polygon, "polygon");
            if (polygon == null) return WithShape(rectangle, "inscribed-rectangle");
            // Positive means the rectangle plan leaves more unplaced area. Example: rectangle
            // unplaced area 0.5, polygon 0.2 gives 1, so the polygon wins.
            var comparison = CompareUnplacedAreas(
                rectangle.Unplaced.Select(p => p.ToPackingPart()),
                polygon.Unplaced.Select(p => p.ToPackingPart()));
            // On equal unplaced area, the unplaced part count decides. A full tie leaves
            // comparison at 0, which selects the inscribed rectangle.
            if (comparison == 0) comparison = rectangle.Unplaced.Count.CompareTo(polygon.Unplaced.Count);
            return comparison > 0 ? WithShape(polygon, "polygon") :
                WithShape(rectangle, "inscribed-rectangle");
        }

        /// <summary>
        /// Builds a copy of the request in which each polygon board whose inscribed rectangle can
        /// be found gets a four-corner polygon for that rectangle. Other boards are kept unchanged.
        /// </summary>
        internal static XgaNestingRequest InscribedRequest(XgaNestingRequest request)
        {
            var boards = new List<XgaNestingBoard>(request.Boards.Count); bool any = false;
            foreach (var board in request.Boards)
            {
                // Boards without LocalPolygon, or whose polygon yields no rectangle within
                // ValidationTolerance, fall through to the else branch unchanged.
                if (board.LocalPolygon != null && InscribedRectangle.TryFind(
                    board.LocalPolygon.Select(p => p.X).ToArray(),
                    board.LocalPolygon.Select(p => p.Y).ToArray(), ValidationTolerance,
                    out double x, out double y, out double width, out double height))
                {
                    // Id, origin, size, display angle and texture are kept, so the new board
                    // differs only in its usable polygon. The corners run from (x, y) through (x +
                    // width, y), (x + width, y + height) and (x, y + height).
                    boards.Add(new XgaNestingBoard(board.Id, board.OriginX, board.OriginY,
                        board.Width, board.Height, board.DisplayAngle,
                        new[] { new Point2(x, y), new Point2(x + width, y),
                            new Point2(x + width, y + height), new Point2(x, y + height) },
                        board.Texture));
                    any = true;
                }
                else boards.Add(board);
            }
            // Returning null when nothing was replaced tells Plan that the inscribed variant would
            // duplicate the polygon run.
            return any ? new XgaNestingRequest(request.Version, request.Options,
                request.Parts, boards) : null;
        }

        /// <summary>
        /// Copies the diagnostics into a new ordinal dictionary and sets "board-shape", overwriting
        /// any value the planner already wrote. Placements and unplaced lists are passed through as
        /// they are.
        /// </summary>
        private static XgaNestingResult WithShape(XgaNestingResult result, string shape)
        {
            var diagnostics = result.Diagnostics.ToDictionary(pair => pair.Key, pair => pair.Value,
                StringComparer.Ordinal);
            diagnostics["board-shape"] = shape;
            return new XgaNestingResult(result.Placements, result.Unplaced, diagnostics);
        }

        /// <summary>
        /// Runs one planning pass for the given boards. It prepares the boards, gathers candidates
        /// for the layout policy, validates and ranks them, falls back to salvage when none pass,
        /// and assembles diagnostics.
        /// </summary>
        private XgaNestingResult PlanShape(XgaNestingRequest request)
        {
            // Any part or board with Texture >= 0 sends the whole request to XgaTexturePlanner.
            // None of the candidate, validation or diagnostic steps below run in that case.
            if (request.Parts.Any(part => part.Texture >= 0) ||
                request.Boards.Any(board => board.Texture >= 0))
            {
                return XgaTexturePlanner.Plan(request);
            }
            var options = WithQuality(request.Options.Packing, request.Options.Quality);
            // PrepareBoards reads ProcessEdge from the quality-adjusted options, so the usable
            // area is already shrunk before any engine runs.
            var prepared = PrepareBoards(request.Boards, options.ProcessEdge,
                request.Options.PolygonSafety);
            // The engines get ProcessEdge 0 because the prepared boards already exclude the edge;
            // passing it again would shrink the area twice. AllowStripTrimming is enabled for
            // every engine run.
            var runtimeOptions = new PackingOptions(0, options.Spacing, options.Ordering,
                options.Mode, options.AllowRotation, options.MinimumReusableRemnantAreaSquareMeters,
                options.OptimizeToolpath, options.ToolpathLossPercent,
                options.Restriction)
                { AllowStripTrimming = true };
            var parts = request.Parts.Select(p => p.ToPackingPart()).ToList();
            // engineRunCount is incremented through recordEngineRun by every engine invocation in
            // PlanCandidate, including each call made inside the grain planners. It is reported as
            // "engine-run-count".
            var candidates = new List<Candidate>(); int engineRunCount = 0;
            var recordEngineRun = new Action(() => engineRunCount++);
            switch (request.Options.Layout)
            {
                case LayoutPolicy.Area:
                    AddLayoutCandidates(candidates, "area", parts, request, prepared,
                        runtimeOptions, false, recordEngineRun);
                    break;
                case LayoutPolicy.Strip:
                    AddStripOrFallback(candidates, parts, request, prepared, runtimeOptions,
                        recordEngineRun);
                    break;
                // Layouts other than Area and Strip always add the area candidate. They add a
                // strip candidate only when grain is not Prefer and the strip engine can handle
                // the prepared boards.
                default:
                    AddLayoutCandidates(candidates, "area", parts, request, prepared,
                        runtimeOptions, false, recordEngineRun);
                    if (request.Options.Grain != GrainPolicy.Prefer &&
                        new StripNestEngine().CanPlan(prepared.Boards))
                    {
                        AddLayoutCandidates(candidates, "strip", parts, request, prepared,
                            runtimeOptions, true, recordEngineRun);
                    }
                    break;
            }
            Candidate best = null; NestingPlan bestPlan = null; int rejectedCandidateCount = 0;
            XgaNestingException lastError = null;
            // Candidates are tried in insertion order. Better must be strictly true to replace the
            // current best, so on a full tie the earlier candidate stays.
            foreach (var candidate in candidates)
            {
                // Engine coordinates for rectangle boards start at the inner edge, so the inset is
                // added back before validating against full-size validation boards.
                var plan = ShiftRectangles(candidate.Plan, prepared.RectangleInsets);
                try
                {
                    ValidateResult(request, plan, prepared.ValidationBoards, options,
                        candidate.TrustedGroups);
                }
                catch (XgaNestingException e) when (StringComparer.Ordinal.Equals(e.ErrorCode,
                    "invalid-plan"))
                {
                    lastError = e; rejectedCandidateCount++; continue;
                }
                if (best == null || Better(candidate, best, options)) { best = candidate; bestPlan = plan; }
            }
            int salvagedPartCount = 0;
            // Salvage runs only when every candidate was rejected. The salvaged plan with the most
            // placements wins, and the first success is taken while best is still null.
            if ((best == null || bestPlan == null) && candidates.Count > 0)
            {
                foreach (var candidate in candidates)
                {
                    var attempted = Salvage(request,
                        ShiftRectangles(candidate.Plan, prepared.RectangleInsets),
                        prepared.ValidationBoards, options, candidate.TrustedGroups);
                    if (attempted == null) continue;
                    // Number of parts Salvage moved to unplaced: the salvaged plan's unplaced
                    // count minus the candidate's own.
                    int salvaged = attempted.UnplacedParts.Count -
                        candidate.Plan.UnplacedParts.Count;
                    if (best == null || attempted.Placements.Count > bestPlan.Placements.Count)
                    {
                        best = candidate; bestPlan = attempted; salvagedPartCount = salvaged;
                    }
                }
            }
            // lastError is the rejection from the last rejected candidate. The generic exception
            // covers the case where no candidate was produced at all.
            if (best == null || bestPlan == null) throw lastError ??
                new XgaNestingException("invalid-plan", "没有生成可用的套料候选方案。");
            var sources = request.Parts.ToDictionary(p => p.Id, StringComparer.Ordinal);
            var unplacedIds = new HashSet<string>(bestPlan.UnplacedParts.Select(p => p.SourceId),
                StringComparer.Ordinal);
            // Unplaced parts are reported as the original request objects, in request order, not
            // in the engine's unplaced order.
            var unplaced = request.Parts.Where(p => unplacedIds.Contains(p.Id)).ToList();
            var diagnostics = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "selected-layout", best.Name }, { "grain-policy",
                    request.Options.Grain.ToString().ToLowerInvariant() },
                { "quality", request.Options.Quality.ToString().ToLowerInvariant() },
                { "candidate-count", candidates.Count.ToString(CultureInfo.InvariantCulture) },
                { "preserved-adjacencies", best.Adjacencies.ToString(CultureInfo.InvariantCulture) },
                { "strip-pruned-states", best.Pruned.ToString(CultureInfo.InvariantCulture) },
                { "engine-run-count", engineRunCount.ToString(CultureInfo.InvariantCulture) },
                { "rejected-candidate-count", rejectedCandidateCount.ToString(CultureInfo.InvariantCulture) },
                { "salvaged-part-count", salvagedPartCount.ToString(CultureInfo.InvariantCulture) }
            };
            // The seam-restriction flags are "true" only when a restriction is active and includes
            // that direction's bit.
            diagnostics["toolpath-enabled"] = options.OptimizeToolpath ? "true" : "false";
            diagnostics["restrict-horizontal-seams"] = options.HasToolpathRestriction &&
                (options.Restriction & ToolpathRestriction.Horizontal) != 0
                ? "true" : "false";
            diagnostics["restrict-vertical-seams"] = options.HasToolpathRestriction &&
                (options.Restriction & ToolpathRestriction.Vertical) != 0
                ? "true" : "false";
            // Seam metrics are measured on the selected, shifted plan; G17 keeps full double
            // precision in the diagnostic strings.
            if (options.OptimizeToolpath)
            {
                var quality = ToolpathSeamQuality.Measure(bestPlan, options.Spacing);
                diagnostics["toolpath-obstruction-horizontal"] = quality.Horizontal.ToString(
                    "G17", CultureInfo.InvariantCulture);
                diagnostics["toolpath-obstruction-vertical"] = quality.Vertical.ToString(
                    "G17", CultureInfo.InvariantCulture);
                diagnostics["toolpath-cut-line-positions"] = quality.CutLines.ToString(
                    CultureInfo.InvariantCulture);
                diagnostics["toolpath-message"] = "刀缝对齐已启用；保留对纹、间距和旋转限制。" +
                    "最终刀缝阻挡指标：横向 " +
                    quality.Horizontal.ToString("0.###", CultureInfo.InvariantCulture) +
                    "，纵向 " + quality.Vertical.ToString("0.###", CultureInfo.InvariantCulture) +
                    "（越低越好）；切割顺序仍需检查。";
                // A polygon toolpath report on the candidate adds before/after metrics, each the
                // larger of the horizontal and vertical obstruction, and replaces the generic
                // toolpath message with the report's own.
                if (best.Plan.PolygonToolpathReport != null)
                {
                    var poly = best.Plan.PolygonToolpathReport;
                    diagnostics["toolpath-polygon-improved-boards"] = poly.Improved.ToString(CultureInfo.InvariantCulture);
                    diagnostics["toolpath-obstruction-before"] = Math.Max(poly.Before.Horizontal, poly.Before.Vertical).ToString("G17", CultureInfo.InvariantCulture);
                    diagnostics["toolpath-obstruction-after"] = Math.Max(poly.After.Horizontal, poly.After.Vertical).ToString("G17", CultureInfo.InvariantCulture);
                    diagnostics["toolpath-cut-line-positions-before"] = poly.Before.CutLines.ToString(CultureInfo.InvariantCulture);
                    diagnostics["toolpath-cut-line-positions-after"] = poly.After.CutLines.ToString(CultureInfo.InvariantCulture);
                    diagnostics["toolpath-message"] = poly.Message;
                }
            }
            return new XgaNestingResult(bestPlan.Placements.ToList(), unplaced, diagnostics);
        }

        /// <summary>
        /// Repeatedly validates the plan; on each "invalid-plan" failure it moves the named part
        /// from placements to unplaced and tries again. It returns the first plan that passes, or
        /// null.
        /// </summary>
        private static NestingPlan Salvage(XgaNestingRequest request, NestingPlan plan,
            IReadOnlyList<NestingBoard> boards, PackingOptions options, XgaTrustedGroups trusted)
        {
            var sources = request.Parts.ToDictionary(part => part.Id, StringComparer.Ordinal);
            // Each loop removes one placed part, so Parts.Count + 1 attempts are enough to reach a
            // plan with no placements left.
            for (int attempt = 0; attempt <= request.Parts.Count; attempt++)
            {
                try { ValidateResult(request, plan, boards, options, trusted); return plan; }
                catch (XgaNestingException e)
                {
                    // Pair rules report "first/second" as the part id; taking the text after the
                    // last '/' selects the second member. Example: "A7/B2" gives "B2".
                    string id = e.PartId == null ? null : e.PartId.Substring(e.PartId.LastIndexOf('/') + 1);
                    XgaNestingPart source;
                    // Failures that cannot be pinned on a currently placed request part end
                    // salvage with null, because removing nothing would repeat the same error.
                    if (!StringComparer.Ordinal.Equals(e.ErrorCode, "invalid-plan") || id == null ||
                        !sources.TryGetValue(id, out source) || !plan.Placements.Any(
                            p => p.Part.SourceId == id)) return null;
                    // Every placement of that source id is dropped, and a fresh packing part built
                    // from the request source is appended to unplaced.
                    plan = new NestingPlan(plan.Placements.Where(p => p.Part.SourceId != id).ToList(),
                        plan.UnplacedParts.Concat(new[] { source.ToPackingPart() }).ToList());
                }
            }
            return null;
        }

        /// <summary>
        /// Only Quick, Optimal and Optimized are mapped; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static PackingMode MapQuality(SearchQuality quality)
        {
            switch (quality)
            {
                case SearchQuality.Quick: return PackingMode.Quick;
                case SearchQuality.Optimal: return PackingMode.Optimal;
                case SearchQuality.Optimized: return PackingMode.Optimized;
                default: throw new ArgumentOutOfRangeException("quality");
            }
        }

        /// <summary>
        /// Rebuilds the packing options with Mode taken from the quality setting; every other
        /// constructor argument comes from source.
        /// </summary>
        internal static PackingOptions WithQuality(PackingOptions source,
            SearchQuality quality)
        {
            if (source == null) throw new ArgumentNullException("source");
            return new PackingOptions(source.ProcessEdge, source.Spacing, source.Ordering,
                MapQuality(quality), source.AllowRotation,
                source.MinimumReusableRemnantAreaSquareMeters, source.OptimizeToolpath,
                source.ToolpathLossPercent, source.Restriction);
        }

        /// <summary>
        /// Runs the engines for one candidate under the grain policy. It returns the plan, the
        /// strip engine's pruned-state count, and trusted grain groups when grain is Preserve.
        /// </summary>
        private static Candidate PlanCandidate(string name, IReadOnlyList<NestingPart> parts,
            XgaNestingRequest request, Prepared prepared, PackingOptions options, bool strip,
            Action engineRan)
        {
            int pruned = 0;
            // engine picks LinkRectNestEngine unless a strip layout is requested and no toolpath
            // restriction is set. Only the strip engine adds to pruned, and only through its
            // LastPrunedStateCount.
            Func<IReadOnlyList<NestingPart>, NestingPlan> engine = values =>
            {
                engineRan();
                if (!strip || options.HasToolpathRestriction)
                    return new LinkRectNestEngine().Plan(values, prepared.Boards, options);
                var stripEngine = new StripNestEngine();
                var result = stripEngine.Plan(values, prepared.Boards, options);
                pruned += stripEngine.LastPrunedStateCount;
                return result;
            };
            NestingPlan plan;
            switch (request.Options.Grain)
            {
                case GrainPolicy.Preserve:
                    // Preserve hands request.Parts and the engine delegate to XgaGrainPlanner,
                    // which decides how many engine calls to make.
                    plan = XgaGrainPlanner.PlanPreserve(request.Parts, prepared.Boards, options, engine);
                    break;
                case GrainPolicy.Prefer:
                    // With a toolpath restriction, Prefer plans through GrainOptimizer and a
                    // directional refill. That path counts as a single engine run even though no
                    // engine delegate is called.
                    if (options.HasToolpathRestriction)
                    {
                        engineRan();
                        var sources = request.Parts.Select(part => new GrainSource(part.ToPackingPart(),
                            new Rect2(part.SourceMinX, part.SourceMinY, part.Width, part.Height), 1)).ToArray();
                        plan = XgaGrainPlanner.RefillDirectional(GrainOptimizer.Plan(sources,
                            prepared.Boards, options), prepared.Boards, options);
                    }
                    else
                        plan = XgaGrainPlanner.PlanBoardFitPreserve(request.Parts, prepared.Boards,
                            options, (values, targetBoards) =>
                        {
                            engineRan();
                            return new LinkRectNestEngine().Plan(values, targetBoards, options);
                        });
                    break;
                default: plan = engine(parts); break;
            }
            // Trusted groups are built only for Preserve here; Prefer candidates get theirs in
            // AddLayoutCandidates, and other policies use the empty set, under which any grouped
            // part fails validation.
            var trusted = request.Options.Grain == GrainPolicy.Preserve
                ? BuildTrustedGroups(request, plan) : XgaTrustedGroups.Empty;
            return new Candidate(name, plan, 0, pruned, trusted, 0);
        }

        /// <summary>
        /// Plans one candidate and adds it to candidates. Under Prefer it first scores grain
        /// adjacency and rebuilds the candidate with trusted groups and the adjacent-member count
        /// that Better ranks on.
        /// </summary>
        private static void AddLayoutCandidates(ICollection<Candidate> candidates, string name,
            IReadOnlyList<NestingPart> parts, XgaNestingRequest request, Prepared prepared,
            PackingOptions options, bool strip, Action engineRan)
        {
            var candidate = PlanCandidate(name, parts, request, prepared, options, strip, engineRan);
            if (request.Options.Grain != GrainPolicy.Prefer)
            {
                candidates.Add(candidate); return;
            }
            // Each source rectangle is the part's original position and size, with weight 1, and
            // serves as the reference for counting preserved adjacencies.
            var sources = request.Parts.Select(p => new GrainSource(p.ToPackingPart(),
                new Rect2(p.SourceMinX, p.SourceMinY, p.Width, p.Height), 1)).ToList();
            // The directional counter is used whenever a toolpath restriction is active, matching
            // the directional planning path chosen in PlanCandidate.
            int adjacencies = options.HasToolpathRestriction
                ? DirectionalGridPlanner.CountGrainAdjacency(candidate.Plan, sources, options.Spacing)
                : GrainOptimizer.CountPreservedAdjacency(candidate.Plan, sources, options.Spacing);
            candidates.Add(new Candidate(name, candidate.Plan, adjacencies,
                candidate.Pruned, BuildTrustedGroups(request, candidate.Plan),
                GrainBoardFitLayout.PreservedAdjacentMembers(candidate.Plan, sources,
                    options.Spacing)));
        }

        /// <summary>
        /// Adds strip candidates, or an "area-fallback" candidate when the strip engine cannot plan
        /// these boards or when strip places no part from a non-empty list.
        /// </summary>
        private static void AddStripOrFallback(ICollection<Candidate> candidates,
            IReadOnlyList<NestingPart> parts, XgaNestingRequest request, Prepared prepared,
            PackingOptions options, Action engineRan)
        {
            var stripEngine = new StripNestEngine();
            if (!stripEngine.CanPlan(prepared.Boards))
            {
                AddLayoutCandidates(candidates, "area-fallback", parts, request, prepared,
                    options, false, engineRan);
                return;
            }
            var strip = new List<Candidate>();
            AddLayoutCandidates(strip, "strip", parts, request, prepared, options, true, engineRan);
            // An empty part list keeps the strip candidates, because there was nothing to place.
            if (parts.Count > 0 && strip.All(candidate => candidate.Plan.Placements.Count == 0))
            {
                AddLayoutCandidates(candidates, "area-fallback", parts, request, prepared,
                    options, false, engineRan);
            }
            else foreach (var candidate in strip) candidates.Add(candidate);
        }

        /// <summary>
        /// Produces the engine boards, the validation boards and the per-board coordinate insets,
        /// indexed like the source boards.
        /// </summary>
        private static Prepared PrepareBoards(IReadOnlyList<XgaNestingBoard> source,
            double processEdge, double safety)
        {
            var boards = new List<NestingBoard>(source.Count);
            var validationBoards = new List<NestingBoard>(source.Count);
            var insets = new double[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                var board = source[index];
                // Rectangle boards lose processEdge on every side. Example: 2440 x 1220 with edge
                // 10 becomes 2420 x 1200 with inset 10. The validation board keeps the full size,
                // and ValidateResult applies the edge itself.
                if (board.LocalPolygon == null)
                {
                    double width = board.Width - 2 * processEdge;
                    double height = board.Height - 2 * processEdge;
                    // A negative or non-finite result, such as an edge of 700 on a 1220-high
                    // board, throws before any engine runs.
                    if (!Finite(width) || !Finite(height) || width <= 0 || height <= 0)
                        throw new XgaNestingException("board-offset-collapsed",
                            "Board process edge collapsed the usable rectangle.");
                    boards.Add(new NestingBoard(board.Id, width, height, null));
                    validationBoards.Add(new NestingBoard(board.Id, board.Width, board.Height, null));
                    insets[index] = processEdge;
                    continue;
                }
                string message;
                SimplePolygonRegion region;
                // Polygon boards are offset inward by the process edge and then by the polygon
                // safety margin. Each failure throws with the region's own message, and safety is
                // applied only to polygon boards.
                if (!SimplePolygonRegion.TryCreate(board.LocalPolygon, Tolerance, out region, out message))
                    throw new XgaNestingException("invalid-board-polygon", message);
                if (!region.TryOffsetInward(processEdge, Tolerance, out region, out message))
                    throw new XgaNestingException("board-offset-collapsed", message);
                if (!region.TryOffsetInward(safety, Tolerance, out region, out message))
                    throw new XgaNestingException("board-offset-collapsed", message);
                // Engine and validation boards share the offset region, and the inset stays at its
                // default of 0, because polygon coordinates are already board-local.
                boards.Add(new NestingBoard(board.Id, board.Width, board.Height, region));
                validationBoards.Add(new NestingBoard(board.Id, board.Width, board.Height,
                    region));
            }
            return new Prepared(boards, validationBoards, insets);
        }

        /// <summary>
        /// Adds each placement's board inset to X and Y; sizes, rotation and unplaced parts are
        /// unchanged.
        /// </summary>
        private static NestingPlan ShiftRectangles(NestingPlan plan, IReadOnlyList<double> insets)
        {
            return new NestingPlan(plan.Placements.Select(p => new Placement(p.Part, p.BoardIndex,
                p.X + insets[p.BoardIndex], p.Y + insets[p.BoardIndex], p.Width, p.Height,
                p.Rotated)).ToList(), plan.UnplacedParts.ToList());
        }
        /// <summary>
        /// Returns true when candidate strictly beats current. Each criterion is consulted only if
        /// all earlier ones tie, so unplaced area always dominates.
        /// </summary>
        private static bool Better(Candidate candidate, Candidate current, PackingOptions options)
        {
            int c = CompareUnplacedAreas(candidate.Plan.UnplacedParts, current.Plan.UnplacedParts);
            // Unplaced area, unplaced count and used-board count are better when lower.
            if (c != 0) return c < 0;
            c = candidate.Plan.UnplacedParts.Count.CompareTo(current.Plan.UnplacedParts.Count);
            if (c != 0) return c < 0;
            c = UsedBoards(candidate.Plan).CompareTo(UsedBoards(current.Plan));
            if (c != 0) return c < 0;
            // Grain measures are better when higher; they are zero for every candidate unless
            // grain is Prefer.
            c = candidate.AdjacentMembers.CompareTo(current.AdjacentMembers);
            if (c != 0) return c > 0;
            c = candidate.Adjacencies.CompareTo(current.Adjacencies);
            if (c != 0) return c > 0;
            if (options.OptimizeToolpath)
            {
                c = ToolpathSeamQuality.Measure(candidate.Plan, options.Spacing).CompareTo(
                    ToolpathSeamQuality.Measure(current.Plan, options.Spacing));
                if (c != 0) return c < 0;
            }
            // Footprint and highest board index are compared on the unshifted plans; the shift is
            // uniform per board, so box sizes are the same either way.
            c = Footprint(candidate.Plan).CompareTo(Footprint(current.Plan));
            if (c != 0) return c < 0;
            c = HighestBoard(candidate.Plan).CompareTo(HighestBoard(current.Plan));
            if (c != 0) return c < 0;
            // Final tie-break is the ordinal order of the source-index key. Equal keys return
            // false, keeping current.
            return StringComparer.Ordinal.Compare(SourceKey(candidate.Plan), SourceKey(current.Plan)) < 0;
        }


        /// <summary>
        /// Compares total part areas exactly, returning negative, zero or positive like a comparer.
        /// Sums are exact integers scaled by powers of two, so rounding and summation order cannot
        /// flip the result.
        /// </summary>
        internal static int CompareUnplacedAreas(IEnumerable<NestingPart> left,
            IEnumerable<NestingPart> right)
        {
            var leftTotal = SumAreas(left);
            var rightTotal = SumAreas(right);
            // Zero totals are handled first, since their exponents are not comparable.
            if (leftTotal.Significand.IsZero) return rightTotal.Significand.IsZero ? 0 : -1;
            if (rightTotal.Significand.IsZero) return 1;
            // Both significands are shifted left onto the smaller exponent so the BigInteger
            // values share one scale. Example: 3 x 2^-1 and 1 x 2^0 become 3 and 2, so left is
            // larger.
            int exponent = Math.Min(leftTotal.Exponent, rightTotal.Exponent);
            return System.Numerics.BigInteger.Compare(
                leftTotal.Significand << (leftTotal.Exponent - exponent),
                rightTotal.Significand << (rightTotal.Exponent - exponent));
        }

        /// <summary>
        /// Sums width x height for each part as exact binary products. Every term is aligned to the
        /// smallest exponent before adding, so nothing is rounded.
        /// </summary>
        private static ExactAreaSum SumAreas(IEnumerable<NestingPart> parts)
        {
            var terms = new List<ExactAreaSum>();
            foreach (var part in parts)
            {
                var width = Decompose(part.Width);
                var height = Decompose(part.Height);
                terms.Add(new ExactAreaSum(width.Significand * height.Significand,
                    width.Exponent + height.Exponent));
            }
            // An empty sequence sums to zero, which CompareUnplacedAreas treats as the smallest
            // total.
            if (terms.Count == 0) return new ExactAreaSum(System.Numerics.BigInteger.Zero, 0);
            int exponent = terms.Min(term => term.Exponent);
            var total = System.Numerics.BigInteger.Zero;
            for (int i = 0; i < terms.Count; i++)
                total += terms[i].Significand << (terms[i].Exponent - exponent);
            return new ExactAreaSum(total, exponent);
        }

        /// <summary>
        /// Splits a double into an integer significand and a power-of-two exponent with value =
        /// significand x 2^exponent. Example: 1.5 gives 3 x 2^51 with exponent -52. The sign bit is
        /// masked off, so the magnitude is used.
        /// </summary>
        private static ExactAreaSum Decompose(double value)
        {
            long bits = BitConverter.DoubleToInt64Bits(value);
            int exponent = (int)((bits >> 52) & 0x7FF);
            long fraction = bits & 0xFFFFFFFFFFFFFL;
            // Subnormals and zero have no implicit leading bit and use the fixed exponent -1074.
            if (exponent == 0)
                return new ExactAreaSum(new System.Numerics.BigInteger(fraction), -1074);
            return new ExactAreaSum(new System.Numerics.BigInteger(fraction | 0x10000000000000L),
                exponent - 1023 - 52);
        }
        /// <summary>
        /// Validates with no trusted groups, so any part carrying a SpacingGroupId fails with
        /// grain-membership.
        /// </summary>
        internal static void ValidateResult(XgaNestingRequest request, NestingPlan plan,
            IReadOnlyList<NestingBoard> boards, PackingOptions options)
        {
            ValidateResult(request, plan, boards, options, XgaTrustedGroups.Empty);
        }
        /// <summary>
        /// Throws "invalid-plan" via Invalid on the first broken rule. It checks that every request
        /// part appears exactly once, placed or unplaced, with unchanged metadata, inside its
        /// board, apart from other parts, and within any toolpath restriction.
        /// </summary>
        internal static void ValidateResult(XgaNestingRequest request, NestingPlan plan,
            IReadOnlyList<NestingBoard> boards, PackingOptions options, XgaTrustedGroups trustedGroups)
        {
            // Request ids must be unique; ToDictionary throws on duplicates before any rule is
            // checked.
            var sources = request.Parts.ToDictionary(p => p.Id, StringComparer.Ordinal);
            var returned = new HashSet<string>(StringComparer.Ordinal);
            foreach (var placement in plan.Placements)
            {
                XgaNestingPart source = null;
                // Invalid always throws, so the dereferences below never see a null placement.
                if (placement == null || placement.Part == null) Invalid("placement-null", null, null);
                if (!sources.TryGetValue(placement.Part.SourceId, out source))
                    Invalid("source-id-mismatch", placement.Part.SourceId, null);
                if (!returned.Add(placement.Part.SourceId))
                    Invalid("source-duplicate", placement.Part.SourceId, null);
                if (source == null) Invalid("source-missing", placement.Part.SourceId, null);
                // Metadata is compared with exact equality, so any change to a part's size, index
                // or rotatability fails.
                if (placement.Part.SourceIndex != source.SourceIndex ||
                    placement.Part.Width != source.Width || placement.Part.Height != source.Height ||
                    placement.Part.CanRotate != source.CanRotate)
                    Invalid("source-metadata-mismatch", placement.Part.SourceId, null);
                ValidateTrustedMembership(placement.Part, source, trustedGroups);
                if (placement.BoardIndex < 0 || placement.BoardIndex >= boards.Count)
                    Invalid("board-index", placement.Part.SourceId,
                        placement.BoardIndex.ToString(CultureInfo.InvariantCulture));
                double width = placement.Rotated ? source.Height : source.Width;
                double height = placement.Rotated ? source.Width : source.Height;
                // Size is checked against the source with rotation applied. Rotation also needs
                // permission from both the options and the part.
                if (Math.Abs(width - placement.Width) > Tolerance ||
                    Math.Abs(height - placement.Height) > Tolerance ||
                    (placement.Rotated && (!options.AllowRotation || !source.CanRotate)))
                    Invalid("rotated-dimensions", placement.Part.SourceId,
                        boards[placement.BoardIndex].SourceId);
                var board = boards[placement.BoardIndex];
                double outputTolerance = ValidationTolerance;
                // Rectangle boards are checked at full size with the process edge as margin, plus
                // 0.1 slack. Example: width 2440 and edge 10 allow X >= 9.9 and X + Width <=
                // 2430.1. Polygon boards use offset 0 and an exact containment test instead.
                double offset = board.UsablePolygon == null ? options.ProcessEdge : 0;
                if (placement.X < offset - outputTolerance ||
                    placement.Y < offset - outputTolerance ||
                    placement.X + placement.Width > board.Width - offset + outputTolerance ||
                    placement.Y + placement.Height > board.Height - offset + outputTolerance ||
                    (board.UsablePolygon != null &&
                        !board.UsablePolygon.Contains(placement.Bounds, Tolerance)))
                    Invalid(board.UsablePolygon == null ? "board-bounds" : "board-polygon",
                        placement.Part.SourceId, board.SourceId);
            }
            foreach (var part in plan.UnplacedParts)
            {
                XgaNestingPart source = null;
                // The shared returned set also catches a part that is both placed and unplaced.
                if (part == null || !sources.TryGetValue(part.SourceId, out source) ||
                    part.SourceIndex != source.SourceIndex || part.Width != source.Width ||
                    part.Height != source.Height || part.CanRotate != source.CanRotate ||
                    !returned.Add(part.SourceId))
                    Invalid("unplaced-partition", part == null ? null : part.SourceId, null);
                if (source == null) Invalid("unplaced-source-missing", part.SourceId, null);
                ValidateTrustedMembership(part, source, trustedGroups);
            }
            // returned holds only ids found in the request, so an equal count means every request
            // part was accounted for.
            if (returned.Count != sources.Count)
                Invalid("source-count", returned.Count.ToString(CultureInfo.InvariantCulture),
                    sources.Count.ToString(CultureInfo.InvariantCulture));
            // Pairwise check over all placements, quadratic in their number.
            for (int i = 0; i < plan.Placements.Count; i++)
            {
                for (int j = i + 1; j < plan.Placements.Count; j++)
                {
                    var first = plan.Placements[i]; var second = plan.Placements[j];
                    // Two parts in the same spacing group must keep their original relative offset
                    // within 0.1, must both be unrotated, and are exempt from the spacing check.
                    bool grained = first.Part.SpacingGroupId != null &&
                        StringComparer.Ordinal.Equals(first.Part.SpacingGroupId, second.Part.SpacingGroupId);
                    if (grained)
                    {
                        IDictionary<string, Point2> members;
                        Point2 firstOrigin, secondOrigin;
                        if (!trustedGroups.Groups.TryGetValue(first.Part.SpacingGroupId, out members) ||
                            !members.TryGetValue(first.Part.SourceId, out firstOrigin) ||
                            !members.TryGetValue(second.Part.SourceId, out secondOrigin) || first.Rotated || second.Rotated ||
                            Math.Abs((second.X - first.X) - (secondOrigin.X - firstOrigin.X)) > ValidationTolerance ||
                            Math.Abs((second.Y - first.Y) - (secondOrigin.Y - firstOrigin.Y)) > ValidationTolerance)
                            Invalid("grain-relative-position", first.Part.SourceId + "/" +
                                second.Part.SourceId, first.BoardIndex.ToString(CultureInfo.InvariantCulture));
                    }
                    if (!grained && first.BoardIndex == second.BoardIndex &&
                        SpacingViolated(first.Bounds, second.Bounds, options.Spacing))
                        Invalid("overlap-or-spacing", first.Part.SourceId + "/" +
                            second.Part.SourceId, boards[first.BoardIndex].SourceId);
                }
            }
            // A toolpath restriction is rechecked on the final plan with toolpath optimisation
            // forced on, process edge 0 and strip trimming allowed.
            if (options.HasToolpathRestriction)
            {
                var finalOptions = new PackingOptions(0, options.Spacing, options.Ordering,
                    options.Mode, options.AllowRotation,
                    options.MinimumReusableRemnantAreaSquareMeters, true,
                    options.ToolpathLossPercent, options.Restriction)
                    { AllowStripTrimming = true };
                if (!DirectionalToolpathPlanner.IsValidWithGrainGroups(plan, boards, finalOptions))
                    Invalid("toolpath-restriction", null, null);
            }
        }


        /// <summary>
        /// Maps each spacing group to its members' original minimum corners, taken from the
        /// request, for both placed and unplaced parts of the plan.
        /// </summary>
        internal static XgaTrustedGroups BuildTrustedGroups(XgaNestingRequest request, NestingPlan plan)
        {
            var source = request.Parts.ToDictionary(part => part.Id, StringComparer.Ordinal);
            var groups = new Dictionary<string, IDictionary<string, Point2>>(StringComparer.Ordinal);
            foreach (var placement in plan.Placements)
                if (placement != null) AddTrustedMember(groups, source, placement.Part);
            foreach (var unplaced in plan.UnplacedParts)
                AddTrustedMember(groups, source, unplaced);
            return new XgaTrustedGroups(groups);
        }
        private static void AddTrustedMember(
            IDictionary<string, IDictionary<string, Point2>> groups,
            IDictionary<string, XgaNestingPart> source, NestingPart part)
        {
            if (part == null || part.SpacingGroupId == null) return;
            XgaNestingPart original;
            // Parts whose source id is not in the request are skipped; a later entry with the same
            // id overwrites an earlier one.
            if (!source.TryGetValue(part.SourceId, out original)) return;
            IDictionary<string, Point2> members;
            if (!groups.TryGetValue(part.SpacingGroupId, out members))
            {
                members = new Dictionary<string, Point2>(StringComparer.Ordinal);
                groups.Add(part.SpacingGroupId, members);
            }
            members[original.Id] = new Point2(original.SourceMinX, original.SourceMinY);
        }
        /// <summary>
        /// A grouped part passes only if its trusted group lists it under the request id.
        /// </summary>
        private static void ValidateTrustedMembership(NestingPart part, XgaNestingPart original,
            XgaTrustedGroups trustedGroups)
        {
            if (part.SpacingGroupId == null) return;
            IDictionary<string, Point2> members;
            Point2 ignored;
            if (!trustedGroups.Groups.TryGetValue(part.SpacingGroupId, out members) ||
                !members.TryGetValue(original.Id, out ignored))
                Invalid("grain-membership", original.Id, part.SpacingGroupId);
        }

        /// <summary>
        /// True when the rectangles, each grown by effective spacing minus 0.1, overlap. Example:
        /// effective 5, first ending at X 100, second starting at 104.95 passes, but 104.8 fails
        /// when Y ranges overlap.
        /// </summary>
        private static bool SpacingViolated(Rect2 first, Rect2 second, double spacing)
        {
            double withTolerance = LinkRectNestEngine.EffectiveSpacing(spacing) -
                ValidationTolerance;
            return first.X < second.X + second.Width + withTolerance &&
                first.X + first.Width + withTolerance > second.X && first.Y < second.Y + second.Height + withTolerance &&
                first.Y + first.Height + withTolerance > second.Y;
        }

        /// <summary>
        /// Builds the message from the rule text, the rule code and any part or board id, then
        /// throws with ErrorCode "invalid-plan" and part as PartId, which Salvage reads.
        /// </summary>
        private static void Invalid(string rule, string part, string board)
        {
            string message = "DLL套料方案校验失败：" + RuleMessage(rule) + " [" + rule + "]";
            if (!string.IsNullOrEmpty(part)) message += "，零件=" + part;
            if (!string.IsNullOrEmpty(board)) message += "，大板=" + board;
            message += "。";
            throw new XgaNestingException("invalid-plan", message, part);
        }

        /// <summary>
        /// Maps each rule code to its message text; unknown codes get a generic text.
        /// </summary>
        private static string RuleMessage(string rule)
        {
            switch (rule)
            {
                case "placement-null": return "套料结果包含空零件";
                case "source-id-mismatch": return "零件编号与请求数据不匹配";
                case "source-duplicate": return "同一零件被重复返回";
                case "source-missing": return "套料结果中的零件不存在于请求数据";
                case "source-metadata-mismatch": return "零件尺寸或源索引不匹配";
                case "board-index": return "大板序号超出范围";
                case "rotated-dimensions": return "零件旋转状态或旋转后尺寸不正确";
                case "board-bounds": return "零件超出大板矩形边界";
                case "board-polygon": return "零件超出大板多边形边界";
                case "unplaced-partition": return "未排入零件的数据不完整或重复";
                case "unplaced-source-missing": return "未排入零件不存在于请求数据";
                case "source-count": return "返回的零件总数与请求不一致";
                case "grain-relative-position": return "连纹组内零件的相对位置发生变化";
                case "overlap-or-spacing": return "零件重叠或未满足成品间距";
                case "toolpath-restriction": return "零件未满足横缝或竖缝限制";
                case "grain-membership": return "连纹组成员与DLL生成的分组不一致";
                default: return "套料结果不符合内部校验规则";
            }
        }

        private static int UsedBoards(NestingPlan p)
        { return p.Placements.Select(x => x.BoardIndex).Distinct().Count(); }
        /// <summary>
        /// -1 for a plan with no placements, so empty plans rank lowest.
        /// </summary>
        private static int HighestBoard(NestingPlan p)
        { return p.Placements.Count == 0 ? -1 : p.Placements.Max(x => x.BoardIndex); }
        /// <summary>
        /// Sums the bounding-box area of the placements on each used board; an empty plan gives 0.
        /// </summary>
        private static double Footprint(NestingPlan p)
        {
            return p.Placements.GroupBy(x => x.BoardIndex).Sum(g => (g.Max(x => x.X + x.Width) - g.Min(x => x.X)) * (g.Max(x => x.Y + x.Height) - g.Min(x => x.Y)));
        }
        /// <summary>
        /// Key of "index:id" entries ordered by source index; it only gives Better a stable last
        /// tie-break.
        /// </summary>
        private static string SourceKey(NestingPlan p)
        { return string.Join("|", p.Placements.OrderBy(x => x.Part.SourceIndex).Select(x => x.Part.SourceIndex.ToString(CultureInfo.InvariantCulture) + ":" + x.Part.SourceId)); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Holds the engine boards, full-size validation boards and per-board coordinate insets,
        /// all indexed by board position.
        /// </summary>
        private sealed class Prepared
        {
            public Prepared(IReadOnlyList<NestingBoard> boards,
                IReadOnlyList<NestingBoard> validationBoards, IReadOnlyList<double> insets)
            {
                Boards = boards;
                ValidationBoards = validationBoards;
                RectangleInsets = insets;
            }

            public IReadOnlyList<NestingBoard> Boards { get; }
            public IReadOnlyList<NestingBoard> ValidationBoards { get; }
            public IReadOnlyList<double> RectangleInsets { get; }
        }

        /// <summary>
        /// One scored candidate plan with its grain scores, strip pruning count and trusted groups.
        /// </summary>
        private sealed class Candidate
        {
            public Candidate(string name, NestingPlan plan, int adjacencies, int pruned,
                XgaTrustedGroups trustedGroups, int adjacentMembers = 0)
            {
                Name = name; Plan = plan; Adjacencies = adjacencies; Pruned = pruned;
                TrustedGroups = trustedGroups; AdjacentMembers = adjacentMembers;
            }

            public int AdjacentMembers { get; }
            public string Name { get; }
            public NestingPlan Plan { get; }
            public int Adjacencies { get; }
            public int Pruned { get; }
            public XgaTrustedGroups TrustedGroups { get; }
        }

        /// <summary>
        /// Exact value Significand x 2^Exponent.
        /// </summary>
        private struct ExactAreaSum
        {
            public ExactAreaSum(System.Numerics.BigInteger significand, int exponent)
            {
                Significand = significand; Exponent = exponent;
            }

            public System.Numerics.BigInteger Significand { get; }
            public int Exponent { get; }
        }
    }
}
