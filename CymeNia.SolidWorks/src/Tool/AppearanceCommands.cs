/*
 * Applies a color to the active SolidWorks document, to one feature found by name, or to assembly
 * components, and checks each write by reading the color back. A color arrives as a preset name or
 * a #RRGGBB string. It is parsed into 0–1 RGB fractions and padded into a nine-value material
 * array with fixed lighting values before it is written. An empty configuration name writes to the
 * current configuration, and a non-empty one names a single configuration. Each Apply method
 * throws if the red, green or blue it reads back differs from the request by more than 0.01.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class AppearanceCommands
    {
        /// <summary>
        /// Lookup ignores case but is otherwise exact, so "IRON_RED" hits "iron_red" while
        /// "iron-red" does not. Some names share a value, such as silver and metallic-silver.
        /// </summary>
        private static readonly IDictionary<string, string> Presets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "graphite", "#30343B" },
            { "industrial-blue", "#2E6F9E" },
            { "metallic-silver", "#BFC4C8" },
            { "red", "#C83232" },
            { "green", "#3A8D4A" },
            { "blue", "#3264C8" },
            { "iron_red", "#8A0E0E" },
            { "armor_gold", "#D99A22" },
            { "dark_gunmetal", "#1F2328" },
            { "arc_blue", "#2AA8FF" },
            { "black", "#050505" },
            { "white", "#F2F2F2" },
            { "silver", "#BFC4C8" },
            { "aqua_blue", "#4FA6A8" },
            { "glass_tint", "#10232E" },
            { "signal_red", "#E31B35" },
            { "light_cyan", "#9DEBFF" },
            { "tire_black", "#111315" }
        };


        /// <summary>
        /// Dispatches on the target argument, which defaults to document and is compared ignoring
        /// case. Any value other than component, feature or document throws. An active document is
        /// required before the target is even checked.
        /// </summary>
        public static object SetDocumentAppearance(SolidWorksSession session, Arguments args)
        {
            string target = args.String("target", "document");
            ModelDoc2 model = session.ActiveDocumentRequired();
            // "configuration" takes precedence over "configuration_name". If both are absent the
            // value is empty, which means the current configuration.
            string configuration = args.String("configuration", args.String("configuration_name", string.Empty));

            if (string.Equals(target, "component", StringComparison.OrdinalIgnoreCase))
            {
                AssemblyDoc assembly = model as AssemblyDoc;
                if (assembly == null) throw new InvalidOperationException("Component appearance requires an assembly.");
                var keyword = args.String("component_keyword", null);
                // The snake_case key is tried first. The camelCase key is only required when that
                // one is missing or blank.
                if (string.IsNullOrWhiteSpace(keyword)) keyword = args.RequiredString("componentKeyword");
                Component2 component = AssemblyCommands.FindComponent(assembly, keyword);
                double[] values = ApplyComponentColor(component, args.RequiredString("color"), configuration);
                // Only the first three read-back values, the color fractions, are reported. The
                // lighting entries are left out.
                return new { command = "set-appearance", target = "component", component = component.Name2, configuration, rgb = values.Take(3).ToArray(), readBackVerified = true };
            }
            if (string.Equals(target, "feature", StringComparison.OrdinalIgnoreCase))
            {
                string featureName = args.String("feature_name", args.String("featureName", null));
                if (string.IsNullOrWhiteSpace(featureName)) throw new ArgumentException("Feature appearance requires feature_name.");
                Feature feature = FindFeature(model, featureName);
                if (feature == null) throw new InvalidOperationException("Feature was not found: " + featureName);
                double[] values = ApplyFeatureColor(feature, args.RequiredString("color"), configuration);
                return new { command="set-appearance", target="feature", feature=feature.Name, configuration, rgb=values.Take(3).ToArray(), readBackVerified=true };
            }
            if (!string.Equals(target, "document", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("target must be document, feature, or component.");
            double[] documentValues = ApplyDocumentColor(model, args.RequiredString("color"), configuration);
            return new { command = "set-appearance", target = "document", configuration, rgb = documentValues.Take(3).ToArray(), readBackVerified = true };
        }

        /// <summary>
        /// Processes the assignments in order. Component lookup sits outside the try, so a lookup
        /// failure propagates even when strict is false. With strict true, the default, the first
        /// failing write aborts the call, and earlier assignments stay applied.
        /// </summary>
        public static object ApplyComponentPalette(SolidWorksSession session, Arguments args)
        {
            ModelDoc2 model = session.ActiveDocumentRequired();
            AssemblyDoc assembly = model as AssemblyDoc;
            if (assembly == null) throw new InvalidOperationException("Component palette requires an assembly.");
            IList<IDictionary<string, object>> assignments = args.ObjectList("assignments");
            bool strict = args.Boolean("strict", true);
            var results = new List<object>();
            for (int i = 0; i < assignments.Count; i++)
            {
                var assignment = assignments[i];
                object raw;
                // Accepts either key spelling, trying the snake_case form first.
                if (!assignment.TryGetValue("component_keyword", out raw) && !assignment.TryGetValue("componentKeyword", out raw))
                    throw new ArgumentException("Palette assignment requires component_keyword.");
                object colorRaw;
                if (!assignment.TryGetValue("color", out colorRaw)) throw new ArgumentException("Palette assignment requires color.");
                string keyword = Convert.ToString(raw);
                string color = Convert.ToString(colorRaw);
                Component2 component = AssemblyCommands.FindComponent(assembly, keyword);
                try
                {
                    double[] values = ApplyComponentColor(component, color, string.Empty);
                    results.Add(new { index=i, component=component.Name2, color, rgb=values.Take(3).ToArray(), readBackVerified=true });
                }
                catch (Exception exception)
                {
                    // A bare throw rethrows the original exception with its stack intact.
                    if (strict) throw;
                    results.Add(new { index=i, component=component.Name2, color, readBackVerified=false, error=exception.Message });
                }
            }
            return new { command="apply-component-palette", strict, requested=assignments.Count, results };
        }

        public static double[] ApplyComponentColor(Component2 component, string input, string configuration = "")
        {
            double[] rgb = ParseColor(input);
            // Follows the SolidWorks material-property layout: R, G, B, then ambient, diffuse,
            // specular, shininess, transparency and emission. Transparency and emission are zero,
            // so the color is opaque and non-emissive.
            var values = new double[]{ rgb[0], rgb[1], rgb[2], 0.35, 0.75, 0.45, 0.35, 0.0, 0.0 };
            // The current configuration needs no name list. A named configuration is passed as a
            // one-element array together with the specify option.
            int option = string.IsNullOrWhiteSpace(configuration) ? (int)swInConfigurationOpts_e.swThisConfiguration : (int)swInConfigurationOpts_e.swSpecifyConfiguration;
            object configurations = string.IsNullOrWhiteSpace(configuration) ? null : new[] { configuration };
            component.SetMaterialPropertyValues2(values, option, configurations);
            // Reads back through the same route it wrote: the property for the current
            // configuration, or the configuration-aware getter with the same option and name list.
            double[] actual = ToDoubles(string.IsNullOrWhiteSpace(configuration) ? component.MaterialPropertyValues : component.GetMaterialPropertyValues2(option, configurations));
            // The 0.01 tolerance is about 2.5 steps out of 255. For example, #C83232 requests red
            // 200/255 ≈ 0.784, so a read-back of 0.79 still passes.
            if (actual.Length < 3 || Enumerable.Range(0, 3).Any(index => Math.Abs(actual[index] - rgb[index]) > 0.01))
                throw new InvalidOperationException("Component appearance read-back verification failed.");
            return actual;
        }

        /// <summary>
        /// Same sequence as ApplyComponentColor, but on a feature, with the check done by
        /// VerifyRgb.
        /// </summary>
        public static double[] ApplyFeatureColor(Feature feature, string input, string configuration = "")
        {
            double[] rgb=ParseColor(input);var values=new double[]{rgb[0],rgb[1],rgb[2],.35,.75,.45,.35,0,0};
            int option=string.IsNullOrWhiteSpace(configuration)?(int)swInConfigurationOpts_e.swThisConfiguration:(int)swInConfigurationOpts_e.swSpecifyConfiguration;
            object configurations=string.IsNullOrWhiteSpace(configuration)?null:new[]{configuration};
            feature.SetMaterialPropertyValues2(values,option,configurations);
            double[] actual=ToDoubles(string.IsNullOrWhiteSpace(configuration)?feature.GetMaterialPropertyValues():feature.GetMaterialPropertyValues2(option,configurations));
            VerifyRgb(actual,rgb,"Feature appearance");return actual;
        }
        public static double[] ApplyDocumentColor(ModelDoc2 model,string input,string configuration="")
        {
            double[] rgb=ParseColor(input);var values=new double[]{rgb[0],rgb[1],rgb[2],.35,.75,.45,.35,0,0};
            int option=string.IsNullOrWhiteSpace(configuration)?(int)swInConfigurationOpts_e.swThisConfiguration:(int)swInConfigurationOpts_e.swSpecifyConfiguration;
            object configurations=string.IsNullOrWhiteSpace(configuration)?null:new[]{configuration};
            // For the current configuration the document property is set directly. A named
            // configuration goes through the model extension instead.
            if(string.IsNullOrWhiteSpace(configuration))model.MaterialPropertyValues=values;
            else model.Extension.SetMaterialPropertyValues(values,option,configurations);
            double[] actual=ToDoubles(string.IsNullOrWhiteSpace(configuration)?model.MaterialPropertyValues:model.Extension.GetMaterialPropertyValues(option,configurations));
            VerifyRgb(actual,rgb,"Document appearance");return actual;
        }
        private static void VerifyRgb(double[] actual,double[] expected,string target){if(actual.Length<3||Enumerable.Range(0,3).Any(index=>Math.Abs(actual[index]-expected[index])>.01))throw new InvalidOperationException(target+" read-back verification failed.");}

        /// <summary>
        /// Null becomes empty and then fails the format check. A preset name is replaced by its hex
        /// string before validation. Shorthand such as #FFF is rejected. Non-hex digits make
        /// int.Parse throw FormatException.
        /// </summary>
        private static double[] ParseColor(string input)
        {
            string normalized = input == null ? string.Empty : input.Trim();
            string preset;
            if (Presets.TryGetValue(normalized, out preset)) normalized = preset;
            if (normalized.Length != 7 || normalized[0] != '#') throw new FormatException("Color must be a preset name or #RRGGBB.");
            // Each pair of hex digits is divided by 255. For example, #2E6F9E gives 46/255 ≈
            // 0.180, 111/255 ≈ 0.435 and 158/255 ≈ 0.620.
            return new[] { int.Parse(normalized.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)/255.0, int.Parse(normalized.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)/255.0, int.Parse(normalized.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)/255.0 };
        }
        /// <summary>
        /// Walks every top-level feature and its nested sub-features, collecting all names that
        /// match ignoring case. Zero matches or duplicate matches throw with the match count, so a
        /// non-null feature is returned only when the name is unique.
        /// </summary>
        private static Feature FindFeature(ModelDoc2 model, string requestedName)
        {
            var matches = new List<Feature>();
            for (Feature feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature()) CollectFeatureMatches(feature, requestedName, matches);
            if (matches.Count != 1) throw new InvalidOperationException(string.Format("Feature name must resolve uniquely: {0}; matches={1}.", requestedName, matches.Count));
            return matches[0];
        }

        /// <summary>
        /// Recurses depth-first through sub-features, so matches at any nesting level count toward
        /// uniqueness.
        /// </summary>
        private static void CollectFeatureMatches(Feature feature, string requestedName, ICollection<Feature> matches)
        {
            if (string.Equals(feature.Name, requestedName, StringComparison.OrdinalIgnoreCase)) matches.Add(feature);
            for (Feature sub = feature.IGetFirstSubFeature(); sub != null; sub = sub.IGetNextSubFeature()) CollectFeatureMatches(sub, requestedName, matches);
        }

        /// <summary>
        /// Read-back values may arrive as double[] or as an object[] of boxed numbers. Null or any
        /// other type yields an empty array, which verification then rejects.
        /// </summary>
        private static double[] ToDoubles(object value)
        {
            var doubles = value as double[];
            if (doubles != null) return doubles;
            var values = value as object[];
            return values == null ? new double[0] : values.Select(Convert.ToDouble).ToArray();
        }
    }
}
