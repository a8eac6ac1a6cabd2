// Stand-in for the CAD application's other part features (SolidWorks.Interop.sldworks):
// revolves, lofts, chamfers, fillets, shells, mirrors, patterns, ribs and axes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class FeatureManager
    {
        /// <summary>
        /// Turns the closed profiles of the sketch feature selected with mark 0 about the sketch
        /// line selected with mark 16, by the angle (the other way when reversed). A boss adds the
        /// solid, joined to the bodies it touches when merging; a cut adds the solid's faces,
        /// facing the other way, to each body it reaches. Null when nothing is made or reached.
        /// </summary>
        public Feature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool bothDirectionUpToSameEntity, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1, double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatScope, bool useAutoSelect)
        {
            var part = doc as PartDoc;
            var sketch = doc.Selected<Feature>(0).Select(item => item.Specific as Sketch).FirstOrDefault(item => item != null);
            var line = doc.Selected<SketchSegment>(16).FirstOrDefault(item => item.Kind == "line");
            var regions = sketch == null ? new List<ProfileRegion>() : sketch.Regions();
            if (part == null || line == null || regions.Count == 0 || dir1Angle <= 0) return null;
            var frame = line.Sketch.Frame;
            double[] start = frame.At(line.Data[0], line.Data[1], 0), end = frame.At(line.Data[2], line.Data[3], 0);
            var axis = new RefAxis(start, Geometry.Unit(Geometry.Subtract(end, start)));
            double sweep = reverseDir ? -dir1Angle : dir1Angle;
            if (!isCut)
            {
                foreach (var region in regions) AddBody(part, Revolve(region, sketch.Frame, axis, sweep, false), merge);
                return AddFeature("Revolve", "Revolution", sketch);
            }
            bool cut = false;
            foreach (var body in part.Bodies)
                foreach (var region in regions)
                {
                    var tool = Revolve(region, sketch.Frame, axis, sweep, true);
                    if (!Geometry.Overlap(body.Box, tool.Box)) continue;
                    body.Merge(tool);
                    cut = true;
                }
            return cut ? AddFeature("Cut-Revolve", "RevolutionCut", sketch) : null;
        }

        /// <summary>
        /// The solid a region sweeps turning about the axis: each profile segment off the axis
        /// turns into a face, each corner off the axis into a circular edge shared by the faces on
        /// either side, and a turn short of a full one ends in flat faces holding the profile. A
        /// tool's faces face the other way, as the walls of the cut it makes.
        /// </summary>
        private static Body2 Revolve(ProfileRegion region, Frame frame, RefAxis axis, double sweep, bool tool)
        {
            var body = new Body2();
            bool full = Math.Abs(sweep) >= 2 * Math.PI - 1e-9;
            var turned = axis.Turn(frame, sweep);
            var ends = new[] { new List<Loop2>(), new List<Loop2>() };
            foreach (var loop in region.Loops)
            {
                bool inward = loop.Hole != tool;
                var corners = loop.Corners.Select(p => frame.At(p[0], p[1], 0)).ToList();
                var starts = corners.Select(p => new Vertex(p)).ToList();
                var finishes = full ? starts : corners.Select(p => new Vertex(axis.Turn(p, sweep))).ToList();
                var rims = corners.Select((p, i) => axis.Radius(p) < 1e-9 ? null : new Edge { Curve = axis.Circle(p, sweep), Start = starts[i], End = finishes[i] }).ToList();
                var first = new List<Edge>();
                var last = new List<Edge>();
                for (int i = 0; i < loop.Pieces.Count; i++)
                {
                    int j = (i + 1) % loop.Pieces.Count;
                    var piece = loop.Pieces[i];
                    var a = full ? null : piece.EdgeAt(frame, 0, starts.ElementAtOrDefault(i), starts.ElementAtOrDefault(j));
                    var b = full ? null : piece.EdgeAt(turned, 0, finishes.ElementAtOrDefault(i), finishes.ElementAtOrDefault(j));
                    if (!full) { first.Add(a); last.Add(b); }
                    var face = Turned(piece, frame, axis, sweep, loop.Clockwise == inward, inward);
                    if (face == null) continue;
                    var edges = new[] { a, rims.ElementAtOrDefault(j), b, rims.ElementAtOrDefault(i) }.Where(edge => edge != null).ToList();
                    if (full) face.Loops.AddRange(edges.Select((edge, k) => new Loop2(k == 0, new[] { edge })));
                    else face.Loops.Add(new Loop2(true, edges));
                    body.Add(face);
                }
                ends[0].Add(new Loop2(!loop.Hole, first));
                ends[1].Add(new Loop2(!loop.Hole, last));
            }
            if (full) return body;
            // The material of each end lies on the side the turn goes from there.
            var far = region.Loops[0].Polygon.Select(p => frame.At(p[0], p[1], 0)).OrderByDescending(axis.Radius).First();
            var side = Geometry.Scale(Geometry.Unit(Geometry.Cross(axis.Direction, axis.Radial(far))), Math.Sign(sweep) * (tool ? -1 : 1));
            foreach (var end in new[] { Tuple.Create(Geometry.Scale(side, -1), ends[0]), Tuple.Create(axis.Spin(side, sweep), ends[1]) })
            {
                var face = new Face2 { Surface = new Surface("plane", new Frame(axis.Origin, axis.Direction, Geometry.Cross(end.Item1, axis.Direction), end.Item1).Save()), Area = region.Area };
                face.Loops.AddRange(end.Item2);
                body.Add(face);
            }
            return body;
        }

        /// <summary>
        /// The face a profile segment sweeps about the axis, or null for a segment on the axis: a
        /// line along the axis gives a cylinder, across it a plane, otherwise a cone; an arc a
        /// torus, or a sphere about a centre on the axis. Its area follows from the segment's
        /// points and their distance from the axis, its box from those points turned about it;
        /// <paramref name="right"/> says the material lies left of the segment, as for Sweep.
        /// </summary>
        private static Face2 Turned(LoopPiece piece, Frame frame, RefAxis axis, double sweep, bool right, bool inward)
        {
            var segment = piece.Segment;
            var data = segment.Data;
            var points = piece.Samples().Select(p => frame.At(p[0], p[1], 0)).ToList();
            if (points.All(p => axis.Radius(p) < 1e-9)) return null;
            double area = Math.Abs(sweep) * Enumerable.Range(1, points.Count - 1).Sum(i => Geometry.Length(Geometry.Subtract(points[i], points[i - 1])) * axis.Radius(Geometry.Scale(Geometry.Add(points[i], points[i - 1]), 0.5)));
            int m = points.Count / 2;
            var middle = points[m];
            var tangent = Geometry.Subtract(points[Math.Min(m + 1, points.Count - 1)], points[m - 1]);
            var outward = right ? Geometry.Cross(tangent, frame.Normal) : Geometry.Cross(frame.Normal, tangent);
            var box = points.ToList();
            Surface surface;
            if (segment.Kind == "arc" || segment.Kind == "circle")
            {
                var center = frame.At(data[0], data[1], 0);
                surface = axis.Radius(center) < 1e-9
                    ? new Surface("sphere", center.Concat(new[] { data[2] }).ToArray())
                    : new Surface("torus", axis.Foot(center).Concat(axis.Direction).Concat(new[] { axis.Radius(center), data[2] }).ToArray());
                // The arc's points furthest along each model axis, for either sign of the
                // distance from the turning axis: there the turned face reaches its box.
                var along = new[] { Geometry.Dot(axis.Direction, frame.X), Geometry.Dot(axis.Direction, frame.Y) };
                var radial = Geometry.Unit(axis.Radial(middle));
                var across = new[] { Geometry.Dot(radial, frame.X), Geometry.Dot(radial, frame.Y) };
                for (int k = 0; k < 3; k++)
                    foreach (int sign in new[] { -1, 1 })
                        foreach (int flip in new[] { -1, 1 })
                        {
                            double s = Math.Sqrt(Math.Max(0, 1 - axis.Direction[k] * axis.Direction[k])) * sign;
                            double angle = Math.Atan2(flip * (along[1] * axis.Direction[k] + across[1] * s), flip * (along[0] * axis.Direction[k] + across[0] * s));
                            double offset = segment.Kind == "circle" ? 0 : ((angle - data[3]) * Math.Sign(data[4]) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                            if (offset <= Math.Abs(segment.Kind == "circle" ? 0 : data[4])) box.Add(frame.At(data[0] + data[2] * Math.Cos(angle), data[1] + data[2] * Math.Sin(angle), 0));
                        }
            }
            else if (segment.Kind != "line") surface = new Surface("spline", new double[0]);
            else
            {
                double[] p0 = points[0], p1 = points[points.Count - 1];
                double h = Geometry.Dot(Geometry.Subtract(p1, p0), axis.Direction), r0 = axis.Radius(p0), r1 = axis.Radius(p1);
                if (Math.Abs(h) < 1e-9)
                {
                    var normal = Geometry.Scale(axis.Direction, Math.Sign(Geometry.Dot(outward, axis.Direction)));
                    var x = Geometry.Unit(axis.Radial(r0 > r1 ? p0 : p1));
                    surface = new Surface("plane", new Frame(axis.Foot(p0), x, Geometry.Cross(normal, x), normal).Save());
                }
                else if (Math.Abs(r1 - r0) < 1e-9) surface = new Surface("cylinder", axis.Foot(p0).Concat(axis.Direction).Concat(new[] { r0 }).ToArray());
                else surface = new Surface("cone", axis.Foot(p0).Concat(axis.Direction).Concat(new[] { r0, r1, h }).ToArray());
            }
            return new Face2
            {
                Surface = surface,
                Area = area,
                // A turned line is a hole's kind of wall when its material lies further from the axis.
                Sense = surface.IsPlane() || segment.Kind != "line" ? inward : Geometry.Dot(outward, axis.Radial(middle)) < 0,
                ExplicitBox = Geometry.BoxOf(box.SelectMany(p => axis.Radius(p) < 1e-12 ? new[] { p } : axis.Circle(p, sweep).Samples()))
            };
        }

        /// <summary>Chamfers the selected edges by the width: a flat face along a line, a conical one around a circle.</summary>
        public Feature InsertFeatureChamfer(int options, int chamferType, double width, double angle, double otherDist, double vertexChamDist1, double vertexChamDist2, double vertexChamDist3)
        {
            return TreatEdges(width, false) ? AddFeature("Chamfer", "Chamfer", null) : null;
        }

        /// <summary>Rounds the selected edges by the radius: a cylindrical face along a line, a toroidal one around a circle.</summary>
        public object FeatureFillet(int options, double r1, int ftyp, int overflowType, object radii, object setBackDistances, object pointRadiusArray)
        {
            return TreatEdges(r1, true) ? AddFeature("Fillet", "Fillet", null) : null;
        }

        /// <summary>
        /// Replaces each selected edge by a face of the given size between the two faces that
        /// meet there: each of them keeps a new edge set back by the size in place of the old one.
        /// </summary>
        private bool TreatEdges(double size, bool round)
        {
            var edges = doc.Selected<Edge>().ToList();
            if (!(doc is PartDoc) || edges.Count == 0 || size <= 0) return false;
            foreach (var edge in edges)
            {
                var body = edge.Body;
                var faces = body.Faces.Where(face => face.Loops.Any(loop => loop.Edges.Contains(edge))).ToList();
                if (faces.Count != 2) return false;
                var replacements = faces.Select(face => SetBack(edge, face, faces, size)).ToList();
                var face2 = new Face2 { Sense = false };
                if (edge.Curve.IsLine())
                {
                    double[] a = edge.Start.Point, b = edge.End.Point;
                    double length = Geometry.Length(Geometry.Subtract(b, a));
                    var across = Geometry.Subtract(replacements[1].Start.Point, replacements[0].Start.Point);
                    var direction = Geometry.Unit(Geometry.Subtract(b, a));
                    if (round)
                    {
                        // The round's axis lies the size away from both faces.
                        var axisPoint = Geometry.Add(replacements[0].Start.Point, Geometry.Subtract(replacements[1].Start.Point, a));
                        face2.Surface = new Surface("cylinder", axisPoint.Concat(direction).Concat(new[] { size }).ToArray());
                        face2.Area = size * Math.PI / 2 * length;
                    }
                    else
                    {
                        var normal = Geometry.Unit(Geometry.Cross(direction, across));
                        face2.Surface = new Surface("plane", new Frame(replacements[0].Start.Point, direction, Geometry.Cross(normal, direction), normal).Save());
                        face2.Area = Geometry.Length(across) * length;
                    }
                }
                else
                {
                    int cap = faces[0].Surface.IsPlane() ? 0 : 1;
                    double[] data = edge.Curve.Data, inner = replacements[cap].Curve.Data, outer = replacements[1 - cap].Curve.Data;
                    double radius = data[6], sweep = Math.Abs(data[14]), capRadius = inner[6];
                    double slant = Geometry.Length(Geometry.Subtract(inner.Take(3).ToArray(), outer.Take(3).ToArray()));
                    face2.Surface = round
                        ? new Surface("torus", outer.Take(6).Concat(new[] { capRadius, size }).ToArray())
                        : new Surface("cone", data.Take(7).Concat(new[] { capRadius, size }).ToArray());
                    face2.Area = round
                        ? size * Math.PI / 2 * sweep * (capRadius + Math.Sign(radius - capRadius) * 2 * size / Math.PI)
                        : sweep / 2 * (radius + capRadius) * Math.Sqrt((radius - capRadius) * (radius - capRadius) + slant * slant);
                }
                face2.Loops.Add(new Loop2(true, replacements));
                body.Edges.Remove(edge);
                body.Add(face2);
            }
            return true;
        }

        /// <summary>
        /// The edge moved the size into the face, away from the other face: along a line, towards
        /// the face's middle; around a circle, across the cap or along the wall.
        /// </summary>
        private static Edge SetBack(Edge edge, Face2 face, IList<Face2> faces, double size)
        {
            var points = face.AllEdges().Where(other => other != edge).SelectMany(other => other.Samples()).ToList();
            var middle = Enumerable.Range(0, 3).Select(i => points.Count == 0 ? 0 : points.Average(p => p[i])).ToArray();
            Edge moved;
            if (edge.Curve.IsLine())
            {
                double[] a = edge.Start.Point, b = edge.End.Point;
                var direction = Geometry.Unit(Geometry.Subtract(b, a));
                var toMiddle = Geometry.Subtract(middle, a);
                var offset = Geometry.Scale(Geometry.Unit(Geometry.Subtract(toMiddle, Geometry.Scale(direction, Geometry.Dot(toMiddle, direction)))), size);
                moved = Geometry.Line(new Vertex(Geometry.Add(a, offset)), new Vertex(Geometry.Add(b, offset)));
            }
            else
            {
                var data = edge.Curve.Data.ToArray();
                double[] center = data.Take(3).ToArray(), axis = data.Skip(3).Take(3).ToArray();
                if (face.Surface.IsPlane())
                {
                    // A cap gives way inwards around a boss and outwards around a hole.
                    var wall = faces.First(other => other != face);
                    data[6] += wall.Sense ? size : -size;
                }
                else
                {
                    var shift = Geometry.Scale(axis, Math.Sign(Geometry.Dot(Geometry.Subtract(middle, center), axis)) * size);
                    Array.Copy(Geometry.Add(center, shift), data, 3);
                }
                moved = new Edge { Curve = new Curve("circle", data) };
            }
            foreach (var loop in face.Loops)
            {
                int index = loop.Edges.IndexOf(edge);
                if (index >= 0) loop.Edges[index] = moved;
            }
            return moved;
        }
        /// <summary>
        /// Repeats the faces of the feature selected with mark 4 along the edges selected with
        /// marks 1 and 2 (their start to end, or the other way when flipped): a grid of the counts
        /// at the spacings, the seed being the first.
        /// </summary>
        public Feature FeatureLinearPattern3(int num1, double spacing1, int num2, double spacing2, bool flipDir1, bool flipDir2, string dName1, string dName2, bool geometryPattern, bool varySketch)
        {
            var first = Direction(doc.Selected<Edge>(1).FirstOrDefault(), flipDir1);
            var second = num2 > 1 ? Direction(doc.Selected<Edge>(2).FirstOrDefault(), flipDir2) : new double[3];
            if (first == null || second == null) return null;
            var places = from i in Enumerable.Range(0, Math.Max(1, num1))
                         from j in Enumerable.Range(0, Math.Max(1, num2))
                         where i + j > 0
                         select Geometry.Add(Geometry.Scale(first, i * spacing1), Geometry.Scale(second, j * spacing2));
            return Instances(doc.Selected<Feature>(4).FirstOrDefault(), places.Select(shift => new Placement(p => Geometry.Add(p, shift), d => d)), "LPattern", "LinearPattern");
        }

        private static double[] Direction(Edge edge, bool flip)
        {
            if (edge == null || !edge.Curve.IsLine()) return null;
            return Geometry.Scale(Geometry.Unit(Geometry.Subtract(edge.End.Point, edge.Start.Point)), flip ? -1 : 1);
        }

        /// <summary>
        /// Repeats the faces of the feature selected with mark 4 about the axis selected with mark
        /// 1: the spacing is the angle between copies, or with equal spacing the total angle they
        /// share (a full turn is split into as many steps as copies).
        /// </summary>
        public Feature FeatureCircularPattern4(int number, double spacing, bool flipDirection, string dName, bool geometryPattern, bool equalSpacing, bool varySketch)
        {
            var axis = doc.Selected<Feature>(1).Select(item => item.Specific as RefAxis).FirstOrDefault(item => item != null);
            if (axis == null || number < 2) return null;
            double step = !equalSpacing ? spacing : spacing / (spacing >= 2 * Math.PI - 1e-9 ? number : number - 1);
            if (flipDirection) step = -step;
            var places = Enumerable.Range(1, number - 1).Select(i => new Placement(p => axis.Turn(p, i * step), d => axis.Spin(d, i * step)));
            return Instances(doc.Selected<Feature>(4).FirstOrDefault(), places, "CirPattern", "CircularPattern");
        }

        /// <summary>Mirrors the faces of the feature selected with mark 1 across the plane selected with mark 2.</summary>
        public Feature InsertMirrorFeature2(bool bodyMirror, bool geometryPattern, bool merge, bool knit, int scopeOptions)
        {
            var plane = doc.Selected<Feature>(2).Select(item => item.Specific as RefPlane).FirstOrDefault(item => item != null);
            if (plane == null) return null;
            var frame = plane.Frame;
            var mirror = new Placement(p => Geometry.Subtract(p, Geometry.Scale(frame.Normal, 2 * frame.Height(p))), d => Geometry.Subtract(d, Geometry.Scale(frame.Normal, 2 * Geometry.Dot(d, frame.Normal))));
            return Instances(doc.Selected<Feature>(1).FirstOrDefault(), new[] { mirror }, "Mirror", "MirrorFeature");
        }

        /// <summary>
        /// Copies the faces a feature made to each placement: a cut's copies join the body they
        /// reach, any other's make a solid joined to the bodies it touches. Null when no copy lands.
        /// </summary>
        private Feature Instances(Feature source, IEnumerable<Placement> placements, string prefix, string typeName)
        {
            var part = doc as PartDoc;
            var faces = part == null || source == null ? new List<Face2>() : part.Bodies.SelectMany(body => body.Faces).Where(face => face.Owner == source).ToList();
            if (faces.Count == 0) return null;
            bool cut = source.TypeName.IndexOf("Cut", StringComparison.OrdinalIgnoreCase) >= 0, made = false;
            foreach (var placement in placements)
            {
                var copy = new Body2();
                foreach (var face in Copy(faces, placement, new Dictionary<Edge, Edge>())) copy.Add(face);
                var target = cut ? part.Bodies.FirstOrDefault(body => Geometry.Overlap(body.Box, copy.Box)) : null;
                if (cut && target == null) continue;
                if (target != null) target.Merge(copy);
                else AddBody(part, copy, true);
                made = true;
            }
            return made ? AddFeature(prefix, typeName, null) : null;
        }

        /// <summary>
        /// Copies of the faces with their edges and vertices moved by the placement; edges shared
        /// by the faces stay shared, and <paramref name="edges"/> tells each edge's copy.
        /// </summary>
        internal static List<Face2> Copy(IEnumerable<Face2> faces, Placement placement, Dictionary<Edge, Edge> edges)
        {
            var vertices = new Dictionary<Vertex, Vertex>();
            Func<Vertex, Vertex> vertex = item => item == null ? null : vertices.ContainsKey(item) ? vertices[item] : vertices[item] = new Vertex(placement.Point(item.Point));
            Func<Edge, Edge> edge = item => edges.ContainsKey(item) ? edges[item] : edges[item] = new Edge { Curve = new Curve(item.Curve.Kind, placement.Map(item.Curve.Kind, item.Curve.Data)), Start = vertex(item.Start), End = vertex(item.End) };
            return faces.Select(face =>
            {
                var box = face.ExplicitBox;
                var copy = new Face2
                {
                    Surface = new Surface(face.Surface.Kind, placement.Map(face.Surface.Kind, face.Surface.Data)),
                    Area = face.Area,
                    Sense = face.Sense,
                    ExplicitBox = box == null ? null : Geometry.BoxOf(Enumerable.Range(0, 8).Select(i => placement.Point(new[] { box[(i & 1) * 3], box[((i >> 1) & 1) * 3 + 1], box[((i >> 2) & 1) * 3 + 2] })))
                };
                copy.Loops.AddRange(face.Loops.Select(loop => new Loop2(loop.Outer, loop.Edges.Select(edge))));
                return copy;
            }).ToList();
        }

        /// <summary>
        /// Lofts between the closed profiles of the two sketch features selected with mark 1, on
        /// parallel planes: ruled faces join their outer loops segment to segment (point to point
        /// by length along them, when their segment counts differ), and each section caps its
        /// end. With merge the solid joins the bodies it touches. Null when it cannot be made.
        /// </summary>
        public Feature InsertProtrusionBlend(bool closed, bool keepTangency, bool forceNonRational, double tessToleranceFactor, short startMatchingType, short endMatchingType, bool isThinBody, double thickness1, double thickness2, short thinType, bool merge, bool useFeatScope, bool useAutoSelect)
        {
            var part = doc as PartDoc;
            var sketches = doc.Selected<Feature>(1).Select(item => item.Specific as Sketch).Where(item => item != null).ToList();
            if (part == null || sketches.Count != 2) return null;
            var loops = sketches.Select(sketch => sketch.Regions().Select(region => region.Loops[0]).FirstOrDefault()).ToList();
            Frame a = sketches[0].Frame, b = sketches[1].Frame;
            if (loops.Contains(null) || Geometry.Length(Geometry.Cross(a.Normal, b.Normal)) > 1e-9 || Math.Abs(a.Height(b.Origin)) < 1e-9) return null;
            // Both sections are walked the same way round, seen along the first one's normal.
            bool reverse = (loops[0].Clockwise == loops[1].Clockwise) != Geometry.Dot(a.Normal, b.Normal) > 0;
            var lower = loops[0].Pieces;
            var upper = reverse ? loops[1].Pieces.AsEnumerable().Reverse().Select(piece => new LoopPiece(piece.Segment, !piece.Reversed)).ToList() : loops[1].Pieces;
            if (lower.Count != upper.Count)
            {
                var polygons = new[] { loops[0].Polygon, reverse ? loops[1].Polygon.AsEnumerable().Reverse().ToList() : loops[1].Polygon };
                var stations = polygons.SelectMany(Stations).OrderBy(t => t).ToList();
                stations = stations.Where((t, i) => i == 0 || t - stations[i - 1] > 1e-9).ToList();
                lower = Polygon(stations.Select(t => At(polygons[0], t)).ToList()).Loops[0].Pieces;
                upper = Polygon(stations.Select(t => At(polygons[1], t)).ToList()).Loops[0].Pieces;
            }
            var body = new Body2();
            var sections = new[] { Tuple.Create(lower, a, b, loops[0].Area), Tuple.Create(upper, b, a, loops[1].Area) }.Select(section =>
            {
                var corners = section.Item1.Where(piece => piece.Start != null).Select(piece => new Vertex(section.Item2.At(piece.Start[0], piece.Start[1], 0))).ToList();
                var edges = section.Item1.Select((piece, i) => piece.EdgeAt(section.Item2, 0, corners.ElementAtOrDefault(i), corners.ElementAtOrDefault((i + 1) % section.Item1.Count))).ToList();
                // A cap's frame faces away from the other section.
                var frame = section.Item2.Height(section.Item3.Origin) > 0 ? new Frame(section.Item2.Origin, section.Item2.X, Geometry.Scale(section.Item2.Y, -1), Geometry.Scale(section.Item2.Normal, -1)) : section.Item2;
                var cap = new Face2 { Surface = new Surface("plane", frame.Save()), Area = section.Item4 };
                cap.Loops.Add(new Loop2(true, edges));
                body.Add(cap);
                return Tuple.Create(corners, edges);
            }).ToList();
            var middle = Enumerable.Range(0, 3).Select(k => body.Faces.SelectMany(face => face.AllEdges()).SelectMany(edge => edge.Samples()).Average(p => p[k])).ToArray();
            var risers = sections[0].Item1.Select((vertex, i) => Geometry.Line(vertex, sections[1].Item1[i])).ToList();
            for (int i = 0; i < lower.Count; i++)
            {
                var face = Ruled(lower[i], a, upper[i], b, middle);
                if (risers.Count == 0) { face.Loops.Add(new Loop2(true, new[] { sections[0].Item2[i] })); face.Loops.Add(new Loop2(false, new[] { sections[1].Item2[i] })); }
                else face.Loops.Add(new Loop2(true, new[] { sections[0].Item2[i], risers[(i + 1) % risers.Count], sections[1].Item2[i], risers[i] }));
                body.Add(face);
            }
            AddBody(part, body, merge);
            var feature = AddFeature("Loft", "Loft", sketches[0]);
            feature.Absorb(sketches[1].Feature);
            return feature;
        }

        /// <summary>Where each corner of a closed polygon lies along it, as a share of its length.</summary>
        private static IEnumerable<double> Stations(List<double[]> polygon)
        {
            var lengths = new List<double> { 0 };
            for (int i = 1; i < polygon.Count; i++) lengths.Add(lengths[i - 1] + Distance(polygon[i - 1], polygon[i]));
            return lengths.Take(lengths.Count - 1).Select(length => length / lengths.Last());
        }

        /// <summary>The point a share of the length along a closed polygon.</summary>
        private static double[] At(List<double[]> polygon, double share)
        {
            double total = Enumerable.Range(1, polygon.Count - 1).Sum(i => Distance(polygon[i - 1], polygon[i])), walked = 0;
            for (int i = 1; i < polygon.Count; i++)
            {
                double step = Distance(polygon[i - 1], polygon[i]);
                if (walked + step >= share * total - 1e-12 && step > 0)
                {
                    double f = Math.Min(1, Math.Max(0, (share * total - walked) / step));
                    return new[] { polygon[i - 1][0] + f * (polygon[i][0] - polygon[i - 1][0]), polygon[i - 1][1] + f * (polygon[i][1] - polygon[i - 1][1]) };
                }
                walked += step;
            }
            return polygon[0];
        }

        private static double Distance(double[] a, double[] b) { return Math.Sqrt(Enumerable.Range(0, a.Length).Sum(k => (a[k] - b[k]) * (a[k] - b[k]))); }

        /// <summary>The region inside a closed polygon of sketch points, or null when it has none.</summary>
        private static ProfileRegion Polygon(IList<double[]> points)
        {
            var lines = points.Select((p, i) => (SketchSegment)new SketchLine(p[0], p[1], points[(i + 1) % points.Count][0], points[(i + 1) % points.Count][1])).ToList();
            var loops = ProfileLoop.Chain(lines.Where(line => line.Length > 1e-9).ToList());
            return loops.Count == 0 ? null : new ProfileRegion(new List<ProfileLoop> { loops[0] });
        }

        /// <summary>
        /// The ruled face between a segment of one section and its partner on the other: flat
        /// when they lie in one plane, its frame facing away from the loft's middle; its area from
        /// the strip of triangles between points spread evenly along both.
        /// </summary>
        private static Face2 Ruled(LoopPiece lower, Frame a, LoopPiece upper, Frame b, double[] middle)
        {
            var bottom = lower.Samples().Select(p => a.At(p[0], p[1], 0)).ToList();
            var top = upper.Samples().Select(p => b.At(p[0], p[1], 0)).ToList();
            int n = Math.Max(bottom.Count, top.Count);
            Func<List<double[]>, int, double[]> at = (points, i) =>
            {
                double position = (double)i * (points.Count - 1) / (n - 1);
                int k = Math.Min((int)position, points.Count - 2);
                return Geometry.Add(points[k], Geometry.Scale(Geometry.Subtract(points[k + 1], points[k]), position - k));
            };
            double area = 0;
            var normal = new double[3];
            for (int i = 0; i + 1 < n; i++)
            {
                double[] p = at(bottom, i), q = at(bottom, i + 1), r = at(top, i + 1), s = at(top, i);
                var cross = Geometry.Add(Geometry.Cross(Geometry.Subtract(q, p), Geometry.Subtract(r, p)), Geometry.Cross(Geometry.Subtract(r, p), Geometry.Subtract(s, p)));
                area += (Geometry.Length(Geometry.Cross(Geometry.Subtract(q, p), Geometry.Subtract(r, p))) + Geometry.Length(Geometry.Cross(Geometry.Subtract(r, p), Geometry.Subtract(s, p)))) / 2;
                normal = Geometry.Add(normal, cross);
            }
            var face = new Face2 { Area = area, Surface = new Surface("spline", new double[0]) };
            var all = bottom.Concat(top).ToList();
            if (Geometry.Length(normal) < 1e-15) return face;
            normal = Geometry.Unit(normal);
            if (all.Any(p => Math.Abs(Geometry.Dot(Geometry.Subtract(p, all[0]), normal)) > 1e-9)) return face;
            var center = Enumerable.Range(0, 3).Select(k => all.Average(p => p[k])).ToArray();
            if (Geometry.Dot(normal, Geometry.Subtract(center, middle)) < 0) normal = Geometry.Scale(normal, -1);
            var x = Geometry.Subtract(all.Last(), all[0]);
            x = Geometry.Unit(Geometry.Subtract(x, Geometry.Scale(normal, Geometry.Dot(x, normal))));
            face.Surface = new Surface("plane", new Frame(all[0], x, Geometry.Cross(normal, x), normal).Save());
            return face;
        }

        /// <summary>
        /// A rib from the selected sketch, joined to the bodies: its open chain of segments,
        /// carried along the sketch plane square to the chain (towards the middle of the part's
        /// box, or away when reversed) until it leaves that box; or its closed profiles as they
        /// are. Either is thickened across the sketch plane, about it when two-sided.
        /// </summary>
        public void InsertRib(bool is2Sided, bool reverseThicknessDir, double thickness, int referenceEdgeIndex, bool reverseMaterialDir, bool isDrafted, bool draftOutward, double draftAngle, bool isNormToSketch, bool isThin)
        {
            var part = doc as PartDoc;
            var sketch = SelectedSketch();
            if (part == null || sketch == null || part.Bodies.Count == 0 || thickness <= 0) return;
            var frame = sketch.Frame;
            var regions = sketch.Regions();
            if (regions.Count == 0)
            {
                var chain = new List<double[]>();
                foreach (var point in sketch.Segments.Where(item => !item.Construction).SelectMany(item => item.Samples()))
                    if (chain.Count == 0 || Distance(chain.Last(), point) > 1e-9) chain.Add(point);
                if (chain.Count < 2) return;
                var partBox = (double[])part.GetPartBox(true);
                var box = Geometry.BoxOf(Enumerable.Range(0, 8).Select(i =>
                {
                    var corner = Geometry.Subtract(new[] { partBox[(i & 1) * 3], partBox[((i >> 1) & 1) * 3 + 1], partBox[((i >> 2) & 1) * 3 + 2] }, frame.Origin);
                    return new[] { Geometry.Dot(corner, frame.X), Geometry.Dot(corner, frame.Y), 0 };
                }));
                double[] first = chain[0], last = chain.Last();
                var material = new[] { first[1] - last[1], last[0] - first[0] };
                double length = Math.Sqrt(material[0] * material[0] + material[1] * material[1]);
                var toMiddle = new[] { (box[0] + box[3]) / 2 - (first[0] + last[0]) / 2, (box[1] + box[4]) / 2 - (first[1] + last[1]) / 2 };
                double sign = (material[0] * toMiddle[0] + material[1] * toMiddle[1] < 0 ? -1 : 1) * (reverseMaterialDir ? -1 : 1) / length;
                material = new[] { material[0] * sign, material[1] * sign };
                Func<double[], double[]> reach = p =>
                {
                    double travel = Enumerable.Range(0, 2).Where(k => Math.Abs(material[k]) > 1e-12).Select(k => ((material[k] > 0 ? box[k + 3] : box[k]) - p[k]) / material[k]).DefaultIfEmpty(0).Min();
                    return new[] { p[0] + material[0] * Math.Max(0, travel), p[1] + material[1] * Math.Max(0, travel) };
                };
                var region = Polygon(chain.Concat(new[] { reach(last), reach(first) }).ToList());
                if (region == null || region.Area < 1e-12) return;
                regions.Add(region);
            }
            double[] span = is2Sided ? new[] { -thickness / 2, thickness / 2 } : reverseThicknessDir ? new[] { -thickness, 0.0 } : new[] { 0.0, thickness };
            foreach (var region in regions) AddBody(part, Geometry.Sweep(region, frame, span[0], span[1], false, height => true), true);
            AddFeature("Rib", "Rib", sketch);
        }

        /// <summary>Marks the part's faces that no feature has claimed yet as made by this one.</summary>
        internal void Claim(Feature feature)
        {
            var part = doc as PartDoc;
            if (part == null) return;
            foreach (var face in part.Bodies.SelectMany(body => body.Faces).Where(face => face.Owner == null)) face.Owner = feature;
        }
    }

    public partial class ModelDoc2
    {
        /// <summary>A reference axis where the two selected planes meet.</summary>
        public bool InsertAxis2(bool autoSize)
        {
            var planes = Selected<Feature>().Select(item => item.Specific as RefPlane).Where(item => item != null).Select(item => item.Frame).ToList();
            if (planes.Count != 2) return false;
            double[] n1 = planes[0].Normal, n2 = planes[1].Normal, direction = Geometry.Cross(n1, n2);
            double d1 = Geometry.Dot(n1, planes[0].Origin), d2 = Geometry.Dot(n2, planes[1].Origin), c = Geometry.Dot(n1, n2), det = Geometry.Dot(direction, direction);
            if (det < 1e-12) return false;
            var point = Geometry.Add(Geometry.Scale(n1, (d1 - d2 * c) / det), Geometry.Scale(n2, (d2 - d1 * c) / det));
            AddFeature(NextName("Axis"), "RefAxis", new RefAxis(point, Geometry.Unit(direction)));
            ClearSelection2(true);
            return true;
        }

        /// <summary>
        /// Hollows the body of the face selected with mark 1 and leaves that face open: each other
        /// face gets a twin the thickness inside it (outside, when outward, and the old faces then
        /// bound the hollow), and the open face keeps a rim the thickness wide.
        /// </summary>
        public void InsertFeatureShell(double thickness, bool outward)
        {
            var open = Selected<Face2>(1).FirstOrDefault();
            var body = open == null ? null : open.Body;
            if (!(this is PartDoc) || body == null || thickness <= 0) return;
            var outer = open.Loops.Where(loop => loop.Outer).SelectMany(loop => loop.Edges).ToList();
            var rim = new List<Edge>();
            var box = body.Box;
            var middle = Enumerable.Range(0, 3).Select(k => (box[k] + box[k + 3]) / 2).ToArray();
            foreach (var face in body.Faces.Where(face => face != open).ToList())
            {
                var edges = new Dictionary<Edge, Edge>();
                var twin = Offset(face, outward ? thickness : -thickness, middle, edges);
                Flip(outward ? face : twin);
                rim.AddRange(outer.Where(edges.ContainsKey).Select(edge => edges[edge]));
                body.Add(twin);
            }
            body.Faces.Remove(open);
            var ring = new Face2 { Surface = open.Surface, Area = outer.Sum(edge => edge.Samples().Zip(edge.Samples().Skip(1), Geometry.Subtract).Sum(Geometry.Length)) * thickness };
            ring.Loops.Add(new Loop2(true, outward ? rim : outer));
            ring.Loops.Add(new Loop2(false, outward ? outer : rim));
            body.Add(ring);
            FeatureManager.AddFeature("Shell", "Shell", null);
        }

        /// <summary>
        /// A copy of the face moved the distance out of the material: a plane along its normal, a
        /// face about an axis or centre away from it (towards it for a hole's kind of wall), any
        /// other away from the middle given.
        /// </summary>
        private static Face2 Offset(Face2 face, double distance, double[] middle, Dictionary<Edge, Edge> edges)
        {
            var surface = face.Surface;
            var data = surface.Data;
            double outward = face.Sense ? -distance : distance;
            Func<double[], double[]> away = null;
            if (surface.IsPlane()) away = p => surface.Frame.Normal;
            else if (surface.Kind == "sphere") away = p => Geometry.Subtract(p, data.Take(3).ToArray());
            else if (data.Length >= 7) away = p => new RefAxis(data.Take(3).ToArray(), Geometry.Unit(data.Skip(3).Take(3).ToArray())).Radial(p);
            Func<double[], double[]> move = p =>
            {
                var direction = away == null ? Geometry.Subtract(p, middle) : away(p);
                double length = Geometry.Length(direction);
                return length < 1e-12 ? p : Geometry.Add(p, Geometry.Scale(direction, (surface.IsPlane() ? distance : outward) / length));
            };
            var twin = FeatureManager.Copy(new[] { face }, new Placement(move, d => d), edges)[0];
            int[] radii = surface.Kind == "cylinder" ? new[] { 6 } : surface.Kind == "cone" ? new[] { 6, 7 } : surface.Kind == "torus" ? new[] { 7 } : surface.Kind == "sphere" ? new[] { 3 } : new int[0];
            foreach (int index in radii) twin.Surface.Data[index] += outward;
            return twin;
        }

        /// <summary>Turns a face to face the other way: a plane's frame over, another's sense.</summary>
        private static void Flip(Face2 face)
        {
            var frame = face.Surface.Frame;
            if (frame == null) face.Sense = !face.Sense;
            else face.Surface = new Surface("plane", new Frame(frame.Origin, frame.X, Geometry.Scale(frame.Y, -1), Geometry.Scale(frame.Normal, -1)).Save());
        }
    }

    public partial class Face2
    {
        /// <summary>The feature that made the face.</summary>
        internal Feature Owner;
    }

    /// <summary>A change of place: how it moves points and how it turns directions.</summary>
    internal sealed class Placement
    {
        public Placement(Func<double[], double[]> point, Func<double[], double[]> direction) { Point = point; Direction = direction; }
        public Func<double[], double[]> Point { get; private set; }
        public Func<double[], double[]> Direction { get; private set; }

        /// <summary>
        /// A curve's or surface's data moved: the points of a line or spline; otherwise the first
        /// triple is a point and the next a direction (a plane's three directions, a circle's axis
        /// and the u and v after its radius), the rest sizes. A circle's radius is measured anew.
        /// </summary>
        public double[] Map(string kind, double[] data)
        {
            var result = data.ToArray();
            bool points = kind == "line" || kind == "spline";
            int triples = points ? data.Length / 3 : kind == "plane" || kind == "circle" ? 4 : kind == "sphere" ? 1 : Math.Min(2, data.Length / 3);
            for (int i = 0; i < triples; i++)
            {
                int at = kind == "circle" && i >= 2 ? 7 + (i - 2) * 3 : i * 3;
                Array.Copy((points || i == 0 ? Point : Direction)(data.Skip(at).Take(3).ToArray()), 0, result, at, 3);
            }
            if (kind == "circle") result[6] = Geometry.Length(Geometry.Subtract(Point(Geometry.Add(data.Take(3).ToArray(), Geometry.Scale(data.Skip(7).Take(3).ToArray(), data[6]))), result.Take(3).ToArray()));
            return result;
        }
    }

    /// <summary>The specific data of a reference axis, and a turning axis: a point on it and its direction, in model space.</summary>
    internal sealed class RefAxis
    {
        public RefAxis(double[] origin, double[] direction) { Origin = origin; Direction = direction; }
        public double[] Origin { get; private set; }
        public double[] Direction { get; private set; }

        /// <summary>A direction turned by the angle about the axis, right-handed.</summary>
        public double[] Spin(double[] d, double angle)
        {
            return Geometry.Add(Geometry.Add(Geometry.Scale(d, Math.Cos(angle)), Geometry.Scale(Geometry.Cross(Direction, d), Math.Sin(angle))), Geometry.Scale(Direction, Geometry.Dot(Direction, d) * (1 - Math.Cos(angle))));
        }
        public double[] Turn(double[] p, double angle) { return Geometry.Add(Origin, Spin(Geometry.Subtract(p, Origin), angle)); }
        public Frame Turn(Frame frame, double angle) { return new Frame(Turn(frame.Origin, angle), Spin(frame.X, angle), Spin(frame.Y, angle), Spin(frame.Normal, angle)); }
        /// <summary>The point of the axis nearest to p.</summary>
        public double[] Foot(double[] p) { return Geometry.Add(Origin, Geometry.Scale(Direction, Geometry.Dot(Geometry.Subtract(p, Origin), Direction))); }
        public double[] Radial(double[] p) { return Geometry.Subtract(p, Foot(p)); }
        public double Radius(double[] p) { return Geometry.Length(Radial(p)); }
        /// <summary>The circle, or arc, that p describes turning by the sweep.</summary>
        public Curve Circle(double[] p, double sweep)
        {
            var u = Geometry.Unit(Radial(p));
            return Curve.Circle(Foot(p), Direction, Radius(p), u, Geometry.Cross(Direction, u), 0, sweep);
        }
    }
}
