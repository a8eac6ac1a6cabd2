/*
 * Drives the gear runner executable under Mono with arguments and optional standard input, parses
 * each output line as a JSON object, and asserts on line types, codes and fields along with the
 * exit code. Each instance owns a temporary root holding a registry folder and an installs folder.
 * Both folders are handed over through environment variables, so the registration script and the
 * runner see the same registered releases. Dispose deletes the root. Some tests call the runner's
 * types in-process instead: they check GearParameters parsing and RunnerControl's choice wait, and
 * they cancel a run with a writer that disposes the control when the first choice is printed. The
 * exit codes seen here are 0 for success, 1 for a failed run, 3 for cancelled and 4 for invalid
 * parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using _tellezo.SolidWorksDemo;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>
    /// Job P5: the 005 gear runner's commands, run as the built exe with choices and cancel on
    /// standard input, and the option, choice and cancellation rules its runs rest on.
    /// </summary>
    public sealed class GearRunnerTests : IDisposable
    {
        private const string Runner = "tellezo.SolidWorks.DemoRunner.exe";
        private readonly string root = Programs.TemporaryFolder("gear-runner");

        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void CheckReportsTheStandInAndResolvesRegisteredReleases()
        {
            var plain = Run("check");
            Assert.Equal(0, plain.ExitCode);
            Assert.Equal("status", plain.Lines.Single()["type"]);
            Assert.Equal(true, plain.Lines.Single()["installed"]);
            Assert.Equal(false, plain.Lines.Single()["running"]);

            // After 2023 and 2024 are registered, the year form and the release form of the
            // selector each resolve a different registered release. 2022 was never registered, so
            // it is rejected with exit code 4.
            Register("2023", "2024");
            foreach (var selector in new[] { "--solidworks-year 2024", "--solidworks-release 2023" })
            {
                var result = Run("check " + selector);
                Assert.Equal(0, result.ExitCode);
                Assert.Equal(true, result.Lines.Single()["installed"]);
            }
            var unknown = Run("check --solidworks-year 2022");
            Assert.Equal(4, unknown.ExitCode);
            Assert.Equal("invalid_parameters", unknown.Lines.Single()["code"]);
        }

        [Fact]
        public void SelfTestPassesItsParsingAndGeometryChecks()
        {
            var result = Run("self-test");
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("self_test", result.Lines.Single()["type"]);
            Assert.Equal(true, result.Lines.Single()["success"]);
        }

        [Fact]
        public void RunGearBuildsTheGearWithTheChosenBoreAndAppearance()
        {
            // The command line asks for a keyway bore, but the choice lines on standard input
            // answer the two prompts. The completed parameters therefore report spline and blue,
            // while the prompts offer keyway (from the option) and graphite as defaults.
            var result = Run("run gear --teeth 24 --bore-feature keyway", "choice boreFeature spline\nchoice appearance blue\n");
            Assert.Equal(0, result.ExitCode);
            // Distinct keeps the order of first appearance, so a stage reported several times
            // counts once, and the list checks the order in which stages first occur.
            var stages = result.Lines.Where(line => (string)line["type"] == "progress").Select(line => (string)line["stage"]).Distinct().ToList();
            Assert.Equal(new[] { "starting_runner", "connecting", "checking_version", "creating_document", "defining_parameters",
                "calculating_reference_circles", "building_involute", "patterning_profile", "validating_sketch", "extruding",
                "creating_bore_feature", "rebuilding", "applying_appearance", "complete" }, stages);
            var choices = result.Lines.Where(line => (string)line["type"] == "choice_required").ToList();
            Assert.Equal(new[] { "boreFeature", "appearance" }, choices.Select(line => (string)line["name"]));
            Assert.Equal(new[] { "keyway", "graphite" }, choices.Select(line => (string)line["defaultValue"]));
            var completed = result.Lines.Last();
            Assert.Equal("completed", completed["type"]);
            var parameters = (Dictionary<string, object>)completed["parameters"];
            Assert.Equal(24, parameters["teeth"]);
            Assert.Equal("spline", parameters["boreFeature"]);
            Assert.Equal("blue", parameters["appearance"]);
        }

        [Fact]
        public void ChoicesOutsideTheOptionsTakeTheDefaults()
        {
            // hex and red are not among the offered options, so each choice keeps its default. The
            // bore keeps spline from the command line, and the appearance keeps Silver,
            // lower-cased to silver.
            var result = Run("run gear --bore-feature spline --appearance Silver", "choice boreFeature hex\nchoice appearance red\n");
            Assert.Equal(0, result.ExitCode);
            var parameters = (Dictionary<string, object>)result.Lines.Last()["parameters"];
            Assert.Equal("spline", parameters["boreFeature"]);
            Assert.Equal("silver", parameters["appearance"]);
        }

        [Fact]
        public void CancelOnStandardInputEndsTheRunWithExitThree()
        {
            // The cancel line ends the run before any completed line is printed, so the last line
            // is of type cancelled.
            var result = Run("run gear", "cancel\n");
            Assert.Equal(3, result.ExitCode);
            Assert.Equal("cancelled", result.Lines.Last()["type"]);
            Assert.DoesNotContain(result.Lines, line => (string)line["type"] == "completed");
        }

        [Theory]
        [InlineData("run tree")]
        [InlineData("run gear --teeth 8")]
        public void BadCommandsAndOptionsFailWithInvalidParameters(string arguments)
        {
            // An unknown target such as tree and a tooth count of 8 both fail before any run, with
            // one error line and exit code 4.
            var result = Run(arguments);
            Assert.Equal(4, result.ExitCode);
            Assert.Equal("invalid_parameters", result.Lines.Single()["code"]);
        }

        [Fact]
        public void RunOnARegisteredReleaseComparesTheConnectedExecutable()
        {
            Register("2024");
            // The stand-in runs inside this process, so the executable it reports is mono's, not
            // the registered SLDWORKS.exe: the run refuses to build on it.
            var result = Run("run gear --solidworks-year 2024", "choice boreFeature keyway\nchoice appearance blue\n");
            Assert.Equal(1, result.ExitCode);
            Assert.Equal("demo_failed", result.Lines.Last()["code"]);
            // The message starts with a fixed prefix that names the requested year 2024, followed
            // by the executable actually connected.
            Assert.StartsWith("请求 SolidWorks 2024，但实际连接到 ", (string)result.Lines.Last()["message"]);
        }

        [Fact]
        public void OptionsAreParsedAndCheckedBeforeTheRun()
        {
            // A repeated option takes its last value, so 36 wins over 30. Option names match
            // regardless of case, appearance values are lower-cased, and the bore feature defaults
            // to keyway when not given.
            var parameters = GearParameters.Parse(new[] { "--teeth", "30", "--teeth", "36", "--APPEARANCE", "Blue", "--solidworks-year", "2024" });
            Assert.Equal(36, parameters.Teeth);
            Assert.Equal("blue", parameters.Appearance);
            Assert.Equal(GearParameters.BoreFeatureKeyway, parameters.BoreFeature);
            // Each set fails inside Parse: a non-numeric tooth count, a NaN module, a 5 mm bore,
            // and an option whose value is another option name.
            foreach (var bad in new[] { new[] { "--teeth", "x" }, new[] { "--module-mm", "NaN" }, new[] { "--bore-mm", "5" }, new[] { "--thickness-mm", "--teeth" } })
            {
                Assert.Throws<ArgumentException>(() => GearParameters.Parse(bad));
            }
            // SetBoreFeature rejects a value outside its options, whereas an answer to a choice
            // prompt falls back to the default.
            Assert.Throws<ArgumentException>(() => parameters.SetBoreFeature("hex"));
        }

        [Fact]
        public void UnansweredChoiceTakesTheDefaultAfterTheWait()
        {
            // The wait is at least one second; nothing is read, as the reader is not started.
            using (var control = new RunnerControl())
            {
                Assert.Equal("graphite", control.WaitForChoice("appearance", new[] { "graphite", "blue" }, "graphite", 0));
            }
        }

        [Fact]
        public void CancelDuringAChoiceStopsTheRun()
        {
            // The control is not in a using block because CancelOnChoice disposes it, and that
            // disposal is what the run sees as cancellation.
            var control = new RunnerControl();
            var output = Console.Out;
            var written = new CancelOnChoice(control);
            // The runner's JSON lines go to the capturing writer. The finally block restores the
            // original console writer even after the expected exception, so later tests write to
            // the real console.
            Console.SetOut(written);
            try
            {
                Assert.Throws<OperationCanceledException>(() => new SolidWorksGearDemo(control, null, null, null).Run(GearParameters.Parse(new string[0])));
            }
            finally
            {
                Console.SetOut(output);
            }
            // The last captured line is the bore feature prompt, so nothing was printed after the
            // run was cancelled during its first choice.
            var lines = Programs.JsonLines(written.ToString());
            Assert.Equal("choice_required", lines.Last()["type"]);
            Assert.Equal("boreFeature", lines.Last()["name"]);
        }

        /// <summary>Captures the runner's lines and cancels it when the first choice is asked.</summary>
        private sealed class CancelOnChoice : StringWriter
        {
            /// <summary>
            /// Owned by the test and disposed by this writer when a choice line passes through.
            /// </summary>
            private readonly RunnerControl control;

            public CancelOnChoice(RunnerControl control) { this.control = control; }

            public override void WriteLine(string value)
            {
                // The line is written before the control is disposed, so the choice line itself is
                // always captured.
                base.WriteLine(value);
                // Matches the quoted type value in the raw JSON text instead of parsing the line.
                if (value.Contains("\"choice_required\"")) control.Dispose();
            }
        }

        private void Register(params string[] releases)
        {
            // Runs the registration script with bash, passing add and the release years, under the
            // same environment as the runner so both share the registry and installs folders.
            var script = Path.Combine(Programs.Repository, "stubs", "register-installation.sh");
            Assert.Equal(0, Programs.Run("bash", "\"" + script + "\" add " + string.Join(" ", releases), Environment()).ExitCode);
        }

        private (int ExitCode, List<Dictionary<string, object>> Lines) Run(string arguments, string input = null)
        {
            // The exit code comes straight from the process, and the output is split into one
            // dictionary per JSON line.
            var result = Programs.Mono(Runner, arguments, Environment(), input);
            return (result.ExitCode, Programs.JsonLines(result.Output));
        }

        private Dictionary<string, string> Environment()
        {
            // Both folders sit under this instance's root, so one test's registrations never reach
            // another test.
            return new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(root, "registry") }, { "SOLIDWORKS_STANDIN_DIR", Path.Combine(root, "installs") } };
        }
    }
}
