// Stand-in for the CAD application's bodies, faces and edges (SolidWorks.Interop.sldworks): no
// solid kernel, only the plainest boundary model that the project's measurements read. A body
// keeps faces and edges made from the sketch profiles that built it, in metres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A plane's frame in model space: origin, sketch x and y directions and normal.</summary>
    internal sealed class Frame
    {
        public Frame(double[] origin, double[] x, double[] y, double[] normal) { Origin = origin; X = x; Y = y; Normal = normal; }
        public double[] Origin { get; private set; }
        public double[] X { get; private set; }
        public double[] Y { get; private set; }
        public double[] Normal { get; private set; }

        public static readonly Frame Front = new Frame(new double[3], new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 });

        /// <summary>The model point at sketch coordinates x, y and height z along the normal.</summary>
        public double[] At(double x, double y, double z)
        {
            return Geometry.Add(Origin, Geometry.Add(Geometry.Scale(X, x), Geometry.Add(Geometry.Scale(Y, y), Geometry.Scale(Normal, z))));
        }
        public Frame Offset(double distance) { return new Frame(At(0, 0, distance), X, Y, Normal); }
        /// <summary>Height of a model point above this plane.</summary>
        public double Height(double[] point) { return Geometry.Dot(Geometry.Subtract(point, Origin), Normal); }
        public double[] Save() { return Origin.Concat(X).Concat(Y).Concat(Normal).ToArray(); }
        public static Frame Load(double[] values)
        {
            return new Frame(values.Take(3).ToArray(), values.Skip(3).Take(3).ToArray(), values.Skip(6).Take(3).ToArray(), values.Skip(9).Take(3).ToArray());
        }
    }

    public partial class Body2
    {
        internal readonly List<Face2> Faces = new List<Face2>();
        internal readonly List<Edge> Edges = new List<Edge>();
        internal PartDoc Doc;

        internal double[] Box { get { return Geometry.Union(Faces.Select(face => face.Box)); } }
        public object GetBodyBox() { return Box; }
        public object GetFaces() { return Faces.Cast<object>().ToArray(); }
        public object GetEdges() { return Edges.Cast<object>().ToArray(); }

        internal void Add(Face2 face) { face.Body = this; Faces.Add(face); foreach (var edge in face.AllEdges()) if (!Edges.Contains(edge)) { edge.Body = this; Edges.Add(edge); } }
        internal void Merge(Body2 other) { foreach (var face in other.Faces.ToList()) Add(face); }

        internal IDictionary<string, object> Save()
        {
            return new Dictionary<string, object>
            {
                { "edges", Edges.Select(edge => edge.Save()).ToList() },
                { "faces", Faces.Select(face => face.Save(Edges)).ToList() }
            };
        }

        internal static Body2 Load(IDictionary<string, object> record)
        {
            var body = new Body2();
            var edges = Record.List(record, "edges").Select(item => Edge.Load((IDictionary<string, object>)item)).ToList();
            foreach (var item in Record.List(record, "faces")) body.Add(Face2.Load((IDictionary<string, object>)item, edges));
            return body;
        }
    }

    public partial class Face2 : IEntity
    {
        internal Body2 Body;
        internal Surface Surface;
        internal double Area;
        internal double[] ExplicitBox;
        /// <summary>True for a face whose material lies outside its surface, as a hole's wall.</summary>
        internal bool Sense;
        internal readonly List<Loop2> Loops = new List<Loop2>();

        internal double[] Box { get { return ExplicitBox ?? Geometry.Union(AllEdges().Select(edge => Geometry.BoxOf(edge.Samples()))); } }
        internal IEnumerable<Edge> AllEdges() { return Loops.SelectMany(loop => loop.Edges).Distinct(); }

        public object GetSurface() { return Surface; }
        public double GetArea() { return Area; }
        public object GetBox() { return Box; }
        /// <summary>Whether the face's normal runs with its surface's: not for a hole's wall, which faces the cylinder's axis.</summary>
        public bool FaceInSurfaceSense() { return !Sense; }
        public object GetEdges() { return AllEdges().Cast<object>().ToArray(); }
        public int GetEdgeCount() { return AllEdges().Count(); }
        public object GetLoops() { return Loops.Cast<object>().ToArray(); }
        public int GetLoopCount() { return Loops.Count; }
        public bool Select4(bool append, SelectData data) { return Body != null && Body.Doc != null && Body.Doc.Select(this, append, data == null ? 0 : data.Mark); }

        internal IDictionary<string, object> Save(IList<Edge> edges)
        {
            var record = new Dictionary<string, object>
            {
                { "surface", Surface.Kind }, { "data", Surface.Data }, { "area", Area }, { "sense", Sense },
                { "loops", Loops.Select(loop => new Dictionary<string, object> { { "outer", loop.Outer }, { "edges", loop.Edges.Select(edges.IndexOf).ToList() } }).ToList() }
            };
            if (ExplicitBox != null) record["box"] = ExplicitBox;
            return record;
        }

        internal static Face2 Load(IDictionary<string, object> record, IList<Edge> edges)
        {
            var face = new Face2
            {
                Surface = new Surface(Record.String(record, "surface"), Record.Doubles(record, "data")),
                Area = Convert.ToDouble(record["area"]),
                Sense = Convert.ToBoolean(record["sense"]),
                ExplicitBox = Record.Doubles(record, "box")
            };
            foreach (IDictionary<string, object> loop in Record.List(record, "loops"))
                face.Loops.Add(new Loop2(Convert.ToBoolean(loop["outer"]), Record.List(loop, "edges").Select(index => edges[Convert.ToInt32(index)])));
            return face;
        }
    }

    public partial class Loop2
    {
        internal readonly bool Outer;
        internal readonly List<Edge> Edges;
        internal Loop2(bool outer, IEnumerable<Edge> edges) { Outer = outer; Edges = edges.ToList(); }
        public object GetEdges() { return Edges.Cast<object>().ToArray(); }
        public bool IsOuter() { return Outer; }
    }

    public partial class Edge : IEntity
    {
        internal Body2 Body;
        internal Curve Curve;
        internal Vertex Start;
        internal Vertex End;

        public object GetCurve() { return Curve; }
        public object GetStartVertex() { return Start; }
        public object GetEndVertex() { return End; }
        public bool Select4(bool append, SelectData data) { return Body != null && Body.Doc != null && Body.Doc.Select(this, append, data == null ? 0 : data.Mark); }

        /// <summary>Points along the edge, its box extremes included.</summary>
        internal IEnumerable<double[]> Samples() { return Curve.Samples(); }

        internal IDictionary<string, object> Save()
        {
            var record = new Dictionary<string, object> { { "curve", Curve.Kind }, { "data", Curve.Data } };
            if (Start != null) record["start"] = Start.Point;
            if (End != null) record["end"] = End.Point;
            return record;
        }

        internal static Edge Load(IDictionary<string, object> record)
        {
            var start = Record.Doubles(record, "start");
            var end = Record.Doubles(record, "end");
            return new Edge
            {
                Curve = new Curve(Record.String(record, "curve"), Record.Doubles(record, "data")),
                Start = start == null ? null : new Vertex(start),
                End = end == null ? null : new Vertex(end)
            };
        }
    }

    public partial class Vertex
    {
        internal readonly double[] Point;
        internal Vertex(double[] point) { Point = point; }
        public object GetPoint() { return Point; }
    }

    /// <summary>
    /// An edge's curve. Data of a line: both end points. Of a circle or arc: centre, axis, radius,
    /// the in-plane directions u and v, start angle and sweep. Of any other curve: its points.
    /// </summary>
    public partial class Curve
    {
        internal readonly string Kind;
        internal readonly double[] Data;
        internal Curve(string kind, double[] data) { Kind = kind; Data = data; }

        public bool IsLine() { return Kind == "line"; }
        public bool IsCircle() { return Kind == "circle"; }
        /// <summary>Centre xyz, axis xyz and radius.</summary>
        public object CircleParams { get { return IsCircle() ? Data.Take(7).ToArray() : null; } }

        internal static Curve Circle(double[] center, double[] axis, double radius, double[] u, double[] v, double start, double sweep)
        {
            return new Curve("circle", center.Concat(axis).Concat(new[] { radius }).Concat(u).Concat(v).Concat(new[] { start, sweep }).ToArray());
        }

        internal IEnumerable<double[]> Samples()
        {
            if (Kind == "line") return new[] { Data.Take(3).ToArray(), Data.Skip(3).Take(3).ToArray() };
            if (Kind != "circle") return Enumerable.Range(0, Data.Length / 3).Select(i => Data.Skip(i * 3).Take(3).ToArray());
            double[] center = Data.Take(3).ToArray(), u = Data.Skip(7).Take(3).ToArray(), v = Data.Skip(10).Take(3).ToArray();
            double radius = Data[6], start = Data[13], sweep = Data[14];
            var angles = Enumerable.Range(0, 65).Select(i => start + sweep * i / 64.0).ToList();
            // The angles where a coordinate is extreme, so that a box built from the samples is exact.
            for (int axis = 0; axis < 3; axis++)
                foreach (double extreme in new[] { Math.Atan2(v[axis], u[axis]), Math.Atan2(v[axis], u[axis]) + Math.PI })
                    for (int turn = -2; turn <= 2; turn++)
                    {
                        double angle = extreme + turn * 2 * Math.PI;
                        if ((angle - start) * Math.Sign(sweep) >= 0 && Math.Abs(angle - start) <= Math.Abs(sweep)) angles.Add(angle);
                    }
            return angles.OrderBy(angle => (angle - start) * Math.Sign(sweep)).Select(angle => Geometry.Add(center, Geometry.Add(Geometry.Scale(u, radius * Math.Cos(angle)), Geometry.Scale(v, radius * Math.Sin(angle)))));
        }
    }

    /// <summary>
    /// A face's surface. Data of a plane: its frame. Of a cylinder: a point on the axis, the axis
    /// and the radius. Of the other kinds: what built them.
    /// </summary>
    public partial class Surface
    {
        internal readonly string Kind;
        internal readonly double[] Data;
        internal Surface(string kind, double[] data) { Kind = kind; Data = data; }

        public bool IsPlane() { return Kind == "plane"; }
        public bool IsCylinder() { return Kind == "cylinder"; }
        public bool IsTorus() { return Kind == "torus"; }
        public object CylinderParams { get { return IsCylinder() ? Data.Take(7).ToArray() : null; } }
        internal Frame Frame { get { return IsPlane() ? Frame.Load(Data) : null; } }
    }

    internal static class Geometry
    {
        public const double Tolerance = 1e-9;

        public static double[] Add(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
        public static double[] Subtract(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
        public static double[] Scale(double[] a, double s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }
        public static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        public static double[] Cross(double[] a, double[] b) { return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }
        public static double Length(double[] a) { return Math.Sqrt(Dot(a, a)); }
        public static double[] Unit(double[] a) { return Scale(a, 1 / Length(a)); }

        /// <summary>Min xyz then max xyz of the points; an empty box when there are none.</summary>
        public static double[] BoxOf(IEnumerable<double[]> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return Enumerable.Range(0, 3).Select(i => list.Min(p => p[i])).Concat(Enumerable.Range(0, 3).Select(i => list.Max(p => p[i]))).ToArray();
        }

        public static double[] Union(IEnumerable<double[]> boxes)
        {
            var list = boxes.Where(box => box != null).ToList();
            if (list.Count == 0) return new double[6];
            return Enumerable.Range(0, 3).Select(i => list.Min(b => b[i])).Concat(Enumerable.Range(3, 3).Select(i => list.Max(b => b[i]))).ToArray();
        }

        public static bool Overlap(double[] a, double[] b)
        {
            return Enumerable.Range(0, 3).All(i => a[i] <= b[i + 3] + Tolerance && b[i] <= a[i + 3] + Tolerance);
        }

        public static Edge Line(Vertex start, Vertex end) { return new Edge { Curve = new Curve("line", start.Point.Concat(end.Point).ToArray()), Start = start, End = end }; }

        /// <summary>
        /// The solid swept along the frame's normal from height z0 to z1 over one region of a
        /// profile (an outer loop and its holes). A tool's walls face the other way, as the walls
        /// of the cut it makes, and it keeps only the caps that <paramref name="keepCap"/> says;
        /// the loops of the caps it drops are returned by height in <paramref name="openings"/>.
        /// </summary>
        public static Body2 Sweep(ProfileRegion region, Frame frame, double z0, double z1, bool tool, Func<double, bool> keepCap, IDictionary<double, List<Loop2>> openings = null)
        {
            var body = new Body2();
            var lower = new List<Loop2>();
            var upper = new List<Loop2>();
            foreach (var loop in region.Loops)
            {
                bool inward = loop.Hole != tool;
                var low = loop.Corners.Select(p => new Vertex(frame.At(p[0], p[1], z0))).ToList();
                var high = loop.Corners.Select(p => new Vertex(frame.At(p[0], p[1], z1))).ToList();
                var risers = low.Select((vertex, i) => Line(vertex, high[i])).ToList();
                var bottom = new List<Edge>();
                var top = new List<Edge>();
                for (int i = 0; i < loop.Pieces.Count; i++)
                {
                    int j = (i + 1) % loop.Pieces.Count;
                    var piece = loop.Pieces[i];
                    var a = piece.EdgeAt(frame, z0, low.ElementAtOrDefault(i), low.ElementAtOrDefault(j));
                    var b = piece.EdgeAt(frame, z1, high.ElementAtOrDefault(i), high.ElementAtOrDefault(j));
                    bottom.Add(a);
                    top.Add(b);
                    var face = new Face2 { Surface = piece.Wall(frame, z0, loop.Clockwise == inward), Area = piece.Segment.Length * (z1 - z0), Sense = inward };
                    if (risers.Count == 0) { face.Loops.Add(new Loop2(true, new[] { a })); face.Loops.Add(new Loop2(false, new[] { b })); }
                    else face.Loops.Add(new Loop2(true, new[] { a, risers[j], b, risers[i] }));
                    body.Add(face);
                }
                lower.Add(new Loop2(!loop.Hole, bottom));
                upper.Add(new Loop2(!loop.Hole, top));
            }
            foreach (var cap in new[] { Tuple.Create(z0, lower, !tool), Tuple.Create(z1, upper, tool) })
            {
                if (!keepCap(cap.Item1)) { if (openings != null) openings[cap.Item1] = cap.Item2; continue; }
                var level = frame.Offset(cap.Item1);
                // A cap's frame faces out of the solid: down at the start of a boss, up at its end.
                if (cap.Item3) level = new Frame(level.Origin, level.X, Scale(level.Y, -1), Scale(level.Normal, -1));
                var face = new Face2 { Surface = new Surface("plane", level.Save()), Area = region.Area, Sense = false };
                face.Loops.AddRange(cap.Item2);
                body.Add(face);
            }
            return body;
        }

        /// <summary>
        /// Adds the loops where a cut passes through the body's boundary as inner loops of the
        /// planar faces there, taking their area off those faces.
        /// </summary>
        public static void Pierce(Body2 body, Frame frame, double height, List<Loop2> loops, double area)
        {
            var box = BoxOf(loops.SelectMany(loop => loop.Edges).SelectMany(edge => edge.Samples()));
            foreach (var face in body.Faces.Where(face => face.Surface.IsPlane()).ToList())
            {
                var plane = face.Surface.Frame;
                if (Math.Abs(Math.Abs(Dot(plane.Normal, frame.Normal)) - 1) > 1e-9 || Math.Abs(frame.Height(plane.Origin) - height) > 1e-7) continue;
                var faceBox = face.Box;
                if (!Enumerable.Range(0, 3).All(i => box[i] >= faceBox[i] - 1e-7 && box[i + 3] <= faceBox[i + 3] + 1e-7)) continue;
                face.Loops.AddRange(loops.Select(loop => new Loop2(false, loop.Edges)));
                face.Area = Math.Max(0, face.Area - area);
            }
            foreach (var edge in loops.SelectMany(loop => loop.Edges).Where(edge => !body.Edges.Contains(edge))) { edge.Body = body; body.Edges.Add(edge); }
        }

        /// <summary>Lowest and highest height of the box's corners above the frame.</summary>
        public static double[] Extent(double[] box, Frame frame)
        {
            var heights = Enumerable.Range(0, 8).Select(i => frame.Height(new[] { box[(i & 1) * 3], box[((i >> 1) & 1) * 3 + 1], box[((i >> 2) & 1) * 3 + 2] })).ToList();
            return new[] { heights.Min(), heights.Max() };
        }
    }
}
