/*
 * Drives a Grasshopper document the way a person would: Place creates a component, sets values on
 * its inputs and adds it to the document, Wire connects outputs to an input, and Solve runs a full
 * solution. The static readers return an output's volatile data, cast to algebraCells where face
 * indices are wanted.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using ReDOs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReDOs.Tests
{
    /// <summary>Places, sets and wires components in one document as a person does, then solves it.</summary>
    sealed class Host
    {
        public readonly GH_Document Document = new GH_Document();

        public T Place<T>(params object[] inputs) where T : GH_Component, new()
        {
            var component = new T();
            // A null entry leaves that input unset so it can be wired instead; a List<object> sets
            // several values on one input, and anything else sets one value.
            for (int i = 0; i < inputs.Length; i++)
                if (inputs[i] != null)
                    ((GH_Param)component.Params.Input[i]).SetPersistentData(inputs[i] is List<object> list ? list.ToArray() : new[] { inputs[i] });
            Document.AddObject(component, false);
            return component;
        }

        /// <summary>
        /// Each (source, output) pair adds one wire, so several sources can feed one input.
        /// </summary>
        public T Wire<T>(T component, int input, params (GH_Component Source, int Output)[] sources) where T : GH_Component
        {
            foreach (var (source, output) in sources)
                component.Params.Input[input].AddSource(source.Params.Output[output]);
            return component;
        }

        public void Solve() => Document.NewSolution(true);

        /// <summary>A 5 x 5 grid of unit cells on World XY; face index = row * 5 + column.</summary>
        public GridGeneratorByDimensionsComponent Grid(int columns = 5, int rows = 5, double size = 1.0) =>
            Place<GridGeneratorByDimensionsComponent>(null, columns, rows, size);

        /// <summary>Several values for one list input.</summary>
        public static List<object> List(params object[] items) => items.ToList();

        public static List<object> Out(GH_Component component, int output) => component.Params.Output[output].VolatileData;

        /// <summary>
        /// item picks one of several algebraCells on the output; the default 0 is the first.
        /// </summary>
        public static List<int> Faces(GH_Component component, int output, int item = 0) => ((algebraCells)Out(component, output)[item]).FacesIndex;

        public static List<List<int>> FaceSets(GH_Component component, int output) => Out(component, output).Select(cells => ((algebraCells)cells).FacesIndex).ToList();

        public static IList<string> Errors(GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);
    }
}
