/*
 * Dispatches newline-delimited JSON requests to handlers through a case-insensitive name table,
 * all against one session opened at start and shared by every request. Each line becomes a
 * case-insensitive argument map, its command name is taken out, and the remaining keys reach the
 * handler as Arguments. The loop stops at the first failure, so later lines go unread.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CymeNia.SolidWorks.Tool
{
    /// <summary>
    /// The command tool: reads one JSON object per line from standard input, whose "command"
    /// names the command and whose other keys are its arguments, and writes each result as one
    /// JSON line. A failing command writes its name and the error message, and the tool exits 1.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Each name maps to a handler taking the session and the arguments. The three plane mates
        /// share one handler and differ only in the mate type number passed in; some entries wrap
        /// handlers that take only the session or only the arguments. A duplicate key here would
        /// throw when the class initialises.
        /// </summary>
        private static readonly Dictionary<string, Func<SolidWorksSession, Arguments, object>> Commands =
            new Dictionary<string, Func<SolidWorksSession, Arguments, object>>(StringComparer.OrdinalIgnoreCase)
        {
            { "health-check", (session, args) => DocumentCommands.HealthCheck(session) },
            { "probe-capabilities", (session, args) => DocumentCommands.ProbeCapabilities(session) },
            { "new-document", DocumentCommands.NewDocument },
            { "open-document", DocumentCommands.OpenDocument },
            { "save-document", DocumentCommands.SaveActive },
            { "close-explicit-task-document", DocumentCommands.CloseExplicitTaskDocument },
            { "import-mesh-reference", MeshImportCommands.ImportReference },
            { "create-basic-part", PartCommands.CreateBasicPart },
            { "create-profile-feature", PartFeatureCommands.CreateProfileFeature },
            { "create-advanced-part-feature", PartAdvancedCommands.CreateAdvancedPartFeature },
            { "add-sketch-relation", PartSketchCommands.AddRelation },
            { "add-sketch-dimension", PartSketchCommands.AddDimension },
            { "inspect-part-box", GeometryCommands.InspectPartBox },
            { "create-edge-chamfer", GeometryCommands.CreateEdgeChamfer },
            { "create-edge-fillet", GeometryCommands.CreateEdgeFillet },
            { "create-hole-feature", HoleCommands.CreateHoleFeature },
            { "create-hole-pattern", HoleCommands.CreateHolePattern },
            { "inspect-hole-features", HoleCommands.InspectHoleFeatures },
            { "create-threaded-hole-block", ThreadCommands.CreateThreadedHoleBlock },
            { "create-cnc-mount", CncCommands.CreateCncMount },
            { "set-appearance", AppearanceCommands.SetDocumentAppearance },
            { "apply-component-palette", AppearanceCommands.ApplyComponentPalette },
            { "add-component", AssemblyCommands.AddComponent },
            { "list-components", AssemblyCommands.ListComponents },
            { "set-component-fixed", AssemblyCommands.SetComponentFixed },
            { "add-coincident-mate", (session, args) => AssemblyCommands.AddPlaneMate(session, args, 0, "add-coincident-mate") },
            { "add-parallel-mate", (session, args) => AssemblyCommands.AddPlaneMate(session, args, 3, "add-parallel-mate") },
            { "add-distance-mate", (session, args) => AssemblyCommands.AddPlaneMate(session, args, 5, "add-distance-mate") },
            { "add-concentric-mate", AssemblyCommands.AddConcentricMate },
            { "add-revolute-joint", AssemblyCommands.AddRevoluteJoint },
            { "add-gear-mate", AssemblyCommands.AddGearMate },
            { "transform-component", AssemblyCommands.TransformComponent },
            { "set-component-suppressed", AssemblyCommands.SetComponentSuppressed },
            { "replace-component", AssemblyCommands.ReplaceComponent },
            { "inspect-interferences", AssemblyCommands.InspectInterferences },
            { "inspect-mates", (session, args) => AssemblyCommands.InspectMates(session) },
            { "add-rotary-motor", MotionCommands.AddRotaryMotor },
            { "inspect-motion-studies", MotionCommands.InspectMotionStudies },
            { "validate-motion-study", MotionCommands.ValidateMotionStudy },
            { "inspect-configurations", (session, args) => DocumentDataCommands.InspectConfigurations(session) },
            { "update-dimension", DocumentDataCommands.UpdateDimension },
            { "read-custom-properties", DocumentDataCommands.ReadCustomProperties },
            { "set-custom-properties", DocumentDataCommands.SetCustomProperties },
            { "export-active", ExportReviewCommands.ExportActive },
            { "batch-export", BatchExportCommands.BatchExport },
            { "export-flat-pattern", ExportReviewCommands.ExportFlatPattern },
            { "review-active", ExportReviewCommands.ReviewActive },
            { "export-assembly-bom", DeliveryCommands.ExportAssemblyBom },
            { "pack-and-go", DeliveryCommands.PackAndGoActive },
            { "create-entity-reference", (session, args) => EntityReferenceCommands.Create(args) },
            { "resolve-entity-reference", (session, args) => EntityReferenceCommands.Resolve(args) }
        };

        /// <summary>
        /// Marks the main thread as a single-threaded COM apartment for the interop calls the
        /// session makes.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            // One serializer both parses requests and writes results and errors, so every output
            // line is JSON.
            var serializer = new JavaScriptSerializer();
            // Connected as the Automation API connects, so its serial gate is held for the run.
            using (var session = Automation.SolidWorksSession.Connect())
            {
                string line;
                // ReadLine gives null at end of input, which ends the loop and leads to exit code
                // 0.
                while ((line = Console.ReadLine()) != null)
                {
                    // Blank lines are skipped and write no result line.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Declared outside the try so the error line can name the command; it stays
                    // null when the line fails to parse or has no command, and the error line then
                    // carries a null command.
                    string command = null;
                    try
                    {
                        // The copy makes key lookup ignore case, so "Command" or "OUTPUT_PATH"
                        // still match. Malformed JSON, a null line, or keys differing only by
                        // case, as {"a":1,"A":2}, throw here and are reported like a command
                        // failure.
                        var values = new Dictionary<string, object>(serializer.Deserialize<Dictionary<string, object>>(line), StringComparer.OrdinalIgnoreCase);
                        command = new Arguments(values).RequiredString("command");
                        // Removed so handlers see only their own arguments.
                        values.Remove("command");
                        Func<SolidWorksSession, Arguments, object> run;
                        // An unknown name fails like any other command, with that name in the
                        // error line.
                        if (!Commands.TryGetValue(command, out run)) throw new ArgumentException("Unknown command: " + command);
                        // Whatever the handler returns, often an anonymous object, is serialized
                        // whole as this request's single result line.
                        Console.WriteLine(serializer.Serialize(run(session.Inner, new Arguments(values))));
                    }
                    catch (Exception error)
                    {
                        // Only the message is written, without exception type or stack trace.
                        Console.WriteLine(serializer.Serialize(new { command, error = error.Message }));
                        // Returning from inside the using still disposes the session before the
                        // process exits with 1.
                        return 1;
                    }
                }
            }
            return 0;
        }
    }
}
