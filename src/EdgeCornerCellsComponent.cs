/*
 * Produces one cell set per boundary edge and one per corner from the union of the input cells.
 * Validated inputs supply the initial and boundary Brep, and their face indices are merged. A
 * helper then groups those faces per edge using the initial Brep, and empty groups are removed.
 * Corner groups are derived from the remaining edge groups. Every group is wrapped into a cell set
 * over the same two Breps, and the lists keep matching order: item k of a Brep list and item k of
 * its cell list describe the same set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that extracts edge and corner cells from a joined set of algebra cells.
    /// 1. Collects the face indices of all input cells.
    /// 2. Groups the cells along each boundary edge into an edge set.
    /// 3. Derives the corner cell sets from the edge sets.
    /// </summary>
    public class EdgeCornerCellsComponent : GH_Component
    {
        public EdgeCornerCellsComponent()
            : base("Edge & Corner Cells",
                   "ECCells",
                   "Extracts edge and corner cells from boundary cells",
                   "ReDOs", "Topological")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("JoinedCells", "JC", "List of algebra cells", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Ecells", "E", "One Brep cell set per boundary edge; the first item corresponds to Ollama selector edge_1", GH_ParamAccess.list);
            pManager.AddGenericParameter("ClassE", "CE", "One algebra-cell set per boundary edge; the first item corresponds to Ollama selector edge_1", GH_ParamAccess.list);
            pManager.AddBrepParameter("Ccells", "C", "One Brep cell set per boundary corner; the first item corresponds to Ollama selector corner_1", GH_ParamAccess.list);
            pManager.AddGenericParameter("ClassC", "CC", "One algebra-cell set per boundary corner; the first item corresponds to Ollama selector corner_1", GH_ParamAccess.list);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<algebraCells> cells = new List<algebraCells>();
            if (!DA.GetDataList(0, cells)) return;

            if (!ReDOsUtilities.TryValidateCells(
                cells,
                out var validCells,
                out var initialBrep,
                out var boundaryBrep,
                out var error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            var unionIndices = ReDOsUtilities.CollectFaceIndices(validCells);
            // A grouping failure aborts the solve before any output is set.
            if (!ReDOsUtilities.TryBuildBoundaryEdgeGroups(
                initialBrep,
                unionIndices,
                out var edgeGroups,
                out var edgeError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, edgeError);
                return;
            }

            // Empty edge groups are dropped before edges and corners are built, as in the planner's
            // context, so the outputs follow its edge_N and corner_N numbering.
            edgeGroups = edgeGroups
                .Where(group => group.Count > 0)
                .ToList();
            // After filtering, groups [a, b], [], [c] yield two edge sets, and the second is built
            // from [c].
            var edgeCells = edgeGroups
                .Select(group => ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, group))
                .ToList();
            var edgeBreps = edgeCells.Select(cell => cell.FullJoinedBrep).ToList();

            // Corners are derived from the filtered list, so an empty edge group never takes part
            // in corner building.
            var cornerGroups = ReDOsUtilities.BuildCornerGroups(edgeGroups);
            var cornerCells = cornerGroups
                .Select(group => ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, group))
                .ToList();
            var cornerBreps = cornerCells.Select(cell => cell.FullJoinedBrep).ToList();

            // Finding no corners is only a remark: all four outputs are still set, and the corner
            // lists are empty.
            if (cornerCells.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No corner cells were found on the reconstructed boundary.");

            // SetDataList is used because all four outputs were registered with list access.
            DA.SetDataList(0, edgeBreps);
            DA.SetDataList(1, edgeCells);
            DA.SetDataList(2, cornerBreps);
            DA.SetDataList(3, cornerCells);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.edge_corner;

        public override Guid ComponentGuid
        {
            get { return new Guid("2A3B55D4-DB8B-4F7E-BAB2-60838AFC1A92"); }
        }
    }
}
