/*
 * Splits the union of the input cells' faces into a boundary set and a center set. Each set is
 * output both as a joined Brep and as a cell object. Validation of the inputs also supplies the
 * initial Brep and the boundary Brep. The merged face indices are then partitioned against the
 * initial Brep, and each group is rebuilt from those same two Breps.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that separates joined cells into boundary and center cell groups.
    ///
    /// The indexed cells are partitioned into a boundary group and a center group.
    /// The two groups are disjoint and together contain every input cell exactly once.
    /// </summary>
    public class BoundaryCenterCellsComponent : GH_Component
    {
        public BoundaryCenterCellsComponent()
            : base("Boundary & Center Cells",
                   "B&C_Cells",
                   "Separates joined cells into boundary and center cell groups",
                   "ReDOs", "Topological")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("JoinedCells", "JC", "List of algebra cells", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Bcells", "B", "Boundary Brep cells", GH_ParamAccess.item);
            pManager.AddGenericParameter("ClassB", "CB", "Boundary algebra cells object", GH_ParamAccess.item);
            pManager.AddBrepParameter("Ccells", "C", "Center Brep cells", GH_ParamAccess.item);
            pManager.AddGenericParameter("ClassC", "CC", "Center algebra cells object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inCells = new List<algebraCells>();
            // A false result ends the solve with no runtime message.
            if (!DA.GetDataList(0, inCells)) return;

            if (!ReDOsUtilities.TryValidateCells(
                    inCells,
                    out var cells,
                    out var initialBrep,
                    out var boundaryBrep,
                    out var error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            // Indices from all input cells are merged first, so the split is decided for the group
            // as a whole rather than for each input cell separately.
            List<int> unionIndices = ReDOsUtilities.CollectFaceIndices(cells);
            if (!ReDOsUtilities.TryPartitionBoundaryAndCenter(
                    initialBrep,
                    unionIndices,
                    out var boundaryGroup,
                    out var centerGroup,
                    out var partitionError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, partitionError);
                return;
            }

            // Both groups are rebuilt against the same initial and boundary Breps as the inputs,
            // so their face indices still refer to faces of that initial Brep.
            var bCells = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, boundaryGroup);
            var cCells = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, centerGroup);

            // An empty center group is not an error: both outputs are still set, and the center
            // set is built from an empty index list.
            if (centerGroup.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No center cells were found in the active group.");

            // Outputs 0 and 2 carry only the joined Breps. Outputs 1 and 3 carry the full cell
            // objects, which the other cell components read as input.
            DA.SetData(0, bCells.FullJoinedBrep);
            DA.SetData(1, bCells);
            DA.SetData(2, cCells.FullJoinedBrep);
            DA.SetData(3, cCells);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.boundary_center;

        public override Guid ComponentGuid
        {
            get { return new Guid("1DD6ED20-331A-4814-9802-FBAD714E46E9"); }
        }
    }
}
