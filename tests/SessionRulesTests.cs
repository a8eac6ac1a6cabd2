using System;
using System.IO;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Rules the part jobs rest on: the basic part's bounds check, native save binding and template lookup.</summary>
    public sealed class SessionRulesTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("session");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BoundsCheckRejectsABodyOfAnotherSize()
        {
            // A template that already holds a body: the new box merges into it and measures larger.
            var template = Path.Combine(folder, "with-body.SLDPRT");
            SwPart.CreateBasicPart(session, "cylinder", radiusMm: 30, depthMm: 90, outputPath: template);
            var error = Assert.Throws<InvalidOperationException>(() => SwPart.CreateBasicPart(session, "box", 80, 60, depthMm: 50, templatePath: template));
            Assert.StartsWith("Body bounds mismatch at sorted axis", error.Message);
        }

        [Fact]
        public void NativeSaveRebindsTheDocumentToTheNewFile()
        {
            var model = SwDocument.NewDocument(session);
            var first = Path.Combine(folder, "first.SLDPRT");
            var second = Path.Combine(folder, "second.SLDPRT");
            Assert.Same(model, SwDocument.SaveDocument(session, model, first));
            Assert.Equal(first, model.GetPathName());
            Assert.Same(model, SwDocument.SaveDocument(session, model, second));
            Assert.Equal(second, model.GetPathName());
            // The file already bound is opened as the same document.
            Assert.Same(model, SwDocument.OpenDocument(session, second));
        }

        [Theory]
        [InlineData("part", ".prtdot")]
        [InlineData("assembly", ".asmdot")]
        [InlineData("drawing", ".drwdot")]
        [InlineData("sketch", ".prtdot")]
        public void TemplateLookupFollowsTheDocumentType(string documentType, string extension)
        {
            var template = session.FindTemplate(documentType);
            Assert.True(File.Exists(template));
            Assert.Equal(extension, Path.GetExtension(template));
        }
    }
}
