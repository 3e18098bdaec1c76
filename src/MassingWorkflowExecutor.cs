/*
 * Runs a planned massing workflow over the faces of context.InitialBrep. Each step turns earlier
 * step results (sets of face indices) into a new set by selection, union, difference,
 * intersection, masked growth or neighbor-based shrinking. The floors then stack chosen step
 * results into elevated layers, which MassingCells turns into volumes. TryExecute holds all state
 * for one run: results keyed by step id, a cache of scoped topology contexts, and the mask each
 * scoped step carries so later expansions can inherit it. Steps must follow the steps they
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ReDOs
{
    internal static class MassingWorkflowExecutor
    {
        /// <summary>
        /// Validates the floors, then runs every step in plan order, building one cell set and
        /// annotation per step. It then builds one translated cell set per floor repetition and
        /// finally volumizes the floors. Both out values are assigned on every return path.
        /// </summary>
        public static bool TryExecute(
            OllamaWorkflowPlan plan,
            MassingWorkflowContext context,
            out MassingWorkflowExecution execution,
            out string error)
        {
            // Outs are cleared first. On the null-input path execution stays null, unlike later
            // failures, which return a diagnostic execution holding the trace so far.
            execution = null;
            error = null;
            if (plan == null || context == null)
            {
                error = "The workflow plan or grid context is missing.";
                return false;
            }

            // FindIndex returns the first bad floor, so only one is reported: heights [3.0, 0.0]
            // give index 1 and the message "Floor definition 2". Heights must exceed
            // ModelTolerance because they are stacked into elevations and passed to the massing
            // step.
            int invalidFloor = plan.Floors.FindIndex(floor =>
                floor == null || double.IsNaN(floor.Height) || double.IsInfinity(floor.Height)
                || floor.Height <= ReDOsUtilities.ModelTolerance);
            if (invalidFloor >= 0)
            {
                error = string.Format(
                    "Floor definition {0} must have a finite height larger than the model tolerance.",
                    invalidFloor + 1);
                execution = CreateDiagnosticExecution(
                    new[] { "Floor validation failed before workflow-step execution." },
                    0, 0, 0);
                return false;
            }

            // All lookup dictionaries ignore case, so step ids "A" and "a" refer to the same entry
            // when inputs are resolved.
            var results = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            var scopedContexts = new Dictionary<string, MassingWorkflowContext>(StringComparer.OrdinalIgnoreCase);
            // scopeFaces maps a step id to the face mask its result was derived within, and
            // scopeIds maps it to the id of the step that supplied that mask. Both are set only by
            // scoped selections and masked expansions.
            var scopeFaces = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            var scopeIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var trace = new List<string>();
            var stepIds = new List<string>();
            // The step lists are parallel: entry i of each belongs to the i-th executed step.
            var stepCells = new List<algebraCells>();
            var stepBreps = new List<Brep>();
            var stepCounts = new List<int>();
            var stepAnnotations = new List<TextDot>();
            // Faces of the "all" selector form the default expansion mask when a step has neither
            // an explicit nor an inherited scope.
            var wholeGridFaces = new HashSet<int>(context.Selectors["all"]);
            int scopedSelectionCount = 0;
            int explicitMaskedExpansionCount = 0;
            int inheritedMaskedExpansionCount = 0;

            foreach (var step in plan.Steps)
            {
                HashSet<int> stepResult;
                string selectedBy = null;
                string expansionScopeId = null;
                string expansionScopeMode = null;
                int expansionMaskCount = 0;

                switch (step.Operation)
                {
                    case "select":
                        // Without inputs the selector is read from the root context. With an
                        // input, the selector is evaluated on the topology of that earlier step's
                        // cells alone.
                        if (step.Inputs.Count == 0)
                        {
                            stepResult = new HashSet<int>(context.Selectors[step.Selector]);
                        }
                        else
                        {
                            string input = step.Inputs[0];
                            // Indexing results[input] throws KeyNotFoundException if no earlier
                            // step produced that id.
                            if (!TrySelectWithinScope(
                                    step.Selector, input, results[input], context, scopedContexts,
                                    out stepResult, out selectedBy, out error))
                            {
                                trace.Add(step.Id + ": FAILED " + error);
                                execution = CreateDiagnosticExecution(
                                    trace, scopedSelectionCount,
                                    explicitMaskedExpansionCount,
                                    inheritedMaskedExpansionCount);
                                return false;
                            }
                            // Records the input as this step's scope, so a single-input expand of
                            // this result stays inside the input's faces.
                            scopeFaces[step.Id] = new HashSet<int>(results[input]);
                            scopeIds[step.Id] = input;
                            scopedSelectionCount++;
                        }
                        break;
                    case "add":
                        // Union of all inputs; faces shared between inputs collapse in the set.
                        stepResult = new HashSet<int>(step.Inputs.SelectMany(input => results[input]));
                        break;
                    case "subtract":
                        // Only the first two inputs are used: faces of the first that are not in
                        // the second.
                        stepResult = new HashSet<int>(results[step.Inputs[0]]);
                        stepResult.ExceptWith(results[step.Inputs[1]]);
                        break;
                    case "intersect":
                        // Starts from the first input and narrows by each further input; a single
                        // input yields a copy of it.
                        stepResult = new HashSet<int>(results[step.Inputs[0]]);
                        foreach (string input in step.Inputs.Skip(1))
                            stepResult.IntersectWith(results[input]);
                        break;
                    case "expand":
                        {
                            // Mask precedence is a second input first, then a scope inherited from
                            // the first input, else the whole grid. For example, expanding the
                            // result of a scoped select with one input keeps growth inside the
                            // select's source step.
                            var allowedFaces = wholeGridFaces;
                            if (step.Inputs.Count == 2)
                            {
                                allowedFaces = results[step.Inputs[1]];
                                expansionScopeId = step.Inputs[1];
                                expansionScopeMode = "explicit";
                                explicitMaskedExpansionCount++;
                            }
                            else if (scopeFaces.TryGetValue(step.Inputs[0], out var inheritedScope))
                            {
                                allowedFaces = inheritedScope;
                                // The inherited scope id is carried forward, so the trace and
                                // later steps name the scope it originally came from.
                                scopeIds.TryGetValue(step.Inputs[0], out expansionScopeId);
                                expansionScopeMode = "inherited";
                                inheritedMaskedExpansionCount++;
                            }
                            // Recorded only for the trace line.
                            expansionMaskCount = allowedFaces.Count;
                            stepResult = Expand(
                                context.InitialBrep, results[step.Inputs[0]], allowedFaces, step.Amount);
                            // Only masked expansions pass a scope on. An unmasked result makes any
                            // later single-input expand of it grow over the whole grid.
                            if (!string.IsNullOrWhiteSpace(expansionScopeId))
                            {
                                scopeFaces[step.Id] = new HashSet<int>(allowedFaces);
                                scopeIds[step.Id] = expansionScopeId;
                            }
                            break;
                        }
                    case "contract":
                        // For this operation Amount is a minimum neighbor count, not a number of
                        // rings.
                        stepResult = Contract(context.InitialBrep, results[step.Inputs[0]], step.Amount);
                        break;
                    default:
                        // Earlier steps have already run at this point, so the diagnostic trace
                        // lists them followed by this failure.
                        error = "Unsupported workflow operation '" + step.Operation + "'.";
                        trace.Add(step.Id + ": FAILED " + error);
                        execution = CreateDiagnosticExecution(
                            trace, scopedSelectionCount,
                            explicitMaskedExpansionCount,
                            inheritedMaskedExpansionCount);
                        return false;
                }

                // Dictionary.Add throws ArgumentException if a step id repeats, compared
                // case-insensitively.
                results.Add(step.Id, stepResult);
                trace.Add(CreateTraceLine(
                    step, stepResult.Count, selectedBy, expansionScopeId,
                    expansionScopeMode, expansionMaskCount));
                // Indices are sorted so the cell set is built in a stable order, independent of
                // hash set ordering.
                var selectedCells = ReDOsUtilities.CreateCellSet(
                    context.InitialBrep, context.BoundaryBrep,
                    stepResult.OrderBy(index => index));
                stepIds.Add(step.Id);
                stepCells.Add(selectedCells);
                stepBreps.Add(selectedCells.FullJoinedBrep);
                stepCounts.Add(stepResult.Count);
                // Step annotations sit at the result's centroid with no offset. An empty result
                // falls back to the boundary brep.
                stepAnnotations.Add(CreateAnnotation(
                    step.Id, selectedCells.FullJoinedBrep, context.BoundaryBrep, 0.0));
            }

            var floorCells = new List<algebraCells>();
            var floorBreps = new List<Brep>();
            var floorNumbers = new List<int>();
            var floorSources = new List<string>();
            var floorHeights = new List<double>();
            var floorElevations = new List<double>();
            var schedule = new List<string>();
            var floorAnnotations = new List<TextDot>();
            // This is the running base elevation: each floor starts where the previous one ended.
            // Heights 3.0 and 4.0 give bases 0.0 and 3.0 and a top of 7.0.
            double previousElevation = 0.0;

            foreach (var floor in plan.Floors)
            {
                // Floor sources must be step ids. The index list is sorted once and shared by all
                // repetitions.
                var indices = results[floor.Source].OrderBy(index => index).ToList();
                // A Repeat of zero or less adds no floors for that definition.
                for (int repetition = 0; repetition < floor.Repeat; repetition++)
                {
                    // Floor numbers count up from floor.Floor, so Floor 5 with Repeat 3 yields
                    // floors 5, 6 and 7.
                    int floorNumber = floor.Floor + repetition;
                    // A new cell set is built for each repetition, so every floor owns a separate
                    // object.
                    var floorCellSet = ReDOsUtilities.CreateCellSet(
                        context.InitialBrep, context.BoundaryBrep, indices);
                    // The duplicate takes the translation, leaving the brep held by floorCellSet
                    // untransformed. It is null when the cell set has no joined brep.
                    var floorBrep = floorCellSet.FullJoinedBrep?.DuplicateBrep();
                    // The translation is skipped for floors whose base elevation is within
                    // tolerance of zero.
                    if (floorBrep != null && Math.Abs(previousElevation) > ReDOsUtilities.ModelTolerance)
                        floorBrep.Transform(Transform.Translation(0, 0, previousElevation));

                    floorCells.Add(floorCellSet);
                    floorBreps.Add(floorBrep);
                    floorNumbers.Add(floorNumber);
                    floorSources.Add(floor.Source);
                    floorHeights.Add(floor.Height);
                    floorElevations.Add(previousElevation);
                    schedule.Add(string.Format(
                        "Floor {0}: source '{1}', base elevation {2}, height {3}, top elevation {4}, {5} cells",
                        floorNumber, floor.Source, previousElevation, floor.Height,
                        previousElevation + floor.Height, indices.Count));
                    // A translated floor brep already carries its elevation in its centroid, so
                    // only half the height is added. The boundary-brep fallback is not elevated,
                    // so its offset adds the base elevation plus half the height.
                    floorAnnotations.Add(CreateAnnotation(
                        "Floor " + floorNumber + ": " + floor.Source,
                        floorBrep,
                        context.BoundaryBrep,
                        floorBrep == null ? previousElevation + floor.Height * 0.5 : floor.Height * 0.5));
                    previousElevation += floor.Height;
                }
            }

            MassingCells massing;
            try
            {
                // Floors go to MassingCells as cell sets with matching heights. Any exception it
                // throws becomes a failed execution instead of propagating.
                massing = new MassingCells(floorCells, floorHeights);
            }
            catch (Exception exception)
            {
                error = "The validated workflow could not be volumized: " + exception.Message;
                trace.Add("Volumization: FAILED " + error);
                execution = CreateDiagnosticExecution(
                    trace, scopedSelectionCount,
                    explicitMaskedExpansionCount,
                    inheritedMaskedExpansionCount);
                return false;
            }

            var warnings = new List<string>();
            // Empty floors produce a warning, not a failure, and still take part in elevation
            // stacking.
            int emptyFloorCount = floorCells.Count(cell => cell.FacesIndex.Count == 0);
            if (emptyFloorCount > 0)
                warnings.Add(string.Format("{0} planned floor(s) contain no cells.", emptyFloorCount));
            if (massing.FailedExtrusions > 0)
                warnings.Add(string.Format("{0} cell extrusion(s) failed.", massing.FailedExtrusions));

            // MassingBreps flattens the per-layer Cells3D lists in layer order.
            execution = new MassingWorkflowExecution
            {
                Trace = trace,
                StepIds = stepIds,
                StepCells = stepCells,
                StepBreps = stepBreps,
                StepCellCounts = stepCounts,
                StepAnnotations = stepAnnotations,
                FloorCells = floorCells,
                FloorBreps = floorBreps,
                FloorNumbers = floorNumbers,
                FloorSources = floorSources,
                FloorHeights = floorHeights,
                FloorElevations = floorElevations,
                FloorSchedule = schedule,
                FloorAnnotations = floorAnnotations,
                MassingBreps = massing.Cells3D.SelectMany(layer => layer).ToList(),
                Massing = massing,
                Warnings = warnings,
                ScopedSelectionCount = scopedSelectionCount,
                ExplicitMaskedExpansionCount = explicitMaskedExpansionCount,
                InheritedMaskedExpansionCount = inheritedMaskedExpansionCount
            };
            return true;
        }

        /// <summary>
        /// Builds a topology context from the scope's cells alone, or reuses one cached in
        /// scopedContexts under scopeId, then reads the selector from it. It fails on an empty
        /// scope, when the scoped topology cannot be created, or when the selector is missing or
        /// empty. The returned indices are used directly alongside other steps' results.
        /// </summary>
        private static bool TrySelectWithinScope(
            string selector,
            string scopeId,
            HashSet<int> scopeFaces,
            MassingWorkflowContext rootContext,
            IDictionary<string, MassingWorkflowContext> scopedContexts,
            out HashSet<int> result,
            out string details,
            out string error)
        {
            result = null;
            details = null;
            error = null;

            if (scopeFaces == null || scopeFaces.Count == 0)
            {
                error = $"Scoped selector '{selector}' cannot be evaluated because step '{scopeId}' contains no cells.";
                return false;
            }

            // Because of the cache, several scoped selectors over the same step compute its
            // topology once. Entries are never replaced within a run.
            if (!scopedContexts.TryGetValue(scopeId, out MassingWorkflowContext scopedContext))
            {
                var scopedCells = ReDOsUtilities.CreateCellSet(
                    rootContext.InitialBrep,
                    rootContext.BoundaryBrep,
                    scopeFaces.OrderBy(index => index));
                if (!MassingWorkflowContext.TryCreate(
                        new[] { scopedCells },
                        out scopedContext,
                        out _,
                        out string scopeError))
                {
                    error = $"The topology of step '{scopeId}' could not be recalculated for scoped selector '{selector}': {scopeError}";
                    return false;
                }
                scopedContexts.Add(scopeId, scopedContext);
            }

            // A selector that is present but empty is treated like a missing one. The error
            // reports how many edge and corner groups the scoped topology produced.
            if (!scopedContext.Selectors.TryGetValue(selector, out var selected) || selected.Count == 0)
            {
                error = $"Scoped selector '{selector}' is unavailable within step '{scopeId}'. " +
                        $"That subpart exposes {scopedContext.EdgeGroupCount} edge group(s) and {scopedContext.CornerGroupCount} corner group(s).";
                return false;
            }

            result = new HashSet<int>(selected);
            details = $"scope {scopeFaces.Count} cells; derived {scopedContext.EdgeGroupCount} edge group(s) and {scopedContext.CornerGroupCount} corner group(s)";
            return true;
        }

        /// <summary>
        /// Sets only the trace, the warnings and the three counters; step and floor data are not
        /// filled, so callers must check the return value before reading them.
        /// </summary>
        private static MassingWorkflowExecution CreateDiagnosticExecution(
            IEnumerable<string> trace,
            int scopedSelectionCount,
            int explicitMaskedExpansionCount,
            int inheritedMaskedExpansionCount)
        {
            return new MassingWorkflowExecution
            {
                Trace = (trace ?? Enumerable.Empty<string>()).ToList(),
                Warnings = new List<string>(),
                ScopedSelectionCount = scopedSelectionCount,
                ExplicitMaskedExpansionCount = explicitMaskedExpansionCount,
                InheritedMaskedExpansionCount = inheritedMaskedExpansionCount
            };
        }

        /// <summary>
        /// Anchors the dot at the geometry's centroid, falling back to the fallback geometry's
        /// point and then the world origin, and adds zOffset to the chosen point's Z.
        /// </summary>
        private static TextDot CreateAnnotation(
            string text, Brep geometry, Brep fallbackGeometry, double zOffset)
        {
            Point3d anchor = GetAnnotationPoint(geometry);
            if (!anchor.IsValid)
                anchor = GetAnnotationPoint(fallbackGeometry);
            if (!anchor.IsValid)
                anchor = Point3d.Origin;
            anchor.Z += zOffset;
            return new TextDot(text ?? string.Empty, anchor) { FontHeight = 16 };
        }

        /// <summary>
        /// Prefers the area centroid and uses the bounding-box center when mass properties fail.
        /// Returns Point3d.Unset when neither gives a point, so the caller can try the next source.
        /// </summary>
        private static Point3d GetAnnotationPoint(Brep geometry)
        {
            if (geometry == null || !geometry.IsValid)
                return Point3d.Unset;

            using (var mass = AreaMassProperties.Compute(geometry))
            {
                if (mass != null && mass.Centroid.IsValid)
                    return mass.Centroid;
            }

            var box = geometry.GetBoundingBox(true);
            return box.IsValid ? box.Center : Point3d.Unset;
        }

        /// <summary>
        /// Keeps only the source faces inside the mask, then grows by one ring of adjacent faces
        /// per pass, adding neighbors only if they are in the mask. times 0 returns source ∩ mask;
        /// times 2 adds faces up to two adjacency steps away through masked faces.
        /// </summary>
        private static HashSet<int> Expand(
            Brep initialBrep,
            HashSet<int> source,
            HashSet<int> allowedFaces,
            int times)
        {
            var current = new HashSet<int>(source.Where(allowedFaces.Contains));
            for (int step = 0; step < times; step++)
            {
                // Neighbors are read from current while additions go to a copy, so each pass grows
                // by exactly one ring.
                var expanded = new HashSet<int>(current);
                foreach (int index in current)
                foreach (int neighbor in initialBrep.Faces[index].AdjacentFaces() ?? Array.Empty<int>())
                    if (allowedFaces.Contains(neighbor))
                        expanded.Add(neighbor);
                current = expanded;
            }
            return current;
        }

        /// <summary>
        /// Keeps each source face that has at least minimumNeighbors adjacent faces also in source,
        /// in a single pass against the original source. In a row of three faces with
        /// minimumNeighbors 2, only the middle face stays; a minimum of 0 keeps every face.
        /// </summary>
        private static HashSet<int> Contract(
            Brep initialBrep, HashSet<int> source, int minimumNeighbors)
        {
            var result = new HashSet<int>();
            foreach (int index in source)
            {
                // Adjacency comes from the initial brep, and a null adjacency array counts as no
                // neighbors.
                int neighbors = (initialBrep.Faces[index].AdjacentFaces() ?? Array.Empty<int>())
                    .Count(source.Contains);
                if (neighbors >= minimumNeighbors)
                    result.Add(index);
            }
            return result;
        }

        /// <summary>
        /// Formats one trace line per step from its operation, its inputs and the result count.
        /// </summary>
        private static string CreateTraceLine(
            OllamaWorkflowStep step,
            int resultCount,
            string scopedSelectionDetails,
            string expansionScopeId,
            string expansionScopeMode,
            int expansionMaskCount)
        {
            switch (step.Operation)
            {
                case "select":
                    return step.Inputs.Count == 0
                        ? $"{step.Id}: Topological selector '{step.Selector}' -> {resultCount} cells"
                        : $"{step.Id}: Topological selector '{step.Selector}' within '{step.Inputs[0]}' ({scopedSelectionDetails}) -> {resultCount} cells";
                case "add":
                    return $"{step.Id}: Cells Addition ({string.Join(", ", step.Inputs)}) -> {resultCount} cells";
                case "subtract":
                    return $"{step.Id}: Cells Subtraction ({step.Inputs[0]} - {step.Inputs[1]}) -> {resultCount} cells";
                case "intersect":
                    return $"{step.Id}: Cells Intersection ({string.Join(", ", step.Inputs)}) -> {resultCount} cells";
                case "expand":
                    // Expansion lines name the mask used: the active grid when no scope id was
                    // recorded, otherwise the scope id and whether that mask was explicit or
                    // inherited.
                    return string.IsNullOrWhiteSpace(expansionScopeId)
                        ? $"{step.Id}: Cells Expansion ({step.Inputs[0]}, {step.Amount} times, active-grid mask {expansionMaskCount} cells) -> {resultCount} cells"
                        : $"{step.Id}: Cells Expansion ({step.Inputs[0]}, {step.Amount} times, within '{expansionScopeId}' using {expansionScopeMode} mask {expansionMaskCount} cells) -> {resultCount} cells";
                case "contract":
                    return $"{step.Id}: Cells Contraction ({step.Inputs[0]}, minimum {step.Amount} neighbors) -> {resultCount} cells";
                default:
                    return $"{step.Id}: {step.Operation} -> {resultCount} cells";
            }
        }
    }
}
