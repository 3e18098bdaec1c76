/*
 * Grows a cell group by rings of neighbouring faces, repeating the growth Times times. Validation
 * supplies the initial Brep, and the face indices of all input cells seed a set. Each pass adds
 * every face adjacent, in that Brep's topology, to a face already in the set. The final set is
 * sorted and rebuilt into a cell set over the inputs' initial and boundary Brep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that expands a group of algebra cells
    /// by adding all neighboring faces (cells that touch any boundary of the input).
    ///
    /// For each face in the input cells, the component queries AdjacentFaces()
    /// to find all neighboring faces. These neighbor faces are then added to
    /// create an expanded cell set. This is repeated the requested number of times.
    /// </summary>
    public class CellsExpansionComponent : GH_Component
    {
        public CellsExpansionComponent()
            : base("Cells Expansion",
                   "ExpCells",
                   "Expands a group of algebra cells to include all adjacent neighbor cells",
                   "ReDOs", "Algebra")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Cells", "C", "List of algebra cells to expand", GH_ParamAccess.list);
            // Times is optional and defaults to 1, so an unwired input expands the group once.
            pManager.AddIntegerParameter("Times", "T", "Number of times to expand (default is 1)", GH_ParamAccess.item, 1);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("ExCells", "E", "The expanded Brep geometry", GH_ParamAccess.item);
            pManager.AddGenericParameter("Algebra_ExCells", "AE", "The expanded algebra cells object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inCells = new List<algebraCells>();
            var times = 1;

            if (!DA.GetDataList(0, inCells)) return;
            // The return value is ignored: when no value arrives, times keeps its starting value
            // of 1.
            DA.GetData(1, ref times);

            // Zero passes is allowed and returns the merged input faces unchanged apart from
            // sorting.
            if (times < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Times must be zero or greater.");
                return;
            }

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

            var expandedIndices = new HashSet<int>();
            foreach (var cell in cells)
            {
                foreach (var index in cell.FacesIndex)
                {
                    expandedIndices.Add(index);
                }
            }

            for (var pass = 0; pass < times; pass++)
            {
                // Neighbours go into a copy for two reasons. Adding to the set being enumerated
                // would throw. The copy also means faces found in this pass only spread further in
                // the next pass. For example, in a 3x3 quad grid seeded with the middle face, pass
                // one adds the four faces sharing an edge with it, and pass two adds the four
                // corners.
                var nextIndices = new HashSet<int>(expandedIndices);
                foreach (var index in expandedIndices)
                {
                    var adjacentFaces = initialBrep.Faces[index].AdjacentFaces();
                    // A face with no neighbour list adds nothing, and the pass moves on to the
                    // next face.
                    if (adjacentFaces == null) continue;

                    foreach (var adjacentFace in adjacentFaces)
                    {
                        nextIndices.Add(adjacentFace);
                    }
                }

                expandedIndices = nextIndices;
            }

            var sortedIndices = expandedIndices
                .OrderBy(index => index)
                .ToList();

            var outCell = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, sortedIndices);

            if (sortedIndices.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "The expanded cell set is empty.");

            DA.SetData(0, outCell.FullJoinedBrep);
            DA.SetData(1, outCell);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.expansion;

        public override Guid ComponentGuid
        {
            get { return new Guid("F20DEE29-5B23-46FF-B1E3-64E9E2D145A3"); }
        }
    }
}
