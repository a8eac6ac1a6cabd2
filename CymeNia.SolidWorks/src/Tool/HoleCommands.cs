/*
 * Creates hole-like cut features in the active SolidWorks part and reads the cylindrical faces of
 * its solid bodies to report and check holes. CreateHoleFeature reads each option under a
 * snake_case or camelCase key, sketches a circle or slot on a named plane, and cuts it through
 * PartGeometry. For countersinks it also adds a chamfer, and it always finishes with a rebuild.
 * CreateHolePattern calls CreateHoleFeature once per position with a copied argument set.
 * InspectHoleFeatures uses CollectMeasurements to sort internal cylindrical faces into holes and
 * slot-arc candidates and to group coaxial holes, then optionally matches expected holes in
 * Validate. Lengths enter and leave in millimetres; API readings are multiplied by 1000 to get
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class HoleCommands
    {
        /// <summary>
        /// Cuts one feature of the requested kind, or two for a counterbore, and returns an
        /// anonymous summary. If a later step throws, such as the chamfer or the final rebuild,
        /// cuts already made are not removed by this method.
        /// </summary>
        public static object CreateHoleFeature(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            // The kind is trimmed, lower-cased and has hyphens turned into underscores, so "
            // Semicircular-Slot" becomes "semicircular_slot". The snake key is used unless it is
            // missing or blank, in which case the camel key is required.
            var kind = RequiredEither(args, "feature_kind", "featureKind").Trim().ToLowerInvariant().Replace('-', '_');
            // Each option is read under its snake_case key first, with the camelCase key's value,
            // or the default, as the fallback.
            var plane = args.String("plane_name", args.String("planeName", "Front Plane"));
            var name = args.String("feature_name", args.String("featureName", "CSharp_Hole"));
            var x = args.Double("center_x_mm", args.Double("centerXMm", 0));
            var y = args.Double("center_y_mm", args.Double("centerYMm", 0));
            // The diameter defaults to 5 mm and must lie in (0, 1000] mm; it is the hole diameter,
            // or the slot width for slots.
            var diameter = Positive(args.Double("diameter_mm", args.Double("diameterMm", 5)), "diameter_mm", 1000);
            // The direction flag is passed to every cut this call makes, so all features of one
            // hole cut toward the same side of the plane.
            var direction = args.Boolean("direction", true);
            var featureNames = new List<string>();
            if (kind == "blind")
            {
                // A blind hole requires a depth in (0, 5000] mm; there is no default.
                var depth = RequiredPositive(args, "depth_mm", "depthMm", 5000);
                featureNames.Add(CreateCircleCut(model, plane, x, y, diameter, depth, false, direction, name));
            }
            else if (kind == "through")
            {
                // The cut's through-all flag is set here, so the extent comes from the part rather
                // than from a depth argument.
                featureNames.Add(CreateCircleCut(model, plane, x, y, diameter, 1, true, direction, name));
            }
            else if (kind == "counterbore")
            {
                // A counterbore is two coaxial cuts: a through cut at the main diameter first,
                // then a blind cut at the wider diameter. Their names get "_Through" and
                // "_Counterbore" suffixes.
                var counterboreDiameter = RequiredPositive(args, "secondary_diameter_mm", "secondaryDiameterMm", 2000);
                var counterboreDepth = RequiredPositive(args, "secondary_depth_mm", "secondaryDepthMm", 5000);
                // The secondary diameter must be strictly larger; a 5 mm hole with a 5 mm
                // counterbore is rejected before anything is cut.
                if (counterboreDiameter <= diameter) throw new ArgumentException("secondary_diameter_mm must exceed diameter_mm.");
                featureNames.Add(CreateCircleCut(model, plane, x, y, diameter, 1, true, direction, name + "_Through"));
                featureNames.Add(CreateCircleCut(model, plane, x, y, counterboreDiameter, counterboreDepth, false, direction, name + "_Counterbore"));
            }
            else if (kind == "countersink")
            {
                var countersinkDiameter = RequiredPositive(args, "secondary_diameter_mm", "secondaryDiameterMm", 2000);
                if (countersinkDiameter <= diameter) throw new ArgumentException("secondary_diameter_mm must exceed diameter_mm.");
                // The included angle defaults to 90 degrees and must lie in [10, 170).
                var angle = args.Double("included_angle_deg", args.Double("includedAngleDeg", 90));
                if (angle < 10 || angle >= 170) throw new ArgumentOutOfRangeException("included_angle_deg");
                featureNames.Add(CreateCircleCut(model, plane, x, y, diameter, 1, true, direction, name + "_Through"));
                // The entry edge is searched for only after the through cut exists, because the
                // circular edge of radius diameter/2 at the sketch plane is created by that cut.
                var target = FindEntryEdge(model, plane, x, y, diameter / 2);
                // Clearing first leaves only the found edge selected when the chamfer is inserted.
                model.ClearSelection2(true);
                IEntity edgeEntity = target as IEntity;
                if (edgeEntity == null || !edgeEntity.Select4(false, null)) throw new InvalidOperationException("Countersink entry edge selection failed.");
                // The angle-distance chamfer takes the radial step as its distance and half the
                // included angle, in radians, as its angle. For a 6 mm hole with a 10 mm
                // countersink at 90 degrees, the distance is 2 mm and the angle is 90·π/360 = π/4.
                var chamfer = model.FeatureManager.InsertFeatureChamfer(
                    (int)swFeatureChamferOption_e.swFeatureChamferKeepFeature,
                    (int)swChamferType_e.swChamferAngleDistance,
                    PartGeometry.Mm((countersinkDiameter - diameter) / 2),
                    angle * Math.PI / 360,
                    0,
                    0,
                    0,
                    0
                );
                if (chamfer == null) throw new InvalidOperationException("Countersink chamfer creation failed.");
                // The name is read back after assignment, so the returned list holds whatever name
                // the feature actually has.
                chamfer.Name = name + "_Countersink";
                featureNames.Add(chamfer.Name);
            }
            else if (kind == "semicircular_slot")
            {
                // For a slot, the center is the start point and an end point is required; the
                // diameter is used as the slot width.
                var endX = RequiredDouble(args, "slot_end_x_mm", "slotEndXMm");
                var endY = RequiredDouble(args, "slot_end_y_mm", "slotEndYMm");
                // Start and end points closer than 1e-9 mm are rejected, since they would give a
                // zero-length slot.
                if (Math.Sqrt((endX - x) * (endX - x) + (endY - y) * (endY - y)) < 1e-9) throw new ArgumentException("Slot start and end cannot coincide.");
                // A slot is cut through-all unless either depth key is present, in which case that
                // depth is required and range-checked.
                var throughAll = !args.Contains("depth_mm") && !args.Contains("depthMm");
                var depth = throughAll ? 1 : RequiredPositive(args, "depth_mm", "depthMm", 5000);
                featureNames.Add(CreateSlotCut(model, plane, x, y, endX, endY, diameter, depth, throughAll, direction, name));
            }
            else throw new NotSupportedException("feature_kind must be blind, through, counterbore, countersink, or semicircular_slot.");
            // The rebuild must report success for the command to report success.
            if (!model.ForceRebuild3(false)) throw new InvalidOperationException("Hole feature rebuild failed.");
            model.ClearSelection2(true);
            // The through flag repeats each kind's rule: through, counterbore and countersink all
            // include a through-all cut, and a slot counts as through only when no depth key was
            // given.
            return new
            {
                command = "create-hole-feature",
                success = true,
                feature = new
                {
                    feature_kind = kind,
                    center_mm = new[] { x, y },
                    diameter_mm = diameter,
                    plane_name = plane,
                    feature_names = featureNames,
                    through = kind == "through" || kind == "counterbore" || kind == "countersink" || (kind == "semicircular_slot" && !args.Contains("depth_mm") && !args.Contains("depthMm"))
                },
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// Always reports the measured B-Rep. When expected holes are given, it also validates
        /// them; a failed validation throws, so the per-check details are not returned in that
        /// case.
        /// </summary>
        public static object InspectHoleFeatures(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            var measurements = CollectMeasurements(model);
            // The snake key is checked first; with neither key present, the list is empty and no
            // validation runs.
            var expected = args.Contains("expected_holes") ? args.ObjectList("expected_holes") : args.Contains("expectedHoles") ? args.ObjectList("expectedHoles") : new List<IDictionary<string, object>>();
            var positionTolerance = args.Double("position_tolerance_mm", args.Double("positionToleranceMm", 0.1));
            var diameterTolerance = args.Double("diameter_tolerance_mm", args.Double("diameterToleranceMm", 0.05));
            var axisTolerance = args.Double("axis_tolerance", args.Double("axisTolerance", 0.0001));
            // The axis tolerance is capped at 1 because the axis error it bounds, 1 minus |cos| of
            // the angle between axes, lies in [0, 1].
            if (positionTolerance <= 0 || diameterTolerance <= 0 || axisTolerance <= 0 || axisTolerance > 1) throw new ArgumentOutOfRangeException("Hole inspection tolerances must be positive.");
            object validation = null;
            if (expected.Count > 0)
            {
                // Merging defaults to off. When on, the merged segments are also added to the
                // measurements, so they appear in the B_Rep report as well as being matched.
                var mergeSplit = args.Boolean("merge_split_cylinders", args.Boolean("mergeSplitCylinders", false));
                // A copy is taken so that merged segments join the match candidates without being
                // added to measurements.Holes.
                var inspectionSegments = new List<HoleSegment>(measurements.Holes);
                if (mergeSplit)
                {
                    measurements.MergedSplitCylinders.AddRange(MergeSplitCylinderCandidates(measurements.SlotArcCandidates));
                    inspectionSegments.AddRange(measurements.MergedSplitCylinders);
                }
                var result = Validate(inspectionSegments, expected, positionTolerance, diameterTolerance, axisTolerance);
                validation = result.ToResult(positionTolerance, diameterTolerance, axisTolerance);
                if (!result.Passed) throw new InvalidOperationException("One or more expected holes failed B-Rep validation.");
            }
            return new { command = "inspect-hole-features", success = true, B_Rep = measurements.ToResult(), validation, document = DocumentCommands.Summary(model) };
        }

        /// <summary>
        /// Parses every position before cutting anything, so a malformed position stops the command
        /// with no features made. A hole that fails partway leaves the earlier holes of the pattern
        /// in place.
        /// </summary>
        public static object CreateHolePattern(SolidWorksSession session, Arguments args)
        {
            var values = args.Value("positions_mm") ?? args.Value("positionsMm");
            // Strings are excluded explicitly because a string is itself enumerable.
            if (!(values is System.Collections.IEnumerable enumerable) || values is string) throw new ArgumentException("positions_mm must be an array of [x, y] pairs.");
            var positions = new List<double[]>();
            foreach (var item in enumerable)
            {
                if (!(item is System.Collections.IEnumerable pair) || item is string) throw new ArgumentException("Each positions_mm item must be [x, y].");
                var point = pair.Cast<object>().Select(Convert.ToDouble).ToArray();
                if (point.Length != 2) throw new ArgumentException("Each positions_mm item must contain exactly x and y.");
                positions.Add(point);
            }
            // A pattern holds 1 to 500 positions.
            if (positions.Count == 0 || positions.Count > 500) throw new ArgumentOutOfRangeException("positions_mm", "Hole pattern requires 1 through 500 positions.");
            var baseName = args.String("feature_name", args.String("featureName", "CSharp_Hole_Pattern"));
            var results = new List<object>();
            for (var index = 0; index < positions.Count; index++)
            {
                // The copy is case-insensitive and takes every argument, so each hole inherits the
                // kind, diameter, plane and any other options given for the pattern.
                var holeValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in args.CopyValues()) holeValues[pair.Key] = pair.Value;
                holeValues.Remove("positions_mm"); holeValues.Remove("positionsMm");
                // Per-hole values are written under snake keys, which CreateHoleFeature reads
                // first, so a camelCase centre or name in the pattern arguments has no effect.
                // With base "Bolt", the holes are named "Bolt_1", "Bolt_2" and so on; a
                // counterbore then yields "Bolt_1_Through" and "Bolt_1_Counterbore".
                holeValues["center_x_mm"] = positions[index][0]; holeValues["center_y_mm"] = positions[index][1]; holeValues["feature_name"] = baseName + "_" + (index + 1);
                results.Add(CreateHoleFeature(session, new Arguments(holeValues)));
            }
            return new { command = "create-hole-pattern", success = true, count = results.Count, positions_mm = positions, features = results };
        }

        /// <summary>
        /// Unlike the commands, this returns null for a non-part document instead of throwing, and
        /// it never merges split cylinders.
        /// </summary>
        internal static object CollectGeometrySummary(ModelDoc2 model)
        {
            if (!(model is PartDoc) || model.GetType() != (int)swDocumentTypes_e.swDocPART) return null;
            return CollectMeasurements(model).ToResult();
        }

        /// <summary>
        /// Selects the plane, sketches a circle of radius diameter/2 at the given centre, cuts with
        /// it, and returns the name read back after renaming the cut.
        /// </summary>
        private static string CreateCircleCut(ModelDoc2 model, string plane, double xMm, double yMm, double diameterMm, double depthMm, bool throughAll, bool direction, string name)
        {
            PartGeometry.SelectPlane(model, plane);
            PartGeometry.CreateCircleSketch(model, PartGeometry.Mm(xMm), PartGeometry.Mm(yMm), PartGeometry.Mm(diameterMm / 2));
            var cut = PartGeometry.Cut(model, PartGeometry.Mm(depthMm), throughAll, direction, 0, false);
            cut.Name = name;
            return cut.Name;
        }

        /// <summary>
        /// The first InsertSketch opens a sketch on the selected plane and the second leaves it
        /// once the slot is drawn. Selecting one of the slot's segments afterwards gives the cut
        /// that sketch as its selection.
        /// </summary>
        private static string CreateSlotCut(ModelDoc2 model, string plane, double startX, double startY, double endX, double endY, double widthMm, double depthMm, bool throughAll, bool direction, string name)
        {
            PartGeometry.SelectPlane(model, plane);
            model.SketchManager.InsertSketch(true);
            // This draws a straight slot measured centre to centre, with the width and the start
            // and end points in model units and z set to 0.
            var slot = model.SketchManager.CreateSketchSlot((int)swSketchSlotCreationTypes_e.swSketchSlotCreationTypes_line, (int)swSketchSlotLengthType_e.swSketchSlotLengthType_CenterCenter, PartGeometry.Mm(widthMm), PartGeometry.Mm(startX), PartGeometry.Mm(startY), 0, PartGeometry.Mm(endX), PartGeometry.Mm(endY), 0, 0, 0, 0, 1, false);
            var sketch = model.SketchManager.ActiveSketch;
            // The segments are read while the sketch is still active, before the second
            // InsertSketch call.
            object[] segments = sketch == null ? null : sketch.GetSketchSegments() as object[];
            var segment = segments == null ? null : segments.FirstOrDefault() as SketchSegment;
            if (slot == null || segment == null) throw new InvalidOperationException("Slot sketch creation failed.");
            model.SketchManager.InsertSketch(true);
            model.ClearSelection2(true);
            if (!segment.Select2(false, 0)) throw new InvalidOperationException("Slot sketch selection failed.");
            var cut = PartGeometry.Cut(model, PartGeometry.Mm(depthMm), throughAll, direction, 0, false);
            cut.Name = name;
            return cut.Name;
        }

        /// <summary>
        /// Looks for circular edges whose radius is within 0.01 mm of the hole radius and returns
        /// the one whose centre is nearest the hole's entry point. Any edge farther than 0.1 mm
        /// from that point is rejected with an exception.
        /// </summary>
        private static Edge FindEntryEdge(ModelDoc2 model, string plane, double xMm, double yMm, double radiusMm)
        {
            var entryPoint = EntryPoint(plane, xMm, yMm);
            var matches = new List<EdgeDistance>();
            foreach (var edge in PartGeometry.GetEdges(model))
            {
                var curve = edge.GetCurve() as Curve;
                if (curve == null || !curve.IsCircle()) continue;
                var values = PartGeometry.ToDoubles(curve.CircleParams);
                // Edges whose circle parameters have fewer than seven values are skipped. Index 6
                // is the radius and indices 0 to 2 are the centre, both in metres.
                if (values.Length < 7 || Math.Abs(values[6] * 1000 - radiusMm) > 0.01) continue;
                var distance = Math.Sqrt(Math.Pow(values[0] * 1000 - entryPoint[0], 2) + Math.Pow(values[1] * 1000 - entryPoint[1], 2) + Math.Pow(values[2] * 1000 - entryPoint[2], 2));
                matches.Add(new EdgeDistance(edge, distance));
            }
            var result = matches.OrderBy(item => item.Distance).FirstOrDefault();
            if (result == null || result.Distance > 0.1) throw new InvalidOperationException("Could not locate the countersink entry edge by center and radius.");
            return result.Edge;
        }

        /// <summary>
        /// Fills a fresh GeometryMeasurements from the part box and from every cylindrical face of
        /// each solid body. The cylinder parameters give a point on the axis (indices 0 to 2), the
        /// axis direction (3 to 5) and the radius (6), all in metres.
        /// </summary>
        private static GeometryMeasurements CollectMeasurements(ModelDoc2 model)
        {
            var result = new GeometryMeasurements();
            var part = model as PartDoc;
            var box = PartGeometry.ToDoubles(part.GetPartBox(true));
            // The absolute values of the max-minus-min extents give an envelope in millimetres; it
            // stays null if the box has fewer than six values.
            if (box.Length >= 6) result.EnvelopeMm = new[] { Math.Abs(box[3] - box[0]) * 1000, Math.Abs(box[4] - box[1]) * 1000, Math.Abs(box[5] - box[2]) * 1000 };
            // A null body array is treated as empty, so a part with no solid bodies yields empty
            // lists.
            var bodies = (part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]) ?? new object[0];
            for (var bodyIndex = 0; bodyIndex < bodies.Length; bodyIndex++)
            {
                var body = bodies[bodyIndex] as Body2;
                var faces = (body == null ? null : body.GetFaces() as object[]);
                if (faces == null) continue;
                for (var faceIndex = 0; faceIndex < faces.Length; faceIndex++)
                {
                    var face = faces[faceIndex] as Face2;
                    var surface = face == null ? null : face.GetSurface() as Surface;
                    if (surface == null || !surface.IsCylinder()) continue;
                    var values = PartGeometry.ToDoubles(surface.CylinderParams);
                    if (values.Length < 7) continue;
                    // The radius in metres times 2000 gives the diameter in millimetres, and the
                    // area in m² times 1e6 gives mm².
                    var diameter = values[6] * 2000;
                    var area = face.GetArea() * 1000000;
                    // The axial length comes from area = π·d·L for a full cylinder; a 6 mm hole 10
                    // mm long has 188.5 mm², and 188.5/(6π) = 10. A face covering only part of the
                    // circumference gives a proportionally shorter length.
                    var segment = new HoleSegment
                    {
                        DiameterMm = diameter,
                        PositionMm = new[] { values[0] * 1000, values[1] * 1000, values[2] * 1000 },
                        Axis = Normalize(new[] { values[3], values[4], values[5] }),
                        AreaMm2 = area,
                        AxialLengthMm = diameter > 0 ? area / (Math.PI * diameter) : 0,
                        // A hole's wall faces its axis, against the cylinder's outward normal.
                        Internal = !face.FaceInSurfaceSense(),
                        LoopCount = face.GetLoopCount(),
                        EdgeCount = face.GetEdgeCount(),
                        BodyIndex = bodyIndex,
                        FaceIndex = faceIndex
                    };
                    result.Cylinders.Add(segment);
                    // An internal face with at most two edges, as a plain wall bounded by its two
                    // end circles has, counts as a hole. Other internal faces become slot-arc
                    // candidates, and external faces are kept only in Cylinders.
                    if (segment.Internal && segment.EdgeCount <= 2) result.Holes.Add(segment);
                    else if (segment.Internal) result.SlotArcCandidates.Add(segment);
                }
            }
            // Holes are grouped without a diameter check, so a coaxial counterbore and its through
            // hole fall into one group.
            result.Groups.AddRange(Group(result.Holes, false));
            return result;
        }

        /// <summary>
        /// Groups are formed greedily in input order: each segment joins the first group that
        /// qualifies, so the result can depend on the order in which faces are visited.
        /// </summary>
        private static IEnumerable<HoleGroup> Group(IEnumerable<HoleSegment> segments, bool sameDiameter = true)
        {
            var groups = new List<HoleGroup>();
            foreach (var segment in segments)
            {
                // A segment joins an existing group only if all of these hold: its axis is
                // parallel within 1e-5, it lies within 0.05 mm of the group's axis line, it is on
                // the same body, and, for split cylinders, its diameter is within 0.01 mm of the
                // group's first segment. The group keeps the first segment's position and axis.
                var group = groups.FirstOrDefault(value => Math.Abs(1 - Math.Abs(Dot(value.Axis, segment.Axis))) <= 1e-5 && AxisDistance(segment.PositionMm, value.PositionMm, value.Axis) <= 0.05 && value.Segments.Any() && value.Segments[0].BodyIndex == segment.BodyIndex && (!sameDiameter || Math.Abs(value.Segments[0].DiameterMm - segment.DiameterMm) <= 0.01));
                // A new group is anchored at this segment's position and axis, and later members
                // are measured against that anchor.
                if (group == null) { group = new HoleGroup(segment.PositionMm, segment.Axis); groups.Add(group); }
                group.Segments.Add(segment);
            }
            return groups;
        }

        /// <summary>
        /// Groups slot-arc candidates with the diameter check on and merges each group of two or
        /// more faces into one segment. It runs lazily, only when the result is enumerated. Two
        /// half-cylinder faces of a 6 mm, 10 mm-long hole each have 94.25 mm² and a 5 mm axial
        /// length, so the merged segment has 188.5 mm² and 10 mm.
        /// </summary>
        private static IEnumerable<HoleSegment> MergeSplitCylinderCandidates(IEnumerable<HoleSegment> segments)
        {
            foreach (var group in Group(segments).Where(value => value.Segments.Count >= 2))
            {
                var first = group.Segments[0];
                yield return new HoleSegment
                {
                    DiameterMm = group.Segments.Average(value => value.DiameterMm),
                    PositionMm = first.PositionMm,
                    Axis = first.Axis,
                    AreaMm2 = group.Segments.Sum(value => value.AreaMm2),
                    AxialLengthMm = group.Segments.Sum(value => value.AxialLengthMm),
                    Internal = true,
                    LoopCount = group.Segments.Sum(value => value.LoopCount),
                    EdgeCount = group.Segments.Sum(value => value.EdgeCount),
                    BodyIndex = first.BodyIndex,
                    FaceIndex = -1,
                    SourceFaceCount = group.Segments.Count,
                    MergedSplitCylinder = true
                };
            }
        }

        /// <summary>
        /// Matches expected holes in list order. Each picks the lowest-score unused actual segment,
        /// whether or not it is within tolerance, and only a match within all tolerances reserves
        /// that segment. An earlier expected hole can therefore take a segment that a later one
        /// fits better.
        /// </summary>
        private static ValidationResult Validate(IList<HoleSegment> holes, IList<IDictionary<string, object>> expected, double positionTolerance, double diameterTolerance, double axisTolerance)
        {
            var used = new HashSet<int>();
            var checks = new List<object>();
            var passed = true;
            for (var expectedIndex = 0; expectedIndex < expected.Count; expectedIndex++)
            {
                var item = expected[expectedIndex];
                var diameter = Convert.ToDouble(Value(item, "diameter_mm", "diameterMm"));
                var expectedAxis = OptionalAxis(item);
                var position = PositionArray(Value(item, "position_mm", "positionMm"), expectedAxis);
                var minimumAxialLength = OptionalDouble(item, "minimum_axial_length_mm", "minimumAxialLengthMm");
                if (minimumAxialLength.HasValue && minimumAxialLength.Value <= 0) throw new ArgumentOutOfRangeException("minimum_axial_length_mm");
                Match best = null;
                for (var index = 0; index < holes.Count; index++)
                {
                    if (used.Contains(index)) continue;
                    var hole = holes[index];
                    var diameterError = Math.Abs(hole.DiameterMm - diameter);
                    // The position error is the distance of the expected point from the actual
                    // axis line, so any point along the hole's axis counts as on-centre.
                    var positionError = AxisDistance(position, hole.PositionMm, hole.Axis);
                    // With no expected axis, the axis error is 0. Otherwise a reversed axis counts
                    // as aligned, and a 1-degree tilt gives 1 − cos 1° ≈ 1.52e-4, beyond the
                    // default tolerance of 1e-4.
                    var axisError = expectedAxis == null ? 0 : 1 - Math.Abs(Dot(Normalize(expectedAxis), Normalize(hole.Axis)));
                    var match = new Match(index, hole, diameterError, positionError, axisError);
                    if (best == null || match.Score < best.Score) best = match;
                }
                // The minimum axial length is checked with 0.05 mm of slack, so a 9.96 mm measured
                // length satisfies a 10 mm minimum.
                var matched = best != null && best.DiameterError <= diameterTolerance && best.PositionError <= positionTolerance && best.AxisError <= axisTolerance && (!minimumAxialLength.HasValue || best.Segment.AxialLengthMm + 0.05 >= minimumAxialLength.Value);
                if (matched) used.Add(best.Index); else passed = false;
                // Without an id, the check is named by its 1-based position, such as "hole-1".
                var id = item.ContainsKey("id") ? Convert.ToString(item["id"]) : "hole-" + (expectedIndex + 1);
                checks.Add(new { id, matched, expected_diameter_mm = diameter, expected_position_mm = position, expected_axis = expectedAxis, actual_diameter_mm = best == null ? (double?)null : best.Segment.DiameterMm, actual_axis = best == null ? null : best.Segment.Axis, diameter_error_mm = best == null ? (double?)null : best.DiameterError, position_error_mm = best == null ? (double?)null : best.PositionError, axis_alignment_error = best == null ? (double?)null : best.AxisError, minimum_axial_length_mm = minimumAxialLength, actual_axial_length_mm = best == null ? (double?)null : best.Segment.AxialLengthMm, merged_split_cylinder = best != null && best.Segment.MergedSplitCylinder, source_face_count = best == null ? 0 : best.Segment.SourceFaceCount, method = minimumAxialLength.HasValue ? "B-Rep diameter, axis direction/position, and cylindrical surface coverage" : "B-Rep diameter and axis direction/position" });
            }
            // The unmatched count is the number of actual segments that no expected hole reserved.
            return new ValidationResult(passed, checks, Math.Max(0, holes.Count - used.Count));
        }

        /// <summary>
        /// Returns the snake key's value, or else the camel key's, and throws naming the snake key
        /// if neither is present.
        /// </summary>
        private static object Value(IDictionary<string, object> map, string snake, string camel)
        {
            object value; if (map.TryGetValue(snake, out value) || map.TryGetValue(camel, out value)) return value;
            throw new ArgumentException("Expected hole is missing " + snake + ".");
        }

        private static double? OptionalDouble(IDictionary<string, object> map, string snake, string camel)
        {
            object value;
            if (map.TryGetValue(snake, out value) || map.TryGetValue(camel, out value)) return Convert.ToDouble(value);
            return null;
        }

        /// <summary>
        /// Accepts [x, y] or [x, y, z]; a two-value position gets z = 0. This is allowed only when
        /// the expected axis is absent or within 0.9999 of ±Z, since for a Z-axis hole the distance
        /// to the axis line does not depend on z.
        /// </summary>
        private static double[] PositionArray(object value, double[] expectedAxis)
        {
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null || value is string) throw new ArgumentException("position_mm must be an array.");
            var result = enumerable.Cast<object>().Select(Convert.ToDouble).ToArray();
            if (result.Length == 2)
            {
                if (expectedAxis != null && Math.Abs(Normalize(expectedAxis)[2]) < 0.9999) throw new ArgumentException("Two-value position_mm is only valid for a Z-axis hole; use [x, y, z] otherwise.");
                return new[] { result[0], result[1], 0 };
            }
            if (result.Length != 3) throw new ArgumentException("position_mm must contain [x, y] or [x, y, z].");
            return result;
        }

        /// <summary>
        /// Reads the axis under "axis", "axis_vector" or "axisVector", in that order. It accepts
        /// the letters x, y or z in any case and with surrounding spaces, or any three-number
        /// vector, which is normalized so a zero vector throws.
        /// </summary>
        private static double[] OptionalAxis(IDictionary<string, object> map)
        {
            object value;
            if (!map.TryGetValue("axis", out value) && !map.TryGetValue("axis_vector", out value) && !map.TryGetValue("axisVector", out value)) return null;
            var text = value as string;
            if (text != null)
            {
                var axis = text.Trim().ToLowerInvariant();
                if (axis == "x") return new[] { 1.0, 0.0, 0.0 };
                if (axis == "y") return new[] { 0.0, 1.0, 0.0 };
                if (axis == "z") return new[] { 0.0, 0.0, 1.0 };
                throw new ArgumentException("Expected hole axis must be x, y, z, or a three-value vector.");
            }
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null) throw new ArgumentException("Expected hole axis must be x, y, z, or a three-value vector.");
            var vector = enumerable.Cast<object>().Select(Convert.ToDouble).ToArray();
            if (vector.Length != 3) throw new ArgumentException("Expected hole axis vector must contain three values.");
            return Normalize(vector);
        }

        /// <summary>
        /// Gives the perpendicular distance of a point from the line through origin along axis; for
        /// point (3, 4, 7), origin (0, 0, 0) and axis (0, 0, 2), the result is 5.
        /// </summary>
        private static double AxisDistance(double[] point, double[] origin, double[] axis)
        {
            var direction = Normalize(axis);
            var delta = new[] { point[0] - origin[0], point[1] - origin[1], point[2] - origin[2] };
            var projection = Dot(delta, direction);
            return Math.Sqrt(delta.Select((value, index) => Math.Pow(value - projection * direction[index], 2)).Sum());
        }

        /// <summary>
        /// Every axis goes through here, so a vector shorter than 1e-12 stops the command with an
        /// exception instead of dividing by near zero.
        /// </summary>
        private static double[] Normalize(double[] vector)
        {
            var magnitude = Math.Sqrt(Dot(vector, vector));
            if (magnitude <= 1e-12) throw new InvalidOperationException("Cylinder axis has zero magnitude.");
            return vector.Select(value => value / magnitude).ToArray();
        }

        /// <summary>
        /// Only the first three components are used.
        /// </summary>
        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        private static double[] EntryPoint(string plane, double x, double y)
        {
            var name = (plane ?? string.Empty).ToLowerInvariant();
            // The sketch x and y are mapped to model coordinates by plane name, checking English
            // names in lower case and the Chinese names as given: the top plane's sketch y runs
            // along -Z and the right plane's sketch x along -Z. Any other plane is treated as
            // lying at z = 0.
            if (name.Contains("top") || plane.Contains("上视")) return new[] { x, 0.0, -y };
            // "top" is tested before "right", so a plane name containing both is mapped as the top
            // plane.
            if (name.Contains("right") || plane.Contains("右视")) return new[] { 0.0, y, -x };
            return new[] { x, y, 0.0 };
        }

        /// <summary>
        /// Both the PartDoc interface and the part document type code are required.
        /// </summary>
        private static ModelDoc2 RequirePart(ModelDoc2 model)
        {
            if (!(model is PartDoc) || model.GetType() != (int)swDocumentTypes_e.swDocPART) throw new InvalidOperationException("Active document must be a SolidWorks part.");
            return model;
        }

        private static double RequiredPositive(Arguments args, string snake, string camel, double maximum) { return Positive(RequiredDouble(args, snake, camel), snake, maximum); }

        /// <summary>
        /// A present key is read with NaN as its default, which Positive rejects when the value
        /// goes through it.
        /// </summary>
        private static double RequiredDouble(Arguments args, string snake, string camel)
        {
            if (args.Contains(snake)) return args.Double(snake, double.NaN);
            if (args.Contains(camel)) return args.Double(camel, double.NaN);
            throw new ArgumentException("Missing required parameter: " + snake);
        }

        /// <summary>
        /// Rejects NaN, infinities, zero and negatives; the maximum itself is allowed.
        /// </summary>
        private static double Positive(double value, string name, double maximum)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > maximum) throw new ArgumentOutOfRangeException(name);
            return value;
        }

        /// <summary>
        /// A blank snake value counts as missing, and then the camel key must be present.
        /// </summary>
        private static string RequiredEither(Arguments args, string snake, string camel)
        {
            var value = args.String(snake, null);
            return string.IsNullOrWhiteSpace(value) ? args.RequiredString(camel) : value;
        }

        /// <summary>
        /// Pairs a candidate edge with its centre's distance, in millimetres, from the expected
        /// entry point.
        /// </summary>
        private sealed class EdgeDistance
        {
            public EdgeDistance(Edge edge, double distance) { Edge = edge; Distance = distance; }
            public Edge Edge { get; private set; }
            public double Distance { get; private set; }
        }

        /// <summary>
        /// Describes one cylindrical face, or several merged faces. A merged segment has FaceIndex
        /// −1, counts its faces in SourceFaceCount, and sums area, axial length, loops and edges.
        /// </summary>
        private sealed class HoleSegment
        {
            public double DiameterMm;
            public double[] PositionMm;
            public double[] Axis;
            public double AreaMm2;
            public double AxialLengthMm;
            public bool Internal;
            public int LoopCount;
            public int EdgeCount;
            public int BodyIndex;
            public int FaceIndex;
            public int SourceFaceCount = 1;
            public bool MergedSplitCylinder;
            /// <summary>
            /// The same position array is reported as both position_mm and center_mm, and
            /// classification is always "unknown".
            /// </summary>
            public object ToResult() { return new { diameter_mm = DiameterMm, position_mm = PositionMm, center_mm = PositionMm, axis = Axis, area_mm2 = AreaMm2, axial_length_mm = AxialLengthMm, @internal = Internal, loop_count = LoopCount, edge_count = EdgeCount, body_index = BodyIndex, face_index = FaceIndex, source_face_count = SourceFaceCount, merged_split_cylinder = MergedSplitCylinder, classification = "unknown", blind_through_evidence = "B-Rep cylinder boundaries do not alone distinguish blind from through" }; }
        }

        /// <summary>
        /// A set of coaxial segments on one body, placed at the first member's position and axis.
        /// </summary>
        private sealed class HoleGroup
        {
            public double[] PositionMm;
            public double[] Axis;
            public List<HoleSegment> Segments;
            public HoleGroup(double[] position, double[] axis) { PositionMm = position; Axis = axis; Segments = new List<HoleSegment>(); }
            public object ToResult()
            {
                // Diameters are rounded to 6 decimals and deduplicated; a 6 mm hole with a coaxial
                // 10 mm counterbore gives [6, 10] and is reported as compound.
                var diameters = Segments.Select(item => Math.Round(item.DiameterMm, 6)).Distinct().OrderBy(value => value).ToArray();
                return new { position_mm = PositionMm, axis = Axis, segment_count = Segments.Count, diameter_values_mm = diameters, structure = diameters.Length > 1 ? "compound" : "simple", segments = Segments.Select(item => item.ToResult()).ToArray() };
            }
        }

        /// <summary>
        /// Holds one measurement pass. MergedSplitCylinders is filled only by InspectHoleFeatures
        /// when merging is requested, so the summary from CollectGeometrySummary always lists none.
        /// </summary>
        private sealed class GeometryMeasurements
        {
            public double[] EnvelopeMm;
            public List<HoleSegment> Holes;
            public List<HoleSegment> Cylinders;
            public List<HoleSegment> SlotArcCandidates;
            public List<HoleSegment> MergedSplitCylinders;
            public List<HoleGroup> Groups;
            public GeometryMeasurements()
            {
                Holes = new List<HoleSegment>();
                Cylinders = new List<HoleSegment>();
                SlotArcCandidates = new List<HoleSegment>();
                Groups = new List<HoleGroup>();
                MergedSplitCylinders = new List<HoleSegment>();
            }
            /// <summary>
            /// The compound groups repeat HoleGroup's rule of more than one distinct diameter
            /// rounded to 6 decimals.
            /// </summary>
            public object ToResult()
            {
                return new
                {
                    unit = "mm",
                    source = "SolidWorks API GetPartBox(true) plus B-Rep cylindrical faces",
                    envelope_mm = EnvelopeMm == null ? null : new { x = EnvelopeMm[0], y = EnvelopeMm[1], z = EnvelopeMm[2], source = "model_xyz" },
                    internal_cylindrical_faces = Holes.Select(item => item.ToResult()).ToArray(),
                    internal_cylindrical_face_count = Holes.Count,
                    coaxial_groups = Groups.Select(item => item.ToResult()).ToArray(),
                    compound_hole_groups = Groups.Where(item => item.Segments.Select(value => Math.Round(value.DiameterMm, 6)).Distinct().Count() > 1).Select(item => item.ToResult()).ToArray(),
                    slot_arc_candidates = SlotArcCandidates.Select(item => item.ToResult()).ToArray(),
                    merged_split_cylinders = MergedSplitCylinders.Select(item => item.ToResult()).ToArray(),
                    all_cylindrical_faces = Cylinders.Select(item => item.ToResult()).ToArray(),
                    warnings = new string[0]
                };
            }
        }

        /// <summary>
        /// Scores a candidate as diameter error plus position error (both in mm) plus 100 times the
        /// axis error; errors of 0.02 mm, 0.05 mm and 0.0001 give 0.08.
        /// </summary>
        private sealed class Match
        {
            public int Index;
            public HoleSegment Segment;
            public double DiameterError;
            public double PositionError;
            public double AxisError;
            public double Score;
            public Match(int index, HoleSegment segment, double diameterError, double positionError, double axisError) { Index = index; Segment = segment; DiameterError = diameterError; PositionError = positionError; AxisError = axisError; Score = diameterError + positionError + axisError * 100; }
        }

        /// <summary>
        /// Carries the overall pass flag, one check object per expected hole, and the count of
        /// actual segments left unmatched.
        /// </summary>
        private sealed class ValidationResult
        {
            public bool Passed;
            public List<object> Checks;
            public int Unmatched;
            public ValidationResult(bool passed, List<object> checks, int unmatched) { Passed = passed; Checks = checks; Unmatched = unmatched; }
            public object ToResult(double positionTolerance, double diameterTolerance, double axisTolerance) { return new { result = Passed ? "pass" : "fail", position_tolerance_mm = positionTolerance, diameter_tolerance_mm = diameterTolerance, axis_tolerance = axisTolerance, checks = Checks, unmatched_actual_holes = Unmatched }; }
        }
    }
}
