/*
 * Shrinks a cell group in a single pass: a face of the input cells is kept only if at least
 * NumEdges of its adjacent faces also belong to the group. Validation first supplies the initial
 * Brep, whose face topology answers the adjacency queries. The surviving faces are rebuilt as a
 * cell set over that same initial Brep and boundary Brep. Counts are taken against the original
 * group, not the shrinking one, so removing one face never lowers another face's count within the
 * same run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that contracts a cell group by removing cells that do not
    /// satisfy the minimum connected edge requirement.
    ///
    /// 1. Collects all faces from the input algebra cells
    /// 2. Counts, for each face, the adjacent faces that are also in the group
    /// 3. Keeps the faces whose count is at least NumEdges
    /// 4. Builds a new algebraCells/Brep from the surviving faces
    /// </summary>
    public class CellsContractionComponent : GH_Component
    {
        public CellsContractionComponent()
            : base("Cells Contraction",
                   "Contract",
                   "Contracts a group of algebra cells by removing outer cells that do not meet the minimum connected edges criteria",
                   "ReDOs", "Algebra")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Cells", "C", "List of algebra cells to contract", GH_ParamAccess.list);
            pManager.AddIntegerParameter("NumEdges", "N", "Minimum number of connected edges required to survive contraction", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("ConCells", "B", "Contracted Brep geometry", GH_ParamAccess.item);
            pManager.AddGenericParameter("Algebra_ConCells", "AC", "Contracted algebra cells object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inCells = new List<algebraCells>();
            var numEdges = 0;

            if (!DA.GetDataList(0, inCells)) return;
            // NumEdges has no default value, so the solve stops when no value arrives.
            if (!DA.GetData(1, ref numEdges)) return;

            // Negative counts are rejected. Zero is allowed and keeps every face, since any count
            // satisfies it.
            if (numEdges < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "NumEdges must be zero or greater.");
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

            // The set removes faces listed by more than one input cell, so each face is tested
            // once and appears once in the output.
            var candidateIndices = new HashSet<int>();
            foreach (var cell in cells)
            {
                foreach (var index in cell.FacesIndex)
                {
                    candidateIndices.Add(index);
                }
            }

            var survivingIndices = new List<int>();
            foreach (var index in candidateIndices)
            {
                // Each index is used directly on the initial Brep's face list, so the input
                // indices must refer to faces of that Brep.
                var adjacentFaces = initialBrep.Faces[index].AdjacentFaces();
                var connectedEdges = 0;

                if (adjacentFaces != null)
                {
                    foreach (var adjacentFace in adjacentFaces)
                    {
                        // Only neighbours inside the group are counted. In a whole 3x3 quad grid
                        // with N = 3, the middle face has 4 such neighbours and each side face has
                        // 3, so both survive. Each corner face has only 2 and is dropped.
                        if (candidateIndices.Contains(adjacentFace))
                        {
                            connectedEdges += 1;
                        }
                    }
                }

                if (connectedEdges >= numEdges)
                {
                    survivingIndices.Add(index);
                }
            }

            // An empty result still produces both outputs, built from the empty list, with a
            // remark instead of an error.
            if (survivingIndices.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Contraction removed all cells.");
                var emptyCell = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, survivingIndices);
                DA.SetData(0, emptyCell.FullJoinedBrep);
                DA.SetData(1, emptyCell);
                return;
            }

            // Hash-set enumeration order is not defined, so sorting gives the output cell an
            // ascending, repeatable face order.
            survivingIndices.Sort();
            var outCell = ReDOsUtilities.CreateCellSet(initialBrep, boundaryBrep, survivingIndices);

            DA.SetData(0, outCell.FullJoinedBrep);
            DA.SetData(1, outCell);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.contraction;

        public override Guid ComponentGuid
        {
            get { return new Guid("AE0A8D6F-5A77-4D7E-A791-DE63ACCDB6E9"); }
        }
    }
}
