/*
 * Adds chamfers and fillets to edges of the active SolidWorks part and reports the part's bounding
 * box. Each command first checks that the document is a part and rebuilds it. It then reads the
 * part box and picks edges, either from the largest planar face lying on a box extreme or from a
 * bounded edge query. It selects those edges, inserts the feature, rebuilds again and checks the
 * result. The checks are: the solid body count is unchanged, recorded circular edges that were not
 * selected still exist, and for fillets the number of cylindrical or toroidal faces has risen.
 * Geometry read from the API is in meters and is turned into millimetres for matching and
 * reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    /// <summary>
    /// Holds stateless command entry points plus private helpers and small record classes. The
    /// public methods each take a session and parsed arguments and return an anonymous result
    /// object.
    /// </summary>
    internal static class GeometryCommands
    {
        /// <summary>
        /// Reports the active part's bounding box in millimetres, its solid body count and a
        /// document summary. ReadPartBox rebuilds the model first, so the box reflects the current
        /// feature tree.
        /// </summary>
        public static object InspectPartBox(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            var box = ReadPartBox(model);
            return new
            {
                command = "inspect-part-box",
                unit = "mm",
                minMm = box.MinMm,
                maxMm = box.MaxMm,
                centerMm = box.CenterMm,
                sizeMm = box.SizeMm,
                solidBodyCount = PartGeometry.SolidBodyCount(model),
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// Chamfers the outer boundary of the largest planar face that lies flat on the chosen side
        /// of the part box along one axis. For example, axis z with side max picks the biggest flat
        /// face at the top of the part. The chamfer is an angle-distance chamfer fixed at 45
        /// degrees, and its distance is the distance_mm argument.
        /// </summary>
        public static object CreateEdgeChamfer(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            // Each argument is looked up by its snake_case name first and falls back to the
            // camelCase name, then to a default. Positive rejects NaN, infinity, zero or less, and
            // anything above the given maximum, so a distance of 0 or 150 mm throws.
            double distanceMm = Positive(args.Double("distance_mm", args.Double("distanceMm", 1)), "distance_mm", 100);
            var axis = args.String("axis", "z").Trim().ToLowerInvariant();
            int axisIndex = AxisIndex(axis);
            var side = args.String("side", "max").Trim().ToLowerInvariant();
            if (side != "min" && side != "max")
                throw new ArgumentException("side must be min or max.");
            var curveType = args.String("curve_type", args.String("curveType", "line")).Trim().ToLowerInvariant();
            if (curveType != "line" && curveType != "circle" && curveType != "all")
                throw new ArgumentException("curve_type must be line, circle, or all.");
            double planeTolerance = Positive(args.Double(
                "plane_tolerance_mm",
                args.Double("planeToleranceMm", 0.05)), "plane_tolerance_mm", 5);
            var featureName = args.String(
                "feature_name", args.String("featureName", "CSharp_Extreme_Perimeter_Chamfer"));
            // The default depends on curve_type: circular edges are protected only when just
            // straight lines are being chamfered. With circle or all, circles would be among the
            // selected edges anyway.
            bool preserveUnselectedCircle = args.Boolean(
                "preserve_unselected_circular_edges",
                args.Boolean("preserveUnselectedCircularEdges", curveType == "line"));

            // This rebuild runs before any geometry is read, so a model that already fails to
            // rebuild is rejected before anything is selected.
            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Rebuild failed before chamfer selection.");
            int solidBefore = PartGeometry.SolidBodyCount(model);
            if (solidBefore < 1)
                throw new InvalidOperationException("Chamfer requires at least one solid body.");

            var before = ReadPartBox(model);
            // The raw Min/Max values stay in meters, because they are compared against raw face
            // boxes in FindLargestExtremePlanarFace.
            double extreme = side == "max" ? before.Max[axisIndex] : before.Min[axisIndex];
            var topologyFaces = PartGeometry.GetFaces(model);
            var selected = FindLargestExtremePlanarFace(topologyFaces, axisIndex, extreme, PartGeometry.Mm(planeTolerance));
            // Only edges of the face's outer loop are taken, so edges of holes (inner loops) in
            // the face are never chamfered by this selector.
            var selectedEdges = OuterLoopEdges(selected.Face).Where(edge => CurveMatches(edge, curveType)).ToList();
            if (selectedEdges.Count == 0)
                throw new InvalidOperationException(
                    "The selected extreme face has no outer-loop edges matching curve_type=" + curveType + ".");
            // The edge count check runs only when the caller supplies a count. If the key is
            // present, a value below 1 always fails. Convert.ToInt32 rounds a fractional double to
            // the nearest even integer, so 2.5 becomes 2.
            if (args.Contains("expected_edge_count") || args.Contains("expectedEdgeCount"))
            {
                var expected = Convert.ToInt32(args.Double(
                    "expected_edge_count", args.Double("expectedEdgeCount", -1)));
                if (expected < 1 || selectedEdges.Count != expected)
                    throw new InvalidOperationException(
                        "Chamfer edge count mismatch: expected=" + expected + ", actual=" + selectedEdges.Count + ".");
            }
            // Signatures are taken from every edge of the selected face that is not in the chamfer
            // set, before the feature exists. They are compared by geometry after the rebuild, not
            // by object identity, because the edges read afterwards are a new set.
            var preserved = preserveUnselectedCircle
                ? FaceEdges(selected.Face)
                    .Where(edge => !ContainsReference(selectedEdges, edge))
                    .Select(CircleSignature.TryFrom)
                    .Where(value => value != null)
                    .ToList()
                : new List<CircleSignature>();

            // SelectEdges replaces any current selection. InsertFeatureChamfer acts on whatever is
            // selected, so nothing may touch the selection between these calls. Tangent edges are
            // not propagated while unselected circles are preserved, since a propagated chamfer
            // would run on into the arcs tangent to the selected lines.
            SelectEdges(model, selectedEdges);
            // The first argument disables tangent propagation when circles are preserved. The
            // angle is passed in radians: 45 degrees times pi over 180 gives about 0.7854.
            var feature = model.FeatureManager.InsertFeatureChamfer(
                preserveUnselectedCircle ? 0 : (int)swFeatureChamferOption_e.swFeatureChamferTangentPropagation,
                (int)swChamferType_e.swChamferAngleDistance,
                PartGeometry.Mm(distanceMm),
                (45.0 * Math.PI / 180.0),
                0, 0, 0, 0);
            // A null feature means the chamfer was not created. Nothing after this line runs in
            // that case, so the selection made by SelectEdges is left in place.
            if (feature == null)
                throw new InvalidOperationException("Extreme-face perimeter chamfer creation failed.");
            if (!string.IsNullOrWhiteSpace(featureName))
                feature.Name = featureName;
            // The selection is cleared before the rebuild so that no selected edges stay on the
            // model after the command.
            model.ClearSelection2(true);
            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Chamfer rebuild failed.");
            int solidAfter = PartGeometry.SolidBodyCount(model);
            // A chamfer is expected to reshape the existing bodies only. A split or merged body
            // shows up as a changed count and is reported as an error, although the feature stays
            // in the model.
            if (solidAfter != solidBefore)
                throw new InvalidOperationException(
                    "Chamfer changed solid body count: before=" + solidBefore + ", after=" + solidAfter + ".");
            if (preserved.Count > 0)
            {
                var afterCircles = PartGeometry.GetEdges(model)
                    .Select(CircleSignature.TryFrom)
                    .Where(value => value != null)
                    .ToList();
                foreach (var expected in preserved)
                {
                    // Each preserved circle needs some circle in the rebuilt part whose center and
                    // radius are within 0.05 mm and whose axis is parallel. Any one missing circle
                    // aborts the check with its center in the message.
                    if (!afterCircles.Any(actual => actual.Matches(expected, 0.05)))
                        throw new InvalidOperationException(
                            "Chamfer changed an unselected circular edge at center " +
                            FormatPoint(expected.CenterMm) + ".");
                }
            }

            var after = ReadPartBox(model);
            return new
            {
                command = "create-edge-chamfer",
                changedModel = true,
                selector = "largest-extreme-planar-face-outer-loop",
                axis,
                side,
                curveType,
                faceAreaMm2 = selected.AreaMm2,
                candidateCount = selected.CandidateCount,
                selectedEdgeCount = selectedEdges.Count,
                distanceMm,
                angleDegrees = 45.0,
                featureName = feature.Name,
                preservedCircularEdgeCount = preserved.Count,
                solidBodyCount = solidAfter,
                bboxAfterMm = new { min = after.MinMm, max = after.MaxMm, size = after.SizeMm },
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// Fillets edges with a uniform radius. Edge selection follows one of three paths, tried in
        /// this order: circle_edge_query, edge_query, or the outer loops of the extreme planar
        /// faces. axis and side are validated and reported on every path but are used only by the
        /// face path. With side both, the faces at both the minimum and the maximum are used.
        /// </summary>
        public static object CreateEdgeFillet(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            double radiusMm = Positive(args.Double("radius_mm", args.Double("radiusMm", 1)), "radius_mm", 100);
            var axis = args.String("axis", "z").Trim().ToLowerInvariant();
            int axisIndex = AxisIndex(axis);
            var side = args.String("side", "both").Trim().ToLowerInvariant();
            if (side != "min" && side != "max" && side != "both")
                throw new ArgumentException("side must be min, max, or both.");
            var curveType = args.String("curve_type", args.String("curveType", "all")).Trim().ToLowerInvariant();
            if (curveType != "line" && curveType != "circle" && curveType != "all")
                throw new ArgumentException("curve_type must be line, circle, or all.");
            double planeTolerance = Positive(args.Double(
                "plane_tolerance_mm",
                args.Double("planeToleranceMm", 0.05)), "plane_tolerance_mm", 5);
            var featureName = args.String(
                "feature_name", args.String("featureName", "CSharp_Extreme_Perimeter_Fillet"));
            // Unlike the chamfer, circular edges are protected by default whatever curve_type is
            // chosen.
            bool preserveUnselectedCircle = args.Boolean(
                "preserve_unselected_circular_edges",
                args.Boolean("preserveUnselectedCircularEdges", true));

            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Rebuild failed before fillet selection.");
            int solidBefore = PartGeometry.SolidBodyCount(model);
            if (solidBefore < 1)
                throw new InvalidOperationException("Fillet requires at least one solid body.");

            var before = ReadPartBox(model);
            // The round-face count is taken before the feature so the fillet can later be judged
            // by how much the count rose. The count depends on curve_type, so it must use the same
            // value here and after the rebuild.
            int roundSurfacesBefore = RoundSurfaceCount(model, curveType);
            // selectedFaces stays empty on both query paths, so faceAreasMm2 is reported as an
            // empty array for those selectors.
            var selectedFaces = new List<ExtremeFace>();
            LinearEdgeQueryResult queryResult = null;
            CircleEdgeQueryResult circleQueryResult = null;
            string selector;
            List<Edge> selectedEdges;
            // circle_edge_query takes priority over edge_query if both are given. Each query path
            // enforces a curve_type that fits its edge kind.
            if (args.Contains("circle_edge_query"))
            {
                if (curveType != "circle")
                    throw new ArgumentException("circle_edge_query requires curve_type=circle.");
                circleQueryResult = SelectCircularEdges(model,
                    args.ObjectMap("circle_edge_query"));
                selectedEdges = circleQueryResult.Edges;
                selector = "bounded-circular-edge-query";
            }
            else if (args.Contains("edge_query"))
            {
                if (curveType == "circle")
                    throw new ArgumentException("edge_query selects bounded linear edges; curve_type cannot be circle.");
                queryResult = SelectLinearEdges(model,
                    args.ObjectMap("edge_query"));
                selectedEdges = queryResult.Edges;
                selector = "bounded-linear-edge-query";
            }
            else
            {
                var topologyFaces = PartGeometry.GetFaces(model);
                // With side both, two faces are added, and each call throws on its own if no
                // planar face lies on that extreme.
                if (side == "min" || side == "both")
                    selectedFaces.Add(FindLargestExtremePlanarFace(
                        topologyFaces, axisIndex, before.Min[axisIndex], PartGeometry.Mm(planeTolerance)));
                if (side == "max" || side == "both")
                    selectedFaces.Add(FindLargestExtremePlanarFace(
                        topologyFaces, axisIndex, before.Max[axisIndex], PartGeometry.Mm(planeTolerance)));
                selectedEdges = selectedFaces
                    .SelectMany(value => OuterLoopEdges(value.Face))
                    .Where(edge => CurveMatches(edge, curveType))
                    .ToList();
                selector = "largest-extreme-planar-face-outer-loop";
            }
            if (selectedEdges.Count == 0)
                throw new InvalidOperationException(
                    "No edges matched the fillet selector and curve_type=" + curveType + ".");
            if (args.Contains("expected_edge_count") || args.Contains("expectedEdgeCount"))
            {
                var expected = Convert.ToInt32(args.Double(
                    "expected_edge_count", args.Double("expectedEdgeCount", -1)));
                if (expected < 1 || selectedEdges.Count != expected)
                    throw new InvalidOperationException(
                        "Fillet edge count mismatch: expected=" + expected + ", actual=" + selectedEdges.Count + ".");
            }
            // The edges that may need protecting depend on the selector. With either query, every
            // edge of the part is a source. With the face selector, only edges of the chosen faces
            // are. Selected edges are removed by reference before circle signatures are taken.
            var preserved = preserveUnselectedCircle
                ? (queryResult == null
                    ? (circleQueryResult == null
                        ? selectedFaces.SelectMany(value => FaceEdges(value.Face))
                        : circleQueryResult.TopologyEdges)
                    : queryResult.TopologyEdges)
                    .Where(edge => !ContainsReference(selectedEdges, edge))
                    .Select(CircleSignature.TryFrom)
                    .Where(value => value != null)
                    .ToList()
                : new List<CircleSignature>();

            // SelectEdges clears the current selection and then selects exactly these edges.
            // FeatureFillet acts on that selection, so no other selection call may run between the
            // two.
            SelectEdges(model, selectedEdges);
            // The returned object is cast to Feature. A null or non-Feature result is treated as
            // failure. As with the chamfer, tangent edges are not propagated while unselected
            // circles are preserved.
            var fillet = model.FeatureManager.FeatureFillet(
                (preserveUnselectedCircle ? 0 : (int)swFeatureFilletOptions_e.swFeatureFilletPropagate) |
                (int)(swFeatureFilletOptions_e.swFeatureFilletUniformRadius |
                    swFeatureFilletOptions_e.swFeatureFilletAttachEdges |
                    swFeatureFilletOptions_e.swFeatureFilletKeepFeatures),
                PartGeometry.Mm(radiusMm), 0, 0, null, null, null) as Feature;
            // A null here also covers a returned object that is not a Feature, because of the
            // as-cast.
            if (fillet == null)
                throw new InvalidOperationException("Extreme-face perimeter fillet creation failed.");
            if (!string.IsNullOrWhiteSpace(featureName))
                fillet.Name = featureName;
            model.ClearSelection2(true);
            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Fillet rebuild failed.");
            int solidAfter = PartGeometry.SolidBodyCount(model);
            if (solidAfter != solidBefore)
                throw new InvalidOperationException(
                    "Fillet changed solid body count: before=" + solidBefore + ", after=" + solidAfter + ".");
            int roundSurfacesAfter = RoundSurfaceCount(model, curveType);
            // The increase is clamped at zero. For example, 4 cylinders before and 8 after give 4
            // new round faces. The default minimum of 1 then passes, while a minimum of 0 or below
            // is rejected outright.
            int newRoundSurfaces = Math.Max(0, roundSurfacesAfter - roundSurfacesBefore);
            int minimumNewRound = Convert.ToInt32(args.Double(
                "minimum_new_round_faces", args.Double("minimumNewRoundFaces", 1)));
            if (minimumNewRound < 1 || newRoundSurfaces < minimumNewRound)
                throw new InvalidOperationException(
                    "Fillet analytic-face evidence is insufficient: required=" + minimumNewRound +
                    ", actual=" + newRoundSurfaces + ".");
            if (preserved.Count > 0)
            {
                // As for the chamfer, every circular edge of the rebuilt part is read afresh, and
                // each recorded signature must match one of them within 0.05 mm.
                var afterCircles = PartGeometry.GetEdges(model)
                    .Select(CircleSignature.TryFrom)
                    .Where(value => value != null)
                    .ToList();
                foreach (var expected in preserved)
                {
                    if (!afterCircles.Any(actual => actual.Matches(expected, 0.05)))
                        throw new InvalidOperationException(
                            "Fillet changed an unselected circular edge at center " +
                            FormatPoint(expected.CenterMm) + ".");
                }
            }

            var after = ReadPartBox(model);
            // edgeQuery and circleEdgeQuery are null unless their path was used, and they echo the
            // query parameters together with the number of edges selected.
            return new
            {
                command = "create-edge-fillet",
                changedModel = true,
                selector,
                axis,
                side,
                curveType,
                faceAreasMm2 = selectedFaces.Select(value => value.AreaMm2).ToArray(),
                edgeQuery = queryResult == null ? null : queryResult.ToResult(),
                circleEdgeQuery = circleQueryResult == null ? null : circleQueryResult.ToResult(),
                selectedEdgeCount = selectedEdges.Count,
                radiusMm,
                featureName = fillet.Name,
                roundSurfacesBefore,
                roundSurfacesAfter,
                newRoundSurfaceCount = newRoundSurfaces,
                preservedCircularEdgeCount = preserved.Count,
                solidBodyCount = solidAfter,
                bboxAfterMm = new { min = after.MinMm, max = after.MaxMm, size = after.SizeMm },
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// Selects every circular edge of the part whose axis is near the given world axis, whose
        /// radius is near radius_mm and whose center coordinate on that axis lies in a range.
        /// radius_mm defaults to -1, which Positive rejects, so a query without a radius always
        /// throws.
        /// </summary>
        private static CircleEdgeQueryResult SelectCircularEdges(
            ModelDoc2 model, IDictionary<string, object> query)
        {
            string axis = MapString(query, "axis", "axis", "z").Trim().ToLowerInvariant();
            int axisIndex = AxisIndex(axis);
            double radiusMm = Positive(MapDouble(query, "radius_mm", "radiusMm", -1), "circle_edge_query.radius_mm", 1000000);
            double radiusTolerance = Positive(MapDouble(query, "radius_tolerance_mm", "radiusToleranceMm", 0.05), "circle_edge_query.radius_tolerance_mm", 5);
            // The default range of ±1,000,000 mm on the center coordinate effectively leaves it
            // unbounded.
            double centerMin = MapDouble(query, "center_min_mm", "centerMinMm", -1000000);
            double centerMax = MapDouble(query, "center_max_mm", "centerMaxMm", 1000000);
            if (centerMax < centerMin)
                throw new ArgumentException("circle_edge_query.center_max_mm must be >= center_min_mm.");
            double centerTolerance = NonNegative(MapDouble(query, "center_tolerance_mm", "centerToleranceMm", 0.05), "circle_edge_query.center_tolerance_mm", 5);
            // The alignment is compared with the absolute value of the unit axis component. The
            // default 0.9999 accepts axes within about 0.81 degrees of the world axis, pointing
            // either way.
            double axisAlignment = Positive(MapDouble(query, "axis_alignment", "axisAlignment", 0.9999), "circle_edge_query.axis_alignment", 1);
            if (axisAlignment > 1)
                throw new ArgumentOutOfRangeException("circle_edge_query.axis_alignment must be <= 1.");
            var allEdges = PartGeometry.GetEdges(model).ToList();
            // A circle matches only if all of the tests pass. The center range is widened by
            // centerTolerance at both ends. For example, with range 0..10 and tolerance 0.05,
            // centers from -0.05 to 10.05 pass.
            var matched = allEdges.Where(edge =>
            {
                var signature = CircleSignature.TryFrom(edge);
                return signature != null &&
                    Math.Abs(signature.Axis[axisIndex]) >= axisAlignment &&
                    Math.Abs(signature.RadiusMm - radiusMm) <= radiusTolerance &&
                    signature.CenterMm[axisIndex] >= centerMin - centerTolerance &&
                    signature.CenterMm[axisIndex] <= centerMax + centerTolerance;
            }).ToList();
            if (matched.Count == 0)
                throw new InvalidOperationException(
                    "No circular edge matched circle_edge_query for radius " +
                    radiusMm.ToString("F3") + " mm.");
            // The full edge list is kept so the fillet command can take preserved circle
            // signatures from every edge of the part that was not selected.
            return new CircleEdgeQueryResult(matched, allEdges, axis, radiusMm, radiusTolerance,
                centerMin, centerMax, centerTolerance, axisAlignment);
        }

        /// <summary>
        /// Selects straight edges that run along one world axis and sit at given coordinates on the
        /// other axes. The results are then filtered by length, and the total length must fall in a
        /// range. At least one of constant_coordinates_mm and midpoint_coordinates_mm must
        /// constrain the position.
        /// </summary>
        private static LinearEdgeQueryResult SelectLinearEdges(
            ModelDoc2 model, IDictionary<string, object> query)
        {
            string directionAxis = MapString(query, "direction_axis", "directionAxis", null);
            if (string.IsNullOrWhiteSpace(directionAxis))
                throw new ArgumentException("edge_query.direction_axis is required.");
            directionAxis = directionAxis.Trim().ToLowerInvariant();
            int directionIndex = AxisIndex(directionAxis);
            // The coordinate tolerance serves both for matching positions and for widening the
            // total-length range below.
            double coordinateTolerance = Positive(
                MapDouble(query, "coordinate_tolerance_mm", "coordinateToleranceMm", 0.05),
                "edge_query.coordinate_tolerance_mm", 5);
            double angularTolerance = Positive(
                MapDouble(query, "angular_tolerance_deg", "angularToleranceDeg", 0.1),
                "edge_query.angular_tolerance_deg", 15);
            double minLength = NonNegative(
                MapDouble(query, "minimum_edge_length_mm", "minimumEdgeLengthMm", 0), "edge_query.minimum_edge_length_mm", 1000000);
            double maxLength = NonNegative(
                MapDouble(query, "maximum_edge_length_mm", "maximumEdgeLengthMm", 1000000), "edge_query.maximum_edge_length_mm", 1000000);
            if (maxLength < minLength)
                throw new ArgumentException("edge_query.maximum_edge_length_mm must be >= minimum_edge_length_mm.");
            IDictionary<string, object> constants = OptionalObjectMap(query,
                "constant_coordinates_mm", "constantCoordinatesMm");
            IDictionary<string, object> midpoints = OptionalObjectMap(query,
                "midpoint_coordinates_mm", "midpointCoordinatesMm");
            if ((constants == null || constants.Count == 0) && (midpoints == null || midpoints.Count == 0))
                throw new ArgumentException("edge_query requires constant_coordinates_mm or midpoint_coordinates_mm.");

            // Constant coordinates may not name the direction axis, because an edge's two
            // endpoints differ along it. Midpoint coordinates may, which fixes where along the
            // axis the edge sits.
            var constantReferences = CoordinateMap(
                constants, directionIndex, false, "constant_coordinates_mm");
            var midpointReferences = CoordinateMap(
                midpoints, directionIndex, true, "midpoint_coordinates_mm");
            var matched = new List<BoundedLineEdge>();
            var topologyEdges = PartGeometry.GetEdges(model);
            foreach (Edge item in topologyEdges)
            {
                var candidate = BoundedLineEdge.TryFrom(item);
                // An edge is skipped unless it is a straight line whose largest extent lies along
                // the requested axis.
                if (candidate == null || candidate.DirectionAxis != directionIndex)
                    continue;
                if (candidate.AngleFromAxisDeg > angularTolerance ||
                    candidate.LengthMm < minLength || candidate.LengthMm > maxLength)
                    continue;
                // A constant coordinate must hold at both endpoints, while a midpoint coordinate
                // is checked only at the edge's midpoint. An empty map makes All return true, so
                // that check is then skipped.
                bool constantMatches = constantReferences.All(pair =>
                    Math.Abs(candidate.StartMm[pair.Key] - pair.Value) <= coordinateTolerance &&
                    Math.Abs(candidate.EndMm[pair.Key] - pair.Value) <= coordinateTolerance);
                bool midpointMatches = midpointReferences.All(pair =>
                    Math.Abs(candidate.MidpointMm[pair.Key] - pair.Value) <= coordinateTolerance);
                if (constantMatches && midpointMatches)
                    matched.Add(candidate);
            }
            if (matched.Count == 0)
                throw new InvalidOperationException(
                    "No bounded linear edge matched edge_query at tolerance " +
                    coordinateTolerance.ToString("F3") + " mm.");
            double totalLength = matched.Sum(value => value.LengthMm);
            double minimumTotalLength = NonNegative(
                MapDouble(query, "minimum_total_length_mm", "minimumTotalLengthMm", 0),
                "edge_query.minimum_total_length_mm", 1000000);
            double maximumTotalLength = NonNegative(
                MapDouble(query, "maximum_total_length_mm", "maximumTotalLengthMm", 1000000),
                "edge_query.maximum_total_length_mm", 1000000);
            if (maximumTotalLength < minimumTotalLength)
                throw new ArgumentException("edge_query.maximum_total_length_mm must be >= minimum_total_length_mm.");
            // The allowed total range is widened by the coordinate tolerance. For example, edges
            // of 20 and 30 mm sum to 50 mm, which passes a minimum of 50.03 at tolerance 0.05
            // because 50 + 0.05 ≥ 50.03.
            if (totalLength + coordinateTolerance < minimumTotalLength ||
                totalLength - coordinateTolerance > maximumTotalLength)
                throw new InvalidOperationException(
                    "Fillet edge-query total length mismatch: required range=" +
                    minimumTotalLength.ToString("F3") + ".." + maximumTotalLength.ToString("F3") +
                    " mm, actual=" + totalLength.ToString("F3") + " mm.");
            // Axis indices are turned back into x, y or z names so the echoed query is readable in
            // the result.
            return new LinearEdgeQueryResult(
                matched.Select(value => value.Edge).ToList(),
                topologyEdges.ToList(),
                directionAxis,
                coordinateTolerance,
                angularTolerance,
                totalLength,
                constantReferences.ToDictionary(pair => AxisName(pair.Key), pair => pair.Value),
                midpointReferences.ToDictionary(pair => AxisName(pair.Key), pair => pair.Value));
        }

        /// <summary>
        /// Finds planar faces whose bounding box lies entirely within tolerance of the given
        /// coordinate on the axis, which means the face is flat at that extreme. Among them it
        /// returns the one with the largest area. Areas arrive in square meters and are multiplied
        /// by 1,000,000 to give mm².
        /// </summary>
        private static ExtremeFace FindLargestExtremePlanarFace(
            IEnumerable<Face2> topologyFaces, int axis, double extreme, double tolerance)
        {
            var candidates = new List<FaceCandidate>();
            foreach (Face2 face in topologyFaces)
            {
                var surface = face.GetSurface() as Surface;
                if (surface == null || !surface.IsPlane()) continue;
                var box = PartGeometry.ToDoubles(face.GetBox());
                if (box.Length < 6) continue;
                // A face box holds the minimum x, y, z followed by the maximum x, y, z, so index
                // axis + 3 is the maximum on the same axis. Both must sit at the extreme, so a
                // slanted or side face that merely touches it is rejected.
                if (Math.Abs(box[axis] - extreme) > tolerance || Math.Abs(box[axis + 3] - extreme) > tolerance)
                    continue;
                candidates.Add(new FaceCandidate(face, face.GetArea() * 1000000.0));
            }
            if (candidates.Count == 0)
                throw new InvalidOperationException("No planar face was found at the requested part-box extreme.");
            // OrderByDescending is stable, so among faces of equal area the first one enumerated
            // wins. CandidateCount reports how many faces qualified, which shows when the choice
            // was ambiguous.
            var selected = candidates.OrderByDescending(value => value.AreaMm2).First();
            return new ExtremeFace(selected.Face, selected.AreaMm2, candidates.Count);
        }

        /// <summary>
        /// Matching is by object identity only. Two different wrapper objects for the same
        /// geometric edge do not count as equal here.
        /// </summary>
        private static bool ContainsReference(IEnumerable<Edge> edges, Edge candidate)
        {
            return edges.Any(edge => object.ReferenceEquals(edge, candidate));
        }

        /// <summary>
        /// Gathers the edges of every loop flagged as outer. Null loop or edge arrays are treated
        /// as empty, and a face that yields no outer edges throws rather than returning an empty
        /// list.
        /// </summary>
        private static IEnumerable<Edge> OuterLoopEdges(Face2 face)
        {
            var loops = (face.GetLoops() as object[]) ?? new object[0];
            var edges = new List<Edge>();
            foreach (Loop2 loop in loops.Select(value => value as Loop2).Where(value => value != null))
            {
                if (!loop.IsOuter()) continue;
                var items = (loop.GetEdges() as object[]) ?? new object[0];
                edges.AddRange(items.Select(value => value as Edge).Where(value => value != null));
            }
            if (edges.Count == 0)
                throw new InvalidOperationException("The selected planar face has no outer loop.");
            return edges;
        }

        /// <summary>
        /// Unlike OuterLoopEdges, this returns every edge on the face, including edges of inner
        /// loops, and an empty result is allowed.
        /// </summary>
        private static IEnumerable<Edge> FaceEdges(Face2 face)
        {
            var items = (face.GetEdges() as object[]) ?? new object[0];
            return items.Select(value => value as Edge).Where(value => value != null);
        }

        /// <summary>
        /// With all, every edge passes without its curve being read. Otherwise an edge whose curve
        /// cannot be read never matches.
        /// </summary>
        private static bool CurveMatches(Edge edge, string curveType)
        {
            if (curveType == "all")
                return true;
            var curve = edge.GetCurve() as Curve;
            return curve != null && (
                curveType == "line" && curve.IsLine() ||
                curveType == "circle" && curve.IsCircle());
        }

        /// <summary>
        /// Counts the whole part's faces of the kind a fillet of the given curve type produces.
        /// Straight-edge fillets produce cylinders and circular-edge fillets produce tori, so faces
        /// already present are counted too, and callers use only the difference.
        /// </summary>
        private static int RoundSurfaceCount(ModelDoc2 model, string curveType)
        {
            int count = 0;
            foreach (var face in PartGeometry.GetFaces(model))
            {
                var surface = face.GetSurface() as Surface;
                if (surface == null)
                    continue;
                if (curveType == "circle" && surface.IsTorus() ||
                    (curveType == "line" && surface.IsCylinder()) ||
                    (curveType == "all" && (surface.IsTorus() || surface.IsCylinder())))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// The first edge is selected without appending and every later one is appended. Together
        /// with the initial clear, this leaves exactly the given edges selected. Any failure throws
        /// with the index of the edge that failed.
        /// </summary>
        private static void SelectEdges(ModelDoc2 model, IEnumerable<Edge> edges)
        {
            model.ClearSelection2(true);
            int index = 0;
            foreach (Edge edge in edges)
            {
                var entity = edge as IEntity;
                if (entity == null || !entity.Select4(index > 0, null))
                    throw new InvalidOperationException("Chamfer edge selection failed at index " + index + ".");
                index++;
            }
        }

        /// <summary>
        /// Rebuilds before reading the part box so the box reflects the current geometry. The six
        /// raw values stay in meters inside PartBox.
        /// </summary>
        private static PartBox ReadPartBox(ModelDoc2 model)
        {
            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Rebuild failed before part-box inspection.");
            var part = model as PartDoc;
            var raw = part == null ? new double[0] : PartGeometry.ToDoubles(part.GetPartBox(true));
            if (raw.Length < 6)
                throw new InvalidOperationException("Part bounding box is unavailable.");
            return new PartBox(raw);
        }

        /// <summary>
        /// The document must pass both the PartDoc interface test and the document type check. An
        /// assembly or drawing is rejected before any geometry is read.
        /// </summary>
        private static ModelDoc2 RequirePart(ModelDoc2 model)
        {
            if (!(model is PartDoc) || model.GetType() != (int)swDocumentTypes_e.swDocPART)
                throw new InvalidOperationException("Active document must be a SolidWorks part.");
            return model;
        }

        /// <summary>
        /// Expects a value already trimmed and lower-cased by the caller. Anything other than x, y
        /// or z throws.
        /// </summary>
        private static int AxisIndex(string value)
        {
            if (value == "x") return 0;
            if (value == "y") return 1;
            if (value == "z") return 2;
            throw new ArgumentException("axis must be x, y, or z.");
        }

        /// <summary>
        /// Inverse of AxisIndex, used to name axes in messages and results.
        /// </summary>
        private static string AxisName(int axis)
        {
            if (axis == 0) return "x";
            if (axis == 1) return "y";
            if (axis == 2) return "z";
            throw new ArgumentOutOfRangeException("axis");
        }
        /// <summary>
        /// The snake_case key is tried first, so when both spellings are present the snake_case
        /// value wins. A key stored with a null value is treated like a missing one.
        /// </summary>
        private static object MapValue(IDictionary<string, object> map, string snakeName, string camelName)
        {
            object value;
            if (map != null && map.TryGetValue(snakeName, out value)) return value;
            if (map != null && !string.IsNullOrWhiteSpace(camelName) && map.TryGetValue(camelName, out value))
                return value;
            return null;
        }

        private static string MapString(IDictionary<string, object> map,
            string snakeName, string camelName, string defaultValue)
        {
            var value = MapValue(map, snakeName, camelName);
            // Non-string values are converted with Convert.ToString, so a number supplied as an
            // axis or a name becomes its text form.
            return value == null ? defaultValue : Convert.ToString(value);
        }

        private static double MapDouble(IDictionary<string, object> map,
            string snakeName, string camelName, double defaultValue)
        {
            var value = MapValue(map, snakeName, camelName);
            return value == null ? defaultValue : Convert.ToDouble(value);
        }

        /// <summary>
        /// Returns null when the key is absent. A value that is present but not a nonempty object
        /// throws, so an empty map cannot quietly remove a constraint.
        /// </summary>
        private static IDictionary<string, object> OptionalObjectMap(
            IDictionary<string, object> map, string snakeName, string camelName)
        {
            var value = MapValue(map, snakeName, camelName);
            if (value == null)
                return null;
            var result = value as IDictionary<string, object>;
            if (result == null || result.Count == 0)
                throw new ArgumentException("edge_query." + snakeName + " must be a nonempty object.");
            return result;
        }

        /// <summary>
        /// Turns a map with keys x, y or z into axis-indexed values. Keys are trimmed and
        /// lower-cased, so X and x name the same axis and the later one overwrites the earlier. NaN
        /// and infinite values are rejected.
        /// </summary>
        private static Dictionary<int, double> CoordinateMap(
            IDictionary<string, object> map, int directionAxis, bool allowDirectionAxis, string parameterName)
        {
            var result = new Dictionary<int, double>();
            if (map == null)
                return result;
            foreach (var item in map)
            {
                string key = item.Key.Trim().ToLowerInvariant();
                int axis = AxisIndex(key);
                if (!allowDirectionAxis && axis == directionAxis)
                    throw new ArgumentException(
                        "edge_query." + parameterName + " cannot constrain the varying " +
                        AxisName(directionAxis) + " direction; use midpoint_coordinates_mm instead.");
                double value = Convert.ToDouble(item.Value);
                if (double.IsNaN(value) || double.IsInfinity(value))
                    throw new ArgumentOutOfRangeException("edge_query." + parameterName + "." + item.Key);
                result[axis] = value;
            }
            return result;
        }
        /// <summary>
        /// Accepts values in the range (0, maximum].
        /// </summary>
        private static double Positive(double value, string name, double maximum)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > maximum)
                throw new ArgumentOutOfRangeException(name);
            return value;
        }

        /// <summary>
        /// Same as Positive, except that zero is allowed, giving the range [0, maximum].
        /// </summary>
        private static double NonNegative(double value, string name, double maximum)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > maximum)
                throw new ArgumentOutOfRangeException(name);
            return value;
        }

        /// <summary>
        /// Formats a point with three decimals per coordinate, for example (10.000, 0.000, 2.500)
        /// mm.
        /// </summary>
        private static string FormatPoint(double[] value)
        {
            return "(" + string.Join(", ", value.Select(item => item.ToString("F3"))) + ") mm";
        }

        /// <summary>
        /// Splits the six-value part box into minimum and maximum corners, in meters and in
        /// millimetres, and derives the center and size. For example, raw (-0.01, 0, 0, 0.03, 0.02,
        /// 0.005) gives MinMm (-10, 0, 0), MaxMm (30, 20, 5), CenterMm (10, 10, 2.5) and SizeMm
        /// (40, 20, 5).
        /// </summary>
        private sealed class PartBox
        {
            /// <summary>
            /// Min and Max stay in meters because face boxes read from the API are compared against
            /// them directly.
            /// </summary>
            public double[] Min;
            public double[] Max;
            public double[] MinMm;
            public double[] MaxMm;
            public double[] CenterMm;
            public double[] SizeMm;

            public PartBox(double[] values)
            {
                Min = new[] { values[0], values[1], values[2] };
                Max = new[] { values[3], values[4], values[5] };
                MinMm = Min.Select(value => value * 1000.0).ToArray();
                MaxMm = Max.Select(value => value * 1000.0).ToArray();
                CenterMm = MinMm.Select((value, index) => (value + MaxMm[index]) / 2.0).ToArray();
                SizeMm = MinMm.Select((value, index) => MaxMm[index] - value).ToArray();
            }
        }

        /// <summary>
        /// Pairs a qualifying planar face with its area in mm² while candidates are ranked.
        /// </summary>
        private sealed class FaceCandidate
        {
            public Face2 Face;
            public double AreaMm2;

            public FaceCandidate(Face2 face, double areaMm2)
            {
                Face = face;
                AreaMm2 = areaMm2;
            }
        }

        /// <summary>
        /// The face chosen at an extreme, with its area and the number of faces that qualified
        /// there.
        /// </summary>
        private sealed class ExtremeFace
        {
            public Face2 Face;
            public double AreaMm2;
            public int CandidateCount;

            public ExtremeFace(Face2 face, double areaMm2, int candidateCount)
            {
                Face = face;
                AreaMm2 = areaMm2;
                CandidateCount = candidateCount;
            }
        }

        /// <summary>
        /// A straight edge described in millimetres. Its direction axis is the world axis along
        /// which its endpoints differ most, and its angle from that axis is used as a straightness
        /// filter.
        /// </summary>
        private sealed class BoundedLineEdge
        {
            public Edge Edge;
            public int DirectionAxis;
            public double[] StartMm;
            public double[] EndMm;
            public double[] MidpointMm;
            public double LengthMm;
            public double AngleFromAxisDeg;

            /// <summary>
            /// Returns null for non-line curves, edges missing a vertex, short point arrays, or
            /// near-zero length. Each of these makes SelectLinearEdges skip the edge silently.
            /// </summary>
            public static BoundedLineEdge TryFrom(Edge edge)
            {
                var curve = edge == null ? null : edge.GetCurve() as Curve;
                if (curve == null || !curve.IsLine())
                    return null;
                var start = edge.GetStartVertex() as Vertex;
                var end = edge.GetEndVertex() as Vertex;
                if (start == null || end == null)
                    return null;
                var startMeters = PartGeometry.ToDoubles(start.GetPoint());
                var endMeters = PartGeometry.ToDoubles(end.GetPoint());
                if (startMeters.Length < 3 || endMeters.Length < 3)
                    return null;
                // The per-axis differences are absolute values in mm. For example, ends at (0, 0,
                // 0) and (10, 0.01, 0) mm give deltas (10, 0.01, 0) and a length of about
                // 10.000005.
                var deltaMm = startMeters.Select((value, index) =>
                    Math.Abs(endMeters[index] - value) * 1000.0).ToArray();
                double length = Math.Sqrt(deltaMm.Select(value => value * value).Sum());
                if (length <= 1e-7)
                    return null;
                // IndexOf returns the first maximum, so a diagonal edge with equal extents
                // resolves to the lower axis index.
                int axis = Array.IndexOf(deltaMm, deltaMm.Max());
                // The lateral extent is the length across the other two axes. For the example
                // above it is 0.01, giving atan2(0.01, 10), about 0.057 degrees, which is inside
                // the default 0.1 degree tolerance.
                double lateral = Math.Sqrt(deltaMm.Select((value, index) =>
                    index == axis ? 0.0 : value * value).Sum());
                return new BoundedLineEdge
                {
                    Edge = edge,
                    DirectionAxis = axis,
                    StartMm = startMeters.Take(3).Select(value => value * 1000.0).ToArray(),
                    EndMm = endMeters.Take(3).Select(value => value * 1000.0).ToArray(),
                    MidpointMm = startMeters.Take(3).Select((value, index) =>
                        (value + endMeters[index]) * 500.0).ToArray(),
                    LengthMm = length,
                    AngleFromAxisDeg = Math.Atan2(lateral, deltaMm[axis]) * 180.0 / Math.PI
                };
            }
        }

        /// <summary>
        /// Holds the edges chosen by an edge_query together with the query settings, which are
        /// echoed back in the fillet result.
        /// </summary>
        private sealed class LinearEdgeQueryResult
        {
            public List<Edge> Edges;
            /// <summary>
            /// The part's full edge list at query time, used to find circular edges to preserve.
            /// </summary>
            public List<Edge> TopologyEdges;
            public string DirectionAxis;
            public double CoordinateToleranceMm;
            public double AngularToleranceDeg;
            public double TotalLengthMm;
            public IDictionary<string, double> ConstantCoordinatesMm;
            public IDictionary<string, double> MidpointCoordinatesMm;

            public LinearEdgeQueryResult(List<Edge> edges, List<Edge> topologyEdges,
                string directionAxis, double coordinateToleranceMm,
                double angularToleranceDeg, double totalLengthMm,
                IDictionary<string, double> constantCoordinatesMm,
                IDictionary<string, double> midpointCoordinatesMm)
            {
                Edges = edges;
                TopologyEdges = topologyEdges;
                DirectionAxis = directionAxis;
                CoordinateToleranceMm = coordinateToleranceMm;
                AngularToleranceDeg = angularToleranceDeg;
                TotalLengthMm = totalLengthMm;
                ConstantCoordinatesMm = constantCoordinatesMm;
                MidpointCoordinatesMm = midpointCoordinatesMm;
            }

            /// <summary>
            /// Reports the settings and the selection size but not the edges themselves.
            /// </summary>
            public object ToResult()
            {
                return new
                {
                    directionAxis = DirectionAxis,
                    coordinateToleranceMm = CoordinateToleranceMm,
                    angularToleranceDeg = AngularToleranceDeg,
                    selectedEdgeCount = Edges.Count,
                    totalLengthMm = TotalLengthMm,
                    constantCoordinatesMm = ConstantCoordinatesMm,
                    midpointCoordinatesMm = MidpointCoordinatesMm
                };
            }
        }

        /// <summary>
        /// Holds the edges chosen by a circle_edge_query together with the query settings, which
        /// are echoed back in the fillet result.
        /// </summary>
        private sealed class CircleEdgeQueryResult
        {
            public List<Edge> Edges;
            public List<Edge> TopologyEdges;
            public string Axis;
            public double RadiusMm;
            public double RadiusToleranceMm;
            public double CenterMinMm;
            public double CenterMaxMm;
            public double CenterToleranceMm;
            public double AxisAlignment;

            public CircleEdgeQueryResult(List<Edge> edges, List<Edge> topologyEdges,
                string axis, double radiusMm, double radiusToleranceMm,
                double centerMinMm, double centerMaxMm,
                double centerToleranceMm, double axisAlignment)
            {
                Edges = edges;
                TopologyEdges = topologyEdges;
                Axis = axis;
                RadiusMm = radiusMm;
                RadiusToleranceMm = radiusToleranceMm;
                CenterMinMm = centerMinMm;
                CenterMaxMm = centerMaxMm;
                CenterToleranceMm = centerToleranceMm;
                AxisAlignment = axisAlignment;
            }

            public object ToResult()
            {
                return new
                {
                    axis = Axis,
                    radiusMm = RadiusMm,
                    radiusToleranceMm = RadiusToleranceMm,
                    centerMinMm = CenterMinMm,
                    centerMaxMm = CenterMaxMm,
                    centerToleranceMm = CenterToleranceMm,
                    axisAlignment = AxisAlignment,
                    selectedEdgeCount = Edges.Count
                };
            }
        }

        /// <summary>
        /// Describes a circle by its center in mm, its unit axis and its radius in mm, so circular
        /// edges can be compared by geometry before and after a feature.
        /// </summary>
        private sealed class CircleSignature
        {
            public double[] CenterMm;
            public double[] Axis;
            public double RadiusMm;

            public static CircleSignature TryFrom(Edge edge)
            {
                var curve = edge == null ? null : edge.GetCurve() as Curve;
                if (curve == null || !curve.IsCircle())
                    return null;
                // CircleParams holds the center x, y, z, then the axis x, y, z, then the radius,
                // all in meters, so fewer than seven values cannot describe a circle.
                var values = PartGeometry.ToDoubles(curve.CircleParams);
                if (values.Length < 7)
                    return null;
                var rawAxis = new[] { values[3], values[4], values[5] };
                double axisLength = Math.Sqrt(rawAxis[0] * rawAxis[0] + rawAxis[1] * rawAxis[1] + rawAxis[2] * rawAxis[2]);
                // The axis is normalized, so an axis of near-zero length is rejected instead of
                // being divided by.
                if (axisLength <= 1e-12)
                    return null;
                return new CircleSignature
                {
                    CenterMm = new[] { values[0] * 1000.0, values[1] * 1000.0, values[2] * 1000.0 },
                    Axis = rawAxis.Select(value => value / axisLength).ToArray(),
                    RadiusMm = values[6] * 1000.0
                };
            }

            /// <summary>
            /// The center distance is measured in 3D against a single tolerance, and the radius
            /// difference uses the same tolerance. The axes must be parallel to within 1e-5 of the
            /// dot product. Because the absolute value is taken, an axis pointing the opposite way
            /// still matches.
            /// </summary>
            public bool Matches(CircleSignature other, double toleranceMm)
            {
                double centerDelta = Math.Sqrt(CenterMm.Select((value, index) =>
                    Math.Pow(value - other.CenterMm[index], 2)).Sum());
                double axisDot = Math.Abs(Axis.Select((value, index) =>
                    value * other.Axis[index]).Sum());
                return centerDelta <= toleranceMm &&
                    Math.Abs(RadiusMm - other.RadiusMm) <= toleranceMm &&
                    Math.Abs(1.0 - axisDot) <= 1e-5;
            }
        }

    }
}
