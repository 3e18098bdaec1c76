// Plays the host's part as Grasshopper would: loads ReDOs.dll, finds its assembly information and
// every public component, then places components in one document, sets and wires their inputs as
// a person would, solves once and prints every output and runtime message.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Geometry;

static class Program
{
    /// <summary>
    /// The one document every placed component joins; Place adds to it, Wire links objects inside
    /// it, and Main solves it once after all wiring is done.
    /// </summary>
    static readonly GH_Document Document = new GH_Document();
    /// <summary>
    /// Maps each display name to its component type, and is filled by Main before any Place call; a
    /// second component with the same Name makes Add throw, and Place throws for a name missing
    /// here.
    /// </summary>
    static readonly Dictionary<string, Type> ComponentTypes = new Dictionary<string, Type>();

    static void Main()
    {
        // Threads whose culture is not set otherwise, such as the task threads of task-capable
        // components, then format and parse numbers the same way on every machine.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // The plugin is loaded from the program's own folder, not from the working directory.
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReDOs.dll"));
        // Single throws unless exactly one exported type is assembly information.
        var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetExportedTypes().Single(type => typeof(GH_AssemblyInfo).IsAssignableFrom(type)));
        Console.WriteLine($"{info.Name} {info.AssemblyVersion} by {info.AuthorName}: {info.Description}");
        // Abstract types are skipped because Activator cannot create them; every other component
        // type needs a public parameterless constructor.
        foreach (var type in plugin.GetExportedTypes().Where(type => typeof(GH_Component).IsAssignableFrom(type) && !type.IsAbstract))
        {
            // This instance only reports its name, tab and icon; Place creates fresh instances for
            // the document.
            var component = (GH_Component)Activator.CreateInstance(type);
            ComponentTypes.Add(component.Name, type);
            Console.WriteLine($"  {component.Name} ({component.Category} / {component.SubCategory}), icon {component.Icon_24x24.Width}x{component.Icon_24x24.Height}");
        }

        var grid = Place("Grid Generator by Columns & Rows", 3, 2, 2.0);

        // A 5 x 5 site of unit cells taken apart, recombined and stacked.
        var site = Place("Grid Generator by Columns & Rows", 5, 5, 1.0);
        // Core runs the same split again, this time on what rim gives at its fourth output.
        var rim = Wire(Place("Boundary & Center Cells"), 0, (site, 0));
        var core = Wire(Place("Boundary & Center Cells"), 0, (rim, 3));
        var sides = Wire(Place("Edge & Corner Cells"), 0, (site, 0));
        var midEdges = Wire(Place("Mid-Edge Cells"), 0, (site, 0));
        // Null leaves the first input unset for the wire, so the 2 lands on the second input.
        var grown = Wire(Place("Cells Expansion", null, 2), 0, (core, 3));
        var shrunk = Wire(Place("Cells Contraction", null, 4), 0, (site, 0));
        var corners = Wire(Place("Cells Addition"), 0, (sides, 3));
        // Two inputs are wired separately: the site goes into the first and rim's fourth output
        // into the second.
        var ring = Wire(Wire(Place("Cells Subtraction"), 0, (site, 0)), 1, (rim, 3));
        // Two sources on one input arrive as one list, with rim's values before grown's, in the
        // order given.
        var shared = Wire(Place("Cells Intersection"), 0, (rim, 1), (grown, 1));
        // An array becomes a two-item list on one input, unlike a string, which stays one item.
        var massing = Wire(Place("Volumization", null, new[] { 3.0, 4.0 }), 0, (site, 0), (rim, 3));

        // A person's own outline and grid lines, and the site's Brep taken back in as a grid.
        var outline = new Rectangle3d(Plane.WorldXY, new Interval(0, 4), new Interval(0, 3)).ToNurbsCurve();
        // Three vertical lines at x = 1, 2 and 3 and two horizontal ones at y = 1 and 2 each run
        // past the 4 by 3 outline on both sides.
        var lines = new[] { 1.0, 2.0, 3.0 }.Select(x => (Curve)new LineCurve(new Point3d(x, -1, 0), new Point3d(x, 4, 0)))
            .Concat(new[] { 1.0, 2.0 }.Select(y => (Curve)new LineCurve(new Point3d(-1, y, 0), new Point3d(5, y, 0)))).ToArray();
        var byCurve = Place("Grid Generator by Curve", outline, lines);
        var byBrep = Wire(Place("Grid Generator By Brep"), 0, (site, 1));

