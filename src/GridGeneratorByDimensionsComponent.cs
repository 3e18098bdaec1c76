/*
 * Builds a rectangular planar grid from a plane, a column count, a row count and a square cell
 * size, using ReDOsUtilities.TryCreateRectangularGrid. Every face of the resulting grid becomes a
 * cell of one algebraCells object. That object is output as a one-item list, and the joined grid
 * Brep is output alongside it. Invalid inputs are reported as a runtime error from the utility,
 * and no outputs are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// Generates a rectangular ReDOs grid from plane, column, row, and cell-size inputs.
    /// </summary>
    public class GridGeneratorByDimensionsComponent : GH_Component
    {
        public GridGeneratorByDimensionsComponent()
          : base(
            "Grid Generator by Columns & Rows",
            "GridGenByCR",
            "Creates a rectangular ReDOs grid from column count, row count, and square cell size",
            "ReDOs",
            "Grids")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter(
                "Plane",
                "P",
                "Base plane; the grid starts at its origin and grows along its X and Y axes",
                GH_ParamAccess.item,
                Plane.WorldXY);
            pManager.AddIntegerParameter(
                "Columns",
                "C",
                "Number of cells along the plane X axis",
                GH_ParamAccess.item,
                5);
            pManager.AddIntegerParameter(
                "Rows",
                "R",
                "Number of cells along the plane Y axis",
                GH_ParamAccess.item,
                5);
            pManager.AddNumberParameter(
                "Cell Size",
                "S",
                "Width and height of each square cell in model units",
                GH_ParamAccess.item,
                1.0);

            // All four inputs are optional, so an unconnected input falls back to the default
            // registered above.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "algebra_cells",
                "AC",
                "ReDOs algebra cells object containing the complete rectangular grid",
                GH_ParamAccess.list);
            pManager.AddBrepParameter(
                "Brep_cells",
                "BC",
                "Joined planar Brep containing one face per grid cell");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals repeat the registered defaults. If GetData fails for an input, its
            // local keeps this value, so the grid can still be built with nothing connected.
            Plane plane = Plane.WorldXY;
            int columns = 5;
            int rows = 5;
            double cellSize = 1.0;

            DA.GetData(0, ref plane);
            DA.GetData(1, ref columns);
            DA.GetData(2, ref rows);
            DA.GetData(3, ref cellSize);

            // Checking the dimensions, such as non-positive counts or size, is left to the
            // utility. Its error message is passed straight to the component.
            if (!ReDOsUtilities.TryCreateRectangularGrid(
                plane,
                columns,
                rows,
                cellSize,
                out Brep grid,
                out Brep boundaryBrep,
                out string error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            // Selects every face of the generated grid, so the output set covers the whole grid.
            // For example, a grid with 25 faces gives indices 0 through 24.
            List<int> faceIndices = Enumerable.Range(0, grid.Faces.Count).ToList();
            algebraCells cells = new algebraCells(grid, faceIndices, boundaryBrep, grid);

            // The output is declared with list access, so the single cells object is wrapped in an
            // array.
            DA.SetDataList(0, new[] { cells });
            DA.SetData(1, grid);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.grid_dimensions;
            }
        }

        public override Guid ComponentGuid
        {
            get
            {
                return new Guid("c08ec1ca-0cb0-4038-9b60-1d58562e7e1e");
            }
        }
    }
}
