/*
 * Holds the results of one massing workflow run: step traces, identifiers, cells, Breps, counts
 * and annotations, plus floor assignments, floor schedule, massing output and warnings. Every
 * member is an auto-property without an initializer. Each list therefore stays null until it is
 * assigned, and each count starts at zero.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace ReDOs
{
    internal sealed class MassingWorkflowExecution
    {
        public List<string> Trace { get; set; }
        public List<string> StepIds { get; set; }
        public List<algebraCells> StepCells { get; set; }
        public List<Brep> StepBreps { get; set; }
        public List<int> StepCellCounts { get; set; }
        public List<TextDot> StepAnnotations { get; set; }
        public List<algebraCells> FloorCells { get; set; }
        public List<Brep> FloorBreps { get; set; }
        public List<int> FloorNumbers { get; set; }
        public List<string> FloorSources { get; set; }
        public List<double> FloorHeights { get; set; }
        public List<double> FloorElevations { get; set; }
        public List<string> FloorSchedule { get; set; }
        public List<TextDot> FloorAnnotations { get; set; }
        public List<Brep> MassingBreps { get; set; }
        /// <summary>
        /// When this is set, it is a MassingCells instance, whose constructor requires exactly one
        /// height per floor cell set.
        /// </summary>
        public MassingCells Massing { get; set; }
        public List<string> Warnings { get; set; }
        public int ScopedSelectionCount { get; set; }
        public int ExplicitMaskedExpansionCount { get; set; }
        public int InheritedMaskedExpansionCount { get; set; }
    }
}
