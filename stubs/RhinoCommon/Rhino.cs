// Stand-in for Rhino's SDK (RhinoCommon): Rhino is a CAD system that no registry here serves and
// that does not run on Linux. It holds only what the ReDOs plug-in calls. A stand-in host has no
// open Rhino document and writes Rhino's command line to the console.
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 1.0e-12;
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }

    public sealed class RhinoDoc
    {
        RhinoDoc() { }

        /// <summary>A stand-in host opens no Rhino document.</summary>
        public static RhinoDoc ActiveDoc => null;
        public double ModelAbsoluteTolerance => 0.001;
        public double ModelAngleToleranceRadians => RhinoMath.ToRadians(1.0);
    }

    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}

// The plug-in names these namespaces in using directives; each holds one type so they resolve.
namespace Rhino.DocObjects
{
    public enum ObjectType { None = 0 }
}

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0 }
}
