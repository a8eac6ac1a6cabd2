// Stand-in for the CAD application's other part features (SolidWorks.Interop.sldworks):
// revolves, chamfers, fillets, shells, mirrors, patterns, ribs and axes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class FeatureManager
    {
        public Feature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool bothDirectionUpToSameEntity, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1, double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatScope, bool useAutoSelect) { throw StandIn.Todo("FeatureManager.FeatureRevolve2"); }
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
        public Feature FeatureLinearPattern3(int num1, double spacing1, int num2, double spacing2, bool flipDir1, bool flipDir2, string dName1, string dName2, bool geometryPattern, bool varySketch) { throw StandIn.Todo("FeatureManager.FeatureLinearPattern3"); }
        public Feature FeatureCircularPattern4(int number, double spacing, bool flipDirection, string dName, bool geometryPattern, bool equalSpacing, bool varySketch) { throw StandIn.Todo("FeatureManager.FeatureCircularPattern4"); }
        public Feature InsertMirrorFeature2(bool bodyMirror, bool geometryPattern, bool merge, bool knit, int scopeOptions) { throw StandIn.Todo("FeatureManager.InsertMirrorFeature2"); }
        public Feature InsertProtrusionBlend(bool closed, bool keepTangency, bool forceNonRational, double tessToleranceFactor, short startMatchingType, short endMatchingType, bool isThinBody, double thickness1, double thickness2, short thinType, bool merge, bool useFeatScope, bool useAutoSelect) { throw StandIn.Todo("FeatureManager.InsertProtrusionBlend"); }
        public void InsertRib(bool is2Sided, bool reverseThicknessDir, double thickness, int referenceEdgeIndex, bool reverseMaterialDir, bool isDrafted, bool draftOutward, double draftAngle, bool isNormToSketch, bool isThin) { throw StandIn.Todo("FeatureManager.InsertRib"); }
    }

    public partial class ModelDoc2
    {
        public bool InsertAxis2(bool autoSize) { throw StandIn.Todo("ModelDoc2.InsertAxis2"); }
        public void InsertFeatureShell(double thickness, bool outward) { throw StandIn.Todo("ModelDoc2.InsertFeatureShell"); }
    }
}
