/*
 * Adds a sketch relation or a dimension to a named sketch in the active SolidWorks part. Each
 * public command checks that the document is a part, finds the sketch by a unique name anywhere in
 * the feature tree, and reads the segment indices. It then makes the change inside EditSketch,
 * which enters sketch edit mode, hands over the sketch's segments for selection by position, and
 * leaves edit mode in a finally block. Results are read back from the sketch feature, a rebuild is
 * forced, and an anonymous summary object is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorksConstants = SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class PartSketchCommands
    {
        /// <summary>
        /// Each name is handed as given to SketchAddConstraints; the check ignores case, so
        /// "sgfixed" passes and is forwarded unchanged.
        /// </summary>
        private static readonly HashSet<string> AllowedRelations = new HashSet<string>(new[]
        {
            "sgFIXED", "sgHORIZONTAL", "sgVERTICAL", "sgCOLINEAR",
            "sgPARALLEL", "sgPERPENDICULAR", "sgTANGENT", "sgCONCENTRIC",
            "sgEQUAL", "sgSYMMETRIC", "sgMIDPOINT", "sgCOINCIDENT"
        }, StringComparer.OrdinalIgnoreCase);

        public static object AddRelation(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            var sketch = FindSketchFeature(model, RequiredEither(args, "sketch_name", "sketchName"));
            var indexes = SegmentIndexes(args);
            var relation = RequiredEither(args, "relation_type", "relationType");
            if (!AllowedRelations.Contains(relation))
                throw new ArgumentException("Unsupported SolidWorks sketch relation: " + relation);
            // Counted before editing so that the later count can show whether the constraint
            // changed anything.
            var relationsBefore = CountRelations(sketch);
            EditSketch(model, sketch, (active, segments) =>
            {
                SelectSegments(indexes, segments);
                model.SketchAddConstraints(relation);
            });
            var relations = CountRelations(sketch);
            // The rebuild runs after the count is taken, so relation_count reflects the sketch
            // before rebuilding.
            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Sketch relation rebuild failed.");
            // rebuilt is true only when the count grew, so a relation that did not apply is not
            // reported as added.
            return new { operation = "add-sketch-relation", sketch_name = sketch.Name, relation_type = relation, selected_segment_count = indexes.Count, relation_count = relations, rebuilt = relations > relationsBefore };
        }

        /// <summary>
        /// The dimension text is placed at the given point in millimetres, converted through
        /// PartGeometry.Mm, with a default of (20, 20, 0) mm.
        /// </summary>
        public static object AddDimension(SolidWorksSession session, Arguments args)
        {
            var model = RequirePart(session.ActiveDocumentRequired());
            var sketch = FindSketchFeature(model, RequiredEither(args, "sketch_name", "sketchName"));
            var indexes = SegmentIndexes(args);
            DisplayDimension created = null;
            var app = session.Application;
            const int inputDimensionValuePreference = 10;
            // Captured before the try block so that the finally block can restore it even if
            // disabling fails.
            var originalInputDimensionValue = app.GetUserPreferenceToggle(inputDimensionValuePreference);
            try
            {
                // Disable the dimension-value prompt and restore the original state afterwards.
                app.SetUserPreferenceToggle(inputDimensionValuePreference, false);
                // Reading the toggle back confirms that the change actually took effect.
                if (app.GetUserPreferenceToggle(inputDimensionValuePreference))
                    throw new InvalidOperationException("SolidWorks dimension-input preference could not be disabled.");
                EditSketch(model, sketch, (active, segments) =>
                {
                    SelectSegments(indexes, segments);
                    var x = PartGeometry.Mm(args.Double("x_mm", args.Double("xMm", 20)));
                    var y = PartGeometry.Mm(args.Double("y_mm", args.Double("yMm", 20)));
                    var z = PartGeometry.Mm(args.Double("z_mm", args.Double("zMm", 0)));
                    created = model.AddDimension2(x, y, z) as DisplayDimension;
                    if (created == null) throw new InvalidOperationException("IModelDoc2.AddDimension2 returned no dimension.");
                });
            }
            finally
            {
                // If the restore check below throws, C# discards any exception already leaving the
                // try block, so the caller sees only the restore failure.
                app.SetUserPreferenceToggle(inputDimensionValuePreference, originalInputDimensionValue);
                if (app.GetUserPreferenceToggle(inputDimensionValuePreference) != originalInputDimensionValue)
                    throw new InvalidOperationException("SolidWorks dimension-input preference was not restored.");
            }
            // This counts every display dimension on the sketch feature, including ones that
            // existed before this call.
            var count = CountDisplayDimensions(sketch);
            if (!model.ForceRebuild3(false)) throw new InvalidOperationException("Sketch dimension rebuild failed.");
            if (count == 0) throw new InvalidOperationException("Sketch dimension read-back found no display dimensions.");
            // created is non-null here because the action runs before EditSketch returns and
            // throws when AddDimension2 gives nothing back.
            return new { operation = "add-sketch-dimension", sketch_name = sketch.Name, selected_segment_count = indexes.Count, display_dimension_count = count, dimension_name = created.GetNameForSelection(), rebuilt = true };
        }

        /// <summary>
        /// The selection is cleared on both sides of the edit so that leftover selections neither
        /// leak into the action nor stay afterwards.
        /// </summary>
        private static void EditSketch(ModelDoc2 model, Feature sketchFeature, Action<Sketch, object[]> action)
        {
            model.ClearSelection2(true);
            // Selecting the sketch feature must succeed, because EditSketch opens whichever sketch
            // is selected.
            if (!sketchFeature.Select2(false, 0))
                throw new InvalidOperationException("Sketch feature selection failed: " + sketchFeature.Name);
            model.EditSketch();
            var active = model.SketchManager.ActiveSketch;
            if (active == null) throw new InvalidOperationException("SolidWorks did not enter sketch edit mode.");
            try
            {
                // A null segment list becomes an empty array, so any requested index then fails
                // the range check in SelectSegments.
                var segments = active.GetSketchSegments() as object[] ?? new object[0];
                action(active, segments);
            }
            finally
            {
                model.ClearSelection2(true);
                // Edit mode is exited only while a sketch is still active, so the cleanup is
                // skipped if the action already left it.
                if (model.SketchManager.ActiveSketch != null) model.SketchManager.InsertSketch(true);
                model.ClearSelection2(true);
            }
        }

        /// <summary>
        /// The first segment is selected with append false, which replaces the selection, and each
        /// later one is appended. For indexes [3, 1], index 3 replaces the selection and the count
        /// becomes 1, then index 1 is appended and the count becomes 2.
        /// </summary>
        private static int SelectSegments(IList<int> indexes, object[] segments)
        {
            var selectedCount = 0;
            foreach (var index in indexes)
            {
                if (index < 0 || index >= segments.Length)
                    throw new ArgumentOutOfRangeException("segment_indices", "Sketch segment index is outside the active sketch.");
                var segment = segments[index] as SketchSegment;
                if (segment == null || !segment.Select3(selectedCount++ > 0, 0, null))
                    throw new InvalidOperationException("Sketch segment selection failed at index " + index + ".");
            }
            return selectedCount;
        }
        private static IList<int> SegmentIndexes(Arguments args)
        {
            // The snake_case key wins when it is present; if neither key is present the list is
            // empty and is rejected below.
            var values = args.Contains("segment_indices") ? args.Integers("segment_indices") : args.Contains("segmentIndices") ? args.Integers("segmentIndices") : new List<int>();
            if (values.Count == 0) throw new ArgumentException("segment_indices must identify at least one sketch segment.");
            // For example, [2, 2] is rejected even though index 2 exists.
            if (values.Distinct().Count() != values.Count) throw new ArgumentException("segment_indices cannot contain duplicates.");
            return values;
        }
        /// <summary>
        /// Names are matched without regard to case across top-level features and all nested
        /// sub-features. Exactly one match is required, and its type name must be ProfileFeature.
        /// </summary>
        private static Feature FindSketchFeature(ModelDoc2 model, string name)
        {
            var matches = new List<Feature>();
            for (var feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature()) Collect(feature, name, matches);
            if (matches.Count != 1) throw new InvalidOperationException(string.Format("Sketch name must resolve uniquely: {0}; matches={1}.", name, matches.Count));
            if (!string.Equals(matches[0].GetTypeName2(), "ProfileFeature", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Requested feature is not a sketch: " + name);
            return matches[0];
        }
        private static void Collect(Feature feature, string name, ICollection<Feature> matches)
        {
            if (string.Equals(feature.Name, name, StringComparison.OrdinalIgnoreCase)) matches.Add(feature);
            // Recursion walks each sub-feature chain depth-first, so a sketch nested under another
            // feature is still found.
            for (var child = feature.IGetFirstSubFeature(); child != null; child = child.IGetNextSubFeature()) Collect(child, name, matches);
        }
        private static int CountRelations(Feature feature)
        {
            // If the feature has no Sketch behind it, the count falls back to zero rather than
            // failing.
            var sketch = feature.GetSpecificFeature2() as Sketch;
            var segments = sketch == null ? null : sketch.GetSketchSegments() as object[];
            // Each segment's relation count is summed; entries that are not SketchSegment are
            // skipped.
            return ((segments ?? new object[0]).Select(value => value as SketchSegment).Where(value => value != null).Select(value => value.GetRelationsCount()).Sum());
        }
        private static int CountDisplayDimensions(Feature feature)
        {
            var count = 0;
            for (var value = feature.GetFirstDisplayDimension(); value != null; value = feature.GetNextDisplayDimension(value))
            {
                count++;
                // The walk stops with an error after 10000 dimensions instead of looping without
                // end.
                if (count > 10000) throw new InvalidOperationException("Sketch dimension enumeration exceeded its safety bound.");
            }
            return count;
        }
        private static ModelDoc2 RequirePart(ModelDoc2 model)
        {
            // Both the PartDoc interface and the swDocPART document type must match.
            if (!(model is PartDoc) || model.GetType() != (int)SolidWorksConstants.swDocumentTypes_e.swDocPART) throw new InvalidOperationException("Sketch editing requires an active part document.");
            return model;
        }
        private static string RequiredEither(Arguments args, string snake, string camel)
        {
            var value = args.String(snake, null);
            // A blank or missing snake_case value falls back to the camelCase key, which
            // RequiredString insists on.
            return !string.IsNullOrWhiteSpace(value) ? value : args.RequiredString(camel);
        }
    }
}
