/*
 * Runs a rectangle-nesting command inside AutoCAD. It collects parts from the drawing or from
 * clipboard text, packs copies of them onto generated or selected plates, and writes the layout
 * back into the drawing. Run checks authorization, shows the settings dialog, saves the settings
 * and calls Execute. Execute then takes the drawing path: it selects objects, reads them in one of
 * four ways (numbered labels, auto groups, linked placement or plain), expands each part by its
 * parsed quantity, and picks the shared-edge, grain or rectangle engine. Next it drops unused
 * boards, may merge identical boards, shifts local coordinates to world positions and passes
 * everything to ResultWriter. ExecuteClipboard uses the same board, merge and output steps for
 * parts it generates from text, and Run's finally block calls EntityPartCollector.EraseCollected
 * whether or not Execute succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AcadInterop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using TortaRia.RecNest.Cad;
using TortaRia.RecNest.Geometry;
using TortaRia.RecNest.Packing;
using TortaRia.SharedRuntime;

namespace TortaRia.RecNest
{
    /// <summary>
    /// AutoCAD creates this IExtensionApplication when the assembly loads and calls Initialize; the
    /// command and LISP entry points below are instance methods, but all the real work is done by
    /// static helpers that share nothing except the objects passed to them.
    /// </summary>
    public sealed class Commands : IExtensionApplication
    {
        public void Initialize()
        {
            // Initialize runs once per load, so SharedKernelLoader.Install is done before any
            // command in this class can run.
            SharedKernelLoader.Install();
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// The LISP function does no nesting itself: it queues the command text, so HS_RECNEST only
        /// starts after this function has returned to LISP, and the null result is seen there as
        /// nil.
        /// </summary>
        [LispFunction("hs-recnest-start")]
        public ResultBuffer StartFromLisp(ResultBuffer arguments)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                // The trailing space in the queued string works as Enter to submit the command;
                // the flags activate the document and keep the command text from being echoed.
                document.SendStringToExecute("HS_RECNEST ", true, false, false);
            }

            return null;
        }

        [CommandMethod("HS_RECNEST")]
        public void Run()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                // With no active document there is no editor to write to, so the command ends
                // silently.
                return;
            }

            Editor editor = document.Editor;
            // Authorization is checked once before the dialog and again after it closes, so a run
            // that was authorized when the dialog opened must still be authorized when the user
            // presses OK.
            if (!LicenseCheck.IsAuthorized())
            {
                editor.WriteMessage("\nt3套料验证未通过,请登录后重试\n");
                return;
            }

            try
            {
                // Settings come from a registry-backed store; the same store instance is used to
                // load the initial values, to save plate presets from the dialog and to save the
                // final settings.
                NestingSettingsStore store = new NestingSettingsStore(new RegistrySettingsValueStore());
                NestingSettings initial = store.Load();
                using (SettingsForm dialog = new SettingsForm(initial))
                {
                    // The dialog can persist plate presets through this delegate while it is open,
                    // separately from the full Save that happens only after OK.
                    dialog.PlatePresetsSaver = delegate(string value) { store.SavePlatePresets(value); };
                    // Any dialog result other than OK, including closing the window, ends the
                    // command without saving settings or touching the drawing.
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK)
                    {
                        return;
                    }

                    if (!LicenseCheck.IsAuthorized())
                    {
                        editor.WriteMessage("\n套料授权复核未通过，本次排版已终止。\n");
                        return;
                    }

                    // Settings are saved before Execute runs, so the chosen options are kept even
                    // when the nesting later fails or is cancelled at a prompt.
                    store.Save(dialog.Settings);
                    try
                    {
                        Execute(document, editor, dialog.Settings);
                    }
                    finally
                    {
                        // The finally block runs after a normal return, an early return inside
                        // Execute or an exception, so whatever EntityPartCollector gathered during
                        // numbered-part reading is erased in every case.
                        EntityPartCollector.EraseCollected(document);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // The outer catch also covers the settings store and the dialog; every exception
                // is reduced to its message on the command line instead of reaching AutoCAD.
                editor.WriteMessage("\n矩形套料失败：" + exception.Message + "\n");
            }
        }

        /// <summary>
        /// Drives one drawing-based nesting run from selection to output. Each prompt that the user
        /// cancels, and each stage that finds nothing usable, returns early without writing to the
        /// drawing, apart from the rejected-only output when no part survives quantity parsing.
        /// </summary>
        private static void Execute(Document document, Editor editor, NestingSettings settings)
        {
            if (settings.ReadClipboardData)
            {
                // Clipboard mode replaces the whole selection and reading pipeline below, so none
                // of the drawing-reading settings apply to it.
                ExecuteClipboard(document, editor, settings, 1e-8);
                return;
            }

            // Number mode builds parts from selected label texts, so grouping and linked placement
            // are switched off and output is forced to copies. These overrides change the settings
            // object after it has been saved.
            bool byNumber = settings.PartSource == PartSourceMode.Number;
            if (byNumber)
            {
                settings.AutoGroup = false;
                settings.LinkedPlacement = false;
                settings.IsClone = true;
            }

            // When rotatable parts are selected separately, this first prompt gathers only the
            // non-rotatable set; otherwise it gathers every part and the second list stays empty.
            ObjectId[] fixedIds = byNumber
                ? SelectNumbers(editor, settings.SelectRotatableParts
                    ? "\n请选择不可旋转零件的编号："
                    : "\n请选择零件编号：")
                : Select(editor, settings.SelectRotatableParts
                    ? "\n请选择不可旋转的零件："
                    : "\n请选择零件：");
            // A null array means the prompt was cancelled, as opposed to an empty selection.
            if (fixedIds == null)
            {
                return;
            }
            ObjectId[] rotatableParts = settings.SelectRotatableParts
                ? (byNumber ? SelectNumbers(editor, "\n请选择可以旋转零件的编号：") : Select(editor, "\n请选择可以旋转的零件："))
                : new ObjectId[0];
            if (rotatableParts == null)
            {
                return;
            }

            // SplitDimensions fills this shared set during both calls, and the same set is later
            // given to AssociateDimensions to match dimensions to the parts that were read.
            HashSet<ObjectId> originalSelection = new HashSet<ObjectId>();
            if (!byNumber)
            {
                using (Transaction expansionTransaction = document.TransactionManager.StartOpenCloseTransaction())
                {
                    // Splitting is skipped in number mode because there the selection holds label
                    // texts, not part geometry; both calls use one transaction so the two lists
                    // are expanded against the same database state.
                    fixedIds = BoundaryAssociator.SplitDimensions(fixedIds, expansionTransaction, originalSelection);
                    rotatableParts = BoundaryAssociator.SplitDimensions(rotatableParts, expansionTransaction, originalSelection);
                }
            }
            // The overlap check runs after splitting, because expansion can bring the same object
            // into both lists even when the raw selections differ.
            if (settings.SelectRotatableParts)
            {
                HashSet<ObjectId> fixedSet = new HashSet<ObjectId>(fixedIds);
                // Distinct keeps an object that appears several times in the rotatable list from
                // being reported more than once in the message.
                ObjectId[] duplicated = rotatableParts.Where(delegate(ObjectId id)
                {
                    return fixedSet.Contains(id);
                }).Distinct().ToArray();
                if (duplicated.Length > 0)
                {
                    editor.WriteMessage("\n同一对象不能同时属于不可旋转和可旋转零件："
                                        + string.Join("、", duplicated)
                                        + "。未写入任何结果。\n");
                    return;
                }
            }

            IReadOnlyList<SelectionGroup> fixedLinks = new SelectionGroup[0];
            IReadOnlyList<SelectionGroup> rotatableLinks = new SelectionGroup[0];
            // Auto grouping is done separately for the fixed and rotatable selections so each
            // group keeps its rotation class; if neither produces a group, the run stops before
            // any reading.
            if (settings.AutoGroup)
            {
                fixedLinks = PrepareAutoGroups(document, fixedIds, settings);
                rotatableLinks = PrepareAutoGroups(document, rotatableParts, settings);
                if (fixedLinks.Count + rotatableLinks.Count == 0)
                {
                    editor.WriteMessage("\n没有可自动分组的非文字图形。\n");
                    return;
                }
            }

            List<BoardReadResult> boardsRead = new List<BoardReadResult>();
            List<PartReadResult> partsRead = new List<PartReadResult>();
            // Bounding-box normalization is used only outside grain mode and only when the setting
            // asks for it; shared-edge mode turns it off as well. For example Grain gives false,
            // SharedEdge with NormalizeMinimumBox gives false, and any other mode with
            // NormalizeMinimumBox gives true.
            bool normalize = settings.Mode != PackingMode.Grain && settings.NormalizeMinimumBox;
            bool shared = settings.Mode == PackingMode.SharedEdge;
            if (shared)
            {
                normalize = false;
            }
            // Both dictionaries are keyed by each part's first source id, the same key used for
            // partsBySource and listSources below.
            Dictionary<string, IReadOnlyList<Point2>> sharedOutlines =
                new Dictionary<string, IReadOnlyList<Point2>>(StringComparer.Ordinal);
            Dictionary<string, double> sharedAreas =
                new Dictionary<string, double>(StringComparer.Ordinal);
            List<RejectedPart> rejected = new List<RejectedPart>();

            if (byNumber)
            {
                // Number mode is the only reader that receives the rejected list, so labels that
                // fail to produce a part show up in the rejected summary rather than only on the
                // command line.
                ReadNumberedParts(document, fixedIds, rotatableParts, settings, normalize, 1e-8, partsRead, rejected, editor);
            }
            else
            {
                using (Transaction transaction = document.TransactionManager.StartOpenCloseTransaction())
                {
                    // The reading modes are exclusive and AutoGroup takes precedence over
                    // LinkedPlacement; plain reading is used only when both are off.
                    if (settings.AutoGroup)
                    {
                        ReadAutoGroupedParts(fixedLinks, rotatableLinks, fixedIds.Concat(rotatableParts).ToArray(), transaction, document.Database, settings, normalize, 1e-8, partsRead, editor);
                    }
                    else if (settings.LinkedPlacement)
                    {
                        ReadLinkedParts(fixedIds, rotatableParts, transaction, document.Database, settings, normalize, 1e-8, partsRead, editor);
                    }
                    else
                    {
                        // Parts in the first list may rotate only when rotation is allowed and no
                        // separate rotatable selection was made; every part in the second list is
                        // read as rotatable.
                        ReadParts(fixedIds, transaction, settings.AllowRotation && !settings.SelectRotatableParts, normalize, 1e-8, partsRead, editor);
                        ReadParts(rotatableParts, transaction, true, normalize, 1e-8, partsRead, editor);
                    }

                    // Dimension association runs inside the same transaction right after reading,
                    // so it sees the same opened objects and can attach to any part produced by
                    // the selected reader.
                    BoundaryAssociator.AssociateDimensions(document.Database, transaction, originalSelection,
                        partsRead, settings.LinkedPlacement, 1e-8,
                        delegate(string message) { editor.WriteMessage("\n" + message); });
                }
            }

            // In shared-edge mode each read part also gets its real local outline; a part whose
            // outline comes back null is simply left out of the dictionary and is later packed as
            // a plain rectangle.
            if (shared)
            {
                using (Transaction sharedTransaction = document.TransactionManager.StartOpenCloseTransaction())
                {
                    for (int i = 0; i < partsRead.Count; i++)
                    {
                        double area;
                        IReadOnlyList<Point2> outline = PartReader.LocalOutline(
                            partsRead[i], sharedTransaction, 1e-8, out area);
                        if (outline != null)
                        {
                            sharedOutlines[partsRead[i].Part.SourceIds[0]] = outline;
                            sharedAreas[partsRead[i].Part.SourceIds[0]] = area;
                        }
                    }
                }
            }

            // With nothing read and nothing rejected there is nothing to report; if only
            // rejections exist, the run continues so they can be written and shown.
            if (partsRead.Count == 0 && rejected.Count == 0)
            {
                return;
            }

            Dictionary<string, double> listAreas =
                new Dictionary<string, double>(StringComparer.Ordinal);
            // Actual areas are measured only when the total part list is output and asked to use
            // them; a measured area of zero or less is left out, so that part's list entry falls
            // back to 0.0.
            if (settings.OutputTotalPartList && settings.ActualAreaInTotalList)
            {
                using (Transaction areaTransaction = document.TransactionManager.StartOpenCloseTransaction())
                {
                    for (int i = 0; i < partsRead.Count; i++)
                    {
                        double area = PartReader.MeasureOuterArea(partsRead[i], areaTransaction, 1e-8);
                        if (area > 0.0)
                        {
                            listAreas[partsRead[i].Part.SourceIds[0]] = area;
                        }
                    }
                }
            }

            Dictionary<string, PartReadResult> partsBySource =
                new Dictionary<string, PartReadResult>(StringComparer.Ordinal);
            Dictionary<string, NestingListSource> listSources =
                new Dictionary<string, NestingListSource>(StringComparer.Ordinal);
            List<NestingPart> parts = new List<NestingPart>();
            List<GrainSource> grainSources = new List<GrainSource>();
            int nextSequence = 0;
            // This loop turns each read part into packing input. Sequence numbers run on across
            // parts and copies: part A with quantity 2 and part B with quantity 3 get sequences 0
            // and 1 for A and 2, 3 and 4 for B. Grain mode advances the counter by the quantity in
            // the same way.
            for (int i = 0; i < partsRead.Count; i++)
            {
                string sourceId = partsRead[i].Part.SourceIds[0];
                partsBySource[sourceId] = partsRead[i];
                // The list identifier comes from the first associated text with the quantity
                // removed; the empty fallback means a part with no usable label has an empty
                // identifier.
                string listIdentifier = ListIdentifier(partsRead[i].AssociatedTexts, string.Empty, settings);
                PartQuantityResult quantity = PartQuantity.Parse(
                    partsRead[i].AssociatedTexts, settings, settings.Multiplier);
                // A part whose quantity cannot be parsed is rejected with the parser's reason and
                // removed from partsBySource, which is the map later given to ResultWriter for
                // moving or copying the source objects.
                if (!quantity.Success)
                {
                    rejected.Add(RejectedPart.Create(sourceId, quantity.Reason,
                        partsRead[i].Part.SourceBounds,
                        listIdentifier,
                        partsRead[i].Part.Width,
                        partsRead[i].Part.Height));
                    partsBySource.Remove(sourceId);
                    continue;
                }
                // When the originals are moved instead of cloned, each source object can appear
                // only once, so any final quantity above one rejects the whole part instead of
                // placing a single copy.
                if (!settings.IsClone && quantity.Count > 1)
                {
                    rejected.Add(RejectedPart.Create(sourceId,
                        "移动原对象时，最终数量不能大于 1",
                        partsRead[i].Part.SourceBounds,
                        listIdentifier,
                        partsRead[i].Part.Width,
                        partsRead[i].Part.Height));
                    partsBySource.Remove(sourceId);
                    continue;
                }
                double listArea;
                // Every accepted part gets its list entry before any NestingPart is built for it,
                // which is what lets later lookups by source id, such as the board merge key, find
                // an entry.
                listSources[sourceId] = new NestingListSource(
                    listIdentifier,
                    partsRead[i].Part.Width,
                    partsRead[i].Part.Height,
                    listAreas.TryGetValue(sourceId, out listArea) ? listArea : 0.0);
                // Grain mode does not expand copies here; each part becomes one GrainSource
                // carrying its quantity, and GrainLayout builds the individual parts further down.
                if (settings.Mode == PackingMode.Grain)
                {
                    grainSources.Add(new GrainSource(
                        new NestingPart(sourceId, nextSequence, partsRead[i].Part.Width,
                        partsRead[i].Part.Height, partsRead[i].Part.CanRotate, null, listIdentifier), partsRead[i].Part.SourceBounds, quantity.Count));
                    nextSequence += quantity.Count;
                    continue;
                }
                for (int copy = 0; copy < quantity.Count; copy++)
                {
                    NestingPart part = new NestingPart(sourceId, nextSequence++,
                        partsRead[i].Part.Width,
                        partsRead[i].Part.Height,
                        partsRead[i].Part.CanRotate,
                        null,
                        listIdentifier);
                    IReadOnlyList<Point2> outline;
                    // Every copy of a part shares the same outline list, looked up once per copy
                    // by source id.
                    if (sharedOutlines.TryGetValue(sourceId, out outline))
                    {
                        part.WithOutline(outline);
                    }
                    parts.Add(part);
                }
            }

            GrainLayout grainLocalPlan = null;
            // Spread runs in every mode, but outside grain mode grainSources is empty. In grain
            // mode the spaced result feeds both GrainLayout and GrainOptimizer, so both use the
            // same spacing-adjusted sources.
            IReadOnlyList<GrainSource> grainSpacedSources = GrainSourceSpacing.Spread(
                grainSources, settings.PartSpacing);
            if (settings.Mode == PackingMode.Grain)
            {
                grainLocalPlan = GrainLayout.Create(grainSpacedSources,
                    settings.PartSpacing, 1);
                parts.AddRange(grainLocalPlan.Parts);
            }
            // When every part was rejected, the writer still runs with an empty plan and no board
            // regions so the rejected parts are written out, and then the summary is shown.
            if (parts.Count == 0)
            {
                IReadOnlyList<RejectedPart> rejectedEmpty = RejectedPart.Deduplicate(rejected);
                new TortaRia.RecNest.Cad.ResultWriter().Write(
                    document,
                    new NestingPlan(new Placement[0], new NestingPart[0]),
                    new ResultBoardRegion[0],
                    partsBySource,
                    settings.IsClone,
                    settings.PartSpacing,
                    false,
                    new string[0],
                    rejectedEmpty, null, false, false, null, null);
                ShowRejectedSummary(editor, rejectedEmpty);
                return;
            }

            // Existing boards are chosen only after parts are known, so a cancelled board prompt
            // ends the run without writing anything.
            if (settings.SelectExistingBoard)
            {
                ObjectId[] boardIds = SelectBoards(editor, "\n请选择已有大板：");
                if (boardIds == null)
                {
                    return;
                }

                using (Transaction boardTransaction = document.TransactionManager.StartOpenCloseTransaction())
                {
                    for (int i = 0; i < boardIds.Length; i++)
                    {
                        // Each board is read with the effective process edge, which is zero in
                        // shared-edge mode; boards that fail to read are reported by object id and
                        // skipped, not rejected.
                        BoardReadResult read = PolylineBoardReader.Read(
                            boardIds[i], boardTransaction,
                            EffectiveProcessEdge(settings), 1e-8);
                        if (read.Success)
                        {
                            boardsRead.Add(read);
                        }
                        else
                        {
                            editor.WriteMessage("\n大板 " + boardIds[i] + "：" + read.Message);
                        }
                    }
                }

                // If no selected board could be read, the run stops silently after the per-board
                // messages.
                if (boardsRead.Count == 0)
                {
                    return;
                }

                boardsRead = PolylineBoardReader.SortForNesting(boardsRead).ToList();
            }

            bool automatic = !settings.SelectExistingBoard;
            bool allowRotation = settings.EffectiveAllowRotation;
            List<NestingBoard> boards = new List<NestingBoard>();
            if (automatic)
            {
                // One automatic board is created per part, and at least one, so the engine can
                // never run short of plates even if every part needs its own; for 5 parts this
                // gives AUTO-0 to AUTO-4, and unused boards are removed after packing.
                for (int i = 0; i < Math.Max(1, parts.Count); i++)
                {
                    boards.Add(new NestingBoard("AUTO-" + i,
                        settings.PlateLength, settings.PlateWidth));
                }
            }
            else
            {
                List<BoardReadResult> usableSelectedBoards = new List<BoardReadResult>();
                for (int i = 0; i < boardsRead.Count; i++)
                {
                    NestingBoard board = ToLocalBoard(boardsRead[i], 1e-8);
                    // A selected board is kept only if at least one part fits it at 0 or 90
                    // degrees with zero extra margin; the other boards are skipped with a message.
                    if (BoardPartFit.CanFitAnyPart(board, parts, allowRotation,
                        0.0, 1e-8))
                    {
                        usableSelectedBoards.Add(boardsRead[i]);
                        boards.Add(board);
                    }
                    else
                    {
                        editor.WriteMessage("\n大板 " + boardsRead[i].SourceId
                                            + "：内偏移后的可用区域无法容纳任何所选零件的 0/90 度方向，已跳过。\n");
                    }
                }

                // boardsRead is replaced so it stays index-aligned with boards, which MapToWorld
                // relies on when it reads board geometry by index.
                boardsRead = usableSelectedBoards;
                if (boards.Count == 0)
                {
                    editor.WriteMessage("\n没有任何已有大板能够容纳所选零件，未写入任何结果。\n");
                    return;
                }
            }
            // The engine applies the process edge only to automatic plates, because selected
            // boards already received it when they were read. Toolpath optimization is turned off
            // in shared-edge mode whatever the setting says.
            PackingOptions options = new PackingOptions(automatic ? EffectiveProcessEdge(settings) : 0.0,
                settings.PartSpacing,
                settings.Ordering,
                settings.Mode,
                allowRotation,
                settings.MinimumRemnantAreaSquareMeters,
                settings.OptimizeToolpath && !shared,
                0,
                settings.ToolpathRestriction)
            {
                SharedEdgeBoardOnly = settings.SharedEdgeBoardOnly
            };
            // Engine choice: shared-edge mode uses SharedEdgeNestEngine; otherwise a grain layout
            // sends the spaced grain sources to GrainOptimizer, and every other mode packs the
            // expanded parts with LinkRectNestEngine.
            NestingPlan localPlan = shared
                ? new SharedEdgeNestEngine().Plan(parts, boards, options)
                : (grainLocalPlan == null
                ? new LinkRectNestEngine().Plan(parts, boards, options)
                : GrainOptimizer.Plan(grainSpacedSources, boards, options));
            WriteToolpathRestriction(editor, settings, localPlan);
            // The quick toolpath report is printed only when its message is non-empty, while a
            // polygon toolpath report is printed whenever the plan carries one.
            if (localPlan.QuickToolpathReport != null && localPlan.QuickToolpathReport.Message.Length > 0)
            {
                editor.WriteMessage("\n" + localPlan.QuickToolpathReport.Message + "\n");
            }
            if (localPlan.PolygonToolpathReport != null)
            {
                editor.WriteMessage("\n" + localPlan.PolygonToolpathReport.Message + "\n");
            }
            // This repeats the edge value given to the engine, so the diagnosis checks each
            // unplaced part against the same usable area the engine saw.
            double processEdge = automatic ? EffectiveProcessEdge(settings) : 0.0;
            for (int i = 0; i < localPlan.UnplacedParts.Count; i++)
            {
                UnplacedPartDiagnostic diagnostic = NestingDiagnostics.Diagnose(
                    localPlan.UnplacedParts[i], boards, allowRotation, processEdge,
                    1e-8);
                PartReadResult read;
                // Only parts still in partsBySource are added as rejected; listSources is filled
                // at the same point as partsBySource, so the lookup that follows finds an entry
                // for any part that passes this check.
                if (partsBySource.TryGetValue(diagnostic.SourceId, out read))
                {
                    NestingListSource listSource = listSources[diagnostic.SourceId];
                    rejected.Add(RejectedPart.Create(diagnostic.SourceId, diagnostic.Message,
                        read.Part.SourceBounds,
                        listSource.Identifier,
                        listSource.Width,
                        listSource.Height));
                }
            }
            // The projection drops boards that received no placements; OriginalBoardIndices maps
            // each kept board to its old index, so boards and boardsRead are filtered the same way
            // and stay aligned with the renumbered plan.
            UsedBoardProjection projection = UsedBoardProjection.Create(localPlan);
            localPlan = projection.Plan;
            boards = SelectIndices(boards, projection.OriginalBoardIndices);
            if (!automatic)
            {
                boardsRead = SelectIndices(boardsRead, projection.OriginalBoardIndices);
            }
            // Board identifiers are captured before merging, so the list report can still name
            // every physical board even when several are shown as one.
            IReadOnlyList<string> boardSourceIdentifiers = boards.Select(delegate(NestingBoard board)
            {
                return board.SourceId;
            }).ToList();
            // The last flag tells the merger whether originals are moved; merging is refused in
            // that case, so it is only possible when cloning.
            BoardMergeResult merge = MergeSameBoards(editor, settings, automatic, !settings.IsClone,
                localPlan, boards, listSources);
            if (merge != null)
            {
                localPlan = merge.Plan;
                // After a merge only one representative board per group is kept, matching the
                // merged plan's board indices.
                boards = SelectIndices(boards, merge.Representatives);
            }
            // Selected boards already sit at their drawing positions, so only automatic plates
            // need a base point from the user; cancelling that prompt ends the run after packing
            // but before writing.
            Point2 outputBase = new Point2(0.0, 0.0);
            if (automatic)
            {
                PromptPointResult point = editor.GetPoint("\n请指定排版输出基点：");
                if (point.Status != PromptStatus.OK)
                {
                    return;
                }

                outputBase = new Point2(point.Value.X, point.Value.Y);
            }

            List<ResultBoardRegion> boardRegions;
            NestingPlan worldPlan = MapToWorld(localPlan, boardsRead, automatic, outputBase,
                settings, out boardRegions);
            List<BoardUtilization> utilization = new List<BoardUtilization>();
            // Region i is paired with boards[i]; both lists follow the projected and merged board
            // order, so utilization lines up with the plan's board indices.
            for (int i = 0; i < boardRegions.Count; i++)
            {
                utilization.Add(new BoardUtilization(boards[i].SourceId,
                    boardRegions[i].OriginalArea,
                    boardRegions[i].OutlineWidth,
                    boardRegions[i].OutlineHeight));
            }

            IReadOnlyList<string> report = merge == null
                ? NestingReport.Create(worldPlan, utilization, true, true)
                : NestingReport.CreateMerged(merge, utilization);
            IReadOnlyList<RejectedPart> rejectedOutput = RejectedPart.Deduplicate(rejected);
            // When boards were merged, the list report uses the unmerged source plan so each
            // physical board's parts are still listed under their own identifier.
            NestingListReport listReport = NestingListReport.Create(
                merge == null ? worldPlan : merge.SourcePlan,
                boardSourceIdentifiers,
                listSources);
            // Remnants are skipped in shared-edge mode because parts there are packed by real
            // shape; the user is told only if remnant output was actually requested.
            if (shared && settings.OutputRemnants)
            {
                editor.WriteMessage("\n共边排料按实际形状排版，暂不输出余料信息。\n");
            }
            IReadOnlyList<RemnantPiece> remnants = !settings.OutputRemnants || shared
                ? new RemnantPiece[0] : RemnantCalculator.Calculate(
                worldPlan, boardRegions, settings.MinimumRemnantAreaSquareMeters, 1e-8);
            IReadOnlyList<RemnantGroup> remnantGroups =
                RemnantCalculator.Group(remnants);
            // The quantity-stripping delegate lets the writer show label texts without their
            // quantity part, using the same separator rules as parsing.
            new TortaRia.RecNest.Cad.ResultWriter().Write(document, worldPlan, boardRegions,
                partsBySource, settings.IsClone, settings.PartSpacing, automatic, report,
                rejectedOutput, listReport, settings.OutputBoardPartList,
                settings.OutputTotalPartList, remnants, remnantGroups,
                delegate(string text) { return PartQuantity.StripQuantity(text, settings); },
                settings.ActualAreaInTotalList, settings.MergeTotalListRows,
                settings.MergeBoardListRows, merge);
            // Rejections are shown after the drawing has been written, so the message box does not
            // block the output.
            ShowRejectedSummary(editor, rejectedOutput);
            editor.WriteMessage("\n" + CreateCompletion(worldPlan, utilization, merge) + "\n");
        }

        /// <summary>
        /// Nests parts described in clipboard text instead of drawing objects. Each record is
        /// expanded into generated parts by its quantity times the multiplier, and the packing and
        /// output flow below matches Execute, except that there is no reading mode, no grain engine
        /// and no rejection list.
        /// </summary>
        private static void ExecuteClipboard(Document document, Editor editor,
            NestingSettings settings, double tolerance)
        {
            ClipboardPartDataResult clipboard;
            try
            {
                clipboard = ClipboardPartData.Parse(
                    System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText));
            }
            catch (System.Runtime.InteropServices.ExternalException exception)
            {
                editor.WriteMessage("\n读取剪贴板失败：" + exception.Message + "\n");
                return;
            }
            if (!clipboard.Success)
            {
                editor.WriteMessage("\n" + clipboard.Error + "\n");
                return;
            }

            List<NestingPart> parts = new List<NestingPart>();
            Dictionary<string, GeneratedPartSource> generatedSources =
                new Dictionary<string, GeneratedPartSource>(StringComparer.Ordinal);
            Dictionary<string, NestingListSource> listSources =
                new Dictionary<string, NestingListSource>(StringComparer.Ordinal);
            int sequence = 0;
            for (int r = 0; r < clipboard.Records.Count; r++)
            {
                ClipboardPartRecord record = clipboard.Records[r];
                // The product is computed in long so it cannot overflow: quantity 100000 times
                // multiplier 100000 gives 10000000000, which exceeds int.MaxValue and stops the
                // run, naming the record by its 1-based position.
                long copies = (long)record.Quantity * (long)settings.Multiplier;
                if (copies > int.MaxValue)
                {
                    editor.WriteMessage("\n剪贴板第 " + (r + 1) + " 条数据的最终数量过大。\n");
                    return;
                }
                for (int copy = 0; copy < (int)copies; copy++)
                {
                    // Ids combine the record index and copy index, so the third copy of the second
                    // record is CLIP-1-2; ids are unique and Add cannot meet a duplicate key.
                    string sourceId = "CLIP-" + r + "-" + copy;
                    generatedSources.Add(sourceId,
                        new GeneratedPartSource(sourceId, record.Identifier));
                    listSources.Add(sourceId,
                        new NestingListSource(record.Identifier, record.Width, record.Height, 0.0));
                    // Every clipboard part uses the global effective rotation setting, since the
                    // text gives no per-part rotation choice.
                    parts.Add(new NestingPart(sourceId, sequence++,
                        record.Width, record.Height, settings.EffectiveAllowRotation,
                        null, record.Identifier));
                }
            }

            List<BoardReadResult> boardsRead = new List<BoardReadResult>();
            if (settings.SelectExistingBoard)
            {
                // Board selection, reading, sorting and fitting follow the same rules as the
                // drawing path, using the tolerance passed in.
                ObjectId[] boardIds = SelectBoards(editor, "\n请选择已有大板：");
                if (boardIds == null)
                {
                    return;
                }
                using (Transaction boardTransaction = document.TransactionManager.StartOpenCloseTransaction())
                {
                    for (int i = 0; i < boardIds.Length; i++)
                    {
                        BoardReadResult read = PolylineBoardReader.Read(
                            boardIds[i], boardTransaction,
                            EffectiveProcessEdge(settings), tolerance);
                        if (read.Success)
                        {
                            boardsRead.Add(read);
                        }
                        else
                        {
                            editor.WriteMessage("\n大板 " + boardIds[i] + "：" + read.Message);
                        }
                    }
                }
                if (boardsRead.Count == 0)
                {
                    return;
                }
                boardsRead = PolylineBoardReader.SortForNesting(boardsRead).ToList();
            }

            bool automatic = !settings.SelectExistingBoard;
            List<NestingBoard> boards = new List<NestingBoard>();
            if (automatic)
            {
                // As in Execute, one automatic plate is created per generated part, at least one,
                // and the unused ones are removed after packing.
                for (int i = 0; i < Math.Max(1, parts.Count); i++)
                {
                    boards.Add(new NestingBoard("AUTO-" + i,
                        settings.PlateLength, settings.PlateWidth));
                }
            }
            else
            {
                List<BoardReadResult> usableSelectedBoards = new List<BoardReadResult>();
                for (int i = 0; i < boardsRead.Count; i++)
                {
                    NestingBoard board = ToLocalBoard(boardsRead[i], tolerance);
                    if (BoardPartFit.CanFitAnyPart(board, parts,
                        settings.EffectiveAllowRotation, 0.0, tolerance))
                    {
                        usableSelectedBoards.Add(boardsRead[i]);
                        boards.Add(board);
                    }
                    else
                    {
                        editor.WriteMessage("\n大板 " + boardsRead[i].SourceId
                                            + "：无法容纳任何剪贴板零件，已跳过。\n");
                    }
                }
                boardsRead = usableSelectedBoards;
                if (boards.Count == 0)
                {
                    editor.WriteMessage("\n没有任何已有大板能够容纳剪贴板零件，未写入任何结果。\n");
                    return;
                }
            }

            bool shared = settings.Mode == PackingMode.SharedEdge;
            PackingOptions options = new PackingOptions(
                automatic ? EffectiveProcessEdge(settings) : 0.0,
                settings.PartSpacing,
                settings.Ordering,
                settings.Mode,
                settings.EffectiveAllowRotation,
                settings.MinimumRemnantAreaSquareMeters,
                settings.OptimizeToolpath && !shared,
                0,
                settings.ToolpathRestriction)
            {
                SharedEdgeBoardOnly = settings.SharedEdgeBoardOnly
            };
            // Only two engines are used here; in Grain mode this path sends the parts to
            // LinkRectNestEngine, because no grain sources are built from clipboard records.
            NestingPlan localPlan = shared ? new SharedEdgeNestEngine().Plan(parts, boards, options)
                : new LinkRectNestEngine().Plan(parts, boards, options);
            WriteToolpathRestriction(editor, settings, localPlan);
            if (localPlan.QuickToolpathReport != null && localPlan.QuickToolpathReport.Message.Length > 0)
            {
                editor.WriteMessage("\n" + localPlan.QuickToolpathReport.Message + "\n");
            }
            if (localPlan.PolygonToolpathReport != null)
            {
                editor.WriteMessage("\n" + localPlan.PolygonToolpathReport.Message + "\n");
            }
            // Unused boards are removed and the board lists are re-indexed exactly as in Execute,
            // keeping boards and boardsRead aligned with the plan.
            UsedBoardProjection projection = UsedBoardProjection.Create(localPlan);
            localPlan = projection.Plan;
            boards = SelectIndices(boards, projection.OriginalBoardIndices);
            if (!automatic)
            {
                boardsRead = SelectIndices(boardsRead, projection.OriginalBoardIndices);
            }
            IReadOnlyList<string> boardSourceIdentifiers = boards.Select(delegate(NestingBoard board)
            {
                return board.SourceId;
            }).ToList();
            // Generated parts have no original objects to move, so merging is never refused here
            // on that ground.
            BoardMergeResult merge = MergeSameBoards(editor, settings, automatic, false,
                localPlan, boards, listSources);
            if (merge != null)
            {
                localPlan = merge.Plan;
                boards = SelectIndices(boards, merge.Representatives);
            }

            Point2 outputBase = new Point2(0.0, 0.0);
            if (automatic)
            {
                PromptPointResult point = editor.GetPoint("\n请指定排版输出基点：");
                if (point.Status != PromptStatus.OK)
                {
                    return;
                }
                outputBase = new Point2(point.Value.X, point.Value.Y);
            }

            List<ResultBoardRegion> boardRegions;
            NestingPlan worldPlan = MapToWorld(localPlan, boardsRead, automatic, outputBase,
                settings, out boardRegions);
            List<BoardUtilization> utilization = new List<BoardUtilization>();
            for (int i = 0; i < boardRegions.Count; i++)
            {
                utilization.Add(new BoardUtilization(boards[i].SourceId,
                    boardRegions[i].OriginalArea,
                    boardRegions[i].OutlineWidth,
                    boardRegions[i].OutlineHeight));
            }
            IReadOnlyList<string> report = merge == null
                ? NestingReport.Create(worldPlan, utilization, true, true)
                : NestingReport.CreateMerged(merge, utilization);
            NestingListReport listReport = NestingListReport.Create(
                merge == null ? worldPlan : merge.SourcePlan,
                boardSourceIdentifiers,
                listSources);
            // Here remnant output depends only on the OutputRemnants setting; the shared-edge
            // check used in Execute does not appear on this path.
            IReadOnlyList<RemnantPiece> remnants = !settings.OutputRemnants
                ? new RemnantPiece[0]
                : RemnantCalculator.Calculate(
                    worldPlan, boardRegions, settings.MinimumRemnantAreaSquareMeters, tolerance);
            IReadOnlyList<RemnantGroup> remnantGroups =
                RemnantCalculator.Group(remnants);
            // WriteGenerated draws new parts from the generated sources instead of moving or
            // copying drawing objects.
            new TortaRia.RecNest.Cad.ResultWriter().WriteGenerated(
                document,
                worldPlan,
                boardRegions,
                generatedSources,
                settings.PartSpacing,
                automatic,
                report,
                listReport,
                settings.OutputBoardPartList,
                settings.OutputTotalPartList,
                remnants,
                remnantGroups,
                settings.ActualAreaInTotalList, settings.MergeTotalListRows,
                settings.MergeBoardListRows, merge);
            editor.WriteMessage("\n" + CreateCompletion(worldPlan, utilization, merge) + "\n");
        }

        /// <summary>
        /// Returns a merged plan only when merging is enabled, something was placed, plates are
        /// automatic, originals are copied and the merger actually combined boards; every other
        /// case returns null, and the callers then keep the unmerged plan.
        /// </summary>
        private static BoardMergeResult MergeSameBoards(Editor editor, NestingSettings settings,
            bool automatic, bool movesOriginals, NestingPlan plan,
            IReadOnlyList<NestingBoard> boards,
            IReadOnlyDictionary<string, NestingListSource> listSources)
        {
            if (!settings.MergeSameBoards || plan.Placements.Count == 0)
            {
                return null;
            }
            if (!automatic)
            {
                editor.WriteMessage("\n选择已有大板时不合并同零件大板。\n");
                return null;
            }
            if (movesOriginals)
            {
                editor.WriteMessage("\n输出方式为移动时不合并同零件大板。\n");
                return null;
            }

            // Placements are compared by a key built from the trimmed list identifier and both
            // sizes: identifier A01 with Size(600) and Size(400) joined by underscores. Boards
            // whose placements produce matching keys can be merged. A null identifier counts as
            // empty.
            BoardMergeResult result = BoardMerger.Merge(plan, boards, delegate(Placement placement)
            {
                // This lookup throws if a placed part has no list entry; both callers add an entry
                // before building the parts for that source.
                NestingListSource listSource = listSources[placement.Part.SourceId];
                return (listSource.Identifier ?? string.Empty).Trim()
                       + "_" + BoardMerger.Size(listSource.Width)
                       + "_" + BoardMerger.Size(listSource.Height);
            });
            if (!result.HasMerged)
            {
                return null;
            }
            editor.WriteMessage("\n合并同零件大板："
                                + result.SourceBoardCount + " 块大板合并显示为 "
                                + result.Groups.Count + " 块。\n");
            return result;
        }
        /// <summary>
        /// Builds the completion message. For a merged result it uses the unmerged source plan and
        /// utilization expanded back to the source boards, so the totals count every physical
        /// plate.
        /// </summary>
        private static string CreateCompletion(NestingPlan world,
            IReadOnlyList<BoardUtilization> utilization, BoardMergeResult merge)
        {
            return merge == null
                ? NestingReport.CreateCompletion(world, utilization)
                : NestingReport.CreateCompletion(merge.SourcePlan,
                    merge.ExpandToSource(utilization));
        }

        private static double EffectiveProcessEdge(NestingSettings settings)
        {
            // Shared-edge packing has no process edge, so every reader, engine and region
            // calculation that uses this helper gets zero in that mode.
            return settings.Mode == PackingMode.SharedEdge ? 0.0 : settings.ProcessEdge;
        }

        private static void WriteToolpathRestriction(Editor editor, NestingSettings settings,
            NestingPlan plan)
        {
            // Nothing is printed unless toolpath optimization is on, the mode is not shared-edge
            // and a restriction is set, which matches when the engine is asked to optimize.
            if (!settings.OptimizeToolpath || settings.Mode == PackingMode.SharedEdge
                || settings.ToolpathRestriction == ToolpathRestriction.None)
            {
                return;
            }
            // Both flags name both seam directions and the horizontal flag alone names horizontal
            // seams; every other case, including neither flag, names vertical seams.
            string name = settings.RestrictHorizontalSeams && settings.RestrictVerticalSeams
                ? "横缝和竖缝"
                : (settings.RestrictHorizontalSeams ? "横缝" : "竖缝");
            editor.WriteMessage("\n刀路优化：限制" + name + "，按大板局部方向执行通缝约束，允许增加用板数量。\n");
            // When the restriction leaves parts unplaced, the message states that no unconstrained
            // fallback was tried, so the count equals the plan's unplaced parts.
            if (plan.UnplacedParts.Count > 0)
            {
                editor.WriteMessage("\n当前边界、旋转和通缝约束下仍有 " + plan.UnplacedParts.Count +
                                    " 件未排入，未回退到无约束排法。\n");
            }
        }

        /// <summary>
        /// Returns the part identifier taken from the first text only. With separator * and the
        /// quantity after it, A01*3 gives A01; with QuantityBefore, 3*A01 gives A01. Text without
        /// the separator is used whole after trimming, and blank text or an empty result gives the
        /// fallback.
        /// </summary>
        private static string ListIdentifier(IReadOnlyList<string> texts,
            string fallback, NestingSettings settings)
        {
            if (texts == null || texts.Count == 0)
            {
                return fallback;
            }

            string content = texts[0] ?? string.Empty;
            // An empty separator matches at index 0, so it gives the whole text when the quantity
            // comes first and the fallback otherwise.
            int separatorIndex = content.IndexOf(settings.QuantitySeparator,
                StringComparison.Ordinal);
            if (separatorIndex < 0)
            {
                return string.IsNullOrWhiteSpace(content) ? fallback : content.Trim();
            }

            string identifier = settings.QuantityBefore
                ? content.Substring(separatorIndex + settings.QuantitySeparator.Length).Trim()
                : content.Substring(0, separatorIndex).Trim();
            return identifier.Length == 0 ? fallback : identifier;
        }

        /// <summary>
        /// Builds a new list in the order of the indices, allowing repeats; any index outside the
        /// source throws, so a projection or merge that does not match the board list fails loudly
        /// instead of shifting boards.
        /// </summary>
        private static List<T> SelectIndices<T>(IReadOnlyList<T> source,
            IReadOnlyList<int> indices)
        {
            List<T> selected = new List<T>(indices.Count);
            for (int i = 0; i < indices.Count; i++)
            {
                int index = indices[i];
                if (index < 0 || index >= source.Count)
                {
                    throw new ArgumentOutOfRangeException("indices");
                }
                selected.Add(source[index]);
            }
            return selected;
        }

        private static NestingBoard ToLocalBoard(BoardReadResult read, double tolerance)
        {
            return PolylineBoardReader.CreateNestingBoard(read, tolerance);
        }

        /// <summary>
        /// Turns board-local placements into drawing coordinates and builds one region per output
        /// board. Automatic plates are laid out from the base point; selected boards use their
        /// usable minimum corner as origin, because local coordinates are measured from there.
        /// </summary>
        private static NestingPlan MapToWorld(NestingPlan local, IList<BoardReadResult> selected,
            bool automatic, Point2 output, NestingSettings settings,
            out List<ResultBoardRegion> regions)
        {
            // The automatic board count is the highest used board index plus one, and zero when
            // nothing was placed, so no empty plates are laid out after the last used one.
            int automaticCount = local.Placements.Count == 0
                ? 0
                : local.Placements.Max(delegate(Placement placement) { return placement.BoardIndex; }) + 1;
            regions = new List<ResultBoardRegion>();
            List<Point2> origins = new List<Point2>();
            if (automatic)
            {
                IReadOnlyList<Point2> calculated = OutputBoardLayout.Create(
                    output, automaticCount, settings.ColumnCount,
                    settings.PlateLength, settings.PlateWidth,
                    settings.XBoardSpacing, settings.YBoardSpacing);
                for (int i = 0; i < calculated.Count; i++)
                {
                    Point2 origin = calculated[i];
                    origins.Add(origin);
                    // Automatic regions are inset by the edge on every side: a 2440 by 1220 plate
                    // with edge 10 gets a usable region at origin plus 10 sized 2420 by 1200,
                    // while the original area stays 2440 times 1220.
                    double edge = EffectiveProcessEdge(settings);
                    regions.Add(new ResultBoardRegion(
                        origin.X + edge, origin.Y + edge,
                        settings.PlateLength - 2.0 * edge,
                        settings.PlateWidth - 2.0 * edge, null,
                        settings.PlateLength * settings.PlateWidth,
                        origin.X, origin.Y,
                        settings.PlateLength, settings.PlateWidth));
                }
            }
            else
            {
                for (int i = 0; i < selected.Count; i++)
                {
                    BoardReadResult board = selected[i];
                    // For selected boards the usable polygon and extents come from the board read,
                    // and the original area and outer bounds describe the full board outline.
                    origins.Add(new Point2(board.UsableMinimumX, board.UsableMinimumY));
                    regions.Add(new ResultBoardRegion(
                        board.UsableMinimumX, board.UsableMinimumY,
                        board.UsableMaximumX - board.UsableMinimumX,
                        board.UsableMaximumY - board.UsableMinimumY,
                        board.UsablePolygon,
                        board.OriginalArea,
                        board.MinimumX, board.MinimumY,
                        board.MaximumX - board.MinimumX,
                        board.MaximumY - board.MinimumY));
                }
            }

            List<Placement> placements = new List<Placement>();
            for (int i = 0; i < local.Placements.Count; i++)
            {
                Placement placement = local.Placements[i];
                // Each placement keeps its board index and is shifted by that board's origin; the
                // index must be within the origins built above.
                Point2 origin = origins[placement.BoardIndex];
                placements.Add(placement.Relocated(placement.BoardIndex,
                    placement.X + origin.X, placement.Y + origin.Y));
            }

            return new NestingPlan(placements, local.UnplacedParts.ToList());
        }

        /// <summary>
        /// Returns null only when the selection prompt did not end with OK, so callers can tell
        /// cancellation from an empty result.
        /// </summary>
        private static ObjectId[] Select(Editor editor, string message)
        {
            PromptSelectionOptions options = new PromptSelectionOptions();
            options.MessageForAdding = message;
            PromptSelectionResult result = editor.GetSelection(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            return result.Value.GetObjectIds();
        }

        private static ObjectId[] SelectNumbers(Editor editor, string message)
        {
            PromptSelectionOptions options = new PromptSelectionOptions();
            options.MessageForAdding = message;
            // Number mode accepts only single-line and multi-line text on layers matching the
            // wildcard patterns in this filter; other objects cannot be picked.
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "TEXT,MTEXT"),
                new TypedValue((int)DxfCode.LayerName, "*编号*,*bh*")
            });
            PromptSelectionResult result = editor.GetSelection(options, filter);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            return result.Value.GetObjectIds();
        }

        private static ObjectId[] SelectBoards(Editor editor, string message)
        {
            PromptSelectionOptions options = new PromptSelectionOptions();
            options.MessageForAdding = message;
            // Boards must be lightweight or old-style polylines; the filter rejects every other
            // entity type at the prompt.
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE")
            });
            PromptSelectionResult result = editor.GetSelection(options, filter);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            return result.Value.GetObjectIds();
        }


        /// <summary>
        /// Drops text, dimensions and unusable geometry first, then groups what remains by the
        /// configured distance.
        /// </summary>
        private static IReadOnlyList<SelectionGroup> PrepareAutoGroups(
            Document document,
            ObjectId[] selectedIds,
            NestingSettings settings)
        {
            ObjectId[] candidates = FilterAutoGroupGeometry(document, selectedIds);
            return SelectionGroupReader.GetSelectionGroups(candidates, settings.GroupDistance);
        }

        /// <summary>
        /// Keeps only non-text, non-dimension entities with finite extents. Unreadable, erased or
        /// non-finite objects throw instead of being skipped, so one bad object aborts the whole
        /// command through Run's catch.
        /// </summary>
        private static ObjectId[] FilterAutoGroupGeometry(Document document, ObjectId[] ids)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (ids == null)
            {
                throw new ArgumentNullException("ids");
            }
            if (ids.Length == 0)
            {
                return new ObjectId[0];
            }

            List<ObjectId> accepted = new List<ObjectId>(ids.Length);
            using (Transaction transaction = document.TransactionManager.StartOpenCloseTransaction())
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    Entity entity;
                    try
                    {
                        entity = transaction.GetObject(ids[i], OpenMode.ForRead) as Entity;
                    }
                    catch (System.Exception exception)
                    {
                        throw new InvalidOperationException("读取自动分组对象 " + ids[i] +
                                                            " 失败：" + exception.Message,
                                                            exception);
                    }
                    if (entity == null || entity.IsErased)
                    {
                        throw new InvalidOperationException("自动分组对象 " + ids[i] +
                                                            " 不是可读取的活动实体。");
                    }
                    // Text, multi-line text and dimensions are left out here so they cannot form
                    // groups of their own; text is attached later by association.
                    if (entity is DBText || entity is MText || entity is Dimension)
                    {
                        continue;
                    }

                    Extents3d extents;
                    try
                    {
                        extents = entity.GeometricExtents;
                    }
                    catch (System.Exception exception)
                    {
                        throw new InvalidOperationException("读取自动分组对象 " + ids[i] +
                                                            " 的几何范围失败：" +
                                                            exception.Message,
                                                            exception);
                    }
                    // All six extent coordinates are checked because a single NaN or infinite
                    // value would spoil the distance-based grouping.
                    if (double.IsNaN(extents.MinPoint.X) || double.IsInfinity(extents.MinPoint.X)
                        || double.IsNaN(extents.MinPoint.Y) || double.IsInfinity(extents.MinPoint.Y)
                        || double.IsNaN(extents.MinPoint.Z) || double.IsInfinity(extents.MinPoint.Z)
                        || double.IsNaN(extents.MaxPoint.X) || double.IsInfinity(extents.MaxPoint.X)
                        || double.IsNaN(extents.MaxPoint.Y) || double.IsInfinity(extents.MaxPoint.Y)
                        || double.IsNaN(extents.MaxPoint.Z) || double.IsInfinity(extents.MaxPoint.Z))
                    {
                        throw new InvalidOperationException("自动分组对象 " + ids[i] +
                                                            " 的几何范围包含非有限坐标。");
                    }
                    accepted.Add(ids[i]);
                }
            }

            return accepted.ToArray();
        }

        /// <summary>
        /// Shows rejections both on the command line and in a modal warning box, and does nothing
        /// for a null or empty list.
        /// </summary>
        private static void ShowRejectedSummary(Editor editor, IReadOnlyList<RejectedPart> rejected)
        {
            if (rejected == null || rejected.Count == 0)
            {
                return;
            }

            string summary = RejectedPart.FormatSummary(rejected);
            editor.WriteMessage("\n" + summary + "\n");
            MessageBox.Show(summary, "未排零件清单", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Reads each object as a separate part; failures are only written to the command line and
        /// do not enter the rejected list.
        /// </summary>
        private static void ReadParts(ObjectId[] ids, Transaction transaction,
            bool canRotate, bool normalize, double tolerance,
            IList<PartReadResult> output, Editor editor)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                PartReadResult read = PartReader.Read(ids[i], transaction,
                    canRotate, normalize, tolerance);
                if (read.Success)
                {
                    output.Add(read);
                }
                else
                {
                    editor.WriteMessage("\n零件 " + ids[i] + "：" + read.Message);
                }
            }
        }

        /// <summary>
        /// Builds one part per selected label. EntityPartCollector produces groups with an owner
        /// object, and the owner is read as the part geometry; a group without an owner or a failed
        /// read counts as failed and is rejected with the label's bounds.
        /// </summary>
        private static void ReadNumberedParts(Document document,
            ObjectId[] fixedIds, ObjectId[] rotatableIds,
            NestingSettings settings, bool normalize, double tolerance,
            IList<PartReadResult> output, IList<RejectedPart> rejected, Editor editor)
        {
            HashSet<ObjectId> rotatableSet =
                new HashSet<ObjectId>(rotatableIds);
            var groups = EntityPartCollector.CollectParts(
                document,
                fixedIds.Concat(rotatableIds).ToArray());
            int failed = 0;
            using (Transaction transaction = document.TransactionManager.StartOpenCloseTransaction())
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    string message = "未能生成闭合边界";
                    if (!group.OwnerId.IsNull)
                    {
                        // A label is rotatable when it came from the rotatable selection or when
                        // rotation is globally allowed without separate selection.
                        bool rotatable = rotatableSet.Contains(group.EntityId)
                            || (settings.AllowRotation && !settings.SelectRotatableParts);
                        PartReadResult read = PartReader.Read(group.OwnerId, transaction,
                            rotatable, normalize, tolerance);
                        if (read.Success)
                        {
                            // The source objects are the generated owner followed by the label, so
                            // SourceIds[0] is the owner's id. The label's text becomes the only
                            // associated text.
                            output.Add(read
                                .WithSourceObjects(new[] { group.OwnerId, group.EntityId })
                                .WithAssociatedTexts(new[] { group.LabelText }));
                            continue;
                        }
                        message = read.Message;
                    }
                    failed++;
                    editor.WriteMessage("\n编号 " + group.LabelText + "：" + message + "，已跳过。");
                    // The rejected entry uses the label's object id as source and the label text
                    // itself as fallback identifier, so even an unparseable label still names the
                    // rejected row.
                    rejected.Add(RejectedPart.Create(group.EntityId.ToString(), message,
                        group.Bounds,
                        ListIdentifier(new[] { group.LabelText },
                            group.LabelText, settings),
                        group.Bounds.Width,
                        group.Bounds.Height));
                }
            }
            // The summary counts labels, not parts: created parts are labels minus failures, and
            // the failure count appears only when it is non-zero.
            editor.WriteMessage("\n编号模式：共 " + groups.Count + " 个编号，生成零件 "
                + (groups.Count - failed) + " 个" + (failed > 0 ? "，失败 " + failed + " 个" : string.Empty) + "。\n");
        }

        /// <summary>
        /// Reads each auto group as one part. Fixed groups come first in the combined list, so with
        /// 3 fixed and 2 rotatable groups, indexes 3 and 4 are the rotatable ones. Texts are linked
        /// to groups only when linked placement is on.
        /// </summary>
        private static void ReadAutoGroupedParts(IReadOnlyList<SelectionGroup> fixedGroups,
            IReadOnlyList<SelectionGroup> rotatableGroups, ObjectId[] originallySelected,
            Transaction transaction, Database database,
            NestingSettings settings, bool normalize, double tolerance,
            IList<PartReadResult> output, Editor editor)
        {
            List<SelectionGroup> boundaries = fixedGroups.Concat(rotatableGroups).ToList();
            List<AssociatedBoundary> associatedBoundaries = new List<AssociatedBoundary>(boundaries.Count);
            List<string> sourceIds = new List<string>(boundaries.Count);
            for (int i = 0; i < boundaries.Count; i++)
            {
                SelectionGroup group = boundaries[i];
                string sourceId = "自动分组-" + i;
                sourceIds.Add(sourceId);
                // The boundary index is the group's position in the combined list, and the
                // generated source id carries the same index, tying associations back to groups.
                associatedBoundaries.Add(AssociatedBoundary.Create(sourceId, i, group.Bounds.Corners.ToArray()));
            }

            Dictionary<string, ObjectId> textBySource = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            IReadOnlyList<AssociatedTextAssignment> associations = new AssociatedTextAssignment[0];
            if (settings.LinkedPlacement)
            {
                IReadOnlyList<AssociatedText> texts =
                    ScanModelTexts(database, transaction, originallySelected, out textBySource);
                associations = AssociatedTextOwnership.Assign(associatedBoundaries, texts, tolerance);
            }
            for (int i = 0; i < boundaries.Count; i++)
            {
                SelectionGroup group = boundaries[i];
                ObjectId[] boundaryIds = group.ObjectIds;
                List<ObjectId> associatedIds = new List<ObjectId>(boundaryIds);
                List<string> texts = new List<string>();
                // Every association is scanned for each group, and each matched text adds both its
                // content and its drawing object to the part's source objects.
                for (int a = 0; a < associations.Count; a++)
                {
                    if (string.Equals(associations[a].BoundaryId, sourceIds[i], StringComparison.Ordinal))
                    {
                        texts.Add(associations[a].Text.Content);
                        associatedIds.Add(textBySource[associations[a].Text.Id]);
                    }
                }
                bool fixedGroup = i < fixedGroups.Count;
                bool rotatable = !fixedGroup
                    || (settings.AllowRotation && !settings.SelectRotatableParts);
                PartReadResult read = PartReader.ReadObjects(boundaryIds, group.Bounds, transaction,
                    rotatable, normalize, tolerance);
                if (read.Success)
                {
                    // Source objects start with the group's own objects and then list matched
                    // texts, so SourceIds[0] comes from the group geometry.
                    output.Add(read.WithSourceObjects(associatedIds).WithAssociatedTexts(texts));
                }
                else
                {
                    editor.WriteMessage("\n自动分组零件 " + sourceIds[i] + "：" + read.Message + "\n");
                }
            }
        }


        /// <summary>
        /// Builds parts from selected outlines that are linked together, attaching nearby texts and
        /// other drawing entities found in model space. Each linked group is read as one part, with
        /// its boundary objects placed ahead of the attached objects.
        /// </summary>
        private static void ReadLinkedParts(ObjectId[] fixedIds, ObjectId[] rotatableIds,
            Transaction transaction, Database database, NestingSettings settings,
            bool normalize, double tolerance, IList<PartReadResult> output, Editor editor)
        {
            List<TortaRia.RecNest.Cad.LinkedPartCandidate> candidates =
                new List<TortaRia.RecNest.Cad.LinkedPartCandidate>();
            Dictionary<string, ObjectId> idBySource =
                new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            Describe(fixedIds, settings.AllowRotation && !settings.SelectRotatableParts,
                transaction, tolerance, candidates, idBySource, editor);
            Describe(rotatableIds, true, transaction, tolerance, candidates, idBySource, editor);

            List<AssociatedBoundary> boundaries = new List<AssociatedBoundary>();
            for (int i = 0; i < candidates.Count; i++)
            {
                // Block references and candidates without a boundary are kept for grouping but not
                // offered as owners for texts and attachments.
                if (!candidates[i].IsBlockReference && candidates[i].Boundary != null)
                {
                    boundaries.Add(AssociatedBoundary.Create(candidates[i].SourceId,
                        i, candidates[i].Boundary.ToArray()));
                }
            }
            Dictionary<string, ObjectId> textBySource;
            IReadOnlyList<AssociatedText> texts =
                ScanModelTexts(database, transaction, fixedIds.Concat(rotatableIds), out textBySource);
            IReadOnlyList<AssociatedTextAssignment> textAssignments =
                AssociatedTextOwnership.Assign(boundaries, texts, tolerance);
            Dictionary<string, ObjectId> entityBySource;
            IReadOnlyList<AssociatedEntityAssignment> attachments =
                AssociatedEntityOwnership.Assign(boundaries,
                    ScanModelAttachments(database, transaction,
                        fixedIds.Concat(rotatableIds), out entityBySource, tolerance),
                    tolerance);
            // Grouping uses every candidate, including block references, so a block can still join
            // a linked group even though it cannot own text.
            IReadOnlyList<LinkedPartGroup> linkedGroups =
                LinkedPartGrouper.Group(candidates, true, tolerance);
            for (int g = 0; g < linkedGroups.Count; g++)
            {
                List<string> associatedTexts = new List<string>();
                List<ObjectId> associatedIds = new List<ObjectId>();
                HashSet<string> sourceIds = new HashSet<string>(linkedGroups[g].SourceIds,
                    StringComparer.Ordinal);
                for (int a = 0; a < textAssignments.Count; a++)
                {
                    if (sourceIds.Contains(textAssignments[a].BoundaryId))
                    {
                        associatedTexts.Add(textAssignments[a].Text.Content);
                        associatedIds.Add(textBySource[textAssignments[a].Text.Id]);
                    }
                }
                for (int a = 0; a < attachments.Count; a++)
                {
                    if (sourceIds.Contains(attachments[a].BoundaryId))
                    {
                        associatedIds.Add(entityBySource[attachments[a].Entity.Id]);
                    }
                }
                List<ObjectId> boundaryIds = new List<ObjectId>();
                for (int i = 0; i < linkedGroups[g].SourceIds.Count; i++)
                {
                    boundaryIds.Add(idBySource[linkedGroups[g].SourceIds[i]]);
                }
                // Boundary ids are inserted at the front, so a part's first source id is its first
                // boundary object and not an attached text or entity.
                associatedIds.InsertRange(0, boundaryIds);
                // The group's own rotation flag is used, not the per-selection flag, so the
                // grouper decides how fixed and rotatable members combine.
                PartReadResult read = PartReader.ReadGroup(boundaryIds, transaction,
                    linkedGroups[g].CanRotate, normalize, tolerance);
                if (read.Success)
                {
                        output.Add(read.WithSourceObjects(associatedIds)
                            .WithAssociatedTexts(associatedTexts));
                }
                else
                {
                    editor.WriteMessage("\n关联零件 " + linkedGroups[g].SourceIds[0] + "：" +
                                        read.Message + "\n");
                }
            }
        }

        /// <summary>
        /// Scans all of model space, not just the selection, so unselected text near a part can
        /// still be linked; each text records whether it was selected. Texts whose extents or
        /// probes fail are skipped silently, and the index counts only the texts that were kept.
        /// </summary>
        private static IReadOnlyList<AssociatedText> ScanModelTexts(Database database,
            Transaction transaction, IEnumerable<ObjectId> selected,
            out Dictionary<string, ObjectId> idsBySource)
        {
            idsBySource = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            HashSet<ObjectId> selectedSet = new HashSet<ObjectId>(selected);
            List<AssociatedText> texts = new List<AssociatedText>();
            BlockTable blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            int index = 0;
            foreach (ObjectId id in modelSpace)
            {
                Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                DBText dbText = entity as DBText;
                MText mText = entity as MText;
                if (dbText == null && mText == null)
                {
                    continue;
                }
                try
                {
                    Extents3d extents = entity.GeometricExtents;
                    Rect2 textBounds = new Rect2(extents.MinPoint.X, extents.MinPoint.Y,
                        extents.MaxPoint.X - extents.MinPoint.X,
                        extents.MaxPoint.Y - extents.MinPoint.Y);
                    // The handle string is the key that links an association result back to the
                    // drawing object.
                    string source = id.Handle.ToString();
                    idsBySource[source] = id;
                    List<Point2> probes = TextProbePoints(dbText, mText);
                    texts.Add(new AssociatedText(source, index++,
                        textBounds,
                        dbText != null ? dbText.TextString : mText.Contents,
                        selectedSet.Contains(id), probes));
                }
                catch
                {
                }
            }
            return texts;
        }

        /// <summary>
        /// Gives anchor points for deciding which boundary owns a text: aligned single-line text
        /// uses its alignment point and falls back to its position, while multi-line text uses its
        /// location.
        /// </summary>
        private static List<Point2> TextProbePoints(DBText dbText, MText mText)
        {
            List<Point2> points = new List<Point2>();
            if (dbText != null)
            {
                // Alignment is read only for non-default justification; if that read fails or
                // gives a non-finite point, the insertion position is used instead.
                if (dbText.HorizontalMode != TextHorizontalMode.TextLeft
                    || dbText.VerticalMode != TextVerticalMode.TextBase)
                {
                    try
                    {
                        AddProbePoint(points, dbText.AlignmentPoint);
                    }
                    catch
                    {
                    }
                }
                if (points.Count == 0)
                {
                    AddProbePoint(points, dbText.Position);
                }
            }
            if (mText != null)
            {
                AddProbePoint(points, mText.Location);
            }
            return points;
        }

        private static void AddProbePoint(IList<Point2> points, Autodesk.AutoCAD.Geometry.Point3d point)
        {
            // Non-finite points are ignored, and a point within 1e-12 of one already added on both
            // axes is not added twice.
            if (double.IsNaN(point.X) || double.IsInfinity(point.X) ||
                double.IsNaN(point.Y) || double.IsInfinity(point.Y))
            {
                return;
            }

            Point2 candidate = new Point2(point.X, point.Y);
            for (int i = 0; i < points.Count; i++)
            {
                if (Math.Abs(points[i].X - candidate.X) <= 1e-12
                    && Math.Abs(points[i].Y - candidate.Y) <= 1e-12)
                {
                    return;
                }
            }
            points.Add(candidate);
        }

        /// <summary>
        /// Collects model-space entities that were not selected and are not text or dimensions, and
        /// records the outline of each as a possible attachment; entities without an outline or
        /// that throw are skipped.
        /// </summary>
        private static IReadOnlyList<AssociatedEntity> ScanModelAttachments(Database database,
            Transaction transaction, IEnumerable<ObjectId> selected,
            out Dictionary<string, ObjectId> idsBySource, double tolerance)
        {
            idsBySource = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            HashSet<ObjectId> selectedSet = new HashSet<ObjectId>(selected);
            List<AssociatedEntity> entities = new List<AssociatedEntity>();
            BlockTable blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            int index = 0;
            foreach (ObjectId id in modelSpace)
            {
                if (selectedSet.Contains(id))
                {
                    continue;
                }
                Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null || entity is DBText || entity is MText || entity is Dimension)
                {
                    continue;
                }
                try
                {
                    IReadOnlyList<Point2> corners;
                    string kind;
                    if (!PartReader.TryGetOutline(id, transaction,
                        tolerance, out corners, out kind))
                    {
                        continue;
                    }
                    string source = id.Handle.ToString();
                    idsBySource[source] = id;
                    entities.Add(new AssociatedEntity(source, index++, corners));
                }
                catch
                {
                }
            }
            return entities;
        }

        /// <summary>
        /// Turns each selected object into a grouping candidate, skipping text and dimensions; an
        /// object that cannot be described is reported with the reason returned in kind.
        /// </summary>
        private static void Describe(ObjectId[] ids, bool canRotate,
            Transaction transaction, double tolerance,
            IList<TortaRia.RecNest.Cad.LinkedPartCandidate> candidates,
            IDictionary<string, ObjectId> idBySource, Editor editor)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                Entity entity = transaction.GetObject(ids[i], OpenMode.ForRead) as Entity;
                if (entity is DBText || entity is MText || entity is Dimension)
                {
                    continue;
                }
                if (TortaRia.RecNest.Cad.PartReader.TryDescribeForGrouping(ids[i], transaction,
                    canRotate, tolerance, out TortaRia.RecNest.Cad.LinkedPartCandidate candidate, out string kind))
                {
                    candidates.Add(candidate);
                    // The map from candidate source id to object id lets the group's boundary ids
                    // be rebuilt after LinkedPartGrouper has worked only with source ids.
                    idBySource[candidate.SourceId] = ids[i];
                    continue;
                }
                editor.WriteMessage("\n零件 " + ids[i] + "：" + kind + "\n");
            }
        }

    }

}
