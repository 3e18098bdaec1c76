/*
 * Grasshopper component that outputs the mid-edge cells of a set of algebra cells. After
 * validation it gathers the cells' face indices, groups boundary faces by edge, and removes every
 * face that belongs to a corner group. Each edge group yields one cell set and its joined brep, so
 * both outputs stay aligned with the edge groups even when a group ends up empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace ReDOs
{
    /// <summary>
    /// Extracts topological mid-edge cells from integrated algebra cells.
    /// </summary>
    public class MidEdgeCellsComponent : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, category and subcategory.
        /// </summary>
        public MidEdgeCellsComponent()
            : base("Mid-Edge Cells", "MidCells",
                  "Extracts mid-edge cells (edge cells excluding corners)",
                  "ReDOs", "Topological")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("JoinedCells", "JC", "List of algebra cells", GH_ParamAccess.list);
        }
        /// <summary>
        /// Registers outputs
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Mcells", "M", "Mid-edge Brep cells", GH_ParamAccess.list);
            pManager.AddGenericParameter("ClassM", "CM", "Mid-edge algebra cells", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inCells = new List<algebraCells>();
            if (!DA.GetDataList(0, inCells)) return;

            // Validation yields the shared initial and boundary breps used to build output cells.
            // On failure the error is shown and nothing is output.
            if (!ReDOsUtilities.TryValidateCells(
                    inCells, out var cells, out var initialBrep, out var boundaryBrep, out var error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            var boundaryFaces = ReDOsUtilities.CollectFaceIndices(cells);
            if (!ReDOsUtilities.TryBuildBoundaryEdgeGroups(
                    initialBrep, boundaryFaces, out var boundaryGroups, out error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            // Faces from all corner groups are merged into one set, so a face in any corner is
            // excluded from every edge group.
            var cornerFaces = new HashSet<int>(
                ReDOsUtilities.BuildCornerGroups(boundaryGroups).SelectMany(group => group));
            var midEdgeCells = boundaryGroups
                .Select(group => ReDOsUtilities.CreateCellSet(
                    initialBrep, boundaryBrep,
                    group.Where(index => !cornerFaces.Contains(index))))
                .ToList();
            var breps = midEdgeCells.Select(cell => cell.FullJoinedBrep).ToList();
            // All also returns true when there are no groups, so that case gets the same message.
            // The outputs are still set.
            if (midEdgeCells.All(cell => cell.FacesIndex.Count == 0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    "No mid-edge cells remain after corner cells are removed.");
            }

            DA.SetDataList(0, breps);
            DA.SetDataList(1, midEdgeCells);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.mid_edge;

        /// <summary>
        /// Grasshopper identifies this component by this Guid in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("12FAFB0D-9287-4F42-9BA4-50111EAEF09C");
    }
}
