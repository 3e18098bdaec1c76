/*
 * Validates the input cell groups and derives a named table of face-index selectors used by the
 * input, summary and preview steps. TryCreate collects the active faces and splits them into
 * boundary and center faces. It then tries to build boundary edge groups and corner groups from
 * them, and derives combined edges, corners and mid-edges sets plus one-based edge_N and corner_N
 * sets. Failing validation, an empty face set or a failed partition returns an error and no
 * context. A failed edge grouping only adds a warning and leaves the edge and corner selectors
 * empty. Describe turns the resulting counts into a text summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace ReDOs
{
    /// <summary>
    /// Stable topological context shared by the input, summary, and preview steps.
    /// </summary>
    internal sealed class MassingWorkflowContext
    {
        public Brep InitialBrep { get; private set; }
        public Brep BoundaryBrep { get; private set; }
        public IReadOnlyDictionary<string, List<int>> Selectors { get; private set; }
        public IReadOnlyDictionary<string, int> SelectorCounts { get; private set; }
        public int EdgeGroupCount { get; private set; }
        public int CornerGroupCount { get; private set; }

        public static bool TryCreate(
            IEnumerable<algebraCells> source,
            out MassingWorkflowContext context,
            out List<string> warnings,
            out string error)
        {
            // Both out parameters are assigned before any early return, so callers get an empty
            // warning list and a null context on failure.
            context = null;
            warnings = new List<string>();
            error = null;
            if (!ReDOsUtilities.TryValidateCells(
                    source,
                    out List<algebraCells> validCells,
                    out Brep initialBrep,
                    out Brep boundaryBrep,
                    out error))
            {
                return false;
            }

            List<int> inputFaces = ReDOsUtilities.CollectFaceIndices(validCells);
            if (inputFaces.Count == 0)
            {
                error = "The input grid cell set is empty.";
                return false;
            }

            if (!ReDOsUtilities.TryPartitionBoundaryAndCenter(initialBrep, inputFaces,
                    out List<int> boundaryFaces,
                    out List<int> centerFaces,
                    out string partitionError))
            {
                error = partitionError;
                return false;
            }

            List<List<int>> edgeGroups = new List<List<int>>();
            List<List<int>> cornerGroups = new List<List<int>>();
            // Empty edge groups are dropped before corner groups are built and before numbering.
            // As a result, edge_N counts only non-empty groups.
            if (ReDOsUtilities.TryBuildBoundaryEdgeGroups(
                    initialBrep, inputFaces, out List<List<int>> allEdgeGroups, out string edgeGroupError))
            {
                edgeGroups = allEdgeGroups
                    .Where(group => group.Count > 0)
                    .ToList();
                cornerGroups = ReDOsUtilities.BuildCornerGroups(edgeGroups);
            }
            else
            {
                warnings.Add($"Edge, corner, and mid-edge selectors are unavailable: {edgeGroupError}");
            }

            // The combined edge and corner sets merge faces shared by several groups into one
            // sorted, duplicate-free list.
            List<int> edgeFaces = edgeGroups
                .SelectMany(group => group)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            List<int> cornerFaces = cornerGroups
                .SelectMany(group => group)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            HashSet<int> cornerSet = new HashSet<int>(cornerFaces);
            // Mid-edge faces are edge faces that belong to no corner group. For example, edge
            // faces [1, 2, 3, 4] with corner faces [1, 4] give [2, 3].
            List<int> midEdgeFaces = edgeFaces
                .Where(index => !cornerSet.Contains(index))
                .OrderBy(index => index)
                .ToList();

            // Selector names are matched ignoring case, so "Edges" and "edges" resolve to the same
            // list. The six fixed keys are always present, even when their lists are empty.
            Dictionary<string, List<int>> selectors = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase)
            {
                ["all"] = inputFaces,
                ["boundary"] = boundaryFaces,
                ["center"] = centerFaces,
                ["edges"] = edgeFaces,
                ["corners"] = cornerFaces,
                ["mid_edges"] = midEdgeFaces
            };

            // Numbering starts at 1, so the first edge group is stored as edge_1.
            for (int edgeIndex = 0; edgeIndex < edgeGroups.Count; edgeIndex++)
                selectors[$"edge_{edgeIndex + 1}"] = edgeGroups[edgeIndex]
                    .Distinct()
                    .OrderBy(faceIndex => faceIndex)
                    .ToList();
            for (int cornerIndex = 0; cornerIndex < cornerGroups.Count; cornerIndex++)
                selectors[$"corner_{cornerIndex + 1}"] = cornerGroups[cornerIndex]
                    .Distinct()
                    .OrderBy(faceIndex => faceIndex)
                    .ToList();

            context = new MassingWorkflowContext
            {
                InitialBrep = initialBrep,
                BoundaryBrep = boundaryBrep,
                Selectors = selectors,
                SelectorCounts = selectors.ToDictionary(pair => pair.Key, pair => pair.Value.Count, StringComparer.OrdinalIgnoreCase),
                EdgeGroupCount = edgeGroups.Count,
                CornerGroupCount = cornerGroups.Count
            };
            return true;
        }

        public string Describe()
        {
            StringBuilder text = new StringBuilder();
            // Describe assumes a context created by TryCreate, because InitialBrep and
            // SelectorCounts are only set there.
            text.AppendLine($"Input grid faces: {InitialBrep.Faces.Count}.");
            text.AppendLine($"Active input cells: {SelectorCounts["all"]}.");
            text.AppendLine($"Boundary edge groups: {EdgeGroupCount}; corner groups: {CornerGroupCount}.");
            text.AppendLine($"Fallback floor height when omitted: {1.0} model unit. Explicit heights in Operation Descriptions take precedence.");
            text.AppendLine("Individual edge_N and corner_N selectors use the same one-based order as the Edge & Corner Cells component outputs.");
            text.AppendLine("Boundary-relative construction grammar:");
            text.AppendLine("- edge_N and corner_N are ordered boundary seed sets, not automatically completed floor footprints.");
            text.AppendLine("- a select step with one earlier input recalculates boundary, center, edge, and corner selectors inside that referenced subpart.");
            text.AppendLine("- expand propagates a selected seed through face adjacency while remaining inside the active input grid.");
            text.AppendLine("- expand can use a second earlier result as an explicit scope mask; a scoped selector also passes its scope to a following one-input expansion.");
            text.AppendLine("- add merges subparts, intersect extracts their shared cells, and subtract removes one configured subpart from another.");
            text.AppendLine("- configured step results can be assigned to floors only after the requested subdivision has been constructed.");
            text.AppendLine("Available selector cell counts:");
            foreach (string id in new[] { "all", "boundary", "center", "edges", "corners", "mid_edges" })
                text.AppendLine($"- {id}: {SelectorCounts[id]}");
            // These loops are bounded by the group counts stored in TryCreate, so every edge_N and
            // corner_N key they build exists in SelectorCounts.
            for (int edgeIndex = 1; edgeIndex <= EdgeGroupCount; edgeIndex++)
                text.AppendLine($"- edge_{edgeIndex}: {SelectorCounts[$"edge_{edgeIndex}"]}");
            for (int cornerIndex = 1; cornerIndex <= CornerGroupCount; cornerIndex++)
                text.AppendLine($"- corner_{cornerIndex}: {SelectorCounts[$"corner_{cornerIndex}"]}");
            return text.ToString();
        }
    }
}
