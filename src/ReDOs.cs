/*
 * Builds a Grasshopper plug-in that works on "algebra cells": groups of face indices that all
 * refer to one shared grid Brep. The shared helpers can generate a rectangular grid and check that
 * cell groups share the same grid object. They can also rebuild a sub-Brep from chosen face
 * indices and classify faces as boundary or centre, or group them along the sides and corners of
 * the outer outline. The Cells Subtraction component validates both inputs against one common
 * grid, takes the set difference of their face indices, and rebuilds a cell set from what remains.
 * The Volumization component validates each floor separately, matches heights to floors, and
 * passes both to MassingCells for extrusion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ReDOs
{
    /// <summary>
    /// Registers the plug-in's name, icon, description, identifier and author details with
    /// Grasshopper.
    /// </summary>
    public class ReDOsInfo : GH_AssemblyInfo
    {
        public override string Name => "ReDOs";
        public override Bitmap Icon => Properties.Resources.redos;
        public override string Description => "Retrievable Design Operations";
        public override Guid Id => new Guid("d820a57c-361d-4fb5-87a7-9d22c719d410");
        public override string AuthorName => "Jane Doe";
        public override string AuthorContact => "author@mail.example | https://author.example/";

        /// <summary>
        /// Reports the informational version when the assembly carries one, otherwise the numeric
        /// assembly version.
        /// </summary>
        public override string AssemblyVersion
        {
            get
            {
                string informationalVersion = GetType()
                    .Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;

                if (!string.IsNullOrWhiteSpace(informationalVersion))
                {
                    // Keeps only the text before the first '+', so "1.4.0+abc123" is reported as
                    // "1.4.0"; a string without '+' is returned unchanged.
                    return informationalVersion.Split('+')[0];
                }

                return GetType().Assembly.GetName().Version.ToString();
            }
        }
    }

    /// <summary>
    /// Geometry and validation helpers shared by the components; all tolerances come from the
    /// active Rhino document.
    /// </summary>
    static class ReDOsUtilities
    {
        const double FallbackTolerance = 0.01;
        /// <summary>
        /// Cap on columns × rows in TryCreateRectangularGrid; a 200 × 60 request (12,000 cells) is
        /// rejected.
        /// </summary>
        const int MaximumGeneratedCells = 10000;

        /// <summary>
        /// Uses the active document's absolute tolerance, or 0.01 when there is no document or its
        /// value is NaN, infinite or not above RhinoMath.ZeroTolerance.
        /// </summary>
        public static double ModelTolerance
        {
            get
            {
                double value = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? FallbackTolerance;

                if (double.IsNaN(value) || double.IsInfinity(value) || value <= Rhino.RhinoMath.ZeroTolerance)
                {
                    return FallbackTolerance;
                }

                return value;
            }
        }

        /// <summary>
        /// Same fallback scheme as ModelTolerance, in radians, with one degree as the default.
        /// </summary>
        public static double AngleTolerance
        {
            get
            {
                double value = Rhino.RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians
                    ?? Rhino.RhinoMath.ToRadians(1.0);

                if (double.IsNaN(value) || double.IsInfinity(value) || value <= Rhino.RhinoMath.ZeroTolerance)
                {
                    return Rhino.RhinoMath.ToRadians(1.0);
                }

                return value;
            }
        }

        /// <summary>
        /// Checks that a set of cell groups can be combined: at least one non-null group, a valid
        /// non-empty grid Brep, and in-range face indices for every group. On success validCells
        /// holds the non-null groups in input order, and both Breps come from the first group.
        /// </summary>
        public static bool TryValidateCells(
            IEnumerable<algebraCells> source,
            out List<algebraCells> validCells,
            out Brep initialBrep,
            out Brep boundaryBrep,
            out string error)
        {
            // Null groups are dropped here, so a list containing only nulls fails with the "no
            // valid" error.
            validCells = source?.Where(cell => cell != null).ToList() ?? new List<algebraCells>();
            initialBrep = null;
            boundaryBrep = null;
            error = null;

            if (validCells.Count == 0)
            {
                error = "No valid algebra cells were provided.";
                return false;
            }

            initialBrep = validCells[0].InitialBrep;
            // The boundary Brep is taken from the first group only and is never compared with the
            // other groups.
            boundaryBrep = validCells[0].BoundaryBrep;

            if (initialBrep == null || !initialBrep.IsValid || initialBrep.Faces.Count == 0)
            {
                error = "The algebra cells do not contain a valid initial grid Brep.";
                return false;
            }

            for (int i = 0; i < validCells.Count; i++)
            {
                algebraCells cell = validCells[i];

                // Reference equality, not geometric equality: an equal-looking copy of the grid
                // Brep counts as a different grid and fails validation.
                if (!ReferenceEquals(initialBrep, cell.InitialBrep))
                {
                    error = "All algebra cells must originate from the same grid generator output.";
                    return false;
                }

                if (cell.FacesIndex == null)
                {
                    error = "An algebra cell group contains no face-index data.";
                    return false;
                }

                int faceCount = initialBrep.Faces.Count;
                // Only read once the Any check below has found an out-of-range index, so it always
                // names a real bad index, for example 12 on a 9-face grid.
                int invalidIndex = cell.FacesIndex.FirstOrDefault(index => index < 0 || index >= faceCount);

                if (cell.FacesIndex.Any(index => index < 0 || index >= faceCount))
                {
                    error = $"Face index {invalidIndex} is outside the initial grid Brep.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Merges the face indices of all groups into one ascending list without duplicates. It
        /// expects groups that have passed TryValidateCells, which guarantees FacesIndex is not
        /// null.
        /// </summary>
        public static List<int> CollectFaceIndices(IEnumerable<algebraCells> cells)
        {
            return cells.SelectMany(cell => cell.FacesIndex).Distinct().OrderBy(index => index).ToList();
        }

        /// <summary>
        /// Returns null for a null Brep, a null or empty index list, or any out-of-range index.
        /// Otherwise it copies just those faces, in ascending order, into a new Brep.
        /// </summary>
        public static Brep CreateSubBrep(Brep initialBrep, IEnumerable<int> faceIndices)
        {
            if (initialBrep == null || faceIndices == null)
            {
                return null;
            }

            var distinctFaces = faceIndices
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            if (distinctFaces.Count == 0 ||
                distinctFaces.Any(index => index < 0 || index >= initialBrep.Faces.Count))
            {
                return null;
            }

            Brep subBrep = initialBrep.DuplicateSubBrep(distinctFaces);

            subBrep?.CullUnusedFaces();
            return subBrep;
        }

        /// <summary>
        /// Wraps a face selection as an algebraCells object, with the indices de-duplicated and
        /// sorted. A null or empty selection still produces an object, but its sub-Brep argument is
        /// null because CreateSubBrep rejects empty lists.
        /// </summary>
        public static algebraCells CreateCellSet(
            Brep initialBrep,
            Brep boundaryBrep,
            IEnumerable<int> faceIndices)
        {
            var distinctFaces = (faceIndices ?? Enumerable.Empty<int>())
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            return new algebraCells(
                CreateSubBrep(initialBrep, distinctFaces),
                distinctFaces,
                boundaryBrep,
                initialBrep);
        }

        /// <summary>
        /// Builds a columns × rows grid of square planar faces on the plane, joined into one Brep,
        /// plus a single planar Brep for the outer rectangle. The outputs are set only on success:
        /// on any failure both Breps are null and error explains why.
        /// </summary>
        public static bool TryCreateRectangularGrid(
            Plane plane,
            int columns,
            int rows,
            double cellSize,
            out Brep joinedCells,
            out Brep boundaryBrep,
            out string error)
        {
            joinedCells = null;
            boundaryBrep = null;
            error = null;

            if (!plane.IsValid)
            {
                error = "The base plane is invalid.";
                return false;
            }

            if (columns < 1 || rows < 1)
            {
                error = "Columns and Rows must both be at least 1.";
                return false;
            }

            // The multiplication is done in long so a huge columns × rows count cannot overflow
            // int before the cap is checked.
            long requestedCells = (long)columns * rows;
            if (requestedCells > MaximumGeneratedCells)
            {
                error = $"The requested grid contains {requestedCells:N0} cells; the maximum is {MaximumGeneratedCells:N0}.";
                return false;
            }

            // Cells no larger than the model tolerance would collapse when built and joined, so
            // they are rejected up front.
            if (double.IsNaN(cellSize) || double.IsInfinity(cellSize) || cellSize <= ModelTolerance)
            {
                error = "Cell Size must be a finite positive number larger than the model tolerance.";
                return false;
            }

            double width = columns * cellSize;
            double height = rows * cellSize;

            // A finite cell size can still overflow when multiplied by a large count, so the
            // totals are checked separately.
            if (double.IsNaN(width) || double.IsInfinity(width) ||
                double.IsNaN(height) || double.IsInfinity(height))
            {
                error = "The requested grid dimensions are too large.";
                return false;
            }

            var boundary = new Rectangle3d(
                plane,
                new Interval(0, width),
                new Interval(0, height));

            Brep[] boundaries = Brep.CreatePlanarBreps(boundary.ToNurbsCurve(), ModelTolerance);
            if (boundaries == null || boundaries.Length != 1)
            {
                error = "The rectangular grid boundary could not be created.";
                return false;
            }

            boundaryBrep = boundaries[0];
            // The capacity cast is safe because requestedCells was already capped at
            // MaximumGeneratedCells.
            var cells = new List<Brep>((int)requestedCells);

            for (int row = 0; row < rows; row++)
            {
                // Rows step along the plane's Y axis and columns along X. With cellSize 2, row 1
                // spans V 2–4 and column 3 spans U 6–8.
                double minV = row * cellSize;
                double maxV = minV + cellSize;

                for (int column = 0; column < columns; column++)
                {
                    double minU = column * cellSize;
                    double maxU = minU + cellSize;

                    var cellRectangle = new Rectangle3d(
                        plane,
                        new Interval(minU, maxU),
                        new Interval(minV, maxV));

                    Brep[] cellBreps = Brep.CreatePlanarBreps(cellRectangle.ToNurbsCurve(), ModelTolerance);
                    if (cellBreps == null || cellBreps.Length != 1)
                    {
                        error = $"Cell at column {column + 1}, row {row + 1} could not be created.";
                        return false;
                    }

                    cells.Add(cellBreps[0]);
                }
            }

            // Adjacent squares share edges exactly, so joining is expected to yield one connected
            // Brep; any other count is treated as a failure.
            Brep[] joinedBreps = Brep.JoinBreps(cells, ModelTolerance);
            if (joinedBreps == null || joinedBreps.Length != 1)
            {
                error = "The rectangular cells could not be joined into one connected Brep grid.";
                return false;
            }

            joinedCells = joinedBreps[0];

            // Each cell must survive as its own face; a face count different from columns × rows
            // means cells were merged or lost.
            if (joinedCells == null || !joinedCells.IsValid || joinedCells.Faces.Count != requestedCells)
            {
                int faceCount = joinedCells?.Faces.Count ?? 0;
                error = $"The generated grid is invalid or contains {faceCount} faces instead of {requestedCells}.";
                joinedCells = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the active faces into two lists. Boundary faces touch the grid's outer edge or an
        /// inactive face; centre faces are surrounded entirely by active faces. Both lists come out
        /// ascending. In a fully active 3 × 3 grid, only the middle face is a centre face.
        /// </summary>
        public static bool TryPartitionBoundaryAndCenter(
            Brep initialBrep,
            IEnumerable<int> faceIndices,
            out List<int> boundaryFaces,
            out List<int> centerFaces,
            out string error)
        {
            boundaryFaces = new List<int>();
            centerFaces = new List<int>();
            error = null;

            if (initialBrep == null || !initialBrep.IsValid || initialBrep.Faces.Count == 0)
            {
                error = "The initial grid Brep is invalid or empty.";
                return false;
            }

            // A HashSet removes duplicate indices and makes the neighbour test below a
            // constant-time lookup.
            var activeFaces = new HashSet<int>(faceIndices ?? Enumerable.Empty<int>());

            if (activeFaces.Count == 0)
            {
                error = "The active cell group is empty.";
                return false;
            }

            if (activeFaces.Any(index => index < 0 || index >= initialBrep.Faces.Count))
            {
                error = "The active cell group contains an invalid face index.";
                return false;
            }

            foreach (int faceIndex in activeFaces.OrderBy(index => index))
            {
                BrepFace face = initialBrep.Faces[faceIndex];

                // Edge valence is judged on the whole grid, so any edge that is not interior to
                // the grid marks the face as boundary.
                bool hasExposedBoundaryEdge = face.AdjacentEdges()
                    .Any(edgeIndex => initialBrep.Edges[edgeIndex].Valence != EdgeAdjacency.Interior);

                bool hasInactiveNeighbour = face.AdjacentFaces()
                    .Any(adjacentFace => !activeFaces.Contains(adjacentFace));

                if (hasExposedBoundaryEdge || hasInactiveNeighbour)
                {
                    boundaryFaces.Add(faceIndex);
                }
                else
                {
                    centerFaces.Add(faceIndex);
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the outer outline of the active faces, splits it into straight sides, and lists
        /// for each side the active faces that touch it. The groups follow the order of the sides
        /// along the outline, which BuildCornerGroups relies on.
        /// </summary>
        public static bool TryBuildBoundaryEdgeGroups(
            Brep initialBrep,
            IEnumerable<int> faceIndices,
            out List<List<int>> edgeGroups,
            out string error)
        {
            edgeGroups = new List<List<int>>();
            error = null;

            List<int> activeFaces = (faceIndices ?? Enumerable.Empty<int>())
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            Brep activeBrep = CreateSubBrep(initialBrep, activeFaces);
            if (activeBrep == null)
            {
                error = "The active cell group is empty or could not be converted to a Brep.";
                return false;
            }

            // Only outer naked edges are taken; inner loops are ignored, so holes inside the
            // active region do not produce side groups.
            Curve[] nakedEdges = activeBrep.DuplicateNakedEdgeCurves(outer: true, inner: false);
            if (nakedEdges == null || nakedEdges.Length == 0)
            {
                error = "The active cell group has no naked boundary edges.";
                return false;
            }

            // Joining can give several closed loops when the active faces form separate islands;
            // only the largest is kept.
            Curve[] joinedBoundaries = Curve.JoinCurves(nakedEdges, ModelTolerance);
            Curve outerBoundary = SelectOuterBoundary(joinedBoundaries);

            if (outerBoundary == null)
            {
                error = "The outer boundary could not be reconstructed from the active cells.";
                return false;
            }

            // Simplification can merge the many short cell edges into fewer spans; if it returns
            // null, the unsimplified outline is used.
            Curve simplifiedBoundary = outerBoundary.Simplify(
                CurveSimplifyOptions.All,
                ModelTolerance,
                AngleTolerance) ?? outerBoundary;
            Curve[] boundarySegments = GetBoundarySegments(simplifiedBoundary);
            if (boundarySegments.Length == 0)
            {
                error = "The outer boundary could not be divided into edge segments.";
                return false;
            }

            foreach (Curve segment in boundarySegments)
            {
                var intersectedFaces = new List<int>();

                foreach (int faceIndex in activeFaces)
                {
                    // Each face is tested on its own copy, so the intersection matches that face
                    // alone rather than the whole grid.
                    Brep faceBrep = initialBrep.Faces[faceIndex].DuplicateFace(duplicateMeshes: false);

                    if (faceBrep != null && Intersection.CurveBrep(
                        segment,
                        faceBrep,
                        ModelTolerance,
                        out Curve[] overlaps,
                        out Point3d[] pointOverlaps))
                    {
                        // A point overlap also counts, so a face that only touches a side at one
                        // corner is included in that side's group.
                        if ((overlaps != null && overlaps.Length > 0) ||
                            (pointOverlaps != null && pointOverlaps.Length > 0))
                        {
                            intersectedFaces.Add(faceIndex);
                        }
                    }
                }

                edgeGroups.Add(intersectedFaces.Distinct().OrderBy(index => index).ToList());
            }

            return true;
        }

        /// <summary>
        /// Collects, for each pair of consecutive side groups, the faces they share, wrapping from
        /// the last group back to the first. Identical results are kept once. With two groups, both
        /// pairings give the same intersection, so at most one corner is returned.
        /// </summary>
        public static List<List<int>> BuildCornerGroups(IReadOnlyList<List<int>> edgeGroups)
        {
            var cornerGroups = new List<List<int>>();

            if (edgeGroups == null || edgeGroups.Count < 2)
            {
                return cornerGroups;
            }

            for (int i = 0; i < edgeGroups.Count; i++)
            {
                int nextIndex = (i + 1) % edgeGroups.Count;

                List<int> corner = edgeGroups[i]
                    .Intersect(edgeGroups[nextIndex])
                    .Distinct()
                    .OrderBy(index => index)
                    .ToList();

                if (corner.Count > 0 &&
                    !cornerGroups.Any(existing => existing.SequenceEqual(corner)))
                {
                    cornerGroups.Add(corner);
                }
            }

            return cornerGroups;
        }

        /// <summary>
        /// Picks the curve enclosing the largest area; open curves count as zero area. Ties within
        /// model tolerance go to the longer curve. Returns null when no non-null curve is given.
        /// </summary>
        public static Curve SelectOuterBoundary(IEnumerable<Curve> boundaries)
        {
            Curve selected = null;
            // Starting at MinValue ensures the first non-null curve is always selected, even when
            // its area is zero.
            double selectedArea = double.MinValue;
            double selectedLength = double.MinValue;

            foreach (Curve boundary in boundaries ?? Enumerable.Empty<Curve>())
            {
                if (boundary == null)
                {
                    continue;
                }

                double area = 0.0;

                using (AreaMassProperties properties = boundary.IsClosed
                    ? AreaMassProperties.Compute(boundary)
                    : null)
                {
                    if (properties != null)
                    {
                        area = Math.Abs(properties.Area);
                    }
                }

                double length = boundary.GetLength();

                bool isLarger = area > selectedArea;
                bool isEquallyLargeButLonger = Math.Abs(area - selectedArea) <= ModelTolerance &&
                                               length > selectedLength;

                if (isLarger || isEquallyLargeButLonger)
                {
                    selected = boundary;
                    selectedArea = area;
                    selectedLength = length;
                }
            }

            return selected;
        }

        /// <summary>
        /// Splits an outline into straight pieces. A polyline outline has its collinear runs
        /// merged, so a side made of several cell edges becomes one line. Otherwise the curve's own
        /// segments are used, and as a last resort the whole curve is returned as one piece.
        /// </summary>
        private static Curve[] GetBoundarySegments(Curve boundary)
        {
            if (boundary.TryGetPolyline(out Polyline polylineBoundary))
            {
                polylineBoundary.MergeColinearSegments(AngleTolerance, true);
                Line[] segments = polylineBoundary.GetSegments();
                if (segments != null && segments.Length > 0)
                {
                    return segments.Select(line => (Curve)new LineCurve(line)).ToArray();
                }
            }

            Curve[] explodedSegments = boundary.DuplicateSegments();
            if (explodedSegments == null || explodedSegments.Length == 0)
            {
                return new[] { boundary };
            }

            return explodedSegments;
        }
    }

    /// <summary>
    /// Grasshopper component that removes the faces of group B from group A on their shared grid.
    /// </summary>
    public class CellsSubtractionComponent : GH_Component
    {
        public CellsSubtractionComponent()
          : base("Cells Subtraction", "SubCells", "Subtracts one group of algebra cells (B) from another (A)", "ReDOs", "Algebra")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("CellsA", "A", "Base algebra cells (the ones to subtract from)", GH_ParamAccess.list);
            pManager.AddGenericParameter("CellsB", "B", "Algebra cells to subtract", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("SubCells", "B", "The subtracted Brep geometry", GH_ParamAccess.item);
            pManager.AddGenericParameter("Algebra_SubCells", "AC", "The subtracted algebra cells object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<algebraCells> inputA = new List<algebraCells>();
            List<algebraCells> inputB = new List<algebraCells>();

            // Both inputs are required; if either is missing, the solve ends with no output.
            if (!DA.GetDataList(0, inputA)) return; // Base cells
            if (!DA.GetDataList(1, inputB)) return; // Cells to subtract

            // A and B are validated together so that both must refer to the same grid Brep object;
            // subtracting indices from different grids would be meaningless.
            List<algebraCells> referenceCells = inputA
                .Concat(inputB)
                .ToList();

            if (!ReDOsUtilities.TryValidateCells(
                    referenceCells,
                    out _,
                    out Brep initialGridBrep,
                    out Brep boundaryBrep,
                    out string validationError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, validationError);
                return;
            }

            List<int> faceIndicesA = inputA
                .Where(cell => cell != null)
                .SelectMany(cell => cell.FacesIndex)
                .Distinct()
                .ToList();

            // Indices in B that are not in A have no effect on the result.
            HashSet<int> faceIndicesBToSubtract = new HashSet<int>(
                inputB.Where(cell => cell != null).SelectMany(cell => cell.FacesIndex));

            List<int> resultFaceIndices = faceIndicesA
                .Except(faceIndicesBToSubtract)
                .OrderBy(index => index)
                .ToList();

            // Even when nothing is left, both outputs are still set, using a cell set built from
            // the empty selection.
            if (resultFaceIndices.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "All cells were subtracted. Result is empty.");

                algebraCells emptyResult = ReDOsUtilities.CreateCellSet(
                    initialGridBrep,
                    boundaryBrep,
                    resultFaceIndices);

                DA.SetData(0, emptyResult.FullJoinedBrep);
                DA.SetData(1, emptyResult);
                return;
            }

            algebraCells outputCellGroup = ReDOsUtilities.CreateCellSet(
                initialGridBrep,
                boundaryBrep,
                resultFaceIndices);

            DA.SetData(0, outputCellGroup.FullJoinedBrep);
            DA.SetData(1, outputCellGroup);
        }

        /// <summary>
        /// Icon shown for the component on the Grasshopper canvas.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.subtraction;
            }
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to recognise this component in saved definitions;
        /// changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid
        {
            get
            {
                return new Guid("4456458C-3555-4CD3-9D62-90760A309E46");
            }
        }
    }

    /// <summary>
    /// Grasshopper component that turns a list of floor cell groups and heights into 3D massing
    /// through MassingCells.
    /// </summary>
    public class VolumizationComponent : GH_Component
    {
        public VolumizationComponent()
          : base("Volumization", "Volumize", "Extrudes 2D algebra cells into 3D massing based on a list of heights", "ReDOs", "Volumization")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("CellsA", "C", "List of algebra cell floors", GH_ParamAccess.list);
            pManager.AddNumberParameter("Heights", "H", "List of heights for each floor", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Massing3D", "M", "The flattened list of extruded 3D massing Breps", GH_ParamAccess.list);
            pManager.AddGenericParameter("MassingClass", "MC", "The custom MassingCells object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<algebraCells> cells = new List<algebraCells>();
            List<double> heights = new List<double>();

            if (!DA.GetDataList(0, cells)) return;
            if (!DA.GetDataList(1, heights)) return;

            var validFloors = cells.Where(c => c != null).ToList();
            if (validFloors.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid floor cell groups were provided.");
                return;
            }

            // Each floor is validated on its own, so different floors may come from different
            // grids.
            for (int floor = 0; floor < validFloors.Count; floor++)
            {
                if (!ReDOsUtilities.TryValidateCells(
                        new[] { validFloors[floor] },
                        out _,
                        out _,
                        out _,
                        out string validationError))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Floor {floor + 1}: {validationError}");
                    return;
                }
            }

            // A single height is repeated for every floor: 3 floors with [3.5] become [3.5, 3.5,
            // 3.5]. For any other count mismatch, such as 2 heights for 3 floors, the solve stops
            // with an error.
            if (heights.Count == 1 && validFloors.Count > 1)
            {
                heights = Enumerable.Repeat(heights[0], validFloors.Count).ToList();
            }
            else if (heights.Count != validFloors.Count)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Provide one height for every floor, or one height to use for all floors.");
                return;
            }

            // Heights are checked after broadcasting, so a single bad value fails for every floor.
            if (heights.Any(height => double.IsNaN(height) || double.IsInfinity(height)
                  || height <= ReDOsUtilities.ModelTolerance))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Every floor height must be a finite positive number larger than the model tolerance.");
                return;
            }

            // Floors and heights are passed as parallel lists of equal length, with floor i using
            // heights[i].
            MassingCells massingResult = new MassingCells(validFloors, heights);

            // A failed extrusion is reported as a warning rather than an error, so the massing
            // that did succeed is still output.
            if (massingResult.FailedExtrusions > 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    $"{massingResult.FailedExtrusions} cell extrusions failed. Check that all input cells are valid and planar.");
            }

            // Flatten the nested list so Grasshopper can display it easily
            List<Brep> flatBreps = massingResult.Cells3D.SelectMany(x => x).ToList();

            DA.SetDataList(0, flatBreps);     // Output 0: Massing3D (Brep list)
            DA.SetData(1, massingResult);     // Output 1: MassingClass (Object)
        }

        /// <summary>
        /// Icon shown for the component on the Grasshopper canvas.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.volumization;
            }
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to recognise this component in saved definitions.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("F10D5F65-DF84-474B-BC91-31C8022C900A"); }
        }
    }
}
