/*
 * Runs the built command program under mono, sends JSON command lines on standard input, and
 * checks the JSON lines it prints. Run joins the lines with newlines, adds a final newline, and
 * passes no arguments or environment changes. The first test chains commands against one document
 * through save and reopen. The second test shows that the first failing line prints one error,
 * stops the run and sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job T1: the Tool command program runs JSON command lines on one session.</summary>
    public sealed class ToolProgramTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("tool");

        public void Dispose() { Directory.Delete(folder, true); }

        private static (int ExitCode, List<Dictionary<string, object>> Lines) Run(params string[] lines)
        {
            var result = Programs.Mono("CymeNia.SolidWorks.exe", "", null, string.Join("\n", lines) + "\n");
            return (result.ExitCode, Programs.JsonLines(result.Output));
        }

        [Fact]
        public void EachLineRunsItsCommandOnTheSameDocument()
        {
            // Forward slashes let the path go into a JSON string literal without escaping
            // backslashes.
            var part = Path.Combine(folder, "sketch.SLDPRT").Replace("\\", "/");
            var result = Run(
                "{\"command\":\"new-document\",\"doc_type\":\"part\"}",
                "{\"command\":\"create-profile-feature\",\"feature_type\":\"sketch-only\",\"profile_type\":\"center-rectangle\",\"sketch_name\":\"Outline\"}",
                "{\"command\":\"add-sketch-relation\",\"sketch_name\":\"Outline\",\"segment_indices\":[0],\"relation_type\":\"sgHORIZONTAL\"}",
                "{\"command\":\"add-sketch-dimension\",\"sketch_name\":\"Outline\",\"segment_indices\":[1]}",
                "{\"command\":\"set-appearance\",\"color\":\"blue\"}",
                "{\"command\":\"save-document\",\"path\":\"" + part + "\"}",
                "{\"command\":\"open-document\",\"path\":\"" + part + "\"}");
            Assert.Equal(0, result.ExitCode);
            // Each output line names its command under operation, action or command, checked in
            // that order, and the names must come back in input order.
            Assert.Equal(new[] { "new-document", "create-profile-feature", "add-sketch-relation", "add-sketch-dimension", "set-appearance", "save-document", "open-document" },
                result.Lines.Select(line => (string)(line.ContainsKey("operation") ? line["operation"] : line.ContainsKey("action") ? line["action"] : line["command"])));
            // One horizontal relation was added, on segment 0.
            Assert.Equal(1, result.Lines[2]["relation_count"]);
            Assert.Equal("D1@Outline", result.Lines[3]["dimension_name"]);
            Assert.True(File.Exists(part));
        }

        [Theory]
        [InlineData("{\"command\":\"frobnicate\"}", "Unknown command: frobnicate")]
        [InlineData("{\"command\":\"open-document\"}", "open-document requires path (input_path is accepted as an alias).")]
        public void AFailingCommandWritesItsErrorAndStops(string line, string message)
        {
            // health-check comes after the failing line, and Assert.Single below proves it printed
            // nothing, so the program stops at the first error.
            var result = Run(line, "{\"command\":\"health-check\"}");
            Assert.Equal(1, result.ExitCode);
            Assert.Equal(message, Assert.Single(result.Lines)["error"]);
        }
    }
}
