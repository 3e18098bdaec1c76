/*
 * Checks the cell-set components on one 5 x 5 unit grid. Each test places components in its own
 * Host document, wires them to the grid's output 0 or hands them sets made with Cells, solves the
 * whole document and reads face indices back from the outputs. GridCells reads the grid's solved
 * output, so any test that calls Cells runs host.Solve first. Solved solves every placed component
 * at once, so components placed earlier in a test get outputs too. Expected lists follow face =
 * row * 5 + column, giving 16 cells on the outer ring and 9 in the center.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace ReDOs.Tests
{
    /// <summary>Algebra, topology and volumization on a 5 x 5 grid of unit cells (face = row * 5 + column).</summary>
    public class CellAlgebraTests
    {
        /// <summary>
        /// The nine cells off the outline, rows 1 to 3 by columns 1 to 3; this is both the center
        /// of the full grid and what contraction with 4 keeps.
        /// </summary>
        static readonly int[] Center = { 6, 7, 8, 11, 12, 13, 16, 17, 18 };

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh document and grid.
        /// </summary>
        readonly Host host = new Host();
        /// <summary>
        /// Placed but not solved here; its output 0 is the whole grid as algebraCells and its
        /// output 1 the grid Brep.
        /// </summary>
        readonly GridGeneratorByDimensionsComponent grid;

        public CellAlgebraTests() { grid = host.Grid(); }

        /// <summary>
        /// Reads the first item of the grid's output, so it needs a solve to have run.
        /// </summary>
        algebraCells GridCells => (algebraCells)Host.Out(grid, 0)[0];

        /// <summary>A cell set on the solved grid, as another component would hand it on.</summary>
        algebraCells Cells(params int[] faces) => ReDOsUtilities.CreateCellSet(GridCells.InitialBrep, GridCells.BoundaryBrep, faces);

        /// <summary>
        /// Solves the whole document, not only component, and returns component so that a test can
        /// place, wire and solve in one expression.
        /// </summary>
        T Solved<T>(T component) where T : GH_Component
        {
            host.Document.NewSolution(true);
            return component;
        }

        [Fact]
        public void BoundaryAndCenterSplitRimFromInterior()
        {
            // Output 1 of BoundaryCenterCells is the rim and output 3 the center; wiring the
            // center into a second copy splits it again.
            var all = Solved(host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (grid, 0)));
            var inner = Solved(host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (all, 3)));

            // 16 = 25 cells minus the 9 center cells.
            Assert.Equal(16, Host.Faces(all, 1).Count);
            Assert.Equal(Center, Host.Faces(all, 3));
            // Inside the 3 x 3 center, the rim is the eight cells around 12 and the center is 12
            // alone.
            Assert.Equal(new[] { 6, 7, 8, 11, 13, 16, 17, 18 }, Host.Faces(inner, 1));
            Assert.Equal(new[] { 12 }, Host.Faces(inner, 3));

            // A lone cell has no center; the empty center still comes out on the same grid.
            host.Solve();
            // Cells(12) reads the solved grid, hence the Solve just above.
            var lone = Solved(host.Place<BoundaryCenterCellsComponent>(Host.List(Cells(12))));
            Assert.Empty(Host.Faces(lone, 3));
            Assert.Equal(new[] { "No center cells were found in the active group." }, lone.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        }

        [Fact]
        public void EdgeCornerAndMidEdgeFollowTheOutline()
        {
            // sides is only wired here; the Solved call on mid solves it too. Output 1 holds one
            // set per side, output 3 one set per corner.
            var sides = host.Wire(host.Place<EdgeCornerCellsComponent>(), 0, (grid, 0));
            var mid = Solved(host.Wire(host.Place<MidEdgeCellsComponent>(), 0, (grid, 0)));

            var edges = Host.FaceSets(sides, 1);
            // Four sides of five cells each, such as the top row 0..4 and the left column 0, 5,
            // 10, 15, 20.
            Assert.Equal(4, edges.Count);
            Assert.Contains(new List<int> { 0, 1, 2, 3, 4 }, edges);
            Assert.Contains(new List<int> { 0, 5, 10, 15, 20 }, edges);
            Assert.All(edges, edge => Assert.Equal(5, edge.Count));
            // Each corner is the cell shared by an edge set and the next one around the outline.
            var corners = Host.FaceSets(sides, 3);
            // Four single-cell corners 0, 4, 20 and 24, ordered so that corners[i] is where side i
            // meets side i + 1.
            Assert.Equal(new[] { 0, 4, 20, 24 }, corners.SelectMany(corner => corner).OrderBy(face => face));
            for (int i = 0; i < 4; i++)
                Assert.Equal(corners[i], edges[i].Intersect(edges[(i + 1) % 4]).ToList());
            // Mid-edge drops both corners from each side, leaving 3 of its 5 cells, such as 1, 2,
            // 3 on the top row.
            Assert.All(Host.FaceSets(mid, 1), edge => Assert.Equal(3, edge.Count));
            Assert.Contains(new List<int> { 1, 2, 3 }, Host.FaceSets(mid, 1));
        }

        [Fact]
        public void EdgeGroupsAndCornersOfAnLShapedGroup()
        {
            // Rows 0 and 1 whole plus column 0 of rows 2 to 4: six straight sides.
            var shape = Enumerable.Range(0, 11).Concat(new[] { 15, 20 }).ToList();
            // Adjacency comes from the grid's InitialBrep, so the grid must be solved before this
            // call.
            host.Solve();
            Assert.True(ReDOsUtilities.TryBuildBoundaryEdgeGroups(GridCells.InitialBrep, shape, out var edges, out _));
            // One group per straight side of the L; the long row 0..4 is one of them.
            Assert.Equal(6, edges.Count);
            Assert.Contains(new List<int> { 0, 1, 2, 3, 4 }, edges);
            // Cells touching the inner corner only at its point count for both inner sides.
            Assert.Equal(2, edges.Count(edge => edge.Contains(5) && edge.Contains(6) && edge.Contains(10)));
            // Cell 20 ends both sides of the one-cell-wide top, and a repeated corner is kept once.
            var corners = ReDOsUtilities.BuildCornerGroups(edges);
            // Six sides meet at six outline corners, but the two meeting at cell 20 give the same
            // group, so five remain.
            Assert.Equal(5, corners.Count);
            // The inner corner is what the two inner sides share: cells 5, 6 and 10.
            Assert.Contains(new List<int> { 5, 6, 10 }, corners);
            Assert.Single(corners, corner => corner.SequenceEqual(new[] { 20 }));

            // A single side has no neighbouring side and yields no corner; two sides sharing cell
            // 2 yield the corner {2}.
            Assert.Empty(ReDOsUtilities.BuildCornerGroups(new[] { new List<int> { 1, 2 } }));
            Assert.Equal(new[] { new List<int> { 2 } }, ReDOsUtilities.BuildCornerGroups(new[] { new List<int> { 1, 2 }, new List<int> { 2, 3 } }));
            // An empty face list makes it return false with the message below.
            Assert.False(ReDOsUtilities.TryBuildBoundaryEdgeGroups(GridCells.InitialBrep, new int[0], out _, out string error));
            Assert.Equal("The active cell group is empty or could not be converted to a Brep.", error);
        }

        [Theory]
        [InlineData(1, new[] { 7, 11, 12, 13, 17 })]
        [InlineData(2, new[] { 2, 6, 7, 8, 10, 11, 12, 13, 14, 16, 17, 18, 22 })]
        [InlineData(0, new[] { 12 })]
        public void ExpansionGrowsOneRingPerPass(int times, int[] expected)
        {
            host.Solve();
            // The set goes to input 0 and the pass count to input 1 as values. One pass adds 12's
            // four edge neighbours 7, 11, 13, 17 but not the diagonals; two passes give the
            // 13-cell diamond; zero passes return 12 unchanged.
            var grown = Solved(host.Place<CellsExpansionComponent>(Host.List(Cells(12)), times));
            Assert.Equal(expected, Host.Faces(grown, 1));
        }

        [Theory]
        [InlineData(4, 9, null)]
        [InlineData(3, 21, null)]
        [InlineData(5, 0, "Contraction removed all cells.")]
        public void ContractionKeepsCellsWithEnoughNeighbours(int numEdges, int count, string remark)
        {
            // Input 1 is how many neighbours a cell needs to stay. With 4 only the 9 interior
            // cells stay; with 3 the four corners, which have 2 neighbours, go, leaving 21; no
            // cell has 5, so all go and the remark appears.
            var shrunk = Solved(host.Wire(host.Place<CellsContractionComponent>(null, numEdges), 0, (grid, 0)));
            Assert.Equal(count, Host.Faces(shrunk, 1).Count);
            Assert.Equal(remark == null ? new string[0] : new[] { remark }, shrunk.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            if (numEdges == 4) Assert.Equal(Center, Host.Faces(shrunk, 1));
        }

        [Fact]
        public void ExpansionAndContractionRejectNegativeCounts()
        {
            // grown is only placed and wired; the Solved call on shrunk solves both. A negative
            // count gives an error and leaves output 1 empty.
            var grown = host.Wire(host.Place<CellsExpansionComponent>(null, -1), 0, (grid, 0));
            var shrunk = Solved(host.Wire(host.Place<CellsContractionComponent>(null, -1), 0, (grid, 0)));
            Assert.Equal(new[] { "Times must be zero or greater." }, Host.Errors(grown));
            Assert.Equal(new[] { "NumEdges must be zero or greater." }, Host.Errors(shrunk));
            Assert.Empty(Host.Out(grown, 1));
        }

        [Fact]
        public void AdditionSubtractionAndIntersectionCombineSetsOnOneGrid()
        {
            var rim = host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (grid, 0));
            // Subtracting the rim's center (output 3) from the whole grid leaves the same 16 cells
            // as the rim.
            var ring = host.Wire(host.Wire(host.Place<CellsSubtractionComponent>(), 0, (grid, 0)), 1, (rim, 3));
            host.Solve();
            // The top row and the left column share cell 0, so the union has 9 cells and a 9-face
            // Brep at output 0.
            var union = Solved(host.Place<CellsAdditionComponent>(Host.List(Cells(0, 1, 2, 3, 4), Cells(0, 5, 10, 15, 20))));
            // The rim (output 1) meets row 1, cells 5..9, only at its ends, 5 and 9.
            var shared = Solved(host.Place<CellsIntersectionComponent>(Host.List(Host.Out(rim, 1)[0], Cells(5, 6, 7, 8, 9))));

            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 10, 15, 20 }, Host.Faces(union, 1));
            Assert.Equal(9, ((Brep)Host.Out(union, 0)[0]).Faces.Count);
            Assert.Equal(Host.Faces(rim, 1), Host.Faces(ring, 1));
            Assert.Equal(new[] { 5, 9 }, Host.Faces(shared, 1));
        }

        [Fact]
        public void CellsFromTwoGridsDoNotMix()
        {
            var other = host.Grid();
            // Outputs from two separate grid components go into one input; the addition refuses
            // them even though both grids have the same size.
            var union = Solved(host.Wire(host.Place<CellsAdditionComponent>(), 0, (grid, 0), (other, 0)));
            Assert.Equal(new[] { "All algebra cells must originate from the same grid generator output." }, Host.Errors(union));

            // Every argument but the face list is null, including the initial grid Brep.
            var empty = new algebraCells(null, new List<int> { 1 }, null, null);
            var bad = Solved(host.Place<CellsIntersectionComponent>(Host.List(empty)));
            Assert.Equal(new[] { "The algebra cells do not contain a valid initial grid Brep." }, Host.Errors(bad));
            // The second set carries the grid's initial Brep but face 25, one past the last face,
            // 24.
            var outside = Solved(host.Place<CellsAdditionComponent>(Host.List(Cells(1), new algebraCells(null, new List<int> { 25 }, null, GridCells.InitialBrep))));
            Assert.Equal(new[] { "Face index 25 is outside the initial grid Brep." }, Host.Errors(outside));
        }

        [Fact]
        public void VolumizationStacksFloorsOfClosedBoxes()
        {
            var rim = host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (grid, 0));
            // Input 1 gets the two heights; input 0 takes the whole grid as floor 1 and its center
            // as floor 2, giving 25 + 9 = 34 boxes.
            var massing = Solved(host.Wire(host.Place<VolumizationComponent>(null, Host.List(3.0, 4.0)), 0, (grid, 0), (rim, 3)));

            var boxes = Host.Out(massing, 0).Cast<Brep>().ToList();
            Assert.Equal(34, boxes.Count);
            // Every edge of every box is interior, so each box is closed.
            Assert.All(boxes, box => Assert.All(Enumerable.Range(0, box.Edges.Count), edge => Assert.Equal(EdgeAdjacency.Interior, box.Edges[edge].Valence)));
            // The floor-2 boxes, from index 25 on, start at 3, the first height, and end at 3 + 4
            // = 7.
            Assert.All(boxes.Skip(25), box => Assert.Equal(new[] { 3.0, 7.0 }, new[] { box.GetBoundingBox(true).Min.Z, box.GetBoundingBox(true).Max.Z }));
            // FloorsHeights holds each floor's base elevation: 0, then 3.
            Assert.Equal(new[] { 0.0, 3.0 }, ((MassingCells)Host.Out(massing, 1)[0]).FloorsHeights);
        }

        [Theory]
        [InlineData(new[] { 3.0 }, null)]
        [InlineData(new[] { 3.0, 4.0, 5.0 }, "Provide one height for every floor, or one height to use for all floors.")]
        [InlineData(new[] { 3.0, 0.0 }, "Every floor height must be a finite positive number larger than the model tolerance.")]
        public void VolumizationHeightsMatchFloors(double[] heights, string error)
        {
            var rim = host.Wire(host.Place<BoundaryCenterCellsComponent>(), 0, (grid, 0));
            // A single height is used for both floors. Three heights for two floors, or a zero
            // height, gives an error instead.
            var massing = Solved(host.Wire(host.Place<VolumizationComponent>(null, Host.List(heights.Cast<object>().ToArray())), 0, (grid, 0), (rim, 3)));

            Assert.Equal(error == null ? new string[0] : new[] { error }, Host.Errors(massing));
            if (error == null)
                Assert.Equal(new[] { 3.0, 3.0 }, ((MassingCells)Host.Out(massing, 1)[0]).Heights);
        }
    }
}
