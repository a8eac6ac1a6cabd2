// Stand-in for the CAD application's sketches (SolidWorks.Interop.sldworks): sketch segments in
// sketch coordinates (metres) on the plane the sketch was opened on, and the closed profiles
// that features build solids from.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class SketchManager
    {
        private readonly ModelDoc2 doc;
        internal SketchManager(ModelDoc2 doc) { this.doc = doc; AddToDB = false; AutoSolve = true; DisplayWhenAdded = true; }

        public Sketch ActiveSketch { get; internal set; }
        public bool AddToDB { get; set; }
        public bool AutoSolve { get; set; }
        public bool DisplayWhenAdded { get; set; }

        /// <summary>Opens a sketch on the selected plane or planar face, or closes the active one and leaves it selected for the feature that follows.</summary>
        public void InsertSketch(bool updateEditRebuild)
        {
            if (ActiveSketch != null) { doc.Select(ActiveSketch.Feature, false, 0); ActiveSketch = null; return; }
            var feature = doc.Selected<Feature>().FirstOrDefault(item => item.Specific is RefPlane);
            var face = doc.Selected<Face2>().FirstOrDefault(item => item.Surface.IsPlane());
            var frame = feature != null ? ((RefPlane)feature.Specific).Frame : face != null ? face.Surface.Frame : null;
            if (frame == null) return;
            var sketch = new Sketch(frame);
            sketch.Feature = doc.AddFeature(doc.NextName("Sketch"), "ProfileFeature", sketch);
            doc.ClearSelection2(true);
            ActiveSketch = sketch;
        }

        private SketchSegment Add(SketchSegment segment)
        {
            if (ActiveSketch == null) return null;
            segment.Sketch = ActiveSketch;
            ActiveSketch.Segments.Add(segment);
            return segment;
        }

        public SketchSegment CreateLine(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            if (ActiveSketch != null && ActiveSketch.Space) return Add(new SketchSegment("line3d", new[] { x1, y1, z1, x2, y2, z2 }));
            return Add(new SketchLine(x1, y1, x2, y2));
        }
        public SketchSegment CreateCenterLine(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            var line = CreateLine(x1, y1, z1, x2, y2, z2);
            if (line != null) line.Construction = true;
            return line;
        }
        public SketchSegment CreateCircleByRadius(double xc, double yc, double zc, double radius)
        {
            return radius <= 0 ? null : Add(new SketchSegment("circle", new[] { xc, yc, radius }));
        }
        public SketchSegment CreateCircle(double xc, double yc, double zc, double xp, double yp, double zp)
        {
            return CreateCircleByRadius(xc, yc, zc, Math.Sqrt((xp - xc) * (xp - xc) + (yp - yc) * (yp - yc)));
        }
        /// <summary>An arc from the first point to the second around the centre: counter-clockwise for direction 1, clockwise for -1.</summary>
        public SketchSegment CreateArc(double xc, double yc, double zc, double x1, double y1, double z1, double x2, double y2, double z2, short direction)
        {
            double radius = Math.Sqrt((x1 - xc) * (x1 - xc) + (y1 - yc) * (y1 - yc));
            double start = Math.Atan2(y1 - yc, x1 - xc), end = Math.Atan2(y2 - yc, x2 - xc);
            double sweep = end - start;
            if (direction >= 0 && sweep <= 0) sweep += 2 * Math.PI;
            if (direction < 0 && sweep >= 0) sweep -= 2 * Math.PI;
            return radius <= 0 ? null : Add(new SketchSegment("arc", new[] { xc, yc, radius, start, sweep }));
        }
        /// <summary>
        /// Here the periodic flag is ignored, so the spline always stays open, and every z value is
        /// dropped; in the application, true makes a closed spline.
        /// </summary>
        public SketchSegment CreateSpline2(double[] pointData, bool periodic)
        {
            var points = new List<double>();
            for (int i = 0; i + 2 < pointData.Length; i += 3) { points.Add(pointData[i]); points.Add(pointData[i + 1]); }
            return points.Count < 4 ? null : Add(new SketchSegment("spline", points.ToArray()));
        }

        private object Polyline(IList<double[]> corners)
        {
            if (ActiveSketch == null) return null;
            return Enumerable.Range(0, corners.Count).Select(i => (object)CreateLine(corners[i][0], corners[i][1], 0, corners[(i + 1) % corners.Count][0], corners[(i + 1) % corners.Count][1], 0)).ToArray();
        }
        public object CreateCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            return Polyline(new[] { new[] { x1, y1 }, new[] { x2, y1 }, new[] { x2, y2 }, new[] { x1, y2 } });
        }
        public object CreateCenterRectangle(double xc, double yc, double zc, double x2, double y2, double z2)
        {
            return CreateCornerRectangle(2 * xc - x2, 2 * yc - y2, zc, x2, y2, z2);
        }
        /// <summary>A regular polygon; the point is a corner when inscribed, the middle of a side otherwise.</summary>
        public object CreatePolygon(double xc, double yc, double zc, double xp, double yp, double zp, int sides, bool inscribed)
        {
            double radius = Math.Sqrt((xp - xc) * (xp - xc) + (yp - yc) * (yp - yc)), angle = Math.Atan2(yp - yc, xp - xc);
            if (!inscribed) { radius /= Math.Cos(Math.PI / sides); angle += Math.PI / sides; }
            return Polyline(Enumerable.Range(0, sides).Select(i => new[] { xc + radius * Math.Cos(angle + 2 * Math.PI * i / sides), yc + radius * Math.Sin(angle + 2 * Math.PI * i / sides) }).ToList());
        }
        /// <summary>A straight slot of the given width between two arc centres.</summary>
        public SketchSlot CreateSketchSlot(int slotCreationType, int slotLengthType, double width, double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3, int centerArcDirection, bool addDimension)
        {
            // Only a straight slot between two centres is built here: the creation and length
            // types, the third point, the arc direction and the dimension flag are all ignored,
            // while the application also makes arc slots and can measure the length overall
            // instead of centre to centre.
            double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            if (ActiveSketch == null || width <= 0 || length <= 0) return null;
            double r = width / 2, angle = Math.Atan2(y2 - y1, x2 - x1), nx = -Math.Sin(angle) * r, ny = Math.Cos(angle) * r;
            var slot = new SketchSlot();
            slot.Segments.Add(CreateLine(x1 - nx, y1 - ny, 0, x2 - nx, y2 - ny, 0));
            slot.Segments.Add(Add(new SketchSegment("arc", new[] { x2, y2, r, angle - Math.PI / 2, Math.PI })));
            slot.Segments.Add(CreateLine(x2 + nx, y2 + ny, 0, x1 + nx, y1 + ny, 0));
            slot.Segments.Add(Add(new SketchSegment("arc", new[] { x1, y1, r, angle + Math.PI / 2, Math.PI })));
            return slot;
        }
    }

    public partial class Sketch
    {
        internal Feature Feature;
        internal readonly Frame Frame;
        internal readonly List<SketchSegment> Segments = new List<SketchSegment>();
        internal Sketch(Frame frame) { Frame = frame; }

        public object GetSketchSegments() { return Segments.Cast<object>().ToArray(); }

        /// <summary>Dimensions every profile segment; 0 is success.</summary>
        public int AutoDimension2(int horizontalScheme, int horizontalDatum, int verticalScheme, int verticalDatum, int options)
        {
            // The schemes, datums and options are ignored here: each non-construction segment
            // simply gets one more dimension, and the result is 0 even when there are no segments;
            // the application places its dimensions by the chosen horizontal and vertical schemes
            // and datums.
            foreach (var segment in Segments.Where(item => !item.Construction)) Feature.DisplayDimensions.Add(new DisplayDimension(Feature, segment));
            return 0;
        }

        /// <summary>The closed regions of the sketch: each outer loop with the loops directly inside it.</summary>
        internal List<ProfileRegion> Regions()
        {
            var loops = ProfileLoop.Chain(Segments.Where(item => !item.Construction).ToList());
            var regions = new List<ProfileRegion>();
            foreach (var loop in loops)
            {
                var containers = loops.Where(other => other != loop && other.Contains(loop)).ToList();
                loop.Hole = containers.Count % 2 == 1;
                loop.Parent = containers.OrderBy(other => other.Area).FirstOrDefault();
            }
            foreach (var outer in loops.Where(loop => !loop.Hole))
                regions.Add(new ProfileRegion(new[] { outer }.Concat(loops.Where(loop => loop.Hole && loop.Parent == outer)).ToList()));
            return regions;
        }

        internal IDictionary<string, object> Save()
        {
            return new Dictionary<string, object>
            {
                { "plane", Frame.Save() },
                { "segments", Segments.Select(item => new Dictionary<string, object> { { "kind", item.Kind }, { "data", item.Data }, { "construction", item.Construction } }).ToList() },
                { "dimensions", Feature.DisplayDimensions.Select(item => Segments.IndexOf(item.Segment)).ToList() }
            };
        }

        internal static Sketch Load(Feature feature, IDictionary<string, object> record)
        {
            var sketch = new Sketch(Frame.Load(Record.Doubles(record, "plane"))) { Feature = feature };
            foreach (IDictionary<string, object> item in Record.List(record, "segments"))
            {
                var kind = Record.String(item, "kind");
                var data = Record.Doubles(item, "data");
                var segment = kind == "line" ? new SketchLine(data[0], data[1], data[2], data[3]) : new SketchSegment(kind, data);
                segment.Sketch = sketch;
                segment.Construction = Convert.ToBoolean(item["construction"]);
                sketch.Segments.Add(segment);
            }
            foreach (var index in Record.List(record, "dimensions")) feature.DisplayDimensions.Add(new DisplayDimension(feature, sketch.Segments[Convert.ToInt32(index)]));
            return sketch;
        }
    }

    /// <summary>
    /// A sketch segment. Data of a line: both ends. Of an arc: centre, radius, start angle and
    /// signed sweep. Of a circle: centre and radius. Of a spline: its points.
    /// </summary>
    public partial class SketchSegment
    {
        internal Sketch Sketch;
        internal readonly string Kind;
        internal readonly double[] Data;
        internal bool Construction;
        internal int Relations;

        internal SketchSegment(string kind, double[] data) { Kind = kind; Data = data; }

        public bool Select2(bool append, int mark) { return Sketch != null && Sketch.Feature.Doc.Select(this, append, mark); }
        /// <summary>
        /// The selection data argument is ignored, so this selects exactly like Select2, unlike the
        /// application, where that data carries the mark and callout for the selection.
        /// </summary>
        public bool Select3(bool append, int mark, object data) { return Select2(append, mark); }
        public int GetRelationsCount() { return Relations; }

        private double[] Point(double angle) { return new[] { Data[0] + Data[2] * Math.Cos(angle), Data[1] + Data[2] * Math.Sin(angle) }; }
        internal double[] Start { get { return Kind == "arc" ? Point(Data[3]) : Kind == "circle" ? null : new[] { Data[0], Data[1] }; } }
        internal double[] End { get { return Kind == "arc" ? Point(Data[3] + Data[4]) : Kind == "circle" ? null : new[] { Data[Data.Length - 2], Data[Data.Length - 1] }; } }

        internal double Length
        {
            get
            {
                if (Kind == "arc") return Data[2] * Math.Abs(Data[4]);
                if (Kind == "circle") return 2 * Math.PI * Data[2];
                var points = Samples();
                return Enumerable.Range(1, points.Count - 1).Sum(i => Math.Sqrt(Math.Pow(points[i][0] - points[i - 1][0], 2) + Math.Pow(points[i][1] - points[i - 1][1], 2)));
            }
        }

        /// <summary>Points along the segment from its start to its end.</summary>
        internal IList<double[]> Samples()
        {
            if (Kind == "arc") return Enumerable.Range(0, 33).Select(i => Point(Data[3] + Data[4] * i / 32.0)).ToList();
            if (Kind == "circle") return Enumerable.Range(0, 65).Select(i => Point(2 * Math.PI * i / 64.0)).ToList();
            return Enumerable.Range(0, Data.Length / 2).Select(i => new[] { Data[2 * i], Data[2 * i + 1] }).ToList();
        }
    }

    public partial class SketchLine : SketchSegment
    {
        internal SketchLine(double x1, double y1, double x2, double y2) : base("line", new[] { x1, y1, x2, y2 }) { }
        public SketchPoint IGetStartPoint2() { return new SketchPoint(Data[0], Data[1]); }
        public SketchPoint IGetEndPoint2() { return new SketchPoint(Data[2], Data[3]); }
    }

    public class SketchPoint
    {
        internal SketchPoint(double x, double y) { X = x; Y = y; }
        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public class SketchSlot { internal readonly List<SketchSegment> Segments = new List<SketchSegment>(); }

    /// <summary>One segment of a closed loop, walked forwards or backwards.</summary>
    internal sealed class LoopPiece
    {
        public LoopPiece(SketchSegment segment, bool reversed) { Segment = segment; Reversed = reversed; }
        public SketchSegment Segment { get; private set; }
        public bool Reversed { get; private set; }
        public double[] Start { get { return Reversed ? Segment.End : Segment.Start; } }
        public double[] End { get { return Reversed ? Segment.Start : Segment.End; } }
        public IEnumerable<double[]> Samples() { var points = Segment.Samples(); return Reversed ? points.Reverse() : points; }

        /// <summary>The segment's edge at height z, between the given corners.</summary>
        public Edge EdgeAt(Frame frame, double z, Vertex start, Vertex end)
        {
            var data = Segment.Data;
            if (Segment.Kind == "line") return Geometry.Line(start, end);
            if (Segment.Kind == "circle" || Segment.Kind == "arc")
            {
                bool circle = Segment.Kind == "circle";
                return new Edge
                {
                    Curve = Curve.Circle(frame.At(data[0], data[1], z), frame.Normal, data[2], frame.X, frame.Y, circle ? 0 : data[3], circle ? 2 * Math.PI : data[4]),
                    Start = start,
                    End = end
                };
            }
            return new Edge { Curve = new Curve("spline", Samples().SelectMany(p => frame.At(p[0], p[1], z)).ToArray()), Start = start, End = end };
        }

        /// <summary>The surface the segment sweeps along the normal, facing right of its direction when <paramref name="right"/>.</summary>
        public Surface Wall(Frame frame, double z, bool right)
        {
            var data = Segment.Data;
            if (Segment.Kind == "circle" || Segment.Kind == "arc")
                return new Surface("cylinder", frame.At(data[0], data[1], z).Concat(frame.Normal).Concat(new[] { data[2] }).ToArray());
            if (Segment.Kind != "line") return new Surface("spline", new double[0]);
            double dx = End[0] - Start[0], dy = End[1] - Start[1];
            var direction = Geometry.Unit(Geometry.Add(Geometry.Scale(frame.X, dx), Geometry.Scale(frame.Y, dy)));
            var normal = Geometry.Unit(Geometry.Add(Geometry.Scale(frame.X, right ? dy : -dy), Geometry.Scale(frame.Y, right ? -dx : dx)));
            return new Surface("plane", new Frame(frame.At(Start[0], Start[1], z), direction, Geometry.Cross(normal, direction), normal).Save());
        }
    }

    internal sealed class ProfileLoop
    {
        private ProfileLoop(List<LoopPiece> pieces)
        {
            Pieces = pieces;
            Polygon = pieces.SelectMany((piece, i) => piece.Samples().Skip(i == 0 ? 0 : 1)).ToList();
            double signed = 0;
            for (int i = 0; i < Polygon.Count; i++) { var a = Polygon[i]; var b = Polygon[(i + 1) % Polygon.Count]; signed += a[0] * b[1] - b[0] * a[1]; }
            // Each chord of an arc's samples leaves out a circular segment: added back, the area is exact.
            foreach (var piece in pieces.Where(piece => piece.Segment.Kind == "arc" || piece.Segment.Kind == "circle"))
            {
                var data = piece.Segment.Data;
                int chords = piece.Segment.Samples().Count - 1;
                double angle = (piece.Segment.Kind == "circle" ? 2 * Math.PI : data[4]) / chords;
                signed += (piece.Reversed ? -1 : 1) * chords * data[2] * data[2] * (angle - Math.Sin(angle));
            }
            Area = Math.Abs(signed / 2);
            Clockwise = signed < 0;
        }

        public List<LoopPiece> Pieces { get; private set; }
        public List<double[]> Polygon { get; private set; }
        public double Area { get; private set; }
        public bool Clockwise { get; private set; }
        public bool Hole { get; set; }
        public ProfileLoop Parent { get; set; }
        /// <summary>The loop's corners, where one segment meets the next; none for a lone circle.</summary>
        public IList<double[]> Corners { get { return Pieces.Count == 1 && Pieces[0].Segment.Kind == "circle" ? new double[0][] : Pieces.Select(piece => piece.Start).ToList(); } }

        public bool Contains(ProfileLoop other) { return other.Area < Area && Contains(other.Polygon[0][0], other.Polygon[0][1]); }

        /// <summary>True when the point lies inside the loop.</summary>
        public bool Contains(double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = Polygon.Count - 1; i < Polygon.Count; j = i++)
                if ((Polygon[i][1] > y) != (Polygon[j][1] > y) && x < (Polygon[j][0] - Polygon[i][0]) * (y - Polygon[i][1]) / (Polygon[j][1] - Polygon[i][1]) + Polygon[i][0]) inside = !inside;
            return inside;
        }

        private static bool Same(double[] a, double[] b) { return Math.Abs(a[0] - b[0]) < 1e-8 && Math.Abs(a[1] - b[1]) < 1e-8; }

        /// <summary>Joins the segments end to end into closed loops; open chains are left out.</summary>
        public static List<ProfileLoop> Chain(IList<SketchSegment> segments)
        {
            var loops = segments.Where(item => item.Kind == "circle").Select(item => new ProfileLoop(new List<LoopPiece> { new LoopPiece(item, false) })).ToList();
            var open = segments.Where(item => item.Kind != "circle").ToList();
            while (open.Count > 0)
            {
                var pieces = new List<LoopPiece> { new LoopPiece(open[0], false) };
                open.RemoveAt(0);
                while (!Same(pieces.Last().End, pieces[0].Start))
                {
                    var end = pieces.Last().End;
                    var next = open.FirstOrDefault(item => Same(item.Start, end) || Same(item.End, end));
                    if (next == null) break;
                    open.Remove(next);
                    pieces.Add(new LoopPiece(next, !Same(next.Start, end)));
                }
                if (Same(pieces.Last().End, pieces[0].Start)) loops.Add(new ProfileLoop(pieces));
            }
            return loops;
        }
    }

    internal sealed class ProfileRegion
    {
        public ProfileRegion(List<ProfileLoop> loops) { Loops = loops; }
        /// <summary>The outer loop first, then its holes.</summary>
        public List<ProfileLoop> Loops { get; private set; }
        public double Area { get { return Loops[0].Area - Loops.Skip(1).Sum(loop => loop.Area); } }
    }

    /// <summary>A dimension shown on a sketch, named as the API names it for selection.</summary>
    public partial class DisplayDimension
    {
        internal readonly Feature Owner;
        internal readonly SketchSegment Segment;
        private readonly int number;
        private readonly string fixedName;
        internal DisplayDimension(Feature owner, SketchSegment segment)
        {
            Owner = owner;
            Segment = segment;
            number = owner.DisplayDimensions.Count + 1;
        }
        internal string Name { get { return fixedName ?? "D" + number + "@" + Owner.Name; } }
        public object GetNameForSelection() { return Name; }
    }

    public partial class ModelDoc2
    {
        /// <summary>Opens the selected sketch feature's sketch for editing.</summary>
        public void EditSketch()
        {
            var sketch = Selected<Feature>().Select(item => item.Specific as Sketch).FirstOrDefault(item => item != null);
            if (sketch != null) SketchManager.ActiveSketch = sketch;
        }

        /// <summary>Adds the named relation to each selected segment of the active sketch.</summary>
        public void SketchAddConstraints(string relation)
        {
            // Only a counter is raised here: the relation name is ignored, nothing checks that a
            // sketch is active, and nothing is solved; in the application the named relation is
            // added to the selected entities and constrains them.
            foreach (var segment in Selected<SketchSegment>()) segment.Relations++;
        }

        /// <summary>Dimensions the first selected segment of the active sketch.</summary>
        public object AddDimension2(double x, double y, double z)
        {
            var sketch = SketchManager.ActiveSketch;
            var segment = Selected<SketchSegment>().FirstOrDefault();
            if (sketch == null || segment == null) return null;
            // The x, y and z position is ignored in this stub, whereas the application uses it to
            // place the dimension's text.
            var dimension = new DisplayDimension(sketch.Feature, segment);
            sketch.Feature.DisplayDimensions.Add(dimension);
            return dimension;
        }
    }
}
