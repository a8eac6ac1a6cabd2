/*
 * Imports an .obj or .stl mesh into SolidWorks as a reference part and saves it as a .SLDPRT.
 * ImportReference checks paths and options, then maps the units and model-type strings to integers
 * through UnitValue and ModelTypeValue. It temporarily writes the application's mesh-import user
 * preferences, reading each one back, and runs the import. A finally block puts back every touched
 * preference, and PreferencesRestored then confirms it. Only after that confirmation is the
 * document rebuilt, saved, optionally reviewed and summarised in an anonymous result object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorksClientApp = SolidWorks.Interop.sldworks.SldWorks;
using SolidWorksClientConstants = SolidWorks.Interop.swconst;
using SolidWorksClientInterop = SolidWorks.Interop.sldworks;

namespace CymeNia.SolidWorks.Tool
{
    internal static class MeshImportCommands
    {
        /// <summary>
        /// Raw integer preference identifiers for SetUserPreferenceIntegerValue. They are paired by
        /// index with integerValues in ImportReference, so reordering one array without the other
        /// would send values to the wrong preference.
        /// </summary>
        private const int StlImportAsPreference = 208;
        private const int StlVrmlImportUnitsPreference = 210;
        private const int StlImportAsGraphicsPreference = 205;
        /// <summary>
        /// Written to StlImportAsGraphicsPreference on every import; no argument can change it.
        /// </summary>
        private const int VisualReferenceOnly = 0;

        /// <summary>
        /// Looks the toggle up by enum member name rather than by a compiled constant, so a name
        /// the installed interop library lacks is skipped instead of failing. The two lists stay
        /// index-aligned because both get an entry or neither does.
        /// </summary>
        private static void AddToggleIfSupported(
            IList<int> preferences,
            IList<bool> values,
            string name,
            bool value)
        {
            int? preference = ComCompatibility.EnumValue(
                typeof(SolidWorksClientConstants.swUserPreferenceToggle_e),
                name);
            if (!preference.HasValue)
            {
                return;
            }

            preferences.Add(preference.Value);
            values.Add(value);
        }

        /// <summary>
        /// Each input check comes before any preference is touched. A missing mesh, a wrong
        /// extension, a non-.sldprt output, an existing output without overwrite, or unknown units
        /// or model_type all throw with the application state unchanged.
        /// </summary>
        public static object ImportReference(
            SolidWorksSession session,
            Arguments args)
        {
            // The snake-case key wins, and the camelCase key is read only when it is null or
            // blank. Environment variables are expanded before GetFullPath, so a relative path
            // resolves against the process working directory.
            string meshPath = Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(
                    RequiredEither(args, "mesh_path", "meshPath")));
            if (!File.Exists(meshPath))
            {
                throw new FileNotFoundException(
                    "Mesh input was not found.",
                    meshPath);
            }

            // Lower-casing makes the check case-insensitive, so MODEL.STL passes.
            string inputExtension = Path.GetExtension(meshPath).ToLowerInvariant();
            if (inputExtension != ".obj" && inputExtension != ".stl")
            {
                throw new ArgumentException(
                    "mesh_path must use .obj or .stl.");
            }

            string outputPath = Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(
                    RequiredEither(
                        args,
                        "output_sldprt",
                        "outputSldprt")));
            if (!string.Equals(
                    Path.GetExtension(outputPath),
                    ".sldprt",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "output_sldprt must use .SLDPRT.");
            }

            // overwrite defaults to false. Nothing is deleted here; the existing file is left for
            // the later Save.
            if (File.Exists(outputPath) && !args.Boolean("overwrite", false))
            {
                throw new IOException(
                    "Mesh-reference output already exists: " +
                    outputPath);
            }

            // Both strings are trimmed and lower-cased, so " MM " maps to swMM. The result echoes
            // this normalised text, not the enum.
            string requestedUnits = args.String("units", "m")
                .Trim()
                .ToLowerInvariant();
            // model_type falls back to modelType and then to "graphics", so an absent value yields
            // 0 from ModelTypeValue.
            string requestedModelType = args.String(
                    "model_type",
                    args.String("modelType", "graphics"))
                .Trim()
                .ToLowerInvariant();
            // These conversions run before any preference is written, so a bad string throws
            // without leaving preferences changed.
            int unitsEnum = UnitValue(requestedUnits);
            int modelTypeEnum = ModelTypeValue(requestedModelType);

            SolidWorksClientApp app = session.Application;
            int[] integerPreferences =
            {
                StlImportAsPreference,
                StlVrmlImportUnitsPreference,
                StlImportAsGraphicsPreference
            };
            // Slot i holds the value for integerPreferences[i]. For example, units "mm" puts the
            // swMM value in slot 1, paired with StlVrmlImportUnitsPreference.
            int[] integerValues =
            {
                modelTypeEnum,
                unitsEnum,
                VisualReferenceOnly
            };
            // Every original is read before anything is written, so the restore below never
            // writes a value that was not read.
            int[] originalIntegers = Array.ConvertAll(integerPreferences, app.GetUserPreferenceIntegerValue);

            List<int> togglePreferences = new List<int>();
            List<bool> toggleValues = new List<bool>();
            // import_textures and as_ps_mesh default to true and segmented to false. Each is added
            // only if the installed enum has its name, so togglePreferences holds between zero and
            // three entries.
            AddToggleIfSupported(
                togglePreferences,
                toggleValues,
                "swImportStlVrmlTextureInformation",
                args.Boolean(
                    "import_textures",
                    args.Boolean("importTextures", true)));
            AddToggleIfSupported(
                togglePreferences,
                toggleValues,
                "swVrmlStlImportAsPSMesh",
                args.Boolean(
                    "as_ps_mesh",
                    args.Boolean("asPsMesh", true)));
            AddToggleIfSupported(
                togglePreferences,
                toggleValues,
                "swVrmlStlImportSegmented",
                args.Boolean("segmented", false));

            // The toggle originals are captured before the try, so the finally block has a value
            // for every index even if the first write throws.
            bool[] originalToggles = togglePreferences.ConvertAll(app.GetUserPreferenceToggle).ToArray();
            // Gets one record per preference that was written and read back equal. It is only
            // echoed in the result and plays no part in restoring.
            List<object> preferenceWrites = new List<object>();
            SolidWorksClientInterop.ModelDoc2 imported = null;
            bool restored = false;
            try
            {
                // Each integer is read again right before its write, so the restore target is the
                // value current at that moment. A false setter result or a read-back mismatch
                // aborts the import, and the finally block still restores everything.
                for (int i = 0; i < integerPreferences.Length; i++)
                {
                    originalIntegers[i] = app.GetUserPreferenceIntegerValue(
                        integerPreferences[i]);
                    bool wrote = app.SetUserPreferenceIntegerValue(
                        integerPreferences[i],
                        integerValues[i]);
                    if (!wrote ||
                        app.GetUserPreferenceIntegerValue(integerPreferences[i]) !=
                        integerValues[i])
                    {
                        throw new InvalidOperationException(
                            "Mesh import integer preference read-back failed: " +
                            integerPreferences[i]);
                    }

                    preferenceWrites.Add(new
                    {
                        name = "integer",
                        preference = integerPreferences[i],
                        value = integerValues[i],
                        read_back_verified = true
                    });
                }

                // The toggle setter's return is not looked at; success is judged only by reading
                // the toggle back and comparing.
                for (int i = 0; i < togglePreferences.Count; i++)
                {
                    originalToggles[i] = app.GetUserPreferenceToggle(
                        togglePreferences[i]);
                    app.SetUserPreferenceToggle(
                        togglePreferences[i],
                        toggleValues[i]);
                    bool readBack = app.GetUserPreferenceToggle(
                        togglePreferences[i]);
                    if (readBack != toggleValues[i])
                    {
                        throw new InvalidOperationException(
                            "Mesh import toggle preference read-back failed: " +
                            togglePreferences[i]);
                    }

                    preferenceWrites.Add(new
                    {
                        name = "toggle",
                        preference = togglePreferences[i],
                        value = toggleValues[i],
                        read_back_verified = true
                    });
                }

                // Runs with the overridden preferences in effect. If it throws, the finally block
                // still restores them and the exception propagates without reaching the checks
                // below.
                imported = session.ImportMeshReference(meshPath);
            }
            finally
            {
                // Restoring runs over every preference, including ones not yet written when an
                // earlier read-back threw; those get back the values they already had.
                for (int i = 0; i < integerPreferences.Length; i++)
                {
                    app.SetUserPreferenceIntegerValue(
                        integerPreferences[i],
                        originalIntegers[i]);
                }

                for (int i = 0; i < togglePreferences.Count; i++)
                {
                    app.SetUserPreferenceToggle(
                        togglePreferences[i],
                        originalToggles[i]);
                }

                // Reads every integer and toggle again and compares each with the saved original.
                restored = integerPreferences.Length == 0 ||
                    PreferencesRestored(
                        app,
                        integerPreferences,
                        originalIntegers,
                        togglePreferences,
                        originalToggles);
            }

            // This check comes before the null-document check, so when restoring and importing
            // both fail the caller sees the restore error.
            if (!restored)
            {
                throw new InvalidOperationException(
                    "SolidWorks mesh import preferences were not restored.");
            }

            if (imported == null)
            {
                throw new InvalidOperationException(
                    "Mesh import produced no document.");
            }

            // The selection is cleared and the part rebuilt before saving. A false rebuild result
            // aborts before any output file is written.
            imported.ClearSelection2(true);
            if (!imported.ForceRebuild3(false))
            {
                throw new InvalidOperationException(
                    "Imported mesh rebuild failed.");
            }

            imported.ViewZoomtofit2();
            imported.GraphicsRedraw2();
            // The document Save returns replaces imported, so the summary below describes that
            // returned document.
            imported = DocumentCommands.Save(
                session,
                imported,
                outputPath);
            DocumentCommands.RequireNonEmptyFile(
                outputPath,
                "Imported mesh reference SLDPRT");

            object reviewResult = null;
            // A review runs only when a non-blank review_dir or reviewDir is given. Its basename
            // is the output file name without extension, so C:\out\bracket.SLDPRT gives "bracket".
            string reviewDir = args.String(
                "review_dir",
                args.String("reviewDir", null));
            if (!string.IsNullOrWhiteSpace(reviewDir))
            {
                reviewResult = ExportReviewCommands.ReviewActive(
                    session,
                    new Arguments(new Dictionary<string, object>(
                        StringComparer.OrdinalIgnoreCase)
                    {
                        ["output_dir"] = reviewDir,
                        ["basename"] = Path.GetFileNameWithoutExtension(outputPath)
                    }));
            }

            // Both byte sizes are read from disk after saving, so they describe the final input
            // and output files.
            return new
            {
                operation = "import-mesh-reference",
                input_path = meshPath,
                input_bytes = new FileInfo(meshPath).Length,
                output_sldprt = outputPath,
                output_sldprt_bytes = new FileInfo(outputPath).Length,
                revision = app.RevisionNumber(),
                import = new
                {
                    units = requestedUnits,
                    model_type = requestedModelType,
                    preferences = preferenceWrites,
                    restored = restored
                },
                document = DocumentCommands.Summary(imported),
                review = reviewResult,
                notes = new[]
                {
                    "Graphics/surface mesh import is a visual reference and is not claimed as editable Class-A geometry."
                }
            };
        }

        /// <summary>
        /// Compares each live preference with the saved original at the same index and returns
        /// false at the first mismatch. It returns true when both lists are empty.
        /// </summary>
        private static bool PreferencesRestored(
            SolidWorksClientApp app,
            int[] integerPreferences,
            int[] integers,
            IList<int> togglePreferences,
            bool[] toggles)
        {
            for (int i = 0; i < integerPreferences.Length; i++)
            {
                if (app.GetUserPreferenceIntegerValue(integerPreferences[i]) !=
                    integers[i])
                {
                    return false;
                }
            }

            for (int i = 0; i < togglePreferences.Count; i++)
            {
                if (app.GetUserPreferenceToggle(togglePreferences[i]) !=
                    toggles[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Expects text that is already trimmed and lower-cased. "m", "meter" and "meters" all give
        /// swMETER, while "inches" or "MM" throw.
        /// </summary>
        private static int UnitValue(string units)
        {
            if (units == "mm") return (int)SolidWorksClientConstants.swLengthUnit_e.swMM;
            if (units == "cm") return (int)SolidWorksClientConstants.swLengthUnit_e.swCM;
            if (units == "m" || units == "meter" || units == "meters") return (int)SolidWorksClientConstants.swLengthUnit_e.swMETER;
            if (units == "inch" || units == "in") return (int)SolidWorksClientConstants.swLengthUnit_e.swINCHES;
            if (units == "ft") return (int)SolidWorksClientConstants.swLengthUnit_e.swFEET;
            throw new ArgumentException(
                "units must be mm, cm, m, inch/in, or ft.");
        }

        /// <summary>
        /// Maps the three names to the integers written to StlImportAsPreference. Any other text
        /// throws before preferences change.
        /// </summary>
        private static int ModelTypeValue(string modelType)
        {
            if (modelType == "graphics") return 0;
            if (modelType == "surface") return 1;
            if (modelType == "solid") return 2;
            throw new ArgumentException(
                "model_type must be graphics, surface, or solid.");
        }

        /// <summary>
        /// Falls back to args.RequiredString(camel) when the snake-case value is null, empty or
        /// whitespace, so a blank snake-case key does not hide a camelCase one.
        /// </summary>
        private static string RequiredEither(
            Arguments args,
            string snake,
            string camel)
        {
            string value = args.String(snake, null);
            return string.IsNullOrWhiteSpace(value)
                ? args.RequiredString(camel)
                : value;
        }
    }
}
