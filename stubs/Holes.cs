// Stand-in for the CAD application's thread features and 3D sketches
// (SolidWorks.Interop.sldworks). It cuts no helical thread: it knows no feature definition, so
// CreateDefinition returns null for every type (and CreateFeature makes nothing from one), which
// the callers take as "no real thread here" and fall back to a cosmetic thread. A cosmetic
// thread is what it is in a drawing: a feature that records the thread on the selected circular
// edge and leaves the body as it is. A 3D sketch holds lines in model space (segment kind
// "line3d": both ends in x, y and z). A cut that crosses the wall of an earlier hole splits it
// (HoleWalls), as a slot across a hole does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class FeatureManager
    {
        /// <summary>Null: the stand-in has no feature definitions to fill in.</summary>
        public object CreateDefinition(int type) { return null; }

        /// <summary>Null: no definition the stand-in made can be turned into a feature.</summary>
        public Feature CreateFeature(object definition) { return null; }

        /// <summary>
        /// Records a cosmetic thread on the selected circular edge of a part; null when none is
        /// selected or the diameter or blind length is not positive.
        /// </summary>
        public Feature InsertCosmeticThread3(int standard, string standardType, string size, double diameter, int endCondition, double length, string threadCallout)
        {
            var edge = doc.Selected<Edge>().FirstOrDefault(item => item.Curve.IsCircle());
            if (!(doc is PartDoc) || edge == null || diameter <= 0 || (endCondition == 0 && length <= 0)) return null;
            return AddFeature("Cosmetic Thread", "CosmeticThread", null);
        }
    }

    public partial class SketchManager
    {
        /// <summary>Opens a 3D sketch (model coordinates), or closes the active sketch.</summary>
        public void Insert3DSketch(bool updateEditRebuild)
        {
            if (ActiveSketch != null) { InsertSketch(updateEditRebuild); return; }
            var sketch = new Sketch(Frame.Front);
            sketch.Feature = doc.AddFeature(doc.NextName("3DSketch"), Sketch.SpaceType, sketch);
            doc.ClearSelection2(true);
            ActiveSketch = sketch;
        }
    }

    public partial class Sketch
    {
        internal const string SpaceType = "3DProfileFeature";
        /// <summary>True for a 3D sketch, whose lines keep their z.</summary>
        internal bool Space { get { return Feature != null && Feature.TypeName == SpaceType; } }
    }

    /// <summary>
    /// The walls of earlier holes that a cut crosses over their whole height: a wall the cut's
    /// region covers in part keeps only its arcs outside the region, each a face of its own (a
    /// split cylinder, bounded by two arcs and two lines); a wall it covers wholly goes. The rims
    /// change the same way in the loops of the faces around the hole.
    /// </summary>
    internal static class HoleWalls
    {
        private const int Samples = 720;

        public static void Split(Body2 body, Frame frame, ProfileRegion region, double low, double high)
        {
            foreach (var face in body.Faces.Where(item => item.Sense && item.Surface.IsCylinder()).ToList())
            {
                var rims = face.AllEdges().ToList();
                if (rims.Count != 2 || !rims.All(edge => edge.Curve.IsCircle() && Math.Abs(Math.Abs(edge.Curve.Data[14]) - 2 * Math.PI) < 1e-9)) continue;
                if (Math.Abs(Math.Abs(Geometry.Dot(face.Surface.Data.Skip(3).Take(3).ToArray(), frame.Normal)) - 1) > 1e-9) continue;
                var heights = rims.Select(edge => frame.Height(edge.Curve.Data.Take(3).ToArray())).ToList();
                if (heights.Min() < low - 1e-7 || heights.Max() > high + 1e-7) continue;
                Func<double, bool> inside = angle => Inside(region, frame, Point(rims[0], angle));
                var flags = Enumerable.Range(0, Samples).Select(i => inside(2 * Math.PI * i / Samples)).ToList();
                if (!flags.Contains(true)) continue;
                var arcs = rims.Select(rim => new List<Edge>()).ToList();
                int first = flags.IndexOf(true);
                for (int i = 0; i < Samples; i++)
                {
                    // An arc outside the region starts after an inside sample and ends before the next one.
                    int index = (first + i) % Samples;
                    if (flags[index] || !flags[(index + Samples - 1) % Samples]) continue;
                    int count = Enumerable.Range(0, Samples).TakeWhile(k => !flags[(index + k) % Samples]).Count();
                    double step = 2 * Math.PI / Samples, start = Crossing(inside, (index - 1) * step, index * step), end = Crossing(inside, (index + count) * step, (index + count - 1) * step);
                    var ends = rims.Select(rim => new[] { new Vertex(Point(rim, start)), new Vertex(Point(rim, end)) }).ToList();
                    var pieces = rims.Select((rim, k) => new Edge { Curve = Curve.Circle(rim.Curve.Data.Take(3).ToArray(), rim.Curve.Data.Skip(3).Take(3).ToArray(), rim.Curve.Data[6], rim.Curve.Data.Skip(7).Take(3).ToArray(), rim.Curve.Data.Skip(10).Take(3).ToArray(), start, end - start), Start = ends[k][0], End = ends[k][1] }).ToList();
                    for (int k = 0; k < 2; k++) arcs[k].Add(pieces[k]);
                    var wall = new Face2 { Surface = face.Surface, Sense = true, Area = rims[0].Curve.Data[6] * (end - start) * Math.Abs(heights[1] - heights[0]) };
                    wall.Loops.Add(new Loop2(true, new[] { pieces[0], Geometry.Line(ends[0][1], ends[1][1]), pieces[1], Geometry.Line(ends[0][0], ends[1][0]) }));
                    body.Add(wall);
                }
                body.Faces.Remove(face);
                for (int k = 0; k < 2; k++)
                {
                    body.Edges.Remove(rims[k]);
                    foreach (var loop in body.Faces.SelectMany(item => item.Loops).Where(loop => loop.Edges.Contains(rims[k])))
                    {
                        int index = loop.Edges.IndexOf(rims[k]);
                        loop.Edges.RemoveAt(index);
                        loop.Edges.InsertRange(index, arcs[k]);
                    }
                    foreach (var item in body.Faces) item.Loops.RemoveAll(loop => loop.Edges.Count == 0);
                }
            }
        }

        /// <summary>The point of a full circle edge at an angle from its u direction.</summary>
        private static double[] Point(Edge rim, double angle)
        {
            var data = rim.Curve.Data;
            var u = data.Skip(7).Take(3).ToArray();
            var v = data.Skip(10).Take(3).ToArray();
            return Geometry.Add(data.Take(3).ToArray(), Geometry.Add(Geometry.Scale(u, data[6] * Math.Cos(angle)), Geometry.Scale(v, data[6] * Math.Sin(angle))));
        }

        /// <summary>True where the point, seen in the sketch plane, lies in the region: inside its outer loop and none of its holes.</summary>
        private static bool Inside(ProfileRegion region, Frame frame, double[] point)
        {
            var local = Geometry.Subtract(point, frame.Origin);
            double x = Geometry.Dot(local, frame.X), y = Geometry.Dot(local, frame.Y);
            return region.Loops.Count(loop => loop.Contains(x, y)) % 2 == 1;
        }

        /// <summary>The angle between an inside and an outside one where the region's boundary crosses, by bisection.</summary>
        private static double Crossing(Func<double, bool> inside, double insideAngle, double outsideAngle)
        {
            for (int i = 0; i < 40; i++)
            {
                double middle = (insideAngle + outsideAngle) / 2;
                if (inside(middle)) insideAngle = middle; else outsideAngle = middle;
            }
            return outsideAngle;
        }
    }
}
