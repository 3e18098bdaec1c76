/*
 * Builds a cell grid from a closed planar boundary curve and a set of cutting curves. The boundary
 * becomes a single planar region, which is split by the valid grid lines. The pieces are joined
 * back into one Brep whose faces are the cells. That Brep becomes both the full and the initial
 * Brep of one cell object listing every face index, while an unsplit copy of the region is stored
 * as the boundary Brep. Any stage that cannot produce exactly one usable result stops the solve
 * with a message.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReDOs
{
    /// <summary>
    /// Grasshopper component that generates algebra cells by splitting a boundary curve with grid lines.
    /// 1. Splits the boundary curve with the provided grid lines.
    /// 2. Joins the split patches into one Brep grid and wraps it in an algebraCells object.
    /// </summary>
    public class GridGeneratorByCrvComponent : GH_Component
    {
        public GridGeneratorByCrvComponent()
            : base("Grid Generator by Curve",
                   "GridGenByCrv",
                   "Splits a boundary with grid lines and outputs algebra cells",
                   "ReDOs", "Grids")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("boundary", "B", "Boundary curve to split", GH_ParamAccess.item);
            pManager.AddCurveParameter("GridLines", "G", "List of grid lines", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("algebra_cells", "AC", "Custom algebra cells object", GH_ParamAccess.list);
            pManager.AddBrepParameter("Brep_cells", "BC", "Joined split Brep cells", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve boundaryCurve = null;
            List<Curve> gridLines = new List<Curve>();

            if (!DA.GetData(0, ref boundaryCurve)) return;
            if (!DA.GetDataList(1, gridLines)) return;

            // The curve must be closed to bound a planar region; null and invalid curves are
            // rejected in the same check.
            if (boundaryCurve == null || !boundaryCurve.IsValid || !boundaryCurve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary must be a valid closed curve.");
                return;
            }

            var tol = ReDOsUtilities.ModelTolerance;
            if (!boundaryCurve.TryGetPlane(out _, tol))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary must be planar.");
                return;
            }

            // Null or invalid lines are dropped with a warning rather than failing the whole
            // solve.
            var validGridLines = gridLines
                .Where(line => line != null && line.IsValid)
                .ToList();
            if (validGridLines.Count != gridLines.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Null or invalid grid lines were ignored.");
            }

            var planarBreps = Brep.CreatePlanarBreps(boundaryCurve, tol);
            // A boundary that yields several regions, or none, is rejected, because the grid must
            // come from a single region.
            if (planarBreps == null || planarBreps.Length != 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary must create exactly one planar region.");
                return;
            }

            var planarBrep = planarBreps[0];
            // With no valid lines, the region is kept whole as a one-face grid. Otherwise it is
            // split by all valid lines at model tolerance.
            var splitBreps = validGridLines.Count == 0
                ? new[] { planarBrep.DuplicateBrep() }
                : planarBrep.Split(validGridLines, tol);

            // A failed split is reported as a warning and sets no outputs.
            if (splitBreps == null || splitBreps.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Splitting failed or produced no results.");
                return;
            }

            // Null pieces are skipped before joining, and the join must yield exactly one Brep.
            // Pieces that fall into separate Breps are rejected. For example, a rectangle fully
            // crossed by one vertical and one horizontal line splits into four pieces, which join
            // into one Brep with four faces.
            var joinedBreps = Brep.JoinBreps(splitBreps.Where(result => result != null), tol);
            if (joinedBreps == null || joinedBreps.Length != 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "The split cells could not be joined into one connected Brep grid.");
                return;
            }

            var outBrep = joinedBreps[0];
            if (!outBrep.IsValid || outBrep.Faces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The generated Brep grid is invalid or empty.");
                return;
            }

            // In that four-face example, the index list is [0, 1, 2, 3].
            var initialIndices = new List<int>();
            for (var index = 0; index < outBrep.Faces.Count; index++)
            {
                initialIndices.Add(index);
            }

            // outBrep is passed twice, as the full and the initial Brep, while the boundary is a
            // copy of the unsplit region.
            var algebraCell = new algebraCells(
                outBrep,
                initialIndices,
                planarBrep.DuplicateBrep(),
                outBrep);

            DA.SetDataList(0, new List<algebraCells> { algebraCell });
            DA.SetData(1, outBrep);
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.grid_curve;

        public override Guid ComponentGuid
        {
            get { return new Guid("e3bbc528-bb42-45ea-b79c-2357504d9315"); }
        }
    }
}
