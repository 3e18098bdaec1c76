/*
 * Wraps an existing joined Brep into one cell object whose cells are all of its faces. The input
 * is checked for validity and face planarity, then copied. The copy serves as both the full joined
 * Brep and the initial Brep, and every face index from 0 upward is listed. A boundary Brep is
 * built from the copy's outer naked edges, joined and turned into a planar region. If that fails,
 * a copy of the grid itself is used instead.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that converts a Brep cell grid into an algebra cells object.
    ///
    /// Input: a joined Brep whose faces are all planar. Every face becomes an
    /// initial cell. The outer naked boundary is rebuilt as a planar Brep; if that
    /// fails, a copy of the grid Brep is kept as boundary metadata.
    /// </summary>
    public class GridGeneratorByBrepComponent : GH_Component
    {
        public GridGeneratorByBrepComponent()
            : base("Grid Generator By Brep",
                   "GridGenByBrep",
                   "Converts a pre-joined Brep grid into an algebra cells object",
                   "ReDOs", "Grids")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("JoinedBrep", "JB", "A joined Brep representing the grid cells", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("algebra_cells", "AC", "Custom algebra cells object", GH_ParamAccess.list);
            pManager.AddBrepParameter("Brep_cells", "BC", "The same joined Brep cells", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep inputBrep = null;

            if (!DA.GetData(0, ref inputBrep)) return;

            // The checks stop at the first failure, so a Brep with no faces never reaches the
            // planarity loop.
            if (inputBrep == null || !inputBrep.IsValid || inputBrep.Faces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input Brep is invalid or has no faces.");
                return;
            }

            var tol = ReDOsUtilities.ModelTolerance;
            for (var faceIndex = 0; faceIndex < inputBrep.Faces.Count; faceIndex++)
            {
                // The loop stops at the first non-planar face; a single such face rejects the
                // whole grid.
                if (!inputBrep.Faces[faceIndex].TryGetPlane(out _, tol))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Every grid face must be planar.");
                    return;
                }
            }

            // Working on a duplicate keeps the outputs independent of the Brep received from the
            // input.
            var initialBrep = inputBrep.DuplicateBrep();
            var initialIndices = new List<int>();
            // Indices run from 0 to Faces.Count - 1, so a grid with 6 faces gives [0, 1, 2, 3, 4,
            // 5].
            for (var index = 0; index < initialBrep.Faces.Count; index++)
            {
                initialIndices.Add(index);
            }

            Brep boundaryBrep = null;
            // Only outer naked edges are requested (outer true, inner false), so the outlines of
            // holes are left out of the boundary.
            var nakedEdges = initialBrep.DuplicateNakedEdgeCurves(true, false);
            if (nakedEdges != null && nakedEdges.Length > 0)
            {
                var joined = Curve.JoinCurves(nakedEdges, tol);
                var boundary = ReDOsUtilities.SelectOuterBoundary(joined);
                if (boundary != null)
                {
                    // If simplifying returns null, the unsimplified curve is used. Only the first
                    // planar Brep created is kept.
                    var boundaryBreps = Brep.CreatePlanarBreps(
                        boundary.Simplify(
                            CurveSimplifyOptions.All,
                            tol,
                            ReDOsUtilities.AngleTolerance) ?? boundary,
                        tol);
                    if (boundaryBreps != null && boundaryBreps.Length > 0)
                        boundaryBrep = boundaryBreps[0];
                }
            }

            // The fallback is a warning, not an error, so the cell object is still produced.
            if (boundaryBrep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Could not reconstruct the outer boundary; the grid Brep will be retained as boundary metadata.");
                boundaryBrep = initialBrep.DuplicateBrep();
            }

            // The same initialBrep instance is passed as both the full joined Brep and the initial
            // Brep.
            var algebraCell = new algebraCells(initialBrep, initialIndices, boundaryBrep, initialBrep);

            DA.SetDataList(0, new List<algebraCells> { algebraCell });
            DA.SetData(1, initialBrep);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.grid_brep;

        public override Guid ComponentGuid
        {
            get { return new Guid("5F544E64-1554-4AEF-9F90-46B09658E2C4"); }
        }
    }
}
