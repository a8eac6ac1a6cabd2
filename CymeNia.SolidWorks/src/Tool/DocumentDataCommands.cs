/*
 * Reads and writes configuration, custom-property and dimension data on the active document. Each
 * command resolves the active document through the session, accepts snake_case keys with camelCase
 * fallbacks, and returns an anonymous result object. Writes are checked by reading them back.
 * Dimension values are compared per configuration after the rebuild, and each custom property is
 * read immediately after it is added. Optional saving calls DocumentCommands.Save with no path, so
 * the document is saved in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class DocumentDataCommands
    {
        /// <summary>
        /// Lists configuration names and the active configuration without changing anything. It
        /// throws when the document has no usable active configuration, through
        /// ActiveConfigurationName.
        /// </summary>
        public static object InspectConfigurations(SolidWorksSession session)
        {
            var model = session.ActiveDocumentRequired();
            var names = ConfigurationNames(model);
            return new
            {
                operation = "inspect-configurations",
                status = names.Count > 0 ? "pilot" : "blocked",
                configurationNames = names,
                activeConfiguration = ActiveConfigurationName(model),
                readOnly = true,
                notes = new[] {
                    "The command does not mutate design tables or configuration families.",
                    "Configuration-specific dimensions and properties require downstream verification."
                }
            };
        }

        public static object ReadCustomProperties(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            // An empty configuration name selects the manager for document-level custom properties
            // rather than for a specific configuration.
            var configuration = args.String("configuration_name", args.String("configurationName", String.Empty));
            var manager = ((IModelDocExtension)model.Extension).CustomPropertyManager[configuration];
            if (manager == null)
            {
                throw new InvalidOperationException("Custom property manager is unavailable for: " + configuration);
            }
            // Names are chosen in this order: property_names, then propertyNames, then a single
            // property_name or propertyName. With none of these, every property the manager lists
            // is read.
            IList<string> names;
            if (args.Contains("property_names")) names = args.Strings("property_names");
            else if (args.Contains("propertyNames")) names = args.Strings("propertyNames");
            else
            {
                var propertyName = args.String("property_name", args.String("propertyName", null));
                names = String.IsNullOrWhiteSpace(propertyName) ? PropertyNames(manager) : new[] { propertyName };
            }
            // Produces one row per requested name. A property that is not present yields a row
            // with verified false rather than an exception.
            var rows = names.Select(delegate(string name) { return ReadProperty(manager, configuration, name); }).ToList();
            return new
            {
                operation = "read-custom-properties",
                configuration = configuration,
                count = rows.Count,
                properties = rows
            };
        }

        /// <summary>
        /// Sets a named dimension given in millimetres, writing it in metres, for the current, all,
        /// or listed configurations. It then rebuilds unless told not to, and confirms each
        /// targeted configuration reads back within 0.00001 mm. For example, value_mm 25 is written
        /// as 0.025 and read back as 0.025 × 1000 = 25.
        /// </summary>
        public static object UpdateDimension(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var name = RequiredEither(args, "dimension_name", "dimensionName");
            var valueMm = args.Double("value_mm", args.Double("valueMm", Double.NaN));
            // The accepted range is greater than 0 and at most 100000 mm. A missing value defaults
            // to NaN and is rejected here.
            if (Double.IsNaN(valueMm) || valueMm <= 0 || valueMm > 100000) throw new ArgumentOutOfRangeException("value_mm");
            var dimension = model.Parameter(name) as Dimension;
            if (dimension == null) throw new InvalidOperationException("Named dimension was not found: " + name);
            var mode = args.String("configuration_mode", args.String("configurationMode", "current")).Trim().ToLowerInvariant();
            int option;
            if (mode == "current") option = (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration;
            else if (mode == "all") option = (int)swSetValueInConfiguration_e.swSetValue_InAllConfigurations;
            else if (mode == "specific") option = (int)swSetValueInConfiguration_e.swSetValue_InSpecificConfigurations;
            else throw new ArgumentException("configuration_mode must be current, all, or specific.");
            var requestedNames = args.Contains("configuration_names") ? args.Strings("configuration_names")
                : (args.Contains("configurationNames") ? args.Strings("configurationNames") : new List<string>());
            if (mode == "specific" && requestedNames.Count == 0) throw new ArgumentException("specific mode requires configuration_names.");
            // The configurations checked are every name in "all" mode, the requested list in
            // "specific" mode, and only the active configuration in "current" mode. requestedNames
            // is still echoed in the result for the other modes but not otherwise used.
            var verificationNames = mode == "all" ? ConfigurationNames(model)
                : (mode == "specific" ? requestedNames : new[] { ActiveConfigurationName(model) });
            var before = ReadValues(dimension, verificationNames);
            // The configuration list is passed to SetSystemValue3 only in specific mode; the other
            // modes pass null and rely on the option flag alone.
            object configurationNamesForApi = mode == "specific" ? requestedNames.ToArray() : null;
            var setStatusRaw = dimension.SetSystemValue3(valueMm / 1000.0, option, configurationNamesForApi);
            if (setStatusRaw != 0) throw new InvalidOperationException("SetSystemValue3 failed; status=" + setStatusRaw + ".");
            // rebuild defaults to true, so only an explicit false skips EditRebuild3. In that case
            // rebuilt is reported as true.
            var rebuild = !args.Contains("rebuild") || args.Boolean("rebuild", true);
            var rebuilt = !rebuild || model.EditRebuild3();
            if (!rebuilt) throw new InvalidOperationException("Dimension update rebuild failed.");
            // Read back after the rebuild. Any configuration differing from the request by more
            // than 0.00001 mm throws.
            var after = ReadValues(dimension, verificationNames);
            foreach (var pair in after)
            {
                if (Math.Abs(pair.Value - valueMm) > 0.00001)
                {
                    throw new InvalidOperationException("Dimension readback mismatch for configuration " + pair.Key + ": requested=" + valueMm + ", actual=" + pair.Value + ".");
                }
            }
            var save = args.Boolean("save", false);
            if (save) model = DocumentCommands.Save(session, model, null);
            return new
            {
                operation = "update-dimension",
                success = true,
                dimensionName = name,
                configurationMode = mode,
                targetConfigurations = requestedNames,
                requestedValueMm = valueMm,
                readValuesBeforeMm = before,
                readValuesAfterMm = after,
                setStatusRaw = setStatusRaw,
                rebuilt = rebuilt,
                saved = save,
                targetDocumentOwned = true,
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// Adds or replaces up to 100 properties, all of one type, then reads each one back. The
        /// read value must equal the requested text exactly under ordinal comparison. Processing
        /// stops at the first failure, and properties written before it stay written.
        /// </summary>
        public static object SetCustomProperties(SolidWorksSession session, Arguments args)
        {
            var model = session.ActiveDocumentRequired();
            var properties = args.ObjectMap("properties");
            if (properties.Count > 100) throw new ArgumentOutOfRangeException("properties");
            var configuration = args.String("configuration_name", args.String("configurationName", String.Empty));
            var typeName = args.String("property_type", args.String("propertyType", "text")).Trim().ToLowerInvariant();
            var propertyType = PropertyType(typeName);
            var manager = ((IModelDocExtension)model.Extension).CustomPropertyManager[configuration];
            if (manager == null) throw new InvalidOperationException("Custom property manager is unavailable for: " + configuration);
            var rows = new List<object>();
            foreach (var pair in properties)
            {
                // Names are trimmed before use, so " Part No " and "Part No" target the same
                // property, and a whitespace-only name is rejected.
                var name = (pair.Key ?? String.Empty).Trim();
                if (name.Length == 0) throw new ArgumentException("Custom property names cannot be empty.");
                // Values are stringified with the invariant culture, so 1.5 becomes "1.5"
                // regardless of machine locale, and that exact string is what readback must match.
                var value = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                var addStatusRaw = manager.Add3(name, propertyType, value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                var readStatusRaw = manager.Get5(name, false, out string resolved, out string bestEffort, out bool linked);
                if (addStatusRaw != 0 || readStatusRaw == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent || !String.Equals(resolved, value, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Custom property readback failed for " + name + "; addStatus=" + addStatusRaw + ", readStatus=" + readStatusRaw + ".");
                }
                rows.Add(new { name, requestedValue = value, addStatusRaw, verified = true, read = new { status = readStatusRaw, verified = readStatusRaw != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent, safeResolved = resolved, safeBestEffort = bestEffort, linked, configurationSpecificObserved = false } });
            }
            var save = args.Boolean("save", false);
            if (save) model = DocumentCommands.Save(session, model, null);
            return new { operation = "set-custom-properties", success = true, configuration, propertyType = typeName, properties = rows, saved = save, targetDocumentOwned = true, document = DocumentCommands.Summary(model) };
        }

        /// <summary>
        /// Keys are case-insensitive, so names differing only in case collapse to one entry. Each
        /// value is converted from metres to millimetres.
        /// </summary>
        private static Dictionary<string, double> ReadValues(Dimension dimension, IEnumerable<string> configurations)
        {
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var configurationName in configurations)
            {
                values[configurationName] = dimension.GetSystemValue2(configurationName) * 1000.0;
            }
            return values;
        }

        /// <summary>
        /// Drops blank names. If none remain, it falls back to the active configuration, so the
        /// result has at least one entry unless ActiveConfigurationName throws.
        /// </summary>
        private static IList<string> ConfigurationNames(ModelDoc2 model)
        {
            var raw = model.GetConfigurationNames() as object[] ?? new object[0];
            var names = raw.Select(Convert.ToString).Where(value => !String.IsNullOrWhiteSpace(value)).ToList();
            if (names.Count == 0) names.Add(ActiveConfigurationName(model));
            return names;
        }
        /// <summary>
        /// A null or non-array result from GetNames gives an empty list, and blank names are
        /// dropped.
        /// </summary>
        private static IList<string> PropertyNames(CustomPropertyManager manager)
        {
            var raw = manager.GetNames() as object[] ?? new object[0];
            return raw.Select(Convert.ToString).Where(value => !String.IsNullOrWhiteSpace(value)).ToList();
        }
        private static object ReadProperty(CustomPropertyManager manager, string configuration, string name)
        {
            string resolved;
            string bestEffort;
            bool linked;
            var rawStatus = manager.Get5(name, false, out resolved, out bestEffort, out linked);
            var status = (swCustomInfoGetResult_e)rawStatus;
            return new { name, configuration, statusRaw = rawStatus, verified = status != swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent, resolved, bestEffort, linked, configurationSpecificObserved = false };
        }
        /// <summary>
        /// Throws rather than returning null or a blank name, so callers can use the result
        /// directly as a configuration key.
        /// </summary>
        private static string ActiveConfigurationName(ModelDoc2 model)
        {
            var active = model.ConfigurationManager.ActiveConfiguration;
            if (active == null || String.IsNullOrWhiteSpace(active.Name)) throw new InvalidOperationException("Active configuration is unavailable.");
            return active.Name;
        }
        /// <summary>
        /// Expects the already trimmed and lowercased type name. Anything outside the five listed
        /// names throws.
        /// </summary>
        private static int PropertyType(string name)
        {
            if (name == "text") return (int)swCustomInfoType_e.swCustomInfoText;
            if (name == "number") return (int)swCustomInfoType_e.swCustomInfoNumber;
            if (name == "double") return (int)swCustomInfoType_e.swCustomInfoDouble;
            if (name == "yes_no") return (int)swCustomInfoType_e.swCustomInfoYesOrNo;
            if (name == "date") return (int)swCustomInfoType_e.swCustomInfoDate;
            throw new ArgumentException("property_type must be text, number, double, yes_no, or date.");
        }
        /// <summary>
        /// A blank snake_case value falls through to the camelCase key, which RequiredString must
        /// then supply.
        /// </summary>
        private static string RequiredEither(Arguments args, string snake, string camel)
        {
            var value = args.String(snake, null);
            if (!String.IsNullOrWhiteSpace(value)) return value;
            return args.RequiredString(camel);
        }
    }
}
