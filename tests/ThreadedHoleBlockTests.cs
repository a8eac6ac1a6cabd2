/*
 * Builds threaded-hole blocks through the automation library and checks the returned result, the
 * parameters report and the holes found in the model. Covered cases are the default spec, a
 * top-face through hole with only a report, thread-name lookup, and input rejection. Each test
 * instance opens its own session and folder; Dispose closes the session before deleting the
 * folder. Results go through Programs.Json, so whole numbers compare as int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L9: a block with one tapped hole, its thread representation, part and report.</summary>
    public sealed class ThreadedHoleBlockTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("thread");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The report is read with the same serializer, so whole-number fields such as the 5 mm tap
        /// drill come back as int.
        /// </summary>
        private static Dictionary<string, object> Report(string path) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }

        [Fact]
        public void DefaultBlockGetsAChamferedTapDrillACosmeticThreadAndItsReport()
        {
            var part = Path.Combine(folder, "m6-block.SLDPRT");
            // Only OutputPath is set, so every other value comes from the spec's defaults.
            var result = Programs.Json(SwPart.CreateThreadedHoleBlock(session, new ThreadedHoleBlockSpec { OutputPath = part }));
            Assert.Equal("M6x1.0", result["thread"]);
            // M6 in an 18 mm block: 12 mm of thread in a 13 mm pilot.
            Assert.Equal(12, result["thread_depth_mm"]);
            Assert.Equal(13, result["pilot_depth_mm"]);
            // The stand-in cuts no real thread, so the code falls back to a cosmetic one.
            Assert.Equal("cosmetic-thread; real-thread-failed=CreateDefinition returned null.", result["thread_representation"]);
            Assert.Equal(384, result["visible_helix_segments"]);
            Assert.Equal(1, result["solid_bodies"]);
            var report = Report(Path.Combine(folder, "m6-block_parameters.json"));
            // The default M6 thread gets a 5 mm tap drill.
            Assert.Equal(5, report["tap_drill_diameter_mm"]);
            Assert.Equal("front", ((Dictionary<string, object>)report["hole"])["face"]);

            // The saved part reopens with its 5 mm tap drill, 13 mm deep, down from the top face.
            using (var other = SwConnect.Connect())
            {
                // A second connection opens the file from disk, so the checks see what was saved,
                // not the document still open in the first session.
                var model = SwDocument.OpenDocument(other, part);
                Assert.Equal(1, SwPart.SolidBodyCount(model));
                SwPart.InspectHoles(other, new[] { new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 0, 0, 18 }, Axis = new double[] { 0, 0, 1 }, MinimumAxialLengthMm = 13 } });
            }
        }

        [Fact]
        public void ThroughHoleOnTheTopFaceWritesOnlyItsReport()
        {
            var parameters = Path.Combine(folder, "report.json");
            // The thread name "m 10", lowercase and with a space, still resolves to M10x1.5.
            var result = Programs.Json(SwPart.CreateThreadedHoleBlock(session, new ThreadedHoleBlockSpec { Thread = "m 10", ThroughHole = true, HoleFace = "top", HoleXMm = 8, BlockThicknessMm = 20, MouthChamferMm = 1, VisibleHelix = false, ParametersPath = parameters }));
            Assert.Equal("M10x1.5", result["thread"]);
            // The 21 mm pilot is longer than the 20 mm block, so the drill comes out the far side.
            Assert.Equal(21, result["pilot_depth_mm"]);
            Assert.Equal(0, result["visible_helix_segments"]);
            // No OutputPath was set, so no part file is written and path is empty.
            Assert.Equal(string.Empty, result["path"]);
            var hole = (Dictionary<string, object>)Report(parameters)["hole"];
            Assert.Equal(true, hole["through"]);
            Assert.Equal("top", hole["face"]);
            // The 8.5 mm tap drill runs along Y through the whole 20 mm.
            SwPart.InspectHoles(session, new[] { new ExpectedHoleSpec { DiameterMm = 8.5, PositionMm = new double[] { 8, 0, 0 }, Axis = new double[] { 0, 1, 0 }, MinimumAxialLengthMm = 20 } });
        }

        [Theory]
        [InlineData("M7", "Unsupported thread. Use M3, M4, M5, M6, M8, M10, or M12.")]
        [InlineData("M6X1.0", "Tap drill diameter must be positive and below nominal thread diameter.")]
        public void ThreadNamesResolveByKeyOrLabel(string thread, string message)
        {
            // A known label resolves, and then its 6 mm tap drill is rejected.
            var error = Assert.Throws<ArgumentException>(() => SwPart.CreateThreadedHoleBlock(session, new ThreadedHoleBlockSpec { Thread = thread, TapDrillMm = 6 }));
            // M7 fails before the tap drill is checked, so the thread lookup runs first; M6X1.0
            // matches the label in another case and then fails because 6 mm is not below the 6 mm
            // nominal diameter.
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void MistakesAreRejectedBeforeAPartIsMade()
        {
            Func<ThreadedHoleBlockSpec, string> error = spec => Assert.Throws<ArgumentException>(() => SwPart.CreateThreadedHoleBlock(session, spec)).Message;
            // With HoleXMm 22, the hole no longer fits on the default face.
            Assert.Equal("Threaded hole does not fit inside the selected block face.", error(new ThreadedHoleBlockSpec { HoleXMm = 22 }));
            // A thread depth of 10 mm is longer than the 8 mm pilot.
            Assert.Equal("Thread depth must be positive and not exceed pilot depth.", error(new ThreadedHoleBlockSpec { ThreadDepthMm = 10, PilotDepthMm = 8 }));
            // An 18 mm pilot equals the default block thickness, and a blind pilot must be
            // shorter.
            Assert.Equal("Blind pilot depth must be below block thickness.", error(new ThreadedHoleBlockSpec { PilotDepthMm = 18 }));
            Assert.Equal("hole_face must be front, top, or right.", error(new ThreadedHoleBlockSpec { HoleFace = "back" }));
            // No document is active after the rejected specs, so each check runs before any part
            // is made.
            Assert.Null(session.Application.ActiveDoc);
            Assert.Equal("block_thickness_mm", Assert.Throws<ArgumentOutOfRangeException>(() => SwPart.CreateThreadedHoleBlock(session, new ThreadedHoleBlockSpec { BlockThicknessMm = 0 })).ParamName);
            Assert.Equal("output_path must end in .SLDPRT.", error(new ThreadedHoleBlockSpec { OutputPath = Path.Combine(folder, "block.step") }));
        }
    }
}
