/*
 * Static helpers over the SolidWorks part API used by the feature commands: finding planes by
 * English or localized names, simple rectangle and circle sketches, extrusions and cuts, offset
 * planes, walking the edges and faces of solid bodies, marked selections, chamfers and body
 * counts. Many methods change the document's current selection. They clear it, select what the
 * next API call needs, and sometimes leave an entity selected for the caller to use. Lengths
 * passed to these methods are in meters, and Mm converts from millimeters. Failures surface as
 * InvalidOperationException rather than as null returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swmotionstudy;

namespace CymeNia.SolidWorks.Tool
{
    internal static class PartGeometry
    {
        /// <summary>
        /// All user-supplied part dimensions are millimeters. The SolidWorks API takes meters.
        /// </summary>
        public static double Mm(double value)
        {
            // For example, 25 mm becomes 0.025.
            return value / 1000.0;
        }

        /// <summary>
        /// Clears the selection, then tries each alias in order and stops at the first plane that
        /// can be selected. It throws if no alias matches.
        /// </summary>
        public static void SelectPlane(ModelDoc2 model, string plane)
        {
            var aliases = PlaneAliases(plane);
            model.ClearSelection2(true);
            foreach (var alias in aliases)
            {
                if (model.Extension.SelectByID2(alias, "PLANE", 0, 0, 0, false, 0, null, 0))
                    return;
            }
            throw new InvalidOperationException("Reference plane was not found: " + plane);
        }

        /// <summary>
        /// The first InsertSketch opens a sketch on the selected plane and the second closes it.
        /// The corner is the center plus half the width and half the height, so center (0,0) with
        /// width 0.04 and height 0.02 gives corner (0.02,0.01). Only the first returned segment is
        /// kept, and it is reselected so the next feature uses it.
        /// </summary>
        public static SketchSegment CreateRectangleSketch(ModelDoc2 model, double centerX, double centerY, double width, double height)
        {
            model.SketchManager.InsertSketch(true);
            var segments = model.SketchManager.CreateCenterRectangle(centerX, centerY, 0, centerX + width / 2, centerY + height / 2, 0) as object[];
            var rectangle = segments != null && segments.Length > 0 ? segments[0] as SketchSegment : null;
            if (rectangle == null) throw new InvalidOperationException("Rectangle sketch creation failed.");

            model.SketchManager.InsertSketch(true);
            SelectSketchSegment(model, rectangle);
            return rectangle;
        }

        /// <summary>
        /// Follows the same open-sketch, draw, close-sketch, reselect order as the rectangle
        /// helper, with the circle as the selected segment.
        /// </summary>
        public static SketchSegment CreateCircleSketch(ModelDoc2 model, double centerX, double centerY, double radius)
        {
            model.SketchManager.InsertSketch(true);
            var circle = model.SketchManager.CreateCircleByRadius(centerX, centerY, 0, radius);
            if (circle == null) throw new InvalidOperationException("Circle sketch creation failed.");

            model.SketchManager.InsertSketch(true);
            SelectSketchSegment(model, circle);
            return circle;
        }

        /// <summary>
        /// Makes a blind boss in one direction. Unlike the command-side boss, it always merges and
        /// always starts at the sketch plane.
        /// </summary>
        public static Feature ExtrudeBoss(ModelDoc2 model, double depth, bool direction)
        {
            var feature = model.FeatureManager.FeatureExtrusion3(
                true, false, direction,
                (int)swEndConditions_e.swEndCondBlind, (int)swEndConditions_e.swEndCondBlind,
                depth, 0.0,
                false, false, false, false,
                0.0, 0.0,
                false, false, false, false,
                true, false, true,
                (int)swStartConditions_e.swStartSketchPlane, 0.0, false);
            if (feature == null) throw new InvalidOperationException("Boss extrusion failed.");
            return feature;
        }

        public static Feature Cut(ModelDoc2 model, double depth, bool throughAll, bool direction,
            double startOffset = 0.0, bool flipStartOffset = false)
        {
            // Through-all replaces the blind end condition for the first direction only, and depth
            // is still passed. As with bosses, the start offset applies only when it is above 0.
            var endCondition = throughAll ? (int)swEndConditions_e.swEndCondThroughAll : (int)swEndConditions_e.swEndCondBlind;
            var feature = model.FeatureManager.FeatureCut4(
                true, false, direction,
                endCondition, (int)swEndConditions_e.swEndCondBlind,
                depth, 0.0,
                false, false, false, false,
                0.0, 0.0, false, false, false, false,
                false,
                true, true, false, true, false,
                startOffset > 0 ? (int)swStartConditions_e.swStartOffset : (int)swStartConditions_e.swStartSketchPlane,
                startOffset, flipStartOffset,
                false);
            if (feature == null) throw new InvalidOperationException("Cut extrusion failed.");
            return feature;
        }

        /// <summary>
        /// Creates an offset reference plane from the named default plane. Positive values move
        /// away from the default plane; direction is inverted when the offset is negative.
        /// </summary>
        public static Feature CreateOffsetPlane(ModelDoc2 model, string basePlane, double offset, string featureName)
        {
            // The base plane must be selected before InsertRefPlane so the distance constraint
            // refers to it.
            SelectPlane(model, basePlane);
            var flags = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance;
            // The distance is always the magnitude, and the flip flag gives the direction. For
            // example, -0.005 becomes 0.005 with the flip flag set.
            if (offset < 0) flags |= (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip;
            var feature = model.FeatureManager.InsertRefPlane(
                flags, Math.Abs(offset),
                0, 0.0,
                0, 0.0) as Feature;
            if (feature == null) throw new InvalidOperationException("Offset plane creation failed.");
            feature.Name = featureName;
            // The new plane is reselected on its own so that the next sketch is placed on it.
            model.ClearSelection2(true);
            if (!feature.Select2(false, 0)) throw new InvalidOperationException("Offset plane selection failed: " + featureName);
            return feature;
        }

        /// <summary>
        /// The rebuild comes first so that the edges reflect the current features. A null body or
        /// edge array counts as empty, and items that are not Body2 or Edge are skipped.
        /// </summary>
        public static IList<Edge> GetEdges(ModelDoc2 model)
        {
            if (!model.ForceRebuild3(false)) throw new InvalidOperationException("Model rebuild failed before edge enumeration.");
            var part = model as PartDoc;
            if (part == null) throw new InvalidOperationException("Active document is not a part.");
            var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]) ?? new object[0];
            var result = new List<Edge>();
            foreach (var body in bodies.Select(value => value as Body2).Where(value => value != null))
            {
                var edges = (body.GetEdges() as object[]) ?? new object[0];
                result.AddRange(edges.Select(value => value as Edge).Where(value => value != null));
            }
            return result;
        }

        public static IList<Face2> GetFaces(ModelDoc2 model)
        {
            // Follows the same rebuild, part-check and null-as-empty rules as GetEdges, collecting
            // faces instead.
            if (!model.ForceRebuild3(false)) throw new InvalidOperationException("Model rebuild failed before face enumeration.");
            var part = model as PartDoc;
            if (part == null) throw new InvalidOperationException("Active document is not a part.");
            var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]) ?? new object[0];
            var result = new List<Face2>();
            foreach (var body in bodies.Select(value => value as Body2).Where(value => value != null))
            {
                var faces = (body.GetFaces() as object[]) ?? new object[0];
                result.AddRange(faces.Select(value => value as Face2).Where(value => value != null));
            }
            return result;
        }

        public static Feature FindFeature(ModelDoc2 model, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Feature name is required.");
            // Walks the feature tree in order and returns the first name match, ignoring case.
            for (var feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature())
                if (string.Equals(feature.Name, name, StringComparison.OrdinalIgnoreCase)) return feature;
            throw new InvalidOperationException("Feature was not found: " + name);
        }

        /// <summary>
        /// Resolves the built-in reference plane by its English Tool name or SolidWorks UI name.
        /// Returning the feature lets callers select it with a specific selection mark when required.
        /// </summary>
        public static Feature FindPlaneFeature(ModelDoc2 model, string plane)
        {
            var aliases = PlaneAliases(plane);
            for (var feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature())
            {
                // Only features of type RefPlane are compared, so another kind of feature named
                // like a plane is passed over.
                if (!string.Equals(feature.GetTypeName2(), "RefPlane", StringComparison.OrdinalIgnoreCase)) continue;
                if (aliases.Any(alias => string.Equals(feature.Name, alias, StringComparison.OrdinalIgnoreCase)))
                    return feature;
            }
            throw new InvalidOperationException("Reference plane was not found: " + plane);
        }

        /// <summary>
        /// Selects an existing feature with an explicit mark so revolve service APIs can identify
        /// the profile and rotation axis without taking UI selection order as an unstated contract.
        /// </summary>
        public static void SelectFeatureWithMark(ModelDoc2 model, Feature feature, bool append, int mark)
        {
            if (feature == null || !feature.Select2(append, mark))
                throw new InvalidOperationException("Feature selection failed for mark " + mark + ".");
        }

        /// <summary>
        /// Selects an existing entity with an explicit SolidWorks mark. The revolve service APIs
        /// distinguish the profile (0) from the axis (16) by this value, not by selection order.
        /// </summary>
        public static void SelectEntityWithMark(ModelDoc2 model, object value, bool append, int mark)
        {
            // The mark is carried in a SelectData object made by the selection manager. It throws
            // if the value is not an IEntity or no selection data can be made.
            var entity = value as IEntity;
            var selectionManager = model.SelectionManager as SelectionMgr;
            var selectData = selectionManager == null ? null : selectionManager.CreateSelectData() as SelectData;
            if (entity == null || selectData == null) throw new InvalidOperationException("Marked entity selection is unavailable.");
            selectData.Mark = mark;
            if (!entity.Select4(append, selectData))
                throw new InvalidOperationException("Entity selection failed for mark " + mark + ".");
        }

        public static CircularEdge FindCircularEdge(ModelDoc2 model, double targetRadius, int normalAxis, double radiusTolerance)
        {
            var matches = new List<CircularEdge>();
            foreach (var edge in GetEdges(model))
            {
                var curve = edge.GetCurve() as Curve;
                if (curve == null || !curve.IsCircle()) continue;
                var parameters = ToDoubles(curve.CircleParams);
                // Index 6 of CircleParams is read as the radius, and arrays shorter than 7 are
                // skipped.
                if (parameters.Length < 7 || Math.Abs(parameters[6] - targetRadius) > radiusTolerance) continue;
                matches.Add(new CircularEdge(edge, parameters));
            }
            if (matches.Count == 0) throw new InvalidOperationException("No circular edge matched the requested radius.");
            // Among the matches, this picks the edge whose center lies farthest from the origin
            // along normalAxis. For example, with normalAxis 2, centers at z=0 and z=0.01 give the
            // second edge. On a tie the earlier edge wins, because OrderByDescending is stable.
            return matches.OrderByDescending(match => Math.Abs(match.Center[normalAxis])).First();
        }

        public static Feature ChamferEdge(ModelDoc2 model, Edge edge, double distance, string name)
        {
            model.ClearSelection2(true);
            var entity = edge as IEntity;
            // The edge is selected on its own before the chamfer, with tangent propagation, an
            // angle-distance type and an angle of π/4 (45 degrees).
            if (entity == null || !entity.Select4(false, null)) throw new InvalidOperationException("Edge selection failed for chamfer.");
            var feature = model.FeatureManager.InsertFeatureChamfer(
                (int)swFeatureChamferOption_e.swFeatureChamferTangentPropagation, (int)swChamferType_e.swChamferAngleDistance, distance, Math.PI / 4, 0, 0, 0, 0);
            if (feature == null) throw new InvalidOperationException("Chamfer creation failed.");
            feature.Name = name;
            model.ClearSelection2(true);
            return feature;
        }

        /// <summary>
        /// Makes an offset helper plane non-visible so that a fit is based only on the solid body.
        /// The creator still owns the feature and can select it by name afterwards.
        /// </summary>
        public static void HideReferenceGeometry(ModelDoc2 model, Feature feature)
        {
            // The selection is cleared on both sides. If the feature is null or cannot be
            // selected, nothing is hidden and no error is raised.
            model.ClearSelection2(true);
            if (feature != null && feature.Select2(false, 0)) model.BlankRefGeom();
            model.ClearSelection2(true);
        }

        public static int SolidBodyCount(ModelDoc2 model)
        {
            // Returns 0 for a document that is not a part or a null body array. Unlike GetEdges,
            // it does not rebuild first.
            var part = model as PartDoc;
            var bodies = part == null ? null : part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
            return bodies == null ? 0 : bodies.Length;
        }

        /// <summary>
        /// Accepts a double[] as it is, or an object[] of convertible values. Anything else becomes
        /// an empty array, so callers check Length.
        /// </summary>
        public static double[] ToDoubles(object value)
        {
            var values = value as double[];
            if (values != null) return values;
            var items = value as object[];
            return items == null ? new double[0] : items.Select(Convert.ToDouble).ToArray();
        }

        private static void SelectSketchSegment(ModelDoc2 model, SketchSegment segment)
        {
            model.ClearSelection2(true);
            if (!segment.Select2(false, 0)) throw new InvalidOperationException("Captured sketch segment selection failed.");
        }

        private static string[] PlaneAliases(string plane)
        {
            // A null name defaults to the front plane. English words are matched on the lowercased
            // text, and localized names are matched on the original text.
            var name = plane == null ? "front" : plane;
            var lowered = name.Trim().ToLowerInvariant();
            // "top" is tested before "right", so a name that contains both resolves to the top
            // plane. Any unmatched name, such as "back", falls through to the front aliases.
            if (lowered.Contains("top") || name.Contains("上视") || name.Contains("上基准")) return new[] { "Top Plane", "上视基准面", "上基准面" };
            if (lowered.Contains("right") || name.Contains("右视") || name.Contains("右基准")) return new[] { "Right Plane", "右视基准面", "右基准面" };
            return new[] { "Front Plane", "前视基准面", "前基准面" };
        }
    }

    /// <summary>
    /// Copies the center from circle parameters 0–2 and the radius from 6, so it needs at least 7
    /// entries, which FindCircularEdge checks before building one.
    /// </summary>
    internal sealed class CircularEdge
    {
        public CircularEdge(Edge edge, double[] circleParameters)
        {
            Edge = edge;
            Center = new[] { circleParameters[0], circleParameters[1], circleParameters[2] };
            Radius = circleParameters[6];
        }

        public Edge Edge { get; private set; }
        public double[] Center { get; private set; }
        public double Radius { get; private set; }
    }
}
