// Stand-in for Rhino's SDK (RhinoCommon): points, vectors, planes, intervals, lines, translations,
// bounding boxes and text dots, with only the members the ReDOs plug-in and a host call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => new[] { X, Y, Z }.All(value => !double.IsNaN(value) && !double.IsInfinity(value) && value != RhinoMath.UnsetValue);

        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d operator *(Vector3d vector, double factor) => new Vector3d(vector.X * factor, vector.Y * factor, vector.Z * factor);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        internal Vector3d Unit => this * (1.0 / Length);
    }

    public struct Plane
    {
        /// <summary>The axes are made orthonormal: X along xDirection, Y in the plane of both.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection.Unit;
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection).Unit;
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }

        public Point3d Origin { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        /// <summary>
        /// Only the origin and the length of ZAxis are checked, unlike RhinoCommon, which also
        /// requires an orthonormal frame.
        /// </summary>
        public bool IsValid => Origin.IsValid && Math.Abs(ZAxis.Length - 1.0) < 1e-9;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        internal Point3d ToPlane(Point3d point)
        {
            Vector3d offset = point - Origin;
            return new Point3d(offset * XAxis, offset * YAxis, offset * ZAxis);
        }
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; }
        public double T1 { get; }
        public double Mid => (T0 + T1) / 2.0;
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; }
        public Point3d To { get; }
    }

    /// <summary>Only translations are made by the plug-in, so only they are held.</summary>
    public struct Transform
    {
        Vector3d motion;

        public static Transform Translation(double dx, double dy, double dz) =>
            new Transform { motion = new Vector3d(dx, dy, dz) };

        internal Point3d Apply(Point3d point) => point + motion;
    }

    public struct BoundingBox
    {
        internal BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            IsValid = list.Count > 0;
            Min = IsValid ? new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)) : Point3d.Unset;
            Max = IsValid ? new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)) : Point3d.Unset;
        }

        public Point3d Min { get; }
        public Point3d Max { get; }
        public bool IsValid { get; }
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    }

    public class TextDot
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }

        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;
    }
}
