/*
 * Turns a sequence of floors, each an algebraCells set with a matching height, into stacked
 * geometry. Floor elevations are running sums of the heights. Each face of a floor's joined Brep
 * is lifted to that elevation and yields its outer outline curve and a capped prism extruded
 * upward by the floor height. Outlines and prisms are stored per floor, in floor order, and
 * extrusions that fail are counted rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>Converts algebra cells into planar floor outlines and prismatic massings.</summary>
    public class MassingCells
    {
        public List<algebraCells> FloorsCells { get; set; }
        public List<List<Brep>> Cells3D { get; set; }
        public List<double> Heights { get; set; }
        public List<List<Curve>> FloorsBreps { get; set; }
        public List<double> FloorsHeights { get; set; }
        public int FailedExtrusions { get; private set; }

        /// <summary>
        /// Creates floors stacked at cumulative heights and extrudes each cell upward by its floor height.
        /// </summary>
        public MassingCells(List<algebraCells> floorsCells, List<double> heights)
        {
            // The floor list and height list must both be non-null and of equal length, because
            // each floor reads heights at the same index.
            if (floorsCells == null) throw new ArgumentNullException(nameof(floorsCells));
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            if (floorsCells.Count != heights.Count)
                throw new ArgumentException("Each floor must have one corresponding height.", nameof(heights));

            // The stored lists are new List instances, so later changes to the caller's lists do
            // not reorder these.
            FloorsCells = new List<algebraCells>(floorsCells);
            Heights = new List<double>(heights);
            Cells3D = new List<List<Brep>>();
            FloorsBreps = new List<List<Curve>>();
            FloorsHeights = new List<double>();
            FailedExtrusions = 0;

            // Each floor's base elevation is the sum of the heights below it. For example, heights
            // [3, 4, 2] give elevations [0, 3, 7].
            double elevation = 0.0;
            for (int i = 0; i < floorsCells.Count; i++)
            {
                FloorsHeights.Add(elevation);
                elevation += heights[i];
            }

            for (int floorIndex = 0; floorIndex < floorsCells.Count; floorIndex++)
            {
                List<Curve> floorOutlines = new List<Curve>();
                List<Brep> floorMassings = new List<Brep>();
                double elevation3D = FloorsHeights[floorIndex];
                double floorHeight = heights[floorIndex];
                Brep floorBrep = floorsCells[floorIndex].FullJoinedBrep;

                // A floor without a joined Brep still adds empty outline and massing lists, so
                // FloorsBreps and Cells3D stay index-aligned with FloorsCells.
                if (floorBrep != null)
                {
                    for (int faceIndex = 0; faceIndex < floorBrep.Faces.Count; faceIndex++)
                    {
                        Brep face = floorBrep.Faces[faceIndex].DuplicateFace(false);
                        if (face == null) continue;

                        // The face is translated before both the outline and the extrusion are
                        // taken, so both sit at the floor's elevation.
                        face.Transform(Transform.Translation(0, 0, elevation3D));

                        Curve outline = face.Faces[0].OuterLoop?.To3dCurve();
                        if (outline != null) floorOutlines.Add(outline);

                        BrepFace liftedFace = face.Faces[0];
                        // The extrusion path starts at the face's parameter-space midpoint and
                        // runs floorHeight along world Z. The path only needs to supply direction
                        // and length for the prism.
                        Point3d samplePoint = liftedFace.PointAt(
                            liftedFace.Domain(0).Mid,
                            liftedFace.Domain(1).Mid);
                        Curve extrusionPath = new LineCurve(samplePoint, samplePoint + Vector3d.ZAxis * floorHeight);
                        Brep massing = liftedFace.CreateExtrusion(extrusionPath, true);

                        // A null or invalid extrusion is only counted, so one bad face does not
                        // stop the remaining faces or floors.
                        if (massing != null && massing.IsValid) floorMassings.Add(massing);
                        else FailedExtrusions++;
                    }
                }

                FloorsBreps.Add(floorOutlines);
                Cells3D.Add(floorMassings);
            }
        }
    }
}
