/*
 * Carries out assembly commands against the active SolidWorks document: adding, fixing, moving,
 * suppressing and replacing components, creating plane, concentric and gear mates, and reporting
 * components, mates and interferences. Each public command checks that the active document is an
 * assembly and reads its arguments under a snake_case key, using the camelCase key's value as the
 * fallback default. It then resolves components by a unique name keyword and works through
 * SolidWorks selections. Lengths arrive in millimetres and are divided by 1000 before reaching the
 * API, whose lengths are in metres. Mate creation always clears the selection, selects exactly two
 * entities in order, calls AddMate5 and rebuilds. Most commands read the result back and throw
 * when it does not match the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    /// <summary>
    /// Stateless command set; every method gets the session and arguments per call and shares state
    /// only through the SolidWorks document and its current selection.
    /// </summary>
    internal static class AssemblyCommands
    {
        public static object AddComponent(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(args.RequiredString("path")));
            if (!File.Exists(path)) throw new FileNotFoundException("Component file was not found.", path);
            // An empty configuration string is passed through to the add calls when no
            // configuration is given.
            var configuration = args.String("config_name", args.String("configName", string.Empty));
            double x = Mm(args.Double("x_mm", args.Double("xMm", 0)));
            double y = Mm(args.Double("y_mm", args.Double("yMm", 0)));
            double z = Mm(args.Double("z_mm", args.Double("zMm", 0)));
            // Adding falls back in stages: AddComponent5, then AddComponent4, then loading the
            // file and retrying AddComponent5. Each stage runs only if the previous one returned
            // null.
            var component = assembly.AddComponent5(path, 0, string.Empty, false, configuration, x, y, z);
            if (component == null)
            {
                component = assembly.AddComponent4(path, configuration, x, y, z);
            }
            if (component == null)
            {
                // As a last attempt the file is opened through the session and the assembly is
                // reactivated by its title before the retry. A null activation result or any
                // nonzero activation error aborts with that error code.
                session.OpenDocument(path, false, true);
                int activationError = 0;
                object activated = session.Application.IActivateDoc3(model.GetTitle(), false, ref activationError);
                if (activated == null || activationError != 0)
                    throw new InvalidOperationException("Could not reactivate assembly after loading component; error=" + activationError + ".");
                component = assembly.AddComponent5(path, 0, string.Empty, false, configuration, x, y, z);
            }
            if (component == null) throw new InvalidOperationException("SolidWorks failed to add component: " + path);
            // Fixing is optional, defaults to false, and happens only after a component was added.
            if (args.Boolean("fix_component", args.Boolean("fixComponent", false))) SetFixed(assembly, model, component, true);
            return new { action = "add-component", component = Summary(component) };
        }

        public static object SetComponentFixed(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var component = FindComponent(assembly, RequiredEither(args, "component_keyword", "componentKeyword"));
            var fixedState = args.Boolean("fixed", true);
            SetFixed(assembly, model, component, fixedState);
            // fixedState defaults to true, so omitting "fixed" fixes the component.
            return new { action = "set-component-fixed", fixedState, component = Summary(component) };
        }


        /// <summary>
        /// mateType is passed straight to AddMate5. A distance is read only when mateType is 5; for
        /// every other type the distance is 0.
        /// </summary>
        public static object AddPlaneMate(SolidWorksSession session, Arguments args, int mateType, string command)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var first = FindComponent(assembly, RequiredEither(args, "component_a_keyword", "componentAKeyword"));
            var second = FindComponent(assembly, RequiredEither(args, "component_b_keyword", "componentBKeyword"));
            // Both plane features default to "Front Plane" and are looked up through PlaneAliases,
            // so an alternative name for the same plane is also accepted.
            var firstEntity = FeatureEntity(first, args.String("feature_a_name", args.String("featureAName", "Front Plane")));
            var secondEntity = FeatureEntity(second, args.String("feature_b_name", args.String("featureBName", "Front Plane")));
            SelectPair(model, firstEntity, secondEntity);
            var distance = mateType == 5 ? Mm(args.Double("distance_mm", args.Double("distanceMm", 0))) : 0;
            AddMate(assembly, mateType, distance, false, args.String("mate_name", args.String("mateName", null)));
            model.ForceRebuild3(false);
            // distanceMm converts the metre value back, so a request of 12.5 mm is reported as
            // 12.5 and a non-5 mate type reports 0.
            return new { action = command, name = args.String("mate_name", args.String("mateName", null)), type = mateType, distanceMm = distance * 1000.0 };
        }

        public static object AddConcentricMate(SolidWorksSession session, Arguments args)
        {
            return AddConcentricMateCore(session, args, "add-concentric-mate", false);
        }

        public static object AddRevoluteJoint(SolidWorksSession session, Arguments args)
        {
            return AddConcentricMateCore(session, args, "add-revolute-joint", true);
        }

        /// <summary>
        /// Shared by the concentric mate and the revolute joint. forceUnlocked makes lockRotation
        /// false regardless of the argument, so a revolute joint can always turn. Each component's
        /// cylinder is chosen by FindCylinder from optional radius bounds.
        /// </summary>
        private static object AddConcentricMateCore(SolidWorksSession session, Arguments args, string command, bool forceUnlocked)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var first = FindComponent(assembly, RequiredEither(args, "component_a_keyword", "componentAKeyword"));
            var second = FindComponent(assembly, RequiredEither(args, "component_b_keyword", "componentBKeyword"));
            var firstEntity = FindCylinder(first, Mm(args.Double("radius_a_min_mm", args.Double("radiusAMinMm", 0))), OptionalMaxMm(args, "radius_a_max_mm", "radiusAMaxMm"));
            var secondEntity = FindCylinder(second, Mm(args.Double("radius_b_min_mm", args.Double("radiusBMinMm", 0))), OptionalMaxMm(args, "radius_b_max_mm", "radiusBMaxMm"));
            SelectPair(model, firstEntity, secondEntity);
            // lockRotation defaults to false and is passed to AddMate5 with mate type 1.
            var lockRotation = !forceUnlocked && args.Boolean("lock_rotation", args.Boolean("lockRotation", false));
            AddMate(assembly, 1, 0, lockRotation, args.String("mate_name", args.String("mateName", null)));
            model.ForceRebuild3(false);
            return new { action = command, name = args.String("mate_name", args.String("mateName", null)), lockRotation };
        }

        public static object AddGearMate(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var first = FindComponent(assembly, RequiredEither(args, "component_a_keyword", "componentAKeyword"));
            var second = FindComponent(assembly, RequiredEither(args, "component_b_keyword", "componentBKeyword"));
            // Tooth counts default to 0, so leaving either one out fails the positivity check
            // below before anything is selected.
            double firstTeeth = args.Double("teeth_a", args.Double("teethA", 0));
            double secondTeeth = args.Double("teeth_b", args.Double("teethB", 0));
            if (firstTeeth <= 0 || secondTeeth <= 0)
                throw new ArgumentOutOfRangeException("teeth_a/teeth_b", "Gear tooth counts must be positive.");
            var firstEntity = FindCylinder(first, Mm(args.Double("radius_a_min_mm", args.Double("radiusAMinMm", 0))), OptionalMaxMm(args, "radius_a_max_mm", "radiusAMaxMm"));
            var secondEntity = FindCylinder(second, Mm(args.Double("radius_b_min_mm", args.Double("radiusBMinMm", 0))), OptionalMaxMm(args, "radius_b_max_mm", "radiusBMaxMm"));
            SelectPair(model, firstEntity, secondEntity);
            string name = args.String("mate_name", args.String("mateName", null));
            // The mate feature count is taken before the mate is added, so the result can show
            // whether a new mate feature appeared.
            int matesBefore = CollectMateFeatures(model).Count;
            // Tooth counts go in as the gear numerator and denominator; the reported ratio is
            // teethA / teethB, e.g. 20 and 40 give 0.5.
            AddMate(assembly, 10, 0, false, name, firstTeeth, secondTeeth);
            model.ForceRebuild3(false);
            return new
            {
                action = "add-gear-mate",
                name,
                firstComponent = first.Name2,
                secondComponent = second.Name2,
                firstTeeth,
                secondTeeth,
                ratio = firstTeeth / secondTeeth,
                verified = CollectMateFeatures(model).Count > matesBefore
            };
        }

        public static object TransformComponent(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var component = FindComponent(assembly, RequiredEither(args, "component_keyword", "componentKeyword"));
            // Angle precedence is angle_rad, then angleRad, then degrees converted to radians;
            // e.g. angle_degrees 90 becomes π/2 ≈ 1.5708.
            double angle = args.Contains("angle_rad") ? args.Double("angle_rad", 0)
                : args.Contains("angleRad") ? args.Double("angleRad", 0)
                : args.Double("angle_degrees", args.Double("angleDegrees", 0)) * Math.PI / 180d;
            // The array replaces the whole placement: the result is an absolute rotation about X
            // plus an absolute offset, not a change relative to the current position.
            var requested = BuildTransformDataX(
                Mm(args.Double("x_mm", args.Double("xMm", 0))),
                Mm(args.Double("y_mm", args.Double("yMm", 0))),
                Mm(args.Double("z_mm", args.Double("zMm", 0))), angle);
            var transform = component.Transform2;
            if (transform == null)
                throw new InvalidOperationException("Component has no Transform2: " + component.Name2);
            // The requested data is written into the component's own transform object so that it
            // keeps its type before solving.
            transform.ArrayData = requested;
            bool solved = component.SetTransformAndSolve2(transform);
            // If solving is refused, the transform is assigned directly and still reported as
            // accepted. The read-back below is what actually decides success.
            if (!solved)
            {
                component.Transform2 = transform;
                solved = true;
            }
            model.ForceRebuild3(false);
            var actual = ToDoubles(component.Transform2 == null ? null : component.Transform2.ArrayData);
            // Only the first 13 values are compared (rotation, translation and scale), each within
            // 1e-8; a read-back array shorter than 13 fails verification.
            bool verified = actual.Length >= 13 && Enumerable.Range(0, 13)
                .All(index => Math.Abs(actual[index] - requested[index]) <= 0.00000001);
            if (!verified) throw new InvalidOperationException("Component transform read-back verification failed: " + component.Name2);
            return new
            {
                action = "transform-component",
                component = component.Name2,
                transformAccepted = solved,
                angleRad = angle,
                actualWithUnits = actual.Take(16).ToArray(),
                verified
            };
        }

        public static object ListComponents(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            // Defaults to top-level components only; passing false also includes nested
            // components.
            bool topLevelOnly = args.Boolean("top_level_only", args.Boolean("topLevelOnly", true));
            var components = Components(assembly, topLevelOnly).Select(Summary).ToList();
            return new { action = "list-components", topLevelOnly, count = components.Count, components };
        }

        public static object SetComponentSuppressed(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var component = FindComponent(assembly, RequiredEither(args, "component_keyword", "componentKeyword"));
            bool suppressed = args.Boolean("suppressed", true);
            // Suppressing uses action 0 and unsuppressing uses action 2. If the component is still
            // suppressed after action 2, action 3 is tried and its code replaces the first.
            int action = suppressed ? 0 : 2;
            int code = component.SetSuppression2(action);
            if (!suppressed && component.IsSuppressed())
                code = component.SetSuppression2(3);
            model.ForceRebuild3(false);
            bool actual = component.IsSuppressed();
            // After the rebuild the real state must equal the request, otherwise the command
            // throws even though the SetSuppression2 codes were returned.
            if (actual != suppressed) throw new InvalidOperationException("Component suppression read-back verification failed: " + component.Name2);
            return new { action = "set-component-suppressed", component = component.Name2, suppressed = actual, setSuppressionResult = code, verified = true };
        }

        public static object ReplaceComponent(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var component = FindComponent(assembly, RequiredEither(args, "component_keyword", "componentKeyword"));
            // Name and path are captured before replacing, because the component object may not
            // describe the old part afterwards.
            string oldName = component.Name2;
            string oldPath = component.GetPathName();
            string replacement = Path.GetFullPath(Environment.ExpandEnvironmentVariables(RequiredEither(args, "replacement_path", "replacementPath")));
            if (!File.Exists(replacement)) throw new FileNotFoundException("Replacement component file was not found.", replacement);
            model.ClearSelection2(true);
            if (!component.Select4(false, null, false)) throw new InvalidOperationException("Component selection failed: " + oldName);
            // The replacement acts on the current selection, which is why the component is
            // selected alone just before this call. A named configuration is chosen by hand (1);
            // without one the configuration is matched by name (0). Updating mates reattaches them.
            string configuration = args.String("configuration", string.Empty);
            bool result = assembly.ReplaceComponents2(replacement,
                configuration,
                args.Boolean("replace_all_instances", args.Boolean("replaceAllInstances", false)),
                string.IsNullOrEmpty(configuration) ? 0 : 1,
                args.Boolean("reattach_mates", args.Boolean("reattachMates", true)) || args.Boolean("update_mates", args.Boolean("updateMates", false)));
            model.ClearSelection2(true);
            model.ForceRebuild3(false);
            // Success is judged by finding at least one top-level component whose full path
            // matches the replacement file, compared case-insensitively. A true result with no
            // such component still throws.
            var candidates = Components(assembly, true).Where(value => PathsEqual(value.GetPathName(), replacement)).ToList();
            if (!result || candidates.Count == 0)
                throw new InvalidOperationException("ReplaceComponents2 did not produce the requested component.");
            return new
            {
                action = "replace-component",
                oldName,
                oldPath,
                replacementPath = replacement,
                candidateMatches = candidates.Count,
                success = result,
                verified = true
            };
        }

        public static object InspectInterferences(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var assembly = RequireAssembly(model);
            var manager = assembly.InterferenceDetectionManager;
            if (manager == null) throw new InvalidOperationException("SolidWorks did not provide an interference manager.");
            try
            {
                // The four detection options are set on the manager before GetInterferences reads
                // results.
                manager.TreatSubAssembliesAsComponents = args.Boolean("treat_subassemblies_as_components", false);
                manager.TreatCoincidenceAsInterference = args.Boolean("treat_coincidence_as_interference", false);
                manager.IncludeMultibodyPartInterferences = args.Boolean("include_multibody_part_interferences", true);
                manager.IgnoreHiddenBodies = args.Boolean("ignore_hidden_bodies", false);
                object[] interferences = ToObjects(manager.GetInterferences());
                var items = new List<object>();
                for (int index = 0; index < interferences.Length; index++)
                {
                    var interference = interferences[index] as Interference;
                    // Entries that are not Interference objects are skipped, which can make the
                    // item count differ from the manager's count and trigger the mismatch error
                    // below.
                    if (interference == null) continue;
                    var names = ToObjects(interference.Components).Select(value => value as Component2).Where(value => value != null).Select(value => value.Name2).ToArray();
                    items.Add(new
                    {
                        index,
                        volumeMm3 = interference.Volume * 1000000000.0,
                        possible = interference.IsPossibleInterference,
                        fastener = interference.IsFastener,
                        ignored = interference.Ignore,
                        components = names
                    });
                }
                int count = manager.GetInterferenceCount();
                if (count != items.Count)
                    throw new InvalidOperationException("Interference count/read-back mismatch: count=" + count + ", items=" + items.Count + ".");
                return new
                {
                    action = "inspect-interferences",
                    status = count == 0 ? "pass" : "warn",
                    count,
                    hasInterferences = count > 0,
                    items
                };
            }
            finally
            {
                // Done runs even when reading or the count check throws, so the manager is always
                // closed.
                manager.Done();
            }
        }

        public static object InspectMates(SolidWorksSession session)
        {
            var model = session.ActiveDocumentRequired();
            // Called only for its check that the document is an assembly; the mate scan works on
            // the model.
            RequireAssembly(model);
            var items = CollectMateFeatures(model);
            return new { action = "inspect-mates", count = items.Count, items };
        }

        public static Component2 FindComponent(AssemblyDoc assembly, string keyword)
        {
            // Only top-level components are searched, matching a case-insensitive substring of
            // Name2. Exactly one match is required: keyword "bolt" against "Bolt-1" and "Bolt-2"
            // throws with matches=2, and zero matches throws as well.
            var components = (assembly.GetComponents(true) as object[] ?? new object[0])
                .Select(value => value as Component2).Where(component => component != null
                && component.Name2.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (components.Count != 1) throw new InvalidOperationException("Component keyword must resolve uniquely: " + keyword + "; matches=" + components.Count + ".");
            return components[0];
        }

        /// <summary>
        /// The same shape is used for component entries in add, fix and list results.
        /// </summary>
        public static object Summary(Component2 component)
        {
            return new { name = component.Name2, path = component.GetPathName(), suppressed = component.IsSuppressed(), visible = component.Visible };
        }

        private static List<Component2> Components(AssemblyDoc assembly, bool topLevelOnly)
        {
            return ToObjects(assembly.GetComponents(topLevelOnly)).Select(value => value as Component2).Where(value => value != null).ToList();
        }

        /// <summary>
        /// Walks every top-level feature of the model; CollectMateFeature recurses into
        /// sub-features, so mates inside groups are counted too.
        /// </summary>
        private static List<object> CollectMateFeatures(ModelDoc2 model)
        {
            var result = new List<object>();
            for (Feature feature = model.FirstFeature() as Feature; feature != null; feature = feature.GetNextFeature() as Feature)
                CollectMateFeature(feature, 0, result);
            return result;
        }

        private static void CollectMateFeature(Feature feature, int depth, IList<object> result)
        {
            string name = feature.Name ?? string.Empty;
            string type = feature.GetTypeName2() ?? string.Empty;
            // A feature counts as a mate if its type is MateGroup or starts with "Mate", or its
            // name contains "mate" or the listed text. Matching by name means a feature named with
            // "mate" counts whatever its type.
            if (string.Equals(type, "MateGroup", StringComparison.OrdinalIgnoreCase) ||
                type.StartsWith("Mate", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("mate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("配合", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Add(new { name, type, depth });
            }
            // Children are visited whether or not the parent matched, each one level deeper than
            // its parent.
            for (Feature child = feature.GetFirstSubFeature() as Feature; child != null; child = child.GetNextSubFeature() as Feature)
                CollectMateFeature(child, depth + 1, result);
        }

        /// <summary>
        /// Fixing acts on the current selection, so the component is selected alone first. The
        /// selection is cleared again afterwards so the next command does not act on it.
        /// </summary>
        private static void SetFixed(AssemblyDoc assembly, ModelDoc2 model, Component2 component, bool fixedState)
        {
            model.ClearSelection2(true);
            if (!component.Select4(false, null, false)) throw new InvalidOperationException("Component selection failed: " + component.Name2);
            if (fixedState) assembly.FixComponent(); else assembly.UnfixComponent();
            model.ClearSelection2(true);
        }

        private static object FeatureEntity(Component2 component, string requestedName)
        {
            // Names are tried in PlaneAliases order and the first feature found wins.
            foreach (string name in PlaneAliases(requestedName))
            {
                var feature = component.FeatureByName(name);
                if (feature != null)
                {
                    object corresponding = component.GetCorresponding(feature);
                    // The feature is mapped into the assembly's context for selection; if no
                    // mapping comes back the component's own feature is used as is.
                    return corresponding ?? feature;
                }
            }
            throw new InvalidOperationException("Component " + component.Name2 + " has no feature matching: " + requestedName);
        }

        /// <summary>
        /// The requested name always comes first, followed by the standard names of its group.
        /// Distinct drops the repeat, so "Front Plane" yields four entries, not five. Groups are
        /// checked front, then top, then right, and a name that fits none returns just itself.
        /// </summary>
        private static string[] PlaneAliases(string name)
        {
            var lower = name.ToLowerInvariant();
            if (lower.Contains("front") || name.Contains("前视") || name.Contains("前基准"))
                return new[] { name, "Front Plane", "前视基准面", "前基准面" }.Distinct().ToArray();
            if (lower.Contains("top") || name.Contains("上视") || name.Contains("上基准"))
                return new[] { name, "Top Plane", "上视基准面", "上基准面" }.Distinct().ToArray();
            if (lower.Contains("right") || name.Contains("右视") || name.Contains("右基准"))
                return new[] { name, "Right Plane", "右视基准面", "右基准面" }.Distinct().ToArray();
            return new[] { name };
        }

        /// <summary>
        /// Returns the largest-area cylindrical face whose radius lies in [minRadius, maxRadius],
        /// mapped into the assembly's context. The component is first set with suppression action 2
        /// so that its part model can be reached.
        /// </summary>
        internal static IEntity FindCylinder(Component2 component, double minRadius, double? maxRadius)
        {
            component.SetSuppression2(2);
            var modelRoot = component.GetModelDoc2() as ModelDoc2;
            var partDoc = modelRoot as PartDoc;
            if (partDoc == null) throw new InvalidOperationException("Component is not a resolved part: " + component.Name2);
            // Only solid bodies are scanned.
            var bodies = partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[] ?? new object[0];
            Face2 best = null;
            double bestArea = -1;
            foreach (var body in bodies.Select(value => value as Body2).Where(value => value != null))
            {
                var faces = body.GetFaces() as object[] ?? new object[0];
                foreach (var face in faces.Select(value => value as Face2).Where(value => value != null))
                {
                    var surface = face.GetSurface() as Surface;
                    if (surface == null || !surface.IsCylinder()) continue;
                    var data = ToDoubles(surface.CylinderParams);
                    if (data.Length < 7) continue;
                    // CylinderParams holds origin, axis and then radius, so the radius is the
                    // seventh value; shorter data is skipped.
                    double radius = data[6];
                    if (radius < minRadius || (maxRadius.HasValue && radius > maxRadius.Value)) continue;
                    double area = face.GetArea();
                    // The strict comparison keeps the first face found among equal areas. Example:
                    // with min 6 mm, faces of radius 5 mm (area 100) and 10 mm (area 300) give the
                    // 10 mm face.
                    if (area > bestArea) { best = face; bestArea = area; }
                }
            }
            if (best == null) throw new InvalidOperationException("No cylinder face matched component: " + component.Name2);
            // The face belongs to the part document and has to be mapped into the assembly to be
            // selectable there; an unmapped face throws.
            var mapped = component.GetCorresponding(best) as IEntity;
            if (mapped == null) throw new InvalidOperationException("Cylinder context mapping failed: " + component.Name2);
            return mapped;
        }

        private static void SelectPair(ModelDoc2 model, object first, object second)
        {
            // The first entity replaces the selection and the second is appended, so mate entity
            // order follows the argument order.
            model.ClearSelection2(true);
            if (!Select(first, false) || !Select(second, true))
            {
                model.ClearSelection2(true);
                throw new InvalidOperationException("Mate entity selection failed.");
            }
            var manager = model.SelectionManager as SelectionMgr;
            // The count check catches cases where the selection calls returned true but the
            // selection did not end up holding exactly the two entities.
            if (manager == null || manager.GetSelectedObjectCount2(-1) != 2)
            {
                // The selection is cleared before each throw, so a failed attempt leaves no
                // partial selection for the next command.
                model.ClearSelection2(true);
                throw new InvalidOperationException("Mate selection count is not two.");
            }
        }

        private static bool Select(object value, bool append)
        {
            var feature = value as Feature;
            // Features and entities need different selection calls; a value that is neither
            // returns false, which SelectPair treats as failure.
            if (feature != null) return feature.Select2(append, 1);
            var entity = value as IEntity;
            return entity != null && entity.Select4(append, null);
        }

        /// <summary>
        /// Non-gear mates pass zero for both gear values.
        /// </summary>
        private static Mate2 AddMate(AssemblyDoc assembly, int mateType, double distance, bool lockRotation, string name)
        {
            return AddMate(assembly, mateType, distance, lockRotation, name, 0, 0);
        }

        private static Mate2 AddMate(
            AssemblyDoc assembly, int mateType, double distance, bool lockRotation,
            string name, double gearNumerator, double gearDenominator)
        {
            int error = 0;
            // The one distance value is given in all three distance slots, and the mate acts on
            // the two entities selected by SelectPair.
            var mate = assembly.AddMate5(mateType, 0, false, distance, distance, distance,
                gearNumerator, gearDenominator, 0, 0, 0, false, lockRotation, 0, out error);
            // Error codes 0 and 1 are both accepted; any other code, or a null mate, throws with
            // the mate type and code.
            if (mate == null || (error != 0 && error != 1))
            {
                throw new InvalidOperationException("AddMate5 failed; mateType=" + mateType + ", error=" + error + ".");
            }
            // A given name goes on the mate's feature; without one the default name stays.
            if (!string.IsNullOrWhiteSpace(name)) ((Feature)mate).Name = name;
            return mate;
        }

        private static AssemblyDoc RequireAssembly(ModelDoc2 model)
        {
            var assembly = model as AssemblyDoc;
            // Both the interface cast and the document type must agree, so a document that passes
            // only one of the two checks is rejected.
            if (assembly == null || model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("Active document must be a SolidWorks assembly.");
            return assembly;
        }

        /// <summary>
        /// The snake_case value is used unless blank; then the camelCase key is required, and
        /// RequiredString handles a missing value there.
        /// </summary>
        private static string RequiredEither(Arguments args, string snake, string camel)
        {
            string value = args.String(snake, null);
            return string.IsNullOrWhiteSpace(value) ? args.RequiredString(camel) : value;
        }

        private static double? OptionalMaxMm(Arguments args, string snake, string camel)
        {
            // NaN marks a missing bound, so an upper bound given as NaN is also treated as absent
            // and returns null.
            const double missing = double.NaN;
            double value = args.Double(snake, args.Double(camel, missing));
            return double.IsNaN(value) ? default(double?) : Mm(value);
        }

        /// <summary>
        /// COM results come back as double[], object[] or null. Null and any other type become an
        /// empty array, so callers can check the length instead of testing for null.
        /// </summary>
        private static double[] ToDoubles(object value)
        {
            var doubles = value as double[];
            if (doubles != null) return doubles;
            var objects = value as object[];
            if (objects != null) return objects.Select(Convert.ToDouble).ToArray();
            return new double[0];
        }

        /// <summary>
        /// Typed arrays that are not object[] are copied element by element; null or a non-array
        /// gives an empty array.
        /// </summary>
        private static object[] ToObjects(object value)
        {
            var objects = value as object[];
            if (objects != null) return objects;
            var array = value as Array;
            if (array == null) return new object[0];
            return array.Cast<object>().ToArray();
        }

        /// <summary>
        /// Builds the 16-value ArrayData: a 3×3 rotation about X, the translation, a scale of 1 and
        /// three unused zeros. Example: angle π/2 gives c=0 and s=1, so the rotation rows become
        /// 1,0,0 / 0,0,-1 / 0,1,0.
        /// </summary>
        private static double[] BuildTransformDataX(double x, double y, double z, double angleRadians)
        {
            double c = Math.Cos(angleRadians);
            double s = Math.Sin(angleRadians);
            return new[] { 1.0, 0, 0, 0, c, -s, 0, s, c, x, y, z, 1.0, 0, 0, 0 };
        }

        private static bool PathsEqual(string first, string second)
        {
            // A blank path never matches, so components without a path are not counted as the
            // replacement.
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
            // Both paths are made full and have a trailing separator removed before an ordinal,
            // case-insensitive comparison.
            string a = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar);
            string b = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts millimetres to metres, e.g. 25 mm becomes 0.025.
        /// </summary>
        private static double Mm(double value) { return value / 1000.0; }
    }
}
