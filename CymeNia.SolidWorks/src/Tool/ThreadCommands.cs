/*
 * Builds a SolidWorks part: a rectangular block with one metric tapped hole.
 * CreateThreadedHoleBlock reads and validates the arguments, extrudes the block, cuts the tap
 * drill, chamfers the hole mouth and then adds the thread. TryCreateThread tries a modeled thread
 * feature first, then a cosmetic thread, and otherwise reports that only properties and a helix
 * sketch describe the thread. That result text flows into the custom properties, the JSON report
 * and the returned summary. CreateVisibleHelix draws a 3D sketch spiral using the axis indices
 * held by FaceConfiguration. The geometry must rebuild as exactly one solid body, both before the
 * chamfer and at the end.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class ThreadCommands
    {
        /// <summary>
        /// Raw numeric API codes passed to CreateDefinition, to the thread definition's properties
        /// and to InsertCosmeticThread3.
        /// </summary>
        private const int SweepThreadDefinition = 87;
        private const int ThreadMethodCut = 0;
        private const int ThreadEndBlind = 0;
        private const int CosmeticStandardIso = 8;
        private const int CosmeticEndBlind = 0;

        /// <summary>
        /// Each entry holds the label, nominal diameter, pitch and default tap drill, all in
        /// millimetres. ResolveThread scans the entries one by one instead of using the comparer,
        /// so a full label such as M8x1.25 also matches.
        /// </summary>
        private static readonly IDictionary<string, ThreadSpec> ThreadTable =
            new Dictionary<string, ThreadSpec>(StringComparer.OrdinalIgnoreCase)
            {
                { "M3", new ThreadSpec("M3x0.5", 3.0, 0.5, 2.5) },
                { "M4", new ThreadSpec("M4x0.7", 4.0, 0.7, 3.3) },
                { "M5", new ThreadSpec("M5x0.8", 5.0, 0.8, 4.2) },
                { "M6", new ThreadSpec("M6x1.0", 6.0, 1.0, 5.0) },
                { "M8", new ThreadSpec("M8x1.25", 8.0, 1.25, 6.8) },
                { "M10", new ThreadSpec("M10x1.5", 10.0, 1.5, 8.5) },
                { "M12", new ThreadSpec("M12x1.75", 12.0, 1.75, 10.2) }
            };

        /// <summary>
        /// Returns an anonymous summary object. All checks except the output extension check run
        /// before NewDocument, so a rejected thread, size, face or hole layout never creates a
        /// part.
        /// </summary>
        public static object CreateThreadedHoleBlock(SolidWorksSession session, Arguments args)
        {
            ThreadSpec spec = ResolveThread(args.String("thread", "M6"));
            // Each option is read under its snake_case key first. The camelCase key supplies the
            // default, and the literal is the last fallback. Positive limits block sizes to (0,
            // 5000].
            double length = Positive(args.Double("block_length_mm", args.Double("blockLengthMm", 50.0)), "block_length_mm");
            double width = Positive(args.Double("block_width_mm", args.Double("blockWidthMm", 32.0)), "block_width_mm");
            double thickness = Positive(args.Double("block_thickness_mm", args.Double("blockThicknessMm", 18.0)), "block_thickness_mm");
            double holeX = args.Double("hole_x_mm", args.Double("holeXmm", 0.0));
            double holeY = args.Double("hole_y_mm", args.Double("holeYmm", 0.0));
            double tapDrill = args.Double("tap_drill_mm", args.Double("tapDrillMm", spec.TapDrillMm));
            bool through = args.Boolean("through_hole", args.Boolean("throughHole", false));
            // Default thread depth is the smaller of twice the nominal diameter and thickness
            // minus 4. For M6 in the default 18 mm block that is min(12, 14) = 12. A block 4 mm
            // thick or less gives zero or below, which ValidateHole rejects.
            double threadDepth = args.Double("thread_depth_mm", args.Double("threadDepthMm", Math.Min(spec.NominalMm * 2.0, thickness - 4.0)));
            // Blind pilot depth defaults to thread depth plus one pitch (at least 1 mm), capped 1
            // mm short of the thickness. M6 gives min(12 + 1, 17) = 13. A through hole defaults to
            // thickness + 1, which is 19 for the default block.
            double pilotDepth = args.Double("pilot_depth_mm", args.Double("pilotDepthMm", through
                ? thickness + 1.0
                : Math.Min(threadDepth + Math.Max(spec.PitchMm, 1.0), thickness - 1.0)));
            double chamfer = Positive(args.Double("mouth_chamfer_mm", args.Double("mouthChamferMm", 0.6)), "mouth_chamfer_mm");
            // Trimmed and lowercased because FaceConfiguration.Resolve compares exact strings.
            string requestedFace = args.String("hole_face", args.String("holeFace", "front")).Trim().ToLowerInvariant();
            FaceConfiguration face = FaceConfiguration.Resolve(requestedFace);

            ValidateHole(spec, length, width, thickness, holeX, holeY, tapDrill, pilotDepth, threadDepth, chamfer, through);
            string templatePath = args.String("template_path", args.String("templatePath", null));
            ModelDoc2 model = session.NewDocument("part", templatePath);
            PartGeometry.SelectPlane(model, face.BasePlane);
            // The rectangle is sketched on the plane selected just before and extruded by the full
            // thickness.
            PartGeometry.CreateRectangleSketch(model, 0.0, 0.0, PartGeometry.Mm(length), PartGeometry.Mm(width));
            Feature baseProfile = PartGeometry.ExtrudeBoss(model, PartGeometry.Mm(thickness), false);
            baseProfile.Name = "Boss_Thread_Test_Block";

            // This offset plane is only passed later to HideReferenceGeometry; the hole circle is
            // centred at the requested offsets with the tap-drill radius.
            Feature startPlane = PartGeometry.CreateOffsetPlane(model, face.BasePlane, PartGeometry.Mm(thickness), "Plane_Thread_Hole_Start");
            PartGeometry.CreateCircleSketch(model, PartGeometry.Mm(holeX), PartGeometry.Mm(holeY), PartGeometry.Mm(tapDrill / 2.0));
            // A through cut uses thickness + 2 as its depth and also passes the through flag; a
            // blind cut stops at the pilot depth.
            Feature drill = PartGeometry.Cut(model, PartGeometry.Mm(through ? thickness + 2.0 : pilotDepth), through, false, 0.0, false);
            drill.Name = "Cut_" + spec.Label.Replace(".", "_") + "_Tap_Drill";

            // Checking here ensures the drill cut left exactly one body before edges are searched
            // for the chamfer.
            if (!model.ForceRebuild3(false) || PartGeometry.SolidBodyCount(model) != 1)
            {
                throw new InvalidOperationException("Threaded-hole base geometry did not rebuild as one body.");
            }

            // The mouth edge is found by its tap-drill radius along the face's normal axis, with a
            // 0.15 mm tolerance.
            CircularEdge mouth = PartGeometry.FindCircularEdge(model, PartGeometry.Mm(tapDrill / 2.0), face.NormalAxis, PartGeometry.Mm(0.15));
            Feature chamferFeature = PartGeometry.ChamferEdge(model, mouth.Edge, PartGeometry.Mm(chamfer), "Chamfer_Thread_Mouth");
            if (chamferFeature == null)
            {
                throw new InvalidOperationException("Thread mouth chamfer was not created.");
            }

            // After the chamfer, the edge is searched again with a 0.2 mm tolerance instead of
            // reusing the earlier one. This edge and its centre feed both the thread and the
            // helix.
            CircularEdge mouthAfterChamfer = PartGeometry.FindCircularEdge(model, PartGeometry.Mm(tapDrill / 2.0), face.NormalAxis, PartGeometry.Mm(0.2));
            string representation = TryCreateThread(model, mouthAfterChamfer.Edge, spec, threadDepth);
            // visible_helix defaults to true; when it is false, zero segments are recorded.
            int helixSegments = args.Boolean("visible_helix", args.Boolean("visibleHelix", true))
                ? CreateVisibleHelix(model, mouthAfterChamfer.Center, face, spec, threadDepth, tapDrill)
                : 0;
            WriteProperties(model, spec, tapDrill, pilotDepth, threadDepth, representation, helixSegments);
            PartGeometry.HideReferenceGeometry(model, startPlane);
            // Colour defaults to metallic-silver; an explicit blank value skips the appearance
            // call.
            string color = args.String("color", "metallic-silver");
            if (!string.IsNullOrWhiteSpace(color))
            {
                AppearanceCommands.ApplyDocumentColor(model, color, "");
            }

            if (!model.ForceRebuild3(false) || PartGeometry.SolidBodyCount(model) != 1)
            {
                throw new InvalidOperationException("Threaded-hole final rebuild failed.");
            }

            string outputPath = args.String("output_path", args.String("outputPath", null));
            string reportPath = args.String("parameters_path", args.String("parametersPath", null));
            // Saving is optional. The path has environment variables expanded and is made
            // absolute. The extension check runs only after the part has been built.
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                outputPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputPath));
                if (!string.Equals(Path.GetExtension(outputPath), ".sldprt", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("output_path must end in .SLDPRT.");
                }

                // Save returns the document to keep using, so model is reassigned before
                // GetPathName is read for the result.
                model = DocumentCommands.Save(session, model, outputPath);
                if (string.IsNullOrWhiteSpace(reportPath))
                {
                    // Without an explicit report path, the JSON goes beside the part:
                    // out\block.SLDPRT gives out\block_parameters.json.
                    reportPath = Path.Combine(Path.GetDirectoryName(outputPath), Path.GetFileNameWithoutExtension(outputPath) + "_parameters.json");
                }
            }

            // A report is written only when a report path was given or derived from the output
            // path.
            if (!string.IsNullOrWhiteSpace(reportPath))
            {
                reportPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(reportPath));
                WriteParameters(reportPath, spec, length, width, thickness, holeX, holeY, tapDrill, pilotDepth, threadDepth, chamfer, through, face.BasePlane, representation, helixSegments);
            }

            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();
            // parameters_path is an empty string rather than null when no report was written.
            return new
            {
                made_with = "create-threaded-hole-block",
                thread = spec.Label,
                tap_drill_diameter_mm = tapDrill,
                pilot_depth_mm = pilotDepth,
                thread_depth_mm = threadDepth,
                through_hole = through,
                mouth_chamfer_mm = chamfer,
                thread_representation = representation,
                visible_helix_segments = helixSegments,
                solid_bodies = PartGeometry.SolidBodyCount(model),
                path = model.GetPathName(),
                parameters_path = reportPath ?? string.Empty
            };
        }

        /// <summary>
        /// Tries three representations in order and returns text naming the one used, plus the
        /// earlier failure messages. Any exception in the first block, including a null definition,
        /// a null feature or a failed selection, leads to the cosmetic attempt, so realFailure is
        /// set whenever the second block runs.
        /// </summary>
        private static string TryCreateThread(ModelDoc2 model, Edge edge, ThreadSpec spec, double depthMm)
        {
            Exception realFailure = null;
            object definition = null;
            try
            {
                definition = model.FeatureManager.CreateDefinition(SweepThreadDefinition);
                if (definition == null)
                {
                    throw new InvalidOperationException("CreateDefinition returned null.");
                }
                // InitializeThreadData is invoked before any property is assigned. The properties
                // are then set by name through ComCompatibility, with the mouth edge given as both
                // Edge and StartEntity.
                ComCompatibility.Invoke(definition, "InitializeThreadData", new object[0]);
                ComCompatibility.TrySetProperty(definition, "Edge", edge);
                ComCompatibility.TrySetProperty(definition, "StartEntity", edge);
                ComCompatibility.TrySetProperty(definition, "ThreadMethod", ThreadMethodCut);
                ComCompatibility.TrySetProperty(definition, "EndCondition", ThreadEndBlind);
                ComCompatibility.TrySetProperty(definition, "BlindDepth", PartGeometry.Mm(depthMm));
                ComCompatibility.TrySetProperty(definition, "Pitch", PartGeometry.Mm(spec.PitchMm));
                ComCompatibility.TrySetProperty(definition, "Diameter", PartGeometry.Mm(spec.NominalMm));
                ComCompatibility.TrySetProperty(definition, "Size", spec.Label);
                ComCompatibility.TrySetProperty(definition, "PitchOverride", true);
                ComCompatibility.TrySetProperty(definition, "DiameterOverride", true);
                // CreateFeature runs with only the mouth edge selected.
                SelectEdge(model, edge);
                Feature feature = model.FeatureManager.CreateFeature(definition);
                if (feature == null)
                {
                    throw new InvalidOperationException("CreateFeature returned null.");
                }
                // Dots become underscores, so M8x1.25 gives Thread_M8x1_25_Internal_Blind.
                feature.Name = "Thread_" + spec.Label.Replace(".", "_") + "_Internal_Blind";
                return "real-thread";
            }
            catch (Exception error)
            {
                realFailure = error;
            }

            try
            {
                SelectEdge(model, edge);
                // The cosmetic thread uses the same nominal diameter and blind depth. Its callout
                // is the label followed by " - 6H", for example "M6x1.0 - 6H".
                Feature cosmetic = model.FeatureManager.InsertCosmeticThread3(
                    CosmeticStandardIso,
                    "Tapped Hole",
                    spec.Label,
                    PartGeometry.Mm(spec.NominalMm),
                    CosmeticEndBlind,
                    PartGeometry.Mm(depthMm),
                    spec.Label + " - 6H");
                if (cosmetic == null)
                {
                    throw new InvalidOperationException("InsertCosmeticThread3 returned null.");
                }
                cosmetic.Name = "CosmeticThread_" + spec.Label.Replace(".", "_") + "_Internal_Blind";
                // The selection is cleared after both the cosmetic success and the final fallback.
                model.ClearSelection2(true);
                return "cosmetic-thread; real-thread-failed=" + realFailure.Message;
            }
            catch (Exception cosmeticFailure)
            {
                model.ClearSelection2(true);
                return "properties-and-visible-helix; real-thread-failed=" + realFailure.Message + "; cosmetic-thread-failed=" + cosmeticFailure.Message;
            }
        }

        /// <summary>
        /// Draws a polyline approximation of a helix in a 3D sketch and returns how many lines were
        /// created; it adds no solid geometry.
        /// </summary>
        private static int CreateVisibleHelix(ModelDoc2 model, double[] mouthCenter, FaceConfiguration face, ThreadSpec spec, double threadDepthMm, double tapDrillMm)
        {
            // Turns are thread depth divided by pitch, rounded, with a minimum of one. Segments
            // are 32 per turn, held between 120 and 2048. M6 at 12 mm depth gives 12 turns and 384
            // segments.
            int turns = Math.Max(1, (int)Math.Round(threadDepthMm / spec.PitchMm));
            int segments = Math.Min(2048, Math.Max(120, turns * 32));
            // Radius is the larger of tap-drill radius plus 0.15 and nominal radius minus 0.08. M6
            // gives max(2.65, 2.92) = 2.92 mm.
            double runningRadius = PartGeometry.Mm(Math.Max(tapDrillMm / 2.0 + 0.15, spec.NominalMm / 2.0 - 0.08));
            // The spiral runs toward the origin along the normal axis: it goes negative when the
            // mouth centre coordinate is zero or positive, and positive otherwise.
            double direction = mouthCenter[face.NormalAxis] >= 0.0 ? -1.0 : 1.0;
            double[] previous = null;
            int createdSegments = 0;
            // This call opens the 3D sketch, and the matching call after the loop closes it.
            model.SketchManager.Insert3DSketch(true);
            // The loop visits segments + 1 points, so at most segments lines are drawn; the first
            // point only seeds previous.
            for (int step = 0; step <= segments; step++)
            {
                double fraction = (double)step / segments;
                double angle = 2.0 * Math.PI * turns * fraction;
                double[] current = new double[3];
                current[face.FirstPlaneAxis] = mouthCenter[face.FirstPlaneAxis] + runningRadius * Math.Cos(angle);
                current[face.SecondPlaneAxis] = mouthCenter[face.SecondPlaneAxis] + runningRadius * Math.Sin(angle);
                // Along the normal, the points run from 0.3 mm past the mouth to 0.3 mm plus the
                // thread depth, in step with the angle.
                current[face.NormalAxis] = mouthCenter[face.NormalAxis] + direction * (PartGeometry.Mm(0.3) + PartGeometry.Mm(threadDepthMm) * fraction);
                // A null result from CreateLine is not counted, so the returned count can fall
                // below segments.
                if (previous != null && model.SketchManager.CreateLine(previous[0], previous[1], previous[2], current[0], current[1], current[2]) != null)
                {
                    createdSegments++;
                }
                previous = current;
            }
            model.SketchManager.Insert3DSketch(true);
            return createdSegments;
        }

        /// <summary>
        /// Clears the selection first so the edge becomes the only selected entity. A value that is
        /// not an IEntity, or a failed Select4, throws.
        /// </summary>
        private static void SelectEdge(ModelDoc2 model, Edge edge)
        {
            model.ClearSelection2(true);
            IEntity entity = edge as IEntity;
            if (entity == null || !entity.Select4(false, null))
            {
                throw new InvalidOperationException("Thread start edge selection failed.");
            }
        }

        /// <summary>
        /// Stores the thread data as text custom properties under the empty configuration name,
        /// replacing existing values. Numbers use default double formatting, for example "5 mm".
        /// </summary>
        private static void WriteProperties(ModelDoc2 model, ThreadSpec spec, double tapDrillMm, double pilotDepthMm, double threadDepthMm, string representation, int helixSegments)
        {
            CustomPropertyManager properties = model.Extension.get_CustomPropertyManager(string.Empty);
            properties.Add3("Thread specification", (int)swCustomInfoType_e.swCustomInfoText, spec.Label + " internal thread", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            properties.Add3("Tap drill", (int)swCustomInfoType_e.swCustomInfoText, tapDrillMm + " mm", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            properties.Add3("Thread depth", (int)swCustomInfoType_e.swCustomInfoText, threadDepthMm + " mm", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            properties.Add3("Pilot depth", (int)swCustomInfoType_e.swCustomInfoText, pilotDepthMm + " mm", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            properties.Add3("Thread representation", (int)swCustomInfoType_e.swCustomInfoText, representation, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            properties.Add3("Visible helix segments", (int)swCustomInfoType_e.swCustomInfoText, helixSegments.ToString(), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }

        /// <summary>
        /// Writes the parameter report as JSON with nested block and hole objects. The parent
        /// directory is ensured before writing, and the file must be non-empty afterwards.
        /// </summary>
        private static void WriteParameters(
            string path,
            ThreadSpec spec,
            double lengthMm,
            double widthMm,
            double thicknessMm,
            double holeXmm,
            double holeYmm,
            double tapDrillMm,
            double pilotDepthMm,
            double threadDepthMm,
            double chamferMm,
            bool through,
            string faceName,
            string representation,
            int helixSegments)
        {
            DocumentCommands.EnsureParentDirectory(path);
            var report = new
            {
                units = "mm",
                thread = spec.Label,
                nominal_diameter_mm = spec.NominalMm,
                pitch_mm = spec.PitchMm,
                tap_drill_diameter_mm = tapDrillMm,
                block = new { length_mm = lengthMm, width_mm = widthMm, thickness_mm = thicknessMm },
                hole = new { x_mm = holeXmm, y_mm = holeYmm, face = faceName, pilot_depth_mm = pilotDepthMm, thread_depth_mm = threadDepthMm, through = through, mouth_chamfer_mm = chamferMm },
                representation,
                visible_helix_segments = helixSegments
            };
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(report));
            DocumentCommands.RequireNonEmptyFile(path, "Thread parameter report");
        }

        /// <summary>
        /// Checks run in order and the first failure throws. The tap drill must lie strictly
        /// between zero and the nominal diameter.
        /// </summary>
        private static void ValidateHole(ThreadSpec spec, double lengthMm, double widthMm, double thicknessMm, double holeXmm, double holeYmm, double tapDrillMm, double pilotDepthMm, double threadDepthMm, double chamferMm, bool through)
        {
            if (tapDrillMm <= 0.0 || tapDrillMm >= spec.NominalMm)
            {
                throw new ArgumentException("Tap drill diameter must be positive and below nominal thread diameter.");
            }
            // Hole offset plus nominal radius plus chamfer must stay strictly under half the block
            // length and half the width. An M6 hole at zero offsets with a 0.6 mm chamfer needs
            // 3.6 < 25 and 3.6 < 16.
            if (Math.Abs(holeXmm) + spec.NominalMm / 2.0 + chamferMm >= lengthMm / 2.0 || Math.Abs(holeYmm) + spec.NominalMm / 2.0 + chamferMm >= widthMm / 2.0)
            {
                throw new ArgumentException("Threaded hole does not fit inside the selected block face.");
            }
            // Thread depth may equal the pilot depth but not exceed it.
            if (threadDepthMm <= 0.0 || pilotDepthMm <= 0.0 || threadDepthMm > pilotDepthMm)
            {
                throw new ArgumentException("Thread depth must be positive and not exceed pilot depth.");
            }
            // Only blind holes are bounded by thickness; a through hole's pilot depth may exceed
            // it.
            if (!through && pilotDepthMm >= thicknessMm)
            {
                throw new ArgumentException("Blind pilot depth must be below block thickness.");
            }
        }

        /// <summary>
        /// Normalises the input by trimming, uppercasing and removing spaces, then compares it with
        /// each key and each uppercased label. Both "m6" and "M6 x 1.0" resolve to M6x1.0. Null is
        /// treated as empty and throws.
        /// </summary>
        private static ThreadSpec ResolveThread(string value)
        {
            string key = (value ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
            foreach (var entry in ThreadTable)
            {
                if (key == entry.Key || key == entry.Value.Label.ToUpperInvariant())
                {
                    return entry.Value;
                }
            }
            throw new ArgumentException("Unsupported thread. Use M3, M4, M5, M6, M8, M10, or M12.");
        }

        /// <summary>
        /// Accepts values in (0, 5000]; anything else throws ArgumentOutOfRangeException carrying
        /// the option name.
        /// </summary>
        private static double Positive(double value, string name)
        {
            if (value <= 0.0 || value > 5000.0)
            {
                throw new ArgumentOutOfRangeException(name);
            }
            return value;
        }

        /// <summary>
        /// Immutable thread data in millimetres; instances exist only in ThreadTable.
        /// </summary>
        private sealed class ThreadSpec
        {
            public ThreadSpec(string label, double nominalMm, double pitchMm, double tapDrillMm)
            {
                Label = label;
                NominalMm = nominalMm;
                PitchMm = pitchMm;
                TapDrillMm = tapDrillMm;
            }
            public string Label { get; private set; }
            public double NominalMm { get; private set; }
            public double PitchMm { get; private set; }
            public double TapDrillMm { get; private set; }
        }

        /// <summary>
        /// Maps a face name to its base plane and to indices 0 to 2 into coordinate arrays.
        /// NormalAxis is the hole axis, and the two plane axes span the face; edge search and helix
        /// points use them.
        /// </summary>
        private sealed class FaceConfiguration
        {
            private FaceConfiguration(string basePlane, int normalAxis, int firstPlaneAxis, int secondPlaneAxis)
            {
                BasePlane = basePlane;
                NormalAxis = normalAxis;
                FirstPlaneAxis = firstPlaneAxis;
                SecondPlaneAxis = secondPlaneAxis;
            }
            public string BasePlane { get; private set; }
            public int NormalAxis { get; private set; }
            public int FirstPlaneAxis { get; private set; }
            public int SecondPlaneAxis { get; private set; }

            /// <summary>
            /// Matching is exact and case-sensitive, so the caller passes a trimmed lowercase name,
            /// and anything else throws. For example, "top" uses normal axis 1 with plane axes 0
            /// and 2.
            /// </summary>
            public static FaceConfiguration Resolve(string face)
            {
                if (face == "top")
                {
                    return new FaceConfiguration("top", 1, 0, 2);
                }
                if (face == "right")
                {
                    return new FaceConfiguration("right", 0, 1, 2);
                }
                if (face == "front")
                {
                    return new FaceConfiguration("front", 2, 0, 1);
                }
                throw new ArgumentException("hole_face must be front, top, or right.");
            }
        }
    }
}
