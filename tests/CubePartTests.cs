/*
 * Runs CubePart.exe under Mono twice. The first run sets CYMENIA_OUTPUT_DIR and checks the written
 * part, the three view bitmaps and the review report's envelope, then reopens the part in a
 * session to count its bodies. The second run clears the variable and uses the test folder as the
 * working directory to check where the files go by default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job P4: the 004 program builds, saves, measures and reviews the 50 x 50 x 25 mm box.</summary>
    public sealed class CubePartTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("cube");

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void CubeProgramWritesThePartPreviewsAndReportOfTheBox()
        {
            var output = Path.Combine(folder, "out");
            // A non-zero exit code fails the test before any file is checked.
            Assert.Equal(0, Programs.Mono("CubePart.exe", "", new Dictionary<string, string> { { "CYMENIA_OUTPUT_DIR", output } }).ExitCode);
            var part = Path.Combine(output, "cube-50mm.SLDPRT");
            Assert.True(new FileInfo(part).Length > 0);
            // Each of the front, top and right previews must exist and be non-empty.
            Assert.All(new[] { "front", "top", "right" }, view => Assert.True(new FileInfo(Path.Combine(output, "cube-50mm_" + view + ".bmp")).Length > 0));
            var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(output, "cube-50mm_review_report.json")));
            var envelope = (Dictionary<string, object>)((Dictionary<string, object>)report["geometry"])["envelope_mm"];
            // Sorted, because only the sizes 25, 50, 50 are checked and not which axis has which
            // size.
            Assert.Equal(new[] { 25.0, 50.0, 50.0 }, new[] { "x", "y", "z" }.Select(axis => Math.Round(Convert.ToDouble(envelope[axis]), 6)).OrderBy(value => value));

            // The saved part reopens with its one body.
            using (var session = SwConnect.Connect())
            {
                Assert.Equal(1, SwPart.SolidBodyCount(SwDocument.OpenDocument(session, part)));
            }

            // With the variable unset the files land in the current folder.
            Assert.Equal(0, Programs.Mono("CubePart.exe", "", new Dictionary<string, string> { { "CYMENIA_OUTPUT_DIR", null } }, null, folder).ExitCode);
            // The working directory passed to the second run is the test folder, so the part
            // appears there.
            Assert.True(File.Exists(Path.Combine(folder, "cube-50mm.SLDPRT")));
        }
    }
}
