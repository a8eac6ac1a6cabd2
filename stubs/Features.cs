// Stand-in for the CAD application's feature manager (SolidWorks.Interop.sldworks): reference
// planes, and extruded bosses and cuts that build and change the part's bodies from the selected
// sketch's closed profiles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public interface IFeatureManager
    {
        Feature FeatureExtrusion3(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset);
        Feature FeatureCut4(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool normalCut, bool useFeatScope, bool useAutoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, int t0, double startOffset, bool flipStartOffset, bool optimizeGeometry);
        Feature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool bothDirectionUpToSameEntity, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1, double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatScope, bool useAutoSelect);
        Feature InsertFeatureChamfer(int options, int chamferType, double width, double angle, double otherDist, double vertexChamDist1, double vertexChamDist2, double vertexChamDist3);
        object InsertRefPlane(int firstConstraint, double firstConstraintValue, int secondConstraint, double secondConstraintValue, int thirdConstraint, double thirdConstraintValue);
    }

    public partial class FeatureManager : IFeatureManager
    {
        private readonly ModelDoc2 doc;
        internal FeatureManager(ModelDoc2 doc) { this.doc = doc; }

        /// <summary>The sketch of the selected segment or sketch feature; null when none is selected.</summary>
        internal Sketch SelectedSketch()
        {
            var segment = doc.Selected<SketchSegment>().FirstOrDefault();
            if (segment != null) return segment.Sketch;
            return doc.Selected<Feature>().Select(item => item.Specific as Sketch).FirstOrDefault(item => item != null);
        }

        /// <summary>Adds a feature that consumes the sketch, which moves under it.</summary>
        internal Feature AddFeature(string prefix, string typeName, Sketch sketch)
        {
            var feature = doc.AddFeature(doc.NextName(prefix), typeName, null);
            if (sketch != null) feature.Absorb(sketch.Feature);
            Claim(feature);
            doc.ClearSelection2(true);
            return feature;
        }

        /// <summary>Heights along the sketch normal where the extrusion starts and ends; through-all runs on through every body.</summary>
        private static double[] Span(bool alongNormal, int endCondition, double depth, int startCondition, double startOffset, bool flipStartOffset)
        {
            double start = startCondition == 3 ? (flipStartOffset ? -startOffset : startOffset) : 0;
            if (endCondition == 6) return new[] { start - depth / 2, start + depth / 2 };
            if (endCondition == 1) depth = 1e6;
            return alongNormal ? new[] { start, start + depth } : new[] { start - depth, start };
        }

        /// <summary>
        /// Extrudes the selected sketch's closed profiles into bodies, along the sketch normal
        /// unless dir reverses it; with merge, each new body joins the bodies it touches.
        /// </summary>
        public Feature FeatureExtrusion3(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset)
        {
            var part = doc as PartDoc;
            var sketch = SelectedSketch();
            var regions = sketch == null ? null : sketch.Regions();
            if (part == null || regions == null || regions.Count == 0 || d1 <= 0) return null;
            var span = Span(!dir, t1, d1, t0, startOffset, flipStartOffset);
            foreach (var region in regions) AddBody(part, Geometry.Sweep(region, sketch.Frame, span[0], span[1], false, height => true), merge);
            return AddFeature("Extrude", "Extrusion", sketch);
        }

        internal static void AddBody(PartDoc part, Body2 body, bool merge)
        {
            var touching = merge ? part.Bodies.Where(other => Geometry.Overlap(other.Box, body.Box)).ToList() : new List<Body2>();
            var target = touching.FirstOrDefault() ?? body;
            if (target != body) target.Merge(body);
            foreach (var other in touching.Skip(1)) { target.Merge(other); part.Bodies.Remove(other); }
            if (!part.Bodies.Contains(target)) part.Bodies.Add(target);
            target.Doc = part;
        }

        /// <summary>
        /// Cuts the selected sketch's closed profiles out of the bodies they reach, against the
        /// sketch normal (into what lies behind the sketch) unless dir reverses it: the walls of
        /// the cut join each body, its floor where it ends inside, and the openings where it
        /// passes through a planar face become inner loops of that face. Null when it reaches none.
        /// </summary>
        public Feature FeatureCut4(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool normalCut, bool useFeatScope, bool useAutoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, int t0, double startOffset, bool flipStartOffset, bool optimizeGeometry)
        {
            var part = doc as PartDoc;
            var sketch = SelectedSketch();
            var regions = sketch == null ? null : sketch.Regions();
            if (part == null || regions == null || regions.Count == 0 || (t1 != 1 && d1 <= 0)) return null;
            return CutBodies(part, sketch, regions, Span(dir, t1, d1, t0, startOffset, flipStartOffset)) ? AddFeature("Cut", "Cut", sketch) : null;
        }

        internal static bool CutBodies(PartDoc part, Sketch sketch, IList<ProfileRegion> regions, double[] span)
        {
            bool cut = false;
            foreach (var body in part.Bodies.ToList())
            {
                var extent = Geometry.Extent(body.Box, sketch.Frame);
                double low = Math.Max(span[0], extent[0]), high = Math.Min(span[1], extent[1]);
                if (high - low <= Geometry.Tolerance) continue;
                var box = body.Box;
                foreach (var region in regions)
                {
                    var openings = new Dictionary<double, List<Loop2>>();
                    var tool = Geometry.Sweep(region, sketch.Frame, low, high, true, height => height > extent[0] + 1e-7 && height < extent[1] - 1e-7, openings);
                    if (!Geometry.Overlap(box, tool.Box)) continue;
                    HoleWalls.Split(body, sketch.Frame, region, low, high);
                    body.Merge(tool);
                    foreach (var opening in openings) Geometry.Pierce(body, sketch.Frame, opening.Key, opening.Value, region.Area);
                    cut = true;
                }
            }
            return cut;
        }

        /// <summary>A plane at a distance from the selected plane or planar face; the flip option puts it on the other side.</summary>
        public object InsertRefPlane(int firstConstraint, double firstConstraintValue, int secondConstraint, double secondConstraintValue, int thirdConstraint, double thirdConstraintValue)
        {
            var plane = doc.Selected<Feature>().Select(item => item.Specific as RefPlane).FirstOrDefault(item => item != null);
            var face = doc.Selected<Face2>().FirstOrDefault(item => item.Surface.IsPlane());
            var frame = plane != null ? plane.Frame : face != null ? face.Surface.Frame : null;
            if (frame == null) return null;
            double distance = (firstConstraint & 256) != 0 ? -firstConstraintValue : firstConstraintValue;
            var feature = doc.AddFeature(doc.NextName("Plane"), "RefPlane", new RefPlane(frame.Offset(distance)));
            doc.ClearSelection2(true);
            return feature;
        }
    }
}
