/*
 * Checks the two grid components that take geometry instead of counts: GridGeneratorByCrv cuts a
 * planar closed outline into cells with grid lines, and GridGeneratorByBrep reads the faces of an
 * existing Brep as cells. Tests set inputs as persistent values, solve, and compare face counts,
 * unit areas and warnings. Where one component's output is fed to another as a value, the document
 * is solved twice.
 */
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace ReDOs.Tests
{
    /// <summary>Grids made from a person's own outline and grid lines, or from a joined Brep.</summary>
    public class GridFromGeometryTests
    {
        readonly Host host = new Host();

        /// <summary>
        /// A straight line in the z = 0 plane.
        /// </summary>
        static Curve Line(double x0, double y0, double x1, double y1) => new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

        /// <summary>
        /// Joins a segment from each corner to the next, closing back to the first, and expects
        /// exactly one joined curve at 0.01 tolerance.
        /// </summary>
        static Curve Outline(params Point3d[] corners) =>
            Curve.JoinCurves(corners.Select((corner, i) => (Curve)new LineCurve(corner, corners[(i + 1) % corners.Length])), 0.01).Single();

        static double Area(Brep brep) => AreaMassProperties.Compute(brep).Area;

        [Fact]
        public void RectangleSplitByGridLinesGivesTwelveJoinedCells()
        {
            var rectangle = new Rectangle3d(Plane.WorldXY, new Interval(0, 4), new Interval(0, 3)).ToNurbsCurve();
            // Vertical lines at x = 1, 2, 3 and horizontal lines at y = 1, 2 run past the 4 x 3
            // rectangle and cut it into 12 unit cells.
            var grid = host.Place<GridGeneratorByCrvComponent>(rectangle, Host.List(
                Line(1, -1, 1, 4), Line(2, -1, 2, 4), Line(3, -1, 3, 4), Line(-1, 1, 5, 1), Line(-1, 2, 5, 2)));
            var parts = host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (grid, 0));
            host.Solve();

            var brep = (Brep)Host.Out(grid, 1).Single();
            Assert.Equal(12, brep.Faces.Count);
            Assert.All(brep.Faces, face => Assert.Equal(1.0, Area(face.DuplicateFace(false)), 9));
            Assert.Equal(Enumerable.Range(0, 12), Host.Faces(grid, 0));
            // In 3 rows of 4, the two middle cells of the middle row form the center, leaving 10
            // on the rim.
            Assert.Equal(10, Host.Faces(parts, 1).Count);
            Assert.Equal(2, Host.Faces(parts, 3).Count);
        }

        [Fact]
        public void LShapedOutlineGivesFiveCellsAndOneEdgeSetPerSide()
        {
            // A 3 x 1 strip along y = 0 plus a 1 x 2 arm up x = 0: area 5, so five unit cells.
            var outline = Outline(new Point3d(0, 0, 0), new Point3d(3, 0, 0), new Point3d(3, 1, 0), new Point3d(1, 1, 0), new Point3d(1, 3, 0), new Point3d(0, 3, 0));
            var grid = host.Place<GridGeneratorByCrvComponent>(outline, Host.List(Line(1, -1, 1, 4), Line(2, -1, 2, 4), Line(-1, 1, 4, 1), Line(-1, 2, 4, 2)));
            var sides = host.Wire(host.Place<EdgeCornerCellsComponent>(), 0, (grid, 0));
            host.Solve();

            var brep = (Brep)Host.Out(grid, 1).Single();
            Assert.Equal(5, brep.Faces.Count);
            Assert.All(brep.Faces, face => Assert.Equal(1.0, Area(face.DuplicateFace(false)), 9));
            // The L outline has six straight sides, one edge set each.
            Assert.Equal(6, Host.Out(sides, 1).Count);
        }

        [Fact]
        public void GridByCurveChecksItsOutlineAndLines()
        {
            var square = new Rectangle3d(Plane.WorldXY, new Interval(0, 2), new Interval(0, 2)).ToNurbsCurve();
            // open is a single line and not closed; raised lifts one corner to z = 1, so it is not
            // planar; outside has lines that miss the square; noLines has only a zero-length line.
            var open = host.Place<GridGeneratorByCrvComponent>(Line(0, 0, 2, 0), Host.List(Line(1, -1, 1, 3)));
            var raised = host.Place<GridGeneratorByCrvComponent>(
                Outline(new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 1), new Point3d(0, 2, 0)), Host.List(Line(1, -1, 1, 3)));
            var outside = host.Place<GridGeneratorByCrvComponent>(square, Host.List(Line(5, -1, 5, 3), Line(-1, 7, 3, 7)));
            var noLines = host.Place<GridGeneratorByCrvComponent>(square, Host.List(Line(1, 1, 1, 1)));
            host.Solve();

            Assert.Equal(new[] { "Boundary must be a valid closed curve." }, Host.Errors(open));
            Assert.Equal(new[] { "Boundary must be planar." }, Host.Errors(raised));
            // Lines that miss the region give a warning, not an error, and no cells.
            Assert.Equal(new[] { "Splitting failed or produced no results." }, outside.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Host.Out(outside, 0));
            // A zero-length line is dropped, and with no line left the region is one cell.
            Assert.Equal(new[] { "Null or invalid grid lines were ignored." }, noLines.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(new[] { 0 }, Host.Faces(noLines, 0));
            // The one cell is the whole 2 x 2 square.
            Assert.Equal(4.0, Area((Brep)Host.Out(noLines, 1).Single()), 9);
        }

        [Fact]
        public void GridByBrepRebuildsTheOuterBoundary()
        {
            var generated = host.Grid();
            // Input 0 gets output 1 of a generated grid: the joined Brep of its 25 faces.
            var grid = host.Wire(host.Place<GridGeneratorByBrepComponent>(), 0, (generated, 1));
            var parts = host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (grid, 0));
            host.Solve();

            var cells = (algebraCells)Host.Out(grid, 0).Single();
            Assert.Equal(Enumerable.Range(0, 25), cells.FacesIndex);
            Assert.Empty(grid.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            // The rebuilt boundary covers the whole 5 x 5 area, and its outer loop has one segment
            // per side, 4 in all.
            Assert.Equal(25.0, Area(cells.BoundaryBrep), 9);
            Assert.Equal(4, cells.BoundaryBrep.Faces[0].OuterLoop.To3dCurve().DuplicateSegments().Length);
            // Rim and center match those of the grid built by dimensions.
            Assert.Equal(16, Host.Faces(parts, 1).Count);
            Assert.Equal(9, Host.Faces(parts, 3).Count);
        }

        [Fact]
        public void GridByBrepKeepsAClosedBoxAsItsOwnBoundary()
        {
            var generated = host.Grid(1, 1);
            // A 1 x 1 grid volumized at height 3 gives one closed box; the box is set as a value
            // below, which needs this first solve.
            var massing = host.Wire(host.Place<VolumizationComponent>(null, 3.0), 0, (generated, 0));
            host.Solve();
            var box = host.Place<GridGeneratorByBrepComponent>(Host.Out(massing, 0).Single());
            host.Solve();

            // Each of the box's 6 faces becomes a cell; the outline cannot be rebuilt, so the
            // whole box stays as the boundary.
            Assert.Equal(Enumerable.Range(0, 6), Host.Faces(box, 0));
            Assert.Equal(new[] { "Could not reconstruct the outer boundary; the grid Brep will be retained as boundary metadata." },
                box.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(6, ((algebraCells)Host.Out(box, 0)[0]).BoundaryBrep.Faces.Count);
        }
    }
}
