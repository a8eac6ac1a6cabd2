/*
 * Builds one advanced feature in the active part document, chosen by a normalized "operation"
 * argument: shell, mirror, linear pattern, circular pattern or rib. The entry method snapshots the
 * feature tree, selects inputs with selection marks, and calls the matching SolidWorks insert
 * method. It takes the new feature from that call's return value, or, where the insert call
 * returns nothing, by diffing the tree against the snapshot. A shared tail then renames, rebuilds,
 * checks the solid body count, optionally hides the helper axis and saves. Helper methods pick the
 * extreme planar face, the longest axis-aligned straight edge, or a principal axis built from two
 * default planes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class PartAdvancedCommands
    {
        /// <summary>
        /// Each argument is read under a snake_case key, and the camelCase lookup only supplies
        /// that key's default. Every failure, including validation after geometry already exists,
        /// surfaces as an exception rather than a partial result.
        /// </summary>
        public static object CreateAdvancedPartFeature(SolidWorksSession session, Arguments args)
        {
            ModelDoc2 model = session.Application.ActiveDoc as ModelDoc2;
            // GetType here is ModelDoc2's method, which returns the SolidWorks document type as an
            // int; it is not System.Object.GetType.
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART)
            {
                throw new InvalidOperationException("create-advanced-part-feature requires an active part document.");
            }

            string operation = args.String("operation", null);
            if (string.IsNullOrWhiteSpace(operation))
            {
                throw new ArgumentException("operation is required.");
            }

            // Normalization lets several spellings hit the same branch: " Linear_Pattern " becomes
            // "linear-pattern".
            operation = operation.Trim().ToLowerInvariant().Replace('_', '-');
            // The snapshot is taken before any feature or helper axis is added, so FindNewFeature
            // can treat anything missing from it as new. The shell and rib branches depend on this
            // because their insert calls return no feature.
            HashSet<string> before = FeatureKeys(model);
            Feature created = null;
            Feature helper = null;
            // This stays 0 unless the shell branch runs; it is reported as planarFaceAreaM2 in the
            // result.
            double planarFaceArea = 0;

            if (operation == "shell")
            {
                double thicknessMm = PositiveMm(args, "thickness_mm", "thicknessMm", 2);
                // The default is the planar face lying at the largest Z. Any side other than "min"
                // counts as max.
                Face2 face = FindExtremePlanarFace(model, Axis(args.String("face_axis", args.String("faceAxis", "z"))), args.String("face_side", args.String("faceSide", "max")));
                planarFaceArea = face.GetArea();
                model.ClearSelection2(true);
                // Mark 1 identifies the face to be removed by the shell.
                PartGeometry.SelectEntityWithMark(model, face, false, 1);
                model.InsertFeatureShell(thicknessMm, args.Boolean("outward", false));
                // InsertFeatureShell gives no feature back, so the result must be exactly one new
                // feature whose type name contains "Shell".
                created = FindNewFeature(model, before, "Shell");
            }
            else if (operation == "mirror-feature")
            {
                Feature source = PartGeometry.FindFeature(model, args.String("feature_name", args.String("featureName", null)));
                Feature plane = PartGeometry.FindPlaneFeature(model, args.String("mirror_plane", args.String("mirrorPlane", "right")));
                model.ClearSelection2(true);
                // The source feature gets mark 1 and the mirror plane gets mark 2. The second
                // selection appends, so both stay selected for InsertMirrorFeature2.
                PartGeometry.SelectFeatureWithMark(model, source, false, 1);
                PartGeometry.SelectFeatureWithMark(model, plane, true, 2);
                created = model.FeatureManager.InsertMirrorFeature2(
                    false,
                    args.Boolean("geometry_pattern", args.Boolean("geometryPattern", false)),
                    false,
                    false,
                    0);
                if (created == null)
                {
                    throw new InvalidOperationException("Mirror feature creation failed.");
                }
            }
            else if (operation == "linear-pattern")
            {
                // The first direction needs at least 2 instances. The second direction defaults to
                // 1, which means a single-direction pattern.
                int count1 = Count(args, "count", 2, 2);
                int count2 = Count(args, "count2", 1, 1);
                double spacing1Meters = PositiveMm(args, "spacing_mm", "spacingMm", 10);
                // Spacing2 is validated only when a second direction is used; otherwise 0 is
                // passed and any spacing2 argument is ignored.
                double spacing2Meters = count2 > 1 ? PositiveMm(args, "spacing2_mm", "spacing2Mm", 10) : 0;
                Feature source = PartGeometry.FindFeature(model, args.String("feature_name", args.String("featureName", null)));
                // The direction reference is the longest straight model edge parallel to the
                // requested axis. Mark 1 is direction 1, mark 2 is direction 2, and mark 4 is the
                // features to pattern.
                Edge axis1 = FindLongestLinearEdge(model, Axis(args.String("axis", "x")));
                model.ClearSelection2(true);
                PartGeometry.SelectEntityWithMark(model, axis1, false, 1);
                if (count2 > 1)
                {
                    Edge axis2 = FindLongestLinearEdge(model, Axis(args.String("axis2", "y")));
                    PartGeometry.SelectEntityWithMark(model, axis2, true, 2);
                }
                PartGeometry.SelectFeatureWithMark(model, source, true, 4);
                created = model.FeatureManager.FeatureLinearPattern3(
                    count1,
                    spacing1Meters,
                    count2,
                    spacing2Meters,
                    args.Boolean("flip", false),
                    args.Boolean("flip2", false),
                    string.Empty,
                    string.Empty,
                    args.Boolean("geometry_pattern", args.Boolean("geometryPattern", false)),
                    false);
                if (created == null)
                {
                    throw new InvalidOperationException("Linear pattern creation failed.");
                }
            }
            else if (operation == "circular-pattern")
            {
                int count = Count(args, "count", 4, 2);
                // The value is converted from degrees to radians: 90 becomes about 1.5708. The
                // 1e-9 slack on the upper bound lets exactly 360 pass despite floating-point
                // rounding.
                double totalAngle = args.Double("angle_deg", args.Double("angleDeg", 360)) * Math.PI / 180.0;
                if (totalAngle <= 0 || totalAngle > 2 * Math.PI + 1e-9)
                {
                    throw new ArgumentOutOfRangeException("angle_deg");
                }
                string axisName = args.String("axis", "z");
                // The axis is built before the source lookup and kept in helper so the tail can
                // hide it. It has mark 1 as the rotation axis; the source feature has mark 4.
                helper = CreatePrincipalAxis(model, Axis(axisName));
                Feature source = PartGeometry.FindFeature(model, args.String("feature_name", args.String("featureName", null)));
                model.ClearSelection2(true);
                PartGeometry.SelectFeatureWithMark(model, helper, false, 1);
                PartGeometry.SelectFeatureWithMark(model, source, true, 4);
                created = model.FeatureManager.FeatureCircularPattern4(
                    count,
                    totalAngle,
                    args.Boolean("flip", false),
                    string.Empty,
                    args.Boolean("geometry_pattern", args.Boolean("geometryPattern", false)),
                    args.Boolean("equal_spacing", args.Boolean("equalSpacing", true)),
                    false);
                if (created == null)
                {
                    throw new InvalidOperationException("Circular pattern creation failed.");
                }
            }
            else if (operation == "rib")
            {
                // The plane is selected before ProfileFactory.Create runs, and the resulting
                // profile type decides whether a rib is allowed.
                PartGeometry.SelectPlane(model, args.String("plane", "right"));
                ProfileSelection profile = ProfileFactory.Create(model, args, false, false);
                if (profile.ProfileType != "line" && profile.ProfileType != "arc" && profile.ProfileType != "polyline" && profile.ProfileType != "spline")
                {
                    throw new ArgumentException("A rib requires an open line, arc, polyline, or spline profile.");
                }
                model.ClearSelection2(true);
                // The profile sketch feature is the only selection, with mark 0, when InsertRib
                // runs.
                PartGeometry.SelectFeatureWithMark(model, profile.SketchFeature, false, 0);
                // The draft angle is converted from degrees to radians. reference_edge_index is
                // read as a double and rounded by Convert.ToInt32, so 2.5 becomes 2 because ties
                // go to the even integer.
                model.FeatureManager.InsertRib(
                    args.Boolean("two_sided", args.Boolean("twoSided", true)),
                    args.Boolean("reverse_thickness", args.Boolean("reverseThickness", false)),
                    PositiveMm(args, "thickness_mm", "thicknessMm", 3),
                    Convert.ToInt32(args.Double("reference_edge_index", 0)),
                    args.Boolean("reverse_material", args.Boolean("reverseMaterial", false)),
                    args.Boolean("drafted", false),
                    args.Boolean("draft_outward", args.Boolean("draftOutward", true)),
                    args.Double("draft_angle_deg", args.Double("draftAngleDeg", 1)) * Math.PI / 180.0,
                    args.Boolean("normal_to_sketch", args.Boolean("normalToSketch", false)),
                    args.Boolean("drafted_from_wall", args.Boolean("draftedFromWall", false)));
                created = FindNewFeature(model, before, "Rib");
            }
            else
            {
                throw new NotSupportedException("Unknown advanced part operation: " + operation);
            }

            if (created == null)
            {
                throw new InvalidOperationException(operation + " did not create a feature.");
            }
            // Renaming happens before the rebuild, so the returned featureName reflects the
            // rename.
            string resultName = args.String("result_name", args.String("resultName", null));
            if (!string.IsNullOrWhiteSpace(resultName))
            {
                created.Name = resultName;
            }
            if (!model.ForceRebuild3(false))
            {
                throw new InvalidOperationException(operation + " rebuild failed.");
            }
            int bodyCount = PartGeometry.SolidBodyCount(model);
            // The expected count defaults to the actual count, so this check applies only when the
            // caller supplies expected_body_count. If it fails, the feature stays in the model.
            int expectedBodyCount = Convert.ToInt32(args.Double("expected_body_count", args.Double("expectedBodyCount", bodyCount)));
            if (bodyCount != expectedBodyCount)
            {
                throw new InvalidOperationException("Body count mismatch: expected=" + expectedBodyCount + ", actual=" + bodyCount + ".");
            }
            // Only the circular pattern sets helper. Hiding is on by default.
            if (helper != null && args.Boolean("hide_reference", args.Boolean("hideReference", true)))
            {
                PartGeometry.HideReferenceGeometry(model, helper);
            }
            string outputPath = args.String("output_path", args.String("outputPath", null));
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                // Environment variables are expanded before resolving, so "%TEMP%\out.sldprt"
                // becomes an absolute path. Later calls use the model returned by Save.
                outputPath = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputPath));
                model = DocumentCommands.Save(session, model, outputPath);
            }
            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();
            return new
            {
                operation = "create-advanced-part-feature",
                shape = operation,
                featureName = created.Name,
                featureType = created.GetTypeName2(),
                bodyCount = bodyCount,
                planarFaceAreaM2 = planarFaceArea,
                outputPath = model.GetPathName()
            };
        }

        /// <summary>
        /// Intersects two default planes to get a reference axis. For X (axis 0) it uses front and
        /// top, for Y (axis 1) front and right, and for Z (axis 2) top and right. The axis gets its
        /// own before-snapshot, so it is found even though the outer snapshot predates it.
        /// </summary>
        private static Feature CreatePrincipalAxis(ModelDoc2 model, int axis)
        {
            string first = "front";
            string second = axis == 0 ? "top" : "right";
            if (axis == 2) first = "top";
            Feature firstPlane = PartGeometry.FindPlaneFeature(model, first);
            Feature secondPlane = PartGeometry.FindPlaneFeature(model, second);
            HashSet<string> before = FeatureKeys(model);
            model.ClearSelection2(true);
            PartGeometry.SelectFeatureWithMark(model, firstPlane, false, 0);
            PartGeometry.SelectFeatureWithMark(model, secondPlane, true, 0);
            if (!model.InsertAxis2(true))
            {
                throw new InvalidOperationException("Principal reference axis creation failed.");
            }
            Feature created = FindNewFeature(model, before, "Axis");
            created.Name = "Axis_Advanced_" + (axis == 0 ? "X" : axis == 1 ? "Y" : "Z");
            return created;
        }

        /// <summary>
        /// Keeps planar faces whose bounding box has no extent along the axis (within 1e-7), which
        /// means faces perpendicular to it. The box layout is min xyz then max xyz, so index axis+3
        /// is the max coordinate. Example: a block spanning Z 0 to 0.05 gives its top face
        /// box[2]=box[5]=0.05, and that face wins for side max. Ties at the extreme go to the
        /// largest area.
        /// </summary>
        private static Face2 FindExtremePlanarFace(ModelDoc2 model, int axis, string side)
        {
            bool maximum = !string.Equals(side, "min", StringComparison.OrdinalIgnoreCase);
            List<FaceBox> faces = new List<FaceBox>();
            foreach (Face2 face in PartGeometry.GetFaces(model))
            {
                Surface surface = face.GetSurface() as Surface;
                double[] box = PartGeometry.ToDoubles(face.GetBox());
                if (surface != null && surface.IsPlane() && box.Length >= 6 && Math.Abs(box[axis + 3] - box[axis]) <= 1e-7)
                {
                    faces.Add(new FaceBox(face, box, face.GetArea()));
                }
            }
            if (faces.Count == 0)
            {
                throw new InvalidOperationException("No planar face matched the requested axis.");
            }
            double extreme = maximum ? faces.Max(item => item.Box[axis + 3]) : faces.Min(item => item.Box[axis]);
            List<FaceBox> candidates = faces.Where(item => Math.Abs((maximum ? item.Box[axis + 3] : item.Box[axis]) - extreme) <= 1e-7).ToList();
            return candidates.OrderByDescending(item => item.Area).First().Face;
        }

        /// <summary>
        /// An edge qualifies when its unit direction's component along the axis is at least
        /// 0.999999 in absolute value, which is within about 0.08 degrees, either sign. Zero-length
        /// edges are skipped. The longest edge wins, and on ties the first one enumerated wins.
        /// </summary>
        private static Edge FindLongestLinearEdge(ModelDoc2 model, int axis)
        {
            List<EdgeLength> edges = new List<EdgeLength>();
            foreach (Edge edge in PartGeometry.GetEdges(model))
            {
                Curve curve = edge.GetCurve() as Curve;
                Vertex start = edge.GetStartVertex() as Vertex;
                Vertex end = edge.GetEndVertex() as Vertex;
                if (curve != null && curve.IsLine() && start != null && end != null)
                {
                    double[] a = PartGeometry.ToDoubles(start.GetPoint());
                    double[] b = PartGeometry.ToDoubles(end.GetPoint());
                    if (a.Length < 3 || b.Length < 3)
                    {
                        continue;
                    }
                    double[] delta = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
                    double length = Math.Sqrt(delta.Sum(value => value * value));
                    if (length <= 1e-9 || Math.Abs(delta[axis]) / length < 0.999999)
                    {
                        continue;
                    }
                    edges.Add(new EdgeLength(edge, length));
                }
            }
            if (edges.Count == 0)
            {
                throw new InvalidOperationException("No linear edge matched pattern axis " + axis + ".");
            }
            return edges.OrderByDescending(item => item.Length).First().Edge;
        }

        /// <summary>
        /// The key is name plus type name, compared case-insensitively. A feature renamed between
        /// snapshot and search would therefore count as new.
        /// </summary>
        private static HashSet<string> FeatureKeys(ModelDoc2 model)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (Feature feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature())
            {
                keys.Add(FeatureKey(feature));
            }
            return keys;
        }

        /// <summary>
        /// Exactly one new feature whose type name contains the fragment (case-insensitive) must
        /// exist. Zero or several matches throw instead of guessing.
        /// </summary>
        private static Feature FindNewFeature(ModelDoc2 model, HashSet<string> before, string typeFragment)
        {
            List<Feature> candidates = new List<Feature>();
            for (Feature feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature())
            {
                if (before.Contains(FeatureKey(feature)))
                {
                    continue;
                }
                string type = feature.GetTypeName2() ?? string.Empty;
                if (type.IndexOf(typeFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    candidates.Add(feature);
                }
            }
            if (candidates.Count != 1)
            {
                throw new InvalidOperationException("Expected one new " + typeFragment + " feature, found " + candidates.Count + ".");
            }
            return candidates[0];
        }

        private static string FeatureKey(Feature feature)
        {
            return (feature.Name ?? string.Empty) + "|" + (feature.GetTypeName2() ?? string.Empty);
        }
        /// <summary>
        /// Null falls back to z. The returned index 0, 1 or 2 also indexes bounding-box and vector
        /// components.
        /// </summary>
        private static int Axis(string value)
        {
            string normalized = (value ?? "z").Trim().ToLowerInvariant();
            if (normalized == "x") return 0;
            if (normalized == "y") return 1;
            if (normalized == "z") return 2;
            throw new ArgumentException("Axis must be x, y, or z.");
        }
        /// <summary>
        /// The value is read as a double and rounded by Convert.ToInt32, so 2.5 becomes 2. The
        /// result must lie in [minimum, 1000].
        /// </summary>
        private static int Count(Arguments args, string name, int defaultValue, int minimum)
        {
            int value = Convert.ToInt32(args.Double(name, defaultValue));
            if (value < minimum || value > 1000)
            {
                throw new ArgumentOutOfRangeException(name);
            }
            return value;
        }
        /// <summary>
        /// The millimetre value must lie in (0, 5000] and is checked before passing through
        /// PartGeometry.Mm. Errors name the snake_case key.
        /// </summary>
        private static double PositiveMm(Arguments args, string snake, string camel, double defaultValue)
        {
            double value = args.Double(snake, args.Double(camel, defaultValue));
            if (value <= 0 || value > 5000)
            {
                throw new ArgumentOutOfRangeException(snake);
            }
            return PartGeometry.Mm(value);
        }

        /// <summary>
        /// Pairs a candidate face with its bounding box and area so FindExtremePlanarFace can rank
        /// candidates.
        /// </summary>
        private sealed class FaceBox
        {
            public FaceBox(Face2 face, double[] box, double area) { Face = face; Box = box; Area = area; }
            public Face2 Face;
            public double[] Box;
            public double Area;
        }
        /// <summary>
        /// Pairs a qualifying edge with its measured length for ranking.
        /// </summary>
        private sealed class EdgeLength
        {
            public EdgeLength(Edge edge, double length) { Edge = edge; Length = length; }
            public Edge Edge;
            public double Length;
        }
    }
}
