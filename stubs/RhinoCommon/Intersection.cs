// Stand-in for Rhino's SDK (RhinoCommon): curve-Brep intersection of polylines with planar
// polygon faces, the only intersection the ReDOs plug-in calls.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// Parts of the curve lying on a face (its outline included) come back as overlap curves;
        /// places where it only touches or pierces a face come back as points.
        /// </summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            var overlaps = new List<Curve>();
            var points = new List<Point3d>();
            foreach (var loop in brep.Loops)
            {
                Plane plane = PolygonMath.FitPlane(loop);
                var polygon = loop.Select(plane.ToPlane).ToList();
                foreach (Line segment in curve.Segments())
                {
                    Point3d a = plane.ToPlane(segment.From), b = plane.ToPlane(segment.To);
                    if (System.Math.Abs(a.Z) > tolerance || System.Math.Abs(b.Z) > tolerance)
                    {
                        // Off the face's plane the segment can only pierce it at one point.
                        if (a.Z * b.Z > 0) continue;
                        Point3d pierce = a + (b - a) * (a.Z / (a.Z - b.Z));
                        if (PolygonMath.Classify(polygon, new Point3d(pierce.X, pierce.Y, 0), tolerance) >= 0)
                            points.Add(plane.PointAt(pierce.X, pierce.Y));
                        continue;
                    }
                    a.Z = b.Z = 0;
                    var hits = PolygonMath.OutlineHits(polygon, a, b, tolerance);
                    hits.AddRange(new[] { 0.0, 1.0 });
                    var stops = hits.Where(t => t >= 0 && t <= 1).Distinct().OrderBy(t => t).ToList();
                    bool On(double t) => PolygonMath.Classify(polygon, a + (b - a) * t, tolerance) >= 0;
                    for (int k = 0; k < stops.Count; k++)
                    {
                        bool before = k > 0 && On((stops[k - 1] + stops[k]) / 2);
                        bool after = k + 1 < stops.Count && On((stops[k] + stops[k + 1]) / 2);
                        Point3d at = segment.From + (segment.To - segment.From) * stops[k];
                        if (after)
                            overlaps.Add(new LineCurve(at, segment.From + (segment.To - segment.From) * stops[k + 1]));
                        else if (!before && On(stops[k]))
                            points.Add(at);
                    }
                }
            }
            overlapCurves = overlaps.ToArray();
            intersectionPoints = points.ToArray();
            return true;
        }
    }
}
