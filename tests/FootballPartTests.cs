/*
 * Runs the football program under Mono in a temporary folder, then checks its exit code, its
 * printed report and the three view bitmaps it writes. It then reopens the saved part in a live
 * session to confirm one solid body, a 100 mm cubic bounding box and six panel features coloured
 * black. The folder is created for each test instance and deleted with all its contents in
 * Dispose, so the run's output never outlives the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job P2: the 002 program revolves the ball, cuts and colours its six panels, saves, measures and reviews it.</summary>
    public sealed class FootballPartTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("football");

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void FootballProgramSavesMeasuresAndReviewsTheBall()
        {
            // The program's Windows output folder is one folder of that name in the working directory under Mono.
            var run = Programs.Mono("FootballPart.exe", "", new Dictionary<string, string> { { "MONO_IOMAP", null } }, null, folder);
            Assert.Equal(0, run.ExitCode);
            // Path.Combine returns its second argument alone when that argument is rooted. Under
            // Mono the Windows-style path is not rooted, so it becomes a subfolder chain inside
            // the temporary folder.
            var output = Path.Combine(folder, @"C:\Users\user\Desktop\project\desktop\outputs\solidworks-football");
            var part = Path.Combine(output, "football.SLDPRT");
            Assert.Contains("Football model: " + Path.Combine(@"C:\Users\user\Desktop\project\desktop\outputs\solidworks-football", "football.SLDPRT"), run.Output);
            Assert.Contains("solidBodyCount = 1", run.Output);
            Assert.Contains("envelope_mm = { x = 100, y = 100, z = 100", run.Output);
            Assert.All(new[] { "front", "top", "right" }, view => Assert.True(File.Exists(Path.Combine(output, "football_" + view + ".bmp"))));

            using (var session = SwConnect.Connect())
            {
                var model = SwDocument.OpenDocument(session, part);
                Assert.Equal(1, SwPart.SolidBodyCount(model));
                var box = SwPart.InspectPartBox(session);
                // InspectPartBox returns an object whose sizeMm property is read by reflection.
                // Rounding to six places absorbs floating noise before the exact comparison with
                // 100.
                var size = (double[])box.GetType().GetProperty("sizeMm").GetValue(box);
                Assert.Equal(new[] { 100.0, 100, 100 }, Array.ConvertAll(size, value => Math.Round(value, 6)));
                // The six panel cuts are kept, each coloured black.
                for (int i = 1; i <= 6; i++) Assert.Equal(5 / 255.0, ((double[])FindFeature(model, "Black_Pentagon_0" + i).GetMaterialPropertyValues())[0], 6);
            }
        }

        private static Feature FindFeature(ModelDoc2 model, string name)
        {
            // Walks the feature tree from the first feature through IGetNextFeature and returns
            // the first feature whose name matches exactly, or null when none does.
            for (var feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature()) if (feature.Name == name) return feature;
            return null;
        }
    }
}
