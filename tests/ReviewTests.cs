/*
 * Checks that previews fail with no active document, then builds a cylinder of radius 20 mm and
 * depth 60 mm and checks the validation views, the named previews, the bitmaps on disk and the
 * JSON report. xUnit makes a new instance for each test, so each run gets its own folder, which
 * Dispose deletes recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L18: the validation views and the review previews of the active part, with their report.</summary>
    public sealed class ReviewTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("review");

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void ValidationViewsAndPreviewsWriteDistinctImagesAndTheReport()
        {
            using (var session = SwConnect.Connect())
            {
                // This runs before any part is created, so the call must fail.
                var missing = Assert.Throws<InvalidOperationException>(() => SwReview.CreatePreviews(session, folder));
                Assert.StartsWith("No active SolidWorks document.", missing.Message);
                SwPart.CreateBasicPart(session, "cylinder", radiusMm: 20, depthMm: 60);
                dynamic validation = SwReview.CreateModelValidationViews(session, folder);
                Assert.Equal(3, validation.previews);
                dynamic previews = SwReview.CreatePreviews(session, folder, "roller");
                Assert.Equal(0, previews.duplicatePreviewCount);
                Assert.Equal(new[] { "isometric", "front", "top", "right" }, ((IEnumerable<object>)previews.previewData).Select(item => (string)((dynamic)item).view));
                // Three validation views plus four previews make seven non-empty bitmaps, which
                // holds only if no call overwrote another's file.
                Assert.Equal(7, Directory.GetFiles(folder, "*.bmp").Count(file => new FileInfo(file).Length > 0));
                var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(previews.reportPath));
                Assert.Equal(4, report["previewCount"]);
                // Radius 20 gives 40 mm across x and y, and depth 60 gives z; Convert.ToInt32
                // accepts whichever numeric type the serializer returned.
                Assert.Equal(new[] { 40, 40, 60 }, new[] { "x", "y", "z" }.Select(axis => Convert.ToInt32(((Dictionary<string, object>)((Dictionary<string, object>)report["geometry"])["envelope_mm"])[axis])));
            }
        }
    }
}
