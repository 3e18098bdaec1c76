using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that mathematically adds (unifies) multiple algebra cells.
    /// It takes a list of 'algebraCells' objects and joins their Brep geometries into a
    /// single unified Brep. It also merges their topological data:
    /// 1. Collects all FacesIndex lists and creates a union of unique indices.
    /// 2. Joins all FullJoinedBrep geometries into one.
    /// </summary>
    public class CellsAdditionComponent : GH_Component
    {
        public CellsAdditionComponent()
            : base("Cells Addition",
                   "AddCells",
                   "Combines multiple algebra cells into a single unified cell group",
                   "ReDOs", "Algebra")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("CellsToAdd", "C", "List of algebra cells to combine", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("AddCells", "B", "The combined Brep geometry", GH_ParamAccess.item);
            pManager.AddGenericParameter("Algebra_AddCells", "AC", "The combined algebra cells object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inCells = new List<algebraCells>();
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

            // Face indices from every input cell go into one list; per the summary above,
            // duplicates collapse so a face shared by two inputs appears once.
            List<int> unionIndices = ReDOsUtilities.CollectFaceIndices(cells);
            // All inputs share the InitialBrep and BoundaryBrep returned by validation, so the
            // result indexes the same grid as its inputs.
            var outCell = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, unionIndices);

            // An empty union still yields an output cell set, so downstream components receive a
            // value rather than nothing.
            if (unionIndices.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "The union is an empty cell set.");

            DA.SetData(0, outCell.FullJoinedBrep);
            DA.SetData(1, outCell);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.addition;

        public override Guid ComponentGuid
        {
            get { return new Guid("DB1C9356-5F3D-490F-BBE0-79D588AEF939"); }
        }
    }
}
