/*
 * Takes a list of algebra cell groups, validates them through ReDOsUtilities.TryValidateCells, and
 * keeps only the face indices that every group shares. The shared indices, together with the
 * initial and boundary Breps from validation, go to ReDOsUtilities.CreateCellSet to build one new
 * cell set. The component outputs that set's joined Brep and the set itself, even when no face is
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Finds shared cells among multiple algebra cell groups and returns both geometry and metadata.
    /// </summary>
    public class CellsIntersectionComponent : GH_Component
    {
        public CellsIntersectionComponent()
          : base("Cells Intersection", "IntCells",
              "Finds the common intersecting cells among multiple algebra cell groups",
                "ReDOs", "Algebra")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("CellsToIntersect", "C",
                "List of algebra cells to intersect", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("InterCells", "B", "The intersecting Brep geometry");
            pManager.AddGenericParameter("Algebra_InterCells", "AC",
                "The intersecting algebra cells object",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<algebraCells> allCells = new List<algebraCells>();
            // If the input list cannot be read, the component stops here and sets no outputs.
            if (!DA.GetDataList(0, allCells)) return;

            if (!ReDOsUtilities.TryValidateCells(allCells, out List<algebraCells> validCells, out Brep initialBrep,
                    out Brep boundaryBrep, out string error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            // Intersect the FacesIndex lists of all valid cells
            List<int> commonIndices = new List<int>(validCells[0].FacesIndex);
            for (int i = 1; i < validCells.Count; i++)
                commonIndices = commonIndices.Intersect(validCells[i].FacesIndex).ToList();

            // An empty intersection is reported at Blank level, not as an error, and still
            // produces a cell set built from the empty index list. Downstream components therefore
            // always receive a value on both outputs.
            if (commonIndices.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    "No common intersection found among the provided cells.");
                algebraCells emptyCells = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, commonIndices);
                DA.SetData(0, emptyCells.FullJoinedBrep);
                DA.SetData(1, emptyCells);
                return;
            }

            algebraCells outCells = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, commonIndices);

            DA.SetData(0, outCells.FullJoinedBrep);
            DA.SetData(1, outCells);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.intersection;
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("6691A527-41C9-486F-BE62-08BBC714A8DE"); }
        }
    }
}
