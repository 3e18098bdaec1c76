/*
 * Checks that the plug-in's components load with their parameters and icons, and that the grid by
 * columns and rows builds the expected Brep or refuses bad inputs. Each grid test solves its own
 * Host document.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace ReDOs.Tests
{
    public class LoadAndGridTests
    {
        [Fact]
        public void EveryComponentLoadsWithItsParametersAndIcon()
        {
            var assembly = typeof(ReDOsInfo).Assembly;
            var info = new ReDOsInfo();
            Assert.Equal("ReDOs", info.Name);
            Assert.Equal("1.0.0", info.AssemblyVersion);
            Assert.Equal(24, info.Icon.Width);

            // Each exported concrete GH_Component is created through its parameterless
            // constructor; there are 13, each with its own GUID.
            var components = assembly.GetExportedTypes()
                .Where(type => typeof(GH_Component).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (GH_Component)Activator.CreateInstance(type)).ToList();
            Assert.Equal(13, components.Count);
            Assert.Equal(13, components.Select(component => component.ComponentGuid).Distinct().Count());
            foreach (var component in components)
            {
                Assert.Equal("ReDOs", component.Category);
                Assert.NotEmpty(component.Params.Input);
                Assert.NotEmpty(component.Params.Output);
                Assert.Equal(24, component.Icon_24x24.Width);
                Assert.Equal(24, component.Icon_24x24.Height);
            }
        }

        [Fact]
        public void GridByColumnsAndRowsIndexesCellsRowByRowWithSharedInteriorEdges()
        {
            var host = new Host();
            // 3 columns by 2 rows of 2-unit cells: faces 0..5, row by row.
            var grid = host.Grid(3, 2, 2.0);
            host.Solve();

            Assert.Equal(Enumerable.Range(0, 6), Host.Faces(grid, 0));
            var brep = (Brep)Host.Out(grid, 1).Single();
            Assert.Equal(6, brep.Faces.Count);
            // Face 4 is column 1 of row 1: it spans x 2..4 and y 2..4.
            var box = brep.Faces[4].DuplicateFace(false).GetBoundingBox(true);
            Assert.Equal(new[] { 2.0, 2.0, 4.0, 4.0 }, new[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y });
            // Face 4 borders 3 and 5 in its own row and 1 in row 0.
            Assert.Equal(new[] { 1, 3, 5 }, brep.Faces[4].AdjacentFaces().OrderBy(face => face));
            // 7 interior edges between neighbours and 10 naked ones around the rim.
            var valences = Enumerable.Range(0, brep.Edges.Count).Select(edge => brep.Edges[edge].Valence).ToList();
            // Interior: 2 per row between 3 columns, times 2 rows, plus 3 between the rows, makes
            // 7; naked: the perimeter is 3 + 2 + 3 + 2 = 10 cell sides.
            Assert.Equal(7, valences.Count(valence => valence == EdgeAdjacency.Interior));
            Assert.Equal(10, valences.Count(valence => valence == EdgeAdjacency.Naked));
        }

        [Theory]
        [InlineData(0, 2, 1.0, "Columns and Rows must both be at least 1.")]
        [InlineData(200, 100, 1.0, "The requested grid contains 20,000 cells; the maximum is 10,000.")]
        [InlineData(3, 2, 0.005, "Cell Size must be a finite positive number larger than the model tolerance.")]
        public void GridByColumnsAndRowsRejectsBadInputsWithoutOutput(int columns, int rows, double size, string error)
        {
            var host = new Host();
            // Each bad input leaves one error and every output empty; 200 x 100 = 20,000 cells is
            // over the 10,000 limit.
            var grid = host.Grid(columns, rows, size);
            host.Solve();

            Assert.Equal(new[] { error }, Host.Errors(grid));
            Assert.All(grid.Params.Output, output => Assert.Empty(output.VolatileData));
        }
    }
}