        // The planner asks the local Ollama server (the stand-in answers plans written as JSON).
        var planner = Wire(Place("Ollama Massing Planner", new[]
        {
            "{\"id\": \"c\", \"operation\": \"select\", \"selector\": \"corner_1\"}",
            "{\"id\": \"e\", \"operation\": \"expand\", \"inputs\": [\"c\"], \"amount\": 1}",
            "{\"id\": \"b\", \"operation\": \"select\", \"selector\": \"boundary\"}",
            "{\"floor\": 1, \"source\": \"b\", \"repeat\": 2, \"height\": 3}",
            "{\"floor\": 3, \"source\": \"e\", \"height\": 2.5}"
        }, null, null, null, true), 1, (site, 0));

        // Components are solved in wiring order rather than placing order, so a component always
        // sees its sources' outputs.
        Document.NewSolution(true);
        foreach (var component in new[] { grid, site, rim, core, sides, midEdges, grown, shrunk, corners, ring, shared, massing, byCurve, byBrep, planner })
            Print(component);
    }

    /// <summary>Places a component; the values go to its first inputs, after its plane input when it has one.</summary>
    static GH_Component Place(string name, params object[] values)
    {
        var component = (GH_Component)Activator.CreateInstance(ComponentTypes[name]);
        // Only the first input's name is checked; a component with no inputs makes this line
        // throw.
        int first = component.Params.Input[0].Name == "Plane" ? 1 : 0;
        // Null skips an input; any collection except a string becomes one list of values, since a
        // string is enumerable too.
        for (int i = 0; i < values.Length; i++)
            if (values[i] != null)
                ((GH_Param)component.Params.Input[first + i]).SetPersistentData(values[i] is IEnumerable list && !(values[i] is string) ? list.Cast<object>().ToArray() : new[] { values[i] });
        Document.AddObject(component, false);
        return component;
    }

    /// <summary>Wires one input to the given outputs, in order.</summary>
    static GH_Component Wire(GH_Component component, int input, params (GH_Component Source, int Output)[] sources)
    {
        // Sources are added in the order given, and that order fixes the order of the values the
        // input collects.
        foreach (var (source, output) in sources)
            component.Params.Input[input].AddSource(source.Params.Output[output]);
        return component;
    }

    static void Print(GH_Component component)
    {
        // Newlines in the message become commas, so each component heads a single line.
        Console.WriteLine($"{component.Name}{(string.IsNullOrEmpty(component.Message) ? "" : " [" + component.Message.Replace("\n", ", ") + "]")}");
        // Errors come first; Blank is asked for too, to show any message added at that level.
        foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark, GH_RuntimeMessageLevel.Blank })
            foreach (var message in component.RuntimeMessages(level))
                Console.WriteLine($"  {level}: {message}");
        // Outputs that got no values are left out.
        foreach (var output in component.Params.Output.Where(output => output.VolatileData.Count > 0))
            Console.WriteLine($"  {output.Name}: {string.Join("; ", output.VolatileData.Select(Show))}");
    }

    static string Show(object value)
    {
        // Any value with a FacesIndex property prints as its indices, whatever its type; null
        // skips this test and reaches the null case.
        var faces = value?.GetType().GetProperty("FacesIndex");
        if (faces != null) return "cells {" + string.Join(",", ((IEnumerable)faces.GetValue(value)).Cast<object>()) + "}";
        switch (value)
        {
            case null: return "<null>";
            case Brep brep:
                // For a box from z 0 to 9 this prints "Brep 6 faces, z 0..9".
                var box = brep.GetBoundingBox(true);
                return $"Brep {brep.Faces.Count} faces, z {box.Min.Z}..{box.Max.Z}";
            case TextDot dot: return $"dot '{dot.Text}' at {dot.Point}";
            default: return value.ToString();
        }
    }
}
