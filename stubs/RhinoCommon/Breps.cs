// Stand-in for Rhino's SDK (RhinoCommon): every Brep face is a planar polygon held by its outer
// loop. An edge is a side shared by the faces whose loops run through both of its ends; shared by
// two faces it is interior, used by one it is naked. Only the members the ReDOs plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

    public class Brep
    {
        internal readonly List<List<Point3d>> Loops;
        BrepEdgeList edges;

        internal Brep(IEnumerable<IEnumerable<Point3d>> loops) { Loops = loops.Select(loop => loop.ToList()).ToList(); }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => edges ?? (edges = new BrepEdgeList(this));
        public bool IsValid => Loops.Count > 0 && Loops.All(loop => loop.Count >= 3 && PolygonMath.Normal(loop).Length > RhinoMath.ZeroTolerance);

        public Brep DuplicateBrep() => new Brep(Loops);

        public Brep DuplicateSubBrep(IEnumerable<int> faceIndices) => new Brep(faceIndices.Select(index => Loops[index]));

        /// <summary>A stand-in Brep holds no unreferenced faces, so nothing is culled.</summary>
        public bool CullUnusedFaces() => true;

        public bool Transform(Transform xform)
        {
            foreach (var loop in Loops)
                for (int i = 0; i < loop.Count; i++)
                    loop[i] = xform.Apply(loop[i]);
            edges = null;
            return true;
        }

        /// <summary>
        /// The accurate flag is ignored, and the box is always the tight box of the vertices,
        /// whereas Rhino may give a looser one for false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Loops.SelectMany(loop => loop));

        /// <summary>Every face has only an outer loop, so inner naked edges never exist.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => outer
            ? Enumerable.Range(0, Edges.Count).Where(index => Edges[index].Valence == EdgeAdjacency.Naked)
                .Select(index => (Curve)new LineCurve(Edges.Ends[index].Item1, Edges.Ends[index].Item2)).ToArray()
            : Array.Empty<Curve>();

        /// <summary>
        /// Each cutter segment that crosses a face from outline to outline divides it along that
        /// chord. The pieces come back as separate Breps; none when no cutter split anything.
        /// </summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var pieces = new List<List<Point3d>>();
            bool split = false;
            foreach (var loop in Loops)
            {
                Plane plane = PolygonMath.FitPlane(loop);
                var work = new List<List<Point3d>> { loop.Select(plane.ToPlane).ToList() };
                foreach (Line cutter in cutters.SelectMany(curve => curve.Segments()))
                {
                    Point3d a = plane.ToPlane(cutter.From), b = plane.ToPlane(cutter.To);
                    for (int i = 0; i < work.Count; i++)
                    {
                        while (TrySplit(work[i], new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0), intersectionTolerance, out var first, out var second))
                        {
                            work[i] = first;
                            work.Add(second);
                            split = true;
                        }
                    }
                }
                pieces.AddRange(work.Select(piece => piece.Select(point => plane.PointAt(point.X, point.Y)).ToList()));
            }
            return split ? pieces.Select(piece => new Brep(new[] { piece })).ToArray() : Array.Empty<Brep>();
        }

        static bool TrySplit(List<Point3d> polygon, Point3d a, Point3d b, double tolerance, out List<Point3d> first, out List<Point3d> second)
        {
            first = second = null;
            Vector3d along = b - a;
            if (along.Length <= tolerance) return false;
            List<double> hits = PolygonMath.OutlineHits(polygon, a, b, tolerance);
            for (int k = 0; k + 1 < hits.Count; k++)
            {
                if (PolygonMath.Classify(polygon, a + along * ((hits[k] + hits[k + 1]) / 2), tolerance) != 1) continue;
                var ring = new List<Point3d>(polygon);
                Point3d start = a + along * hits[k], end = a + along * hits[k + 1];
                Insert(ring, start, tolerance);
                int to = Insert(ring, end, tolerance), from = Insert(ring, start, tolerance);
                first = Walk(ring, from, to);
                second = Walk(ring, to, from);
                return true;
            }
            return false;
        }

        /// <summary>Index of the vertex at the point, inserting it into the side it lies on.</summary>
        static int Insert(List<Point3d> ring, Point3d point, double tolerance)
        {
            int existing = ring.FindIndex(vertex => vertex.DistanceTo(point) <= tolerance);
            if (existing >= 0) return existing;
            int side = Enumerable.Range(0, ring.Count)
                .OrderBy(i => PolygonMath.DistanceToSegment(point, ring[i], ring[(i + 1) % ring.Count])).First();
            ring.Insert(side + 1, point);
            return side + 1;
        }

        static List<Point3d> Walk(List<Point3d> ring, int from, int to)
        {
            var piece = new List<Point3d>();
            for (int i = from; ; i = (i + 1) % ring.Count)
            {
                piece.Add(ring[i]);
                if (i == to) return piece;
            }
        }

        /// <summary>One face bounded by the curve; null when it is open or not planar.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null || !inputLoop.IsClosed || !inputLoop.TryGetPlane(out _, tolerance)) return null;
            return new[] { new Brep(new[] { inputLoop.Points.Take(inputLoop.Points.Count - 1) }) };
        }

        /// <summary>
        /// All faces, in input order, gathered into one Brep per group of faces connected through
        /// shared edges.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            // The tolerance is ignored: faces join only where vertices agree after rounding to six
            // decimals, unlike Rhino, which joins naked edges lying within the tolerance.
            var all = new Brep(brepsToJoin.Where(brep => brep != null).SelectMany(brep => brep.Loops));
            var group = Enumerable.Repeat(-1, all.Loops.Count).ToArray();
            int groups = 0;
            for (int seed = 0; seed < group.Length; seed++)
            {
                if (group[seed] >= 0) continue;
                var stack = new Stack<int>(new[] { seed });
                group[seed] = groups;
                while (stack.Count > 0)
                    foreach (int neighbour in all.Faces[stack.Pop()].AdjacentFaces().Where(face => group[face] < 0))
                    {
                        group[neighbour] = groups;
                        stack.Push(neighbour);
                    }
                groups++;
            }
            return Enumerable.Range(0, groups)
                .Select(g => new Brep(Enumerable.Range(0, group.Length).Where(face => group[face] == g).Select(face => all.Loops[face])))
                .ToArray();
        }
    }

    public sealed class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep brep;

        internal BrepFaceList(Brep brep) { this.brep = brep; }

        public int Count => brep.Loops.Count;
        public BrepFace this[int index] => new BrepFace(brep, index);

        public IEnumerator<BrepFace> GetEnumerator() => Enumerable.Range(0, Count).Select(index => this[index]).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BrepEdgeList
    {
        internal readonly List<Tuple<Point3d, Point3d>> Ends = new List<Tuple<Point3d, Point3d>>();
        internal readonly List<List<int>> EdgeFaces = new List<List<int>>();
        internal readonly List<List<int>> FaceEdges = new List<List<int>>();

        internal BrepEdgeList(Brep brep)
        {
            var lookup = new Dictionary<string, int>();
            for (int face = 0; face < brep.Loops.Count; face++)
            {
                var loop = brep.Loops[face];
                FaceEdges.Add(new List<int>());
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d a = loop[i], b = loop[(i + 1) % loop.Count];
                    string keyA = Key(a), keyB = Key(b);
                    string key = string.CompareOrdinal(keyA, keyB) < 0 ? keyA + "|" + keyB : keyB + "|" + keyA;
                    if (!lookup.TryGetValue(key, out int edge))
                    {
                        lookup.Add(key, edge = Ends.Count);
                        Ends.Add(Tuple.Create(a, b));
                        EdgeFaces.Add(new List<int>());
                    }
                    if (!EdgeFaces[edge].Contains(face)) EdgeFaces[edge].Add(face);
                    FaceEdges[face].Add(edge);
                }
            }
        }

        public int Count => Ends.Count;
        public BrepEdge this[int index] => new BrepEdge(EdgeFaces[index].Count);

        static string Key(Point3d point) => FormattableString.Invariant($"{Math.Round(point.X, 6)},{Math.Round(point.Y, 6)},{Math.Round(point.Z, 6)}");
    }

    public sealed class BrepEdge
    {
        internal BrepEdge(int faceCount)
        {
            Valence = faceCount == 1 ? EdgeAdjacency.Naked : faceCount == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
        }

        public EdgeAdjacency Valence { get; }
    }

    public sealed class BrepLoop
    {
        readonly List<Point3d> loop;

        internal BrepLoop(List<Point3d> loop) { this.loop = loop; }

        public Curve To3dCurve() => new PolylineCurve(loop.Concat(new[] { loop[0] }));
    }

    public sealed class BrepFace
    {
        readonly Brep brep;
        readonly int index;

        internal BrepFace(Brep brep, int index) { this.brep = brep; this.index = index; }

        List<Point3d> Loop => brep.Loops[index];
        public BrepLoop OuterLoop => new BrepLoop(Loop);

        public int[] AdjacentEdges() => brep.Edges.FaceEdges[index].Distinct().ToArray();

        public int[] AdjacentFaces() => AdjacentEdges().SelectMany(edge => brep.Edges.EdgeFaces[edge]).Where(face => face != index).Distinct().ToArray();

        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { Loop });

        public bool TryGetPlane(out Plane plane, double tolerance) => PolygonMath.TryFitPlane(Loop, tolerance, out plane);

        /// <summary>The face is parameterised by its plane's coordinates over its bounding rectangle.</summary>
        public Interval Domain(int direction)
        {
            Plane plane = PolygonMath.FitPlane(Loop);
            var values = Loop.Select(point => direction == 0 ? plane.ToPlane(point).X : plane.ToPlane(point).Y).ToList();
            return new Interval(values.Min(), values.Max());
        }

        public Point3d PointAt(double u, double v) => PolygonMath.FitPlane(Loop).PointAt(u, v);

        /// <summary>A prism of the face along the path's start-to-end vector, closed by both caps when cap is set.</summary>
        public Brep CreateExtrusion(Curve pathCurve, bool cap)
        {
            // A curved path counts only by its chord here, while RhinoCommon extrudes along the
            // curve itself.
            Vector3d path = pathCurve.PointAtEnd - pathCurve.PointAtStart;
            var loops = Enumerable.Range(0, Loop.Count).Select(i =>
            {
                Point3d a = Loop[i], b = Loop[(i + 1) % Loop.Count];
                return new[] { b, a, a + path, b + path };
            }).ToList<IEnumerable<Point3d>>();
            if (cap)
            {
                loops.Add(Enumerable.Reverse(Loop));
                loops.Add(Loop.Select(point => point + path));
            }
            return new Brep(loops);
        }
    }

    public sealed class AreaMassProperties : IDisposable
    {
        AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        public double Area { get; }
        public Point3d Centroid { get; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve) =>
            closedPlanarCurve.IsClosed && closedPlanarCurve.TryGetPlane(out _, 1e-6)
                ? Compute(new[] { closedPlanarCurve.Points.Take(closedPlanarCurve.Points.Count - 1).ToList() })
                : null;

        public static AreaMassProperties Compute(Brep brep) => Compute(brep.Loops);

        static AreaMassProperties Compute(IEnumerable<List<Point3d>> loops)
        {
            double area = 0, x = 0, y = 0, z = 0;
            foreach (var loop in loops)
            {
                Plane plane = PolygonMath.FitPlane(loop);
                var flat = loop.Select(plane.ToPlane).ToList();
                double loopArea = 0, cx = 0, cy = 0;
                for (int i = 0; i < flat.Count; i++)
                {
                    Point3d a = flat[i], b = flat[(i + 1) % flat.Count];
                    double cross = a.X * b.Y - b.X * a.Y;
                    loopArea += cross / 2;
                    cx += (a.X + b.X) * cross / 6;
                    cy += (a.Y + b.Y) * cross / 6;
                }
                if (Math.Abs(loopArea) <= RhinoMath.ZeroTolerance) continue;
                Point3d centroid = plane.PointAt(cx / loopArea, cy / loopArea);
                double weight = Math.Abs(loopArea);
                area += weight;
                x += centroid.X * weight;
                y += centroid.Y * weight;
                z += centroid.Z * weight;
            }
            return area > 0 ? new AreaMassProperties(area, new Point3d(x / area, y / area, z / area)) : null;
        }

        /// <summary>
        /// Nothing native is held, so this does nothing, whereas in RhinoCommon Dispose frees
        /// native memory.
        /// </summary>
        public void Dispose() { }
    }
}
