/*
 * Builds a sketch profile on a part and can turn it into a boss, cut, mid-plane boss or revolve
 * feature, driven by an argument bag where most options are read under a snake_case key with a
 * camelCase fallback. Control runs from argument checks to choosing or creating the part,
 * selecting a plane or creating an offset plane, building the sketch through ProfileFactory,
 * making one feature, rebuilding, an optional body-count check and an optional save. Lengths
 * arrive in millimeters and go through PartGeometry.Mm before every API call, and angles arrive in
 * degrees and are converted to radians. The anonymous result reports the sketch, the feature, the
 * body count and the selection details.
 */
using System;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class PartFeatureCommands
    {
        public static object CreateProfileFeature(SolidWorksSession session, Arguments args)
        {
            // Trimming, lowercasing and turning underscores into hyphens make "Revolve_Cut " and
            // "revolve-cut" choose the same branch.
            var featureType = args.String("feature_type", args.String("featureType", "boss"))
                .Trim().ToLowerInvariant().Replace('_', '-');
            var sketchOnly = featureType == "sketch-only";
            var revolve = featureType == "revolve-boss" || featureType == "revolve-cut";
            if (!sketchOnly && !revolve && featureType != "boss" && featureType != "cut" && featureType != "midplane-boss")
                throw new NotSupportedException("Unknown feature_type: " + featureType);
            var depth = args.Double("depth_mm", args.Double("depthMm", 10));
            var startOffset = args.Double("start_offset_mm", args.Double("startOffsetMm", 0));
            // The angle is in radians from here on, so 90 becomes about 1.5708, and the check
            // below compares against 2π. The 1e-9 slack keeps an input of exactly 360 from failing
            // through rounding.
            var angle = args.Double("angle_deg", args.Double("angleDeg", 360)) * Math.PI / 180.0;
            // Depth, start offset and angle are checked only when a feature will be built, so
            // sketch-only requests skip them. Depth must lie in (0, 5000], and positive infinity
            // fails the upper bound.
            if (!sketchOnly)
            {
                if (depth <= 0 || depth > 5000 || double.IsNaN(depth)) throw new ArgumentOutOfRangeException("depth_mm");
                if (startOffset < 0 || startOffset > 5000 || double.IsNaN(startOffset) || double.IsInfinity(startOffset))
                    throw new ArgumentOutOfRangeException("start_offset_mm");
                if (revolve && (angle <= 0 || angle > Math.PI * 2 + 1e-9 || double.IsNaN(angle))) throw new ArgumentOutOfRangeException("angle_deg");
            }
            // A negative offset is allowed here because CreateOffsetPlane flips the plane for
            // negative values, but the value must be finite.
            var offsetPlane = args.Double("offset_plane_mm", args.Double("offsetPlaneMm", 0));
            if (double.IsNaN(offsetPlane) || double.IsInfinity(offsetPlane)) throw new ArgumentOutOfRangeException("offset_plane_mm");
            var model = session.Application.ActiveDoc as ModelDoc2;
            // A new part is made when no document is active or create_new_part is set. The type
            // check that follows still rejects an active assembly or drawing.
            if (model == null || args.Boolean("create_new_part", args.Boolean("createNewPart", false))) model = session.NewDocument("part", args.String("template_path", args.String("templatePath", null)));
            if (model.GetType() != (int)swDocumentTypes_e.swDocPART) throw new InvalidOperationException("create-profile-feature requires a part document.");
            var plane = args.String("plane", "front");
            Feature offsetFeature = null;
            // The offset plane is created whenever the key is present, even with a value of 0. The
            // new plane is left selected so the profile sketch is placed on it.
            if (args.Contains("offset_plane_mm") || args.Contains("offsetPlaneMm"))
                offsetFeature = PartGeometry.CreateOffsetPlane(model, plane, PartGeometry.Mm(offsetPlane), args.String("support_name", args.String("supportName", "Plane_Profile_Feature")));
            else
                PartGeometry.SelectPlane(model, plane);
            // ProfileFactory works on the plane selection left by the previous step, and it is
            // passed whether a feature follows and whether a revolve is wanted.
            var selection = ProfileFactory.Create(model, args, !sketchOnly, revolve);
            var sketchName = args.String("sketch_name", args.String("sketchName", null));
            if (!string.IsNullOrWhiteSpace(sketchName)) selection.SketchFeature.Name = sketchName;
            Feature created = null;
            if (!sketchOnly)
            {
                var startFlip = args.Boolean("flip_start_offset", args.Boolean("flipStartOffset", false));
                var direction = args.Boolean("direction", true);
                // Each branch converts depth and start offset from millimeters to meters.
                // direction and merge both default to true.
                if (featureType == "boss") created = CreateBoss(model, PartGeometry.Mm(depth), direction, args.Boolean("merge", true), PartGeometry.Mm(startOffset), startFlip);
                else if (featureType == "cut") created = PartGeometry.Cut(model, PartGeometry.Mm(depth), args.Boolean("through_all", args.Boolean("throughAll", false)), direction, PartGeometry.Mm(startOffset), startFlip);
                else if (featureType == "midplane-boss") created = CreateMidplaneBoss(model, PartGeometry.Mm(depth));
                else if (featureType == "revolve-boss" || featureType == "revolve-cut")
                {
                    var cut = featureType == "revolve-cut";
                    // The revolve uses the selections that ProfileFactory left in place and a
                    // blind end condition with the angle in radians. merge defaults to true.
                    created = model.FeatureManager.FeatureRevolve2(
                        true, true, false, cut, args.Boolean("reverse_direction", args.Boolean("reverseDirection", false)),
                        false, (int)swEndConditions_e.swEndCondBlind, (int)swEndConditions_e.swEndCondBlind, angle, 0.0,
                        false, false, 0.0, 0.0, (int)swThinWallType_e.swThinWallOneDirection, 0.0, 0.0,
                        args.Boolean("merge", true), false, true);
                }
                else throw new NotSupportedException("Unknown feature_type: " + featureType);
                // A null result from any feature call counts as failure. The rename and the
                // rebuild only run after a feature exists, and a failed rebuild aborts before the
                // save.
                if (created == null) throw new InvalidOperationException(featureType + " feature creation failed.");
                var featureName = args.String("feature_name", args.String("featureName", null));
                if (!string.IsNullOrWhiteSpace(featureName)) created.Name = featureName;
                if (!model.ForceRebuild3(false)) throw new InvalidOperationException(featureType + " rebuild failed.");
            }
            // The helper plane is hidden after the feature is built, so the zoom-to-fit at the end
            // frames only the solid.
            if (offsetFeature != null) PartGeometry.HideReferenceGeometry(model, offsetFeature);
            var actualBodyCount = PartGeometry.SolidBodyCount(model);
            if (args.Contains("expected_body_count") || args.Contains("expectedBodyCount"))
            {
                // Convert.ToInt32 rounds to the nearest even integer, so an expected count of 2.5
                // becomes 2.
                var expected = Convert.ToInt32(args.Double("expected_body_count", args.Double("expectedBodyCount", actualBodyCount)));
                if (actualBodyCount != expected) throw new InvalidOperationException("Body count mismatch: expected=" + expected + ", actual=" + actualBodyCount + ".");
            }
            var outputPath = args.String("output_path", args.String("outputPath", null));
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                // Environment variables are expanded first, then the path is made absolute. The
                // model returned by Save is the one reported in output_path.
                outputPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputPath));
                model = DocumentCommands.Save(session, model, outputPath);
            }
            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();
            return new
            {
                action = "create-profile-feature",
                profile_type = selection.ProfileType,
                sketch_name = selection.SketchFeature.Name,
                feature_type = featureType,
                feature_name = created == null ? string.Empty : created.Name,
                body_count = actualBodyCount,
                selected_segment_count = selection.SelectionCountAfterClear,
                axis_selection = revolve ? "sketch-feature-mark-0-plus-axis-mark-16" : "captured-segment",
                revolve_axis_selected = selection.RevolveAxisSelected,
                auto_dimension_requested = selection.AutoDimensionRequested,
                auto_dimension_status_code = selection.AutoDimensionStatusCode,
                auto_dimension_selected_count = selection.AutoDimensionSelectedCount,
                display_dimension_count = selection.DisplayDimensionCount,
                output_path = model.GetPathName()
            };
        }
        /// <summary>
        /// Makes a blind, one-direction extrusion. The start condition becomes an offset only when
        /// startOffset is above 0, so 0 starts at the sketch plane.
        /// </summary>
        private static Feature CreateBoss(ModelDoc2 model, double depth, bool direction, bool merge, double startOffset, bool flipStartOffset)
        {
            return model.FeatureManager.FeatureExtrusion3(
                true, false, direction,
                (int)swEndConditions_e.swEndCondBlind, (int)swEndConditions_e.swEndCondBlind, depth, 0.0,
                false, false, false, false, 0.0, 0.0,
                false, false, false, false, merge, false, true,
                startOffset > 0 ? (int)swStartConditions_e.swStartOffset : (int)swStartConditions_e.swStartSketchPlane,
                startOffset, flipStartOffset);
        }
        /// <summary>
        /// The mid-plane end condition spreads totalDepth evenly on both sides of the sketch plane.
        /// The result always merges and always starts at the sketch plane.
        /// </summary>
        private static Feature CreateMidplaneBoss(ModelDoc2 model, double totalDepth)
        {
            return model.FeatureManager.FeatureExtrusion3(
                true, false, true,
                (int)swEndConditions_e.swEndCondMidPlane, (int)swEndConditions_e.swEndCondBlind, totalDepth, 0.0,
                false, false, false, false, 0.0, 0.0,
                false, false, false, false, true, false, true,
                (int)swStartConditions_e.swStartSketchPlane, 0.0, false);
        }
    }
}
