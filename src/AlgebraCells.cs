using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ReDOs
{
    /// <summary>
    /// A composite representation of algebra cells that holds both the
    /// accumulated Brep geometry and the list of added faces.
    /// </summary>
    public class algebraCells
    {
        public Brep BoundaryBrep { get; set; }
        /// <summary>
        /// The joined Brep of the faces in this cell set.
        /// </summary>
        public Brep FullJoinedBrep { get; set; }
        /// <summary>
        /// The source grid that FacesIndex points into; every set derived from one grid keeps the
        /// same InitialBrep so indices stay comparable.
        /// </summary>
        public Brep InitialBrep { get; set; }
        /// <summary>
        /// The accumulated list of faces that were added.
        /// </summary>
        public List<int> FacesIndex { get; set; }

        /// <summary>
        /// Constructor to initialize the cell with both a full Brep and an index mapping.
        /// </summary>
        public algebraCells(Brep fullJoinedBrep, List<int> facesIndex, Brep boundaryBrep, Brep initialBrep)
        {
            this.FullJoinedBrep = fullJoinedBrep;
            // A null list becomes an empty one, so consumers can enumerate FacesIndex without a
            // null check.
            this.FacesIndex = facesIndex ?? new List<int>();
            this.BoundaryBrep = boundaryBrep;
            this.InitialBrep = initialBrep;
        }
    }
}
