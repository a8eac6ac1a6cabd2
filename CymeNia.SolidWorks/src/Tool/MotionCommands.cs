/*
 * Creates and checks SolidWorks Motion Studies in the active assembly. AddRotaryMotor finds a
 * shaft and a rotor component and a cylindrical face on each, then builds a new study holding a
 * constant-speed rotary motor, which it can calculate and play. InspectMotionStudies and
 * ValidateMotionStudy share CollectSummary, which reads every named study into MotionStudyEvidence
 * records, lists each study's features through CollectMotionFeatures, and looks for
 * swmotionstudy.tlb beside the executable. ValidateMotionStudy turns those records into pass/fail
 * checks through AddCheck and throws if any check fails. Radius arguments arrive in millimetres
 * and Mm converts them to metres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorksClientConstants = SolidWorks.Interop.swconst;
using SolidWorksClientInterop = SolidWorks.Interop.sldworks;
using SolidWorksMotionInterop = SolidWorks.Interop.swmotionstudy;

namespace CymeNia.SolidWorks.Tool
{
    internal static class MotionCommands
    {
        /// <summary>
        /// Both numbers are passed unchanged to CreateDefinition and StudyType, so changing either
        /// changes what kind of definition or study is created.
        /// </summary>
        private const int RotationalMotorDefinition = 78;
        private const int RotaryMotorStudyType = 1;

        /// <summary>
        /// The steps run in a fixed order: the study is created, named, typed and activated before
        /// SetDuration and CreateDefinition, and the definition is filled in before CreateFeature.
        /// Any failed step throws, and a study created earlier in the call stays in the assembly.
        /// </summary>
        public static object AddRotaryMotor(SolidWorksSession session, Arguments args)
        {
            SolidWorksClientInterop.ModelDoc2 model = session.ActiveDocumentRequired();
            SolidWorksClientInterop.AssemblyDoc assembly = model as SolidWorksClientInterop.AssemblyDoc;
            // The AssemblyDoc cast and the reported document type must both agree; if either
            // fails, the call throws.
            if (assembly == null || model.GetType() != (int)SolidWorksClientConstants.swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("Rotary motor requires an active assembly.");

            string shaftComponent = RequiredEither(args, "shaft_component_keyword", "shaftComponentKeyword");
            string rotorComponent = RequiredEither(args, "rotor_component_keyword", "rotorComponentKeyword");
            SolidWorksClientInterop.Component2 shaft = AssemblyCommands.FindComponent(assembly, shaftComponent);
            SolidWorksClientInterop.Component2 rotor = AssemblyCommands.FindComponent(assembly, rotorComponent);

            // The radius bounds are given in millimetres and converted by Mm. The minimum defaults
            // to 0, and the maximum is null when neither key is given; for example,
            // shaft_radius_max_mm 12.5 becomes 0.0125.
            SolidWorksClientInterop.IEntity shaftFace = AssemblyCommands.FindCylinder(shaft, Mm(args.Double("shaft_radius_min_mm", args.Double("shaftRadiusMinMm", 0d))), OptionalMax(args, "shaft_radius_max_mm", "shaftRadiusMaxMm"));
            SolidWorksClientInterop.IEntity rotorFace = AssemblyCommands.FindCylinder(rotor, Mm(args.Double("rotor_radius_min_mm", args.Double("rotorRadiusMinMm", 0d))), OptionalMax(args, "rotor_radius_max_mm", "rotorRadiusMaxMm"));

            SolidWorksMotionInterop.MotionStudyManager manager = model.Extension.GetMotionStudyManager() as SolidWorksMotionInterop.MotionStudyManager;
            if (manager == null) throw new InvalidOperationException("SolidWorks Motion Study manager is unavailable for the active assembly.");
            SolidWorksMotionInterop.MotionStudy study = manager.CreateMotionStudy();
            if (study == null) throw new InvalidOperationException("Motion Study creation failed.");
            // The name falls back to studyName and then to Skill_Rotary_Motor. The result reads
            // study.Name back, so it reports whatever name the study holds.
            study.Name = args.String("study_name", args.String("studyName", "Skill_Rotary_Motor"));
            study.StudyType = RotaryMotorStudyType;
            if (!study.Activate()) throw new InvalidOperationException("Motion Study activation failed.");

            double duration = args.Double("duration_seconds", args.Double("durationSeconds", 4d));
            // The duration must lie in (0, 120] seconds: 0 and 120.5 throw, while 120 passes.
            if (duration <= 0d || duration > 120d) throw new ArgumentOutOfRangeException("duration_seconds");
            if (!study.SetDuration(duration)) throw new InvalidOperationException("Motion Study duration was rejected.");
            // The as-cast turns a definition of another type into null, which is then reported as
            // a creation failure.
            SolidWorksClientInterop.SimulationMotorFeatureData definition = study.CreateDefinition(RotationalMotorDefinition) as SolidWorksClientInterop.SimulationMotorFeatureData;
            if (definition == null) throw new InvalidOperationException("Rotary motor definition creation failed.");
            // rpm defaults to 60 and has no range check.
            double rpm = args.Double("rpm", 60d);
            // The shaft face sets the direction and the shaft is the relative component. The rotor
            // face serves as both the location and the single load reference.
            definition.DirectionReference = shaftFace;
            definition.ConstantSpeedMotor(rpm);
            definition.ReverseDirection = args.Boolean("reverse", false);
            definition.RelativeComponent = shaft;
            definition.Location = rotorFace;
            definition.LoadReferences = new object[] { rotorFace };

            // A non-null result that is not a Feature still counts as success, but its name is not
            // set. In that case motor_name in the result is only the requested name.
            object motor = study.CreateFeature(definition);
            if (motor == null)
                throw new InvalidOperationException("Rotary motor feature creation failed.");
            SolidWorksClientInterop.Feature motorFeature = motor as SolidWorksClientInterop.Feature;
            string motorName = args.String("motor_name", args.String("motorName", "Skill_Rotary_Motor"));
            if (motorFeature != null && !string.IsNullOrWhiteSpace(motorName))
                motorFeature.Name = motorName;
            // calculated stays null when calculate is false. When calculate is true, a false
            // result throws, so the returned value can only be null or true.
            bool? calculated = null;
            if (args.Boolean("calculate", true))
            {
                calculated = study.Calculate();
                if (!calculated.GetValueOrDefault()) throw new InvalidOperationException("Motion Study calculation failed.");
            }
            bool played = false;
            // Play is tried only after a successful calculation and only when play is true;
            // otherwise played stays false.
            if (calculated == true && args.Boolean("play", false)) played = study.Play();

            return new
            {
                operation = "add-rotary-motor",
                study_name = study.Name,
                motor_name = motorName,
                rpm,
                duration_seconds = duration,
                calculated,
                played
            };
        }

        /// <summary>
        /// Reports on the studies without changing them. It throws when the active document is not
        /// an assembly or the Motion Study manager is missing.
        /// </summary>
        public static object InspectMotionStudies(SolidWorksSession session, Arguments args)
        {
            SolidWorksClientInterop.ModelDoc2 model = RequireAssembly(session.ActiveDocumentRequired());
            MotionSummary summary = CollectSummary(session, model);
            return new
            {
                operation = "inspect-motion-studies",
                ok = true,
                motion = summary.ToResult(),
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// The defaults are a minimum duration of 0.001 s, a minimum motor count of 1, and required
        /// results. The study type is checked only when one of its keys is present.
        /// </summary>
        public static object ValidateMotionStudy(SolidWorksSession session, Arguments args)
        {
            SolidWorksClientInterop.ModelDoc2 model = RequireAssembly(session.ActiveDocumentRequired());
            MotionSummary summary = CollectSummary(session, model);
            string requestedName = args.String(
                "study_name",
                args.String("studyName", null));
            double minimumDuration = args.Double(
                "minimum_duration_seconds",
                args.Double("minimumDurationSeconds", 0.001));
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4.
            int minimumMotorCount = Convert.ToInt32(args.Double(
                "minimum_motor_count",
                args.Double("minimumMotorCount", 1d)));
            bool requireResults = args.Boolean(
                "require_results",
                args.Boolean("requireResults", true));
            // Contains is checked first, so an absent key leaves expectedStudyType null and no
            // type comparison is made.
            int? expectedStudyType = null;
            if (args.Contains("expected_study_type") ||
                args.Contains("expectedStudyType"))
            {
                expectedStudyType = Convert.ToInt32(args.Double(
                    "expected_study_type",
                    args.Double("expectedStudyType", -1d)));
            }

            // The range checks run after CollectSummary, so invalid thresholds still read every
            // study first. Duration must be in (0, 3600] and motor count in [0, 1000].
            if (minimumDuration <= 0d || minimumDuration > 3600d)
                throw new ArgumentOutOfRangeException(
                    "minimum_duration_seconds");
            if (minimumMotorCount < 0 || minimumMotorCount > 1000)
                throw new ArgumentOutOfRangeException("minimum_motor_count");

            // Unavailable studies are never validated. With no requested name, every available
            // study is a candidate; with a name, the match is case-sensitive.
            List<MotionStudyEvidence> candidates = summary.Studies
                .Where(study => study.Available && (
                    string.IsNullOrWhiteSpace(requestedName) ||
                    string.Equals(
                        study.Name,
                        requestedName,
                        StringComparison.Ordinal)))
                .ToList();

            List<object> checks = new List<object>();
            List<string> issues = new List<string>();
            // Both of these checks are always added. study-present fails when nothing matched, and
            // type-library fails when no .tlb was found, and either failure fails the whole call.
            AddCheck(checks, issues, "study-present", candidates.Count > 0,
                "No available Motion Study matched: " +
                (requestedName ?? "any"), null);
            AddCheck(checks, issues, "type-library",
                !string.IsNullOrWhiteSpace(summary.TypeLibrary),
                "swmotionstudy.tlb was not found; result inspection may be incomplete.",
                null);

            // Each candidate gets duration and motor-count checks, plus study-type and results
            // checks when they are requested. For example, a 5.0 s study with MotorCount 0 against
            // a minimum of 1 fails only motor-count.
            foreach (MotionStudyEvidence study in candidates)
            {
                AddCheck(checks, issues, "duration",
                    study.DurationSeconds >= minimumDuration,
                    study.Name + " duration is below the requirement.",
                    study.Name);
                AddCheck(checks, issues, "motor-count",
                    study.MotorCount >= minimumMotorCount,
                    study.Name + " motor count is below the requirement.",
                    study.Name);
                if (expectedStudyType.HasValue)
                {
                    AddCheck(checks, issues, "study-type",
                        study.StudyType == expectedStudyType.Value,
                        study.Name + " StudyType does not match.",
                        study.Name);
                }
                if (requireResults)
                {
                    AddCheck(checks, issues, "results-present",
                        study.ResultsAvailable,
                        study.Name + " has no readable calculation results.",
                        study.Name);
                    // results-fresh needs readable results and an IsOutOfDate that returned false.
                    // A null flag, left by a failed or skipped read, fails it.
                    AddCheck(checks, issues, "results-fresh",
                        study.ResultsAvailable && study.ResultsOutOfDate == false,
                        study.Name + " results are missing or out of date.",
                        study.Name);
                }
                // A recorded read error always adds a failing check, even when require_results is
                // false.
                if (!string.IsNullOrWhiteSpace(study.ResultsError))
                    AddCheck(checks, issues, "results-readable", false,
                        study.Name + " results could not be read: " +
                        study.ResultsError, study.Name);
            }

            // Any failing check throws, with every failure message joined by "; ". The pass result
            // is built only when issues is empty.
            bool ok = issues.Count == 0 && checks.Count > 0;
            if (!ok)
                throw new InvalidOperationException(
                    "Motion Study validation failed: " + string.Join("; ", issues));
            return new
            {
                operation = "validate-motion-study",
                ok = true,
                motion = new
                {
                    summary = summary.ToResult(),
                    validation = new
                    {
                        status = "pass",
                        checks,
                        issues,
                        validated_studies = candidates.Select(s => s.Name).ToArray(),
                        requirements = new
                        {
                            requested_study_name = requestedName,
                            expected_study_type = expectedStudyType,
                            minimum_duration_seconds = minimumDuration,
                            minimum_motor_count = minimumMotorCount,
                            require_results = requireResults
                        }
                    }
                },
                document = DocumentCommands.Summary(model)
            };
        }

        /// <summary>
        /// Reads the study names, keeps the non-blank ones up to GetMotionStudyCount, and builds
        /// one evidence record per name. A name the manager cannot resolve gives an unavailable
        /// record, and errors while reading results are stored rather than thrown.
        /// </summary>
        private static MotionSummary CollectSummary(
            SolidWorksSession session,
            SolidWorksClientInterop.ModelDoc2 model)
        {
            SolidWorksMotionInterop.MotionStudyManager manager = model.Extension.GetMotionStudyManager() as SolidWorksMotionInterop.MotionStudyManager;
            if (manager == null) throw new InvalidOperationException("Motion Study manager is unavailable.");
            int count = manager.GetMotionStudyCount();
            // A result that is not an array is treated as empty. Take(count) trims after blanks
            // are removed, so count 2 with names A, blank, B, C keeps A and B.
            object[] names = manager.GetMotionStudyNames() as object[] ?? new object[0];
            List<string> studyNames = names.Select(Convert.ToString).Where(name => !string.IsNullOrWhiteSpace(name)).Take(count).ToList();
            List<MotionStudyEvidence> studies = new List<MotionStudyEvidence>();
            foreach (string name in studyNames)
            {
                SolidWorksMotionInterop.MotionStudy study = manager.GetMotionStudy(name);
                if (study == null) { studies.Add(new MotionStudyEvidence { Name = name, Available = false }); continue; }
                SolidWorksMotionInterop.MotionStudyResults results = null;
                string resultsError = null;
                // GetResults is asked for the study's own type. Its exception text goes into
                // resultsError, and a later IsOutOfDate exception overwrites it.
                try { results = study.GetResults(study.StudyType) as SolidWorksMotionInterop.MotionStudyResults; }
                catch (Exception ex) { resultsError = ex.Message; }
                bool? outOfDate = null;
                if (results != null)
                {
                    try { outOfDate = results.IsOutOfDate(); }
                    catch (Exception ex) { resultsError = ex.Message; }
                }
                List<MotionFeatureEvidence> features = CollectMotionFeatures(study);
                // The motor count is the larger of the reported external-motor count and the
                // number of features whose type name or name contains "motor" in any case, or the
                // second keyword. For example, 0 reported plus one feature named RotaryMotor1
                // gives 1.
                int reportedMotors = study.GetNumOfExternalMotors();
                int motorFeatureCount = features.Count(item =>
                    item.TypeName.IndexOf("motor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    item.Name.IndexOf("motor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    item.Name.IndexOf("马达", StringComparison.OrdinalIgnoreCase) >= 0);
                studies.Add(new MotionStudyEvidence
                {
                    Name = study.Name,
                    Available = true,
                    StudyType = study.StudyType,
                    DurationSeconds = study.GetDuration(),
                    MotorCount = Math.Max(reportedMotors, motorFeatureCount),
                    ReportedMotorCount = reportedMotors,
                    MotorFeatureCount = motorFeatureCount,
                    ExternalForceCount = study.GetNumOfExternalForces(),
                    FeatureCount = study.GetMotionFeaturesCount(),
                    Active = study.IsActive,
                    Playing = study.IsPlaying,
                    ResultsAvailable = results != null,
                    ResultsOutOfDate = outOfDate,
                    ResultsError = resultsError,
                    MotionFeatures = features
                });
            }
            // The type library is looked for beside the executable. If GetExecutablePath returns a
            // directory it is used as is, otherwise its parent folder is used, and a missing file
            // leaves the path null.
            string exe = session.Application.GetExecutablePath();
            string root = string.IsNullOrWhiteSpace(exe) ? null : (Directory.Exists(exe) ? exe : Path.GetDirectoryName(exe));
            string tlb = string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "swmotionstudy.tlb");
            if (!File.Exists(tlb)) tlb = null;
            return new MotionSummary(tlb, count, studies);
        }

        /// <summary>
        /// An array result is used as is, null becomes empty, and any other single object is
        /// wrapped in a one-element array. Items that are not Features are recorded with an empty
        /// name and their .NET runtime type name.
        /// </summary>
        private static List<MotionFeatureEvidence> CollectMotionFeatures(
            SolidWorksMotionInterop.MotionStudy study)
        {
            object features = study.GetMotionFeatures();
            object[] raw = features as object[] ?? (features == null
                ? new object[0]
                : new object[] { features });
            List<MotionFeatureEvidence> items =
                new List<MotionFeatureEvidence>();
            foreach (object item in raw)
            {
                SolidWorksClientInterop.Feature feature = item as
                    SolidWorksClientInterop.Feature;
                if (feature != null)
                    items.Add(new MotionFeatureEvidence(
                        feature.Name ?? string.Empty,
                        feature.GetTypeName2() ?? string.Empty));
                else
                    items.Add(new MotionFeatureEvidence(
                        string.Empty,
                        item.GetType().FullName));
            }
            return items;
        }

        /// <summary>
        /// Adds one check record and, on failure, the same message to issues, keeping the two lists
        /// in step. A passing check's detail is "passed".
        /// </summary>
        private static void AddCheck(
            IList<object> checks,
            IList<string> issues,
            string id,
            bool passed,
            string failure,
            string study)
        {
            checks.Add(new
            {
                id = id,
                passed = passed,
                detail = passed ? "passed" : failure,
                study = study
            });
            if (!passed)
                issues.Add(failure);
        }

        /// <summary>
        /// Count is the manager's reported study count, which can exceed Studies.Count when names
        /// were blank or fewer names than count came back.
        /// </summary>
        private sealed class MotionSummary
        {
            public MotionSummary(string typeLibrary, int count, List<MotionStudyEvidence> studies) { TypeLibrary = typeLibrary; Count = count; Studies = studies; }
            public string TypeLibrary; public int Count; public List<MotionStudyEvidence> Studies;
            public object ToResult() { return new { typeLibrary = TypeLibrary, studyCount = Count, studies = Studies.Select(study => study.ToResult()).ToArray() }; }
        }

        /// <summary>
        /// MotorCount is the larger of ReportedMotorCount and MotorFeatureCount. A record for an
        /// unavailable study sets only Name, so every other field keeps its default.
        /// </summary>
        private sealed class MotionStudyEvidence
        {
            public string Name; public bool Available; public int StudyType; public double DurationSeconds; public int MotorCount;
            public int ReportedMotorCount; public int MotorFeatureCount; public int ExternalForceCount;
            public int FeatureCount; public bool Active, Playing, ResultsAvailable; public bool? ResultsOutOfDate; public string ResultsError;
            public List<MotionFeatureEvidence> MotionFeatures;
            public object ToResult()
            {
                return new
                {
                    name = Name,
                    available = Available,
                    studyType = StudyType,
                    durationSeconds = DurationSeconds,
                    motorCount = MotorCount,
                    reportedMotorCount = ReportedMotorCount,
                    motorFeatureCount = MotorFeatureCount,
                    externalForceCount = ExternalForceCount,
                    featureCount = FeatureCount,
                    active = Active,
                    playing = Playing,
                    resultsAvailable = ResultsAvailable,
                    resultsOutOfDate = ResultsOutOfDate,
                    resultsError = ResultsError,
                    motionFeatures = MotionFeatures == null
                        ? new object[0]
                        : MotionFeatures.Select(item => item.ToResult()).ToArray()
                };
            }
        }

        private sealed class MotionFeatureEvidence
        {
            public MotionFeatureEvidence(string name, string typeName)
            { Name = name; TypeName = typeName; }
            public string Name; public string TypeName;
            public object ToResult() { return new { name = Name, typeName = TypeName }; }
        }

        /// <summary>
        /// Both the AssemblyDoc type test and the reported document type must agree; otherwise the
        /// call throws.
        /// </summary>
        private static SolidWorksClientInterop.ModelDoc2 RequireAssembly(SolidWorksClientInterop.ModelDoc2 model)
        {
            if (!(model is SolidWorksClientInterop.AssemblyDoc) || model.GetType() != (int)SolidWorksClientConstants.swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("Motion Study commands require an active assembly.");
            return model;
        }

        private static string RequiredEither(Arguments args, string snake, string camel)
        {
            string value = args.String(snake, null);
            return string.IsNullOrWhiteSpace(value) ? args.RequiredString(camel) : value;
        }

        /// <summary>
        /// NaN marks an absent value: the snake key is read first, then the camel key, and if both
        /// are absent the NaN becomes null. An explicit NaN also becomes null, and any other value
        /// is converted from millimetres.
        /// </summary>
        private static double? OptionalMax(Arguments args, string snake, string camel)
        {
            double missing = double.NaN;
            double value = args.Double(snake, args.Double(camel, missing));
            return double.IsNaN(value) ? (double?)null : Mm(value);
        }

        /// <summary>
        /// Converts millimetres to metres, so 25 becomes 0.025.
        /// </summary>
        private static double Mm(double value) { return value / 1000d; }
    }
}
