/*
 * Exercises document handling through live sessions from SwConnect.Connect: creating each document
 * kind, saving to native and neutral formats, reopening neutral files, closing task documents by
 * path or title, and importing meshes. Each test instance gets its own temporary folder, which
 * Dispose deletes recursively, and each session is disposed at the end of its using block. With
 * closeOwnedDocuments set, a neutral import may close a part the session created. Without that
 * flag, or when the document was opened directly through Application.OpenDoc6, the import is
 * refused. SizeMm reads the active part's bounding box so that geometry checks compare rounded
 * millimetre sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CymeNia.SolidWorks.Automation;
using Arguments = CymeNia.SolidWorks.Tool.Arguments;
using DocumentCommands = CymeNia.SolidWorks.Tool.DocumentCommands;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L2: new, open, save, activate, import and close documents, and the rules of neutral import and closing.</summary>
    public sealed class DocumentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so every test starts with a fresh folder and leaves
        /// nothing behind.
        /// </summary>
        private readonly string folder = Programs.TemporaryFolder("document");

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Every file a test writes or reads resolves inside this instance's folder.
        /// </summary>
        private string In(string name) { return Path.Combine(folder, name); }

        [Fact]
        public void NewDocumentMakesEachKind()
        {
            using (var session = SwConnect.Connect())
            {
                // The test expects GetType values 1, 2 and 3 for part, assembly and drawing, in
                // that order. Select is lazy, but Assert.Equal enumerates it, so all three
                // documents exist before the next line runs.
                Assert.Equal(new[] { 1, 2, 3 }, new[] { "part", "assembly", "drawing" }.Select(type => SwDocument.NewDocument(session, type).GetType()));
                // The last document created, the drawing, is expected to be the active one.
                Assert.Equal(3, session.ActiveDocumentRequired().GetType());
            }
        }

        [Fact]
        public void SaveExportsByExtensionAndOpenImportsTheNeutralFileBack()
        {
            // closeOwnedDocuments lets the later neutral import close the part this session
            // created.
            using (var session = SwConnect.Connect(closeOwnedDocuments: true))
            {
                // Builds a 30 x 20 x 10 mm box and saves it as block.SLDPRT, which stays active
                // for the exports below.
                SwPart.CreateBasicPart(session, "box", 30, 20, depthMm: 10, outputPath: In("block.SLDPRT"));
                var part = session.ActiveDocumentRequired();
                foreach (var neutral in new[] { "block.step", "block.igs" })
                {
                    // An export leaves the document bound to its native file.
                    Assert.Same(part, SwDocument.SaveDocument(session, part, In(neutral)));
                    Assert.Equal(In("block.SLDPRT"), part.GetPathName());
                    // A nonempty file is the only content check here; the geometry is checked
                    // after reimport.
                    Assert.True(new FileInfo(In(neutral)).Length > 0);
                }
                // The owned part titled "block.SLDPRT" is closed to make room for the import titled "block".
                var imported = SwDocument.OpenDocument(session, In("block.step"));
                Assert.Equal("block", imported.GetTitle());
                // The reimported STEP keeps the box's size; SizeMm rounds away floating error.
                Assert.Equal(new[] { 30.0, 20.0, 10.0 }, SizeMm(session));
                Assert.Equal("block", SwDocument.OpenDocument(session, In("block.igs")).GetTitle());
                Assert.Equal(new[] { 30.0, 20.0, 10.0 }, SizeMm(session));
                // After both imports, which share the title block, the application holds exactly
                // one document.
                Assert.Single(session.Application.GetDocuments() as object[]);
                // A missing neutral file throws FileNotFoundException instead of returning a
                // document.
                Assert.Throws<FileNotFoundException>(() => SwDocument.OpenDocument(session, In("missing.step")));
            }
        }

        [Fact]
        public void NeutralImportRefusesTheTitleOfADocumentItMayNotClose()
        {
            // Without closeOwnedDocuments this session may not close its own part, so importing
            // block.step, which would be titled block, is refused.
            using (var session = SwConnect.Connect())
            {
                SwPart.CreateBasicPart(session, "box", 30, 20, depthMm: 10, outputPath: In("block.SLDPRT"));
                SwDocument.SaveDocument(session, session.ActiveDocumentRequired(), In("block.step"));
                var owned = Assert.Throws<InvalidOperationException>(() => SwDocument.OpenDocument(session, In("block.step")));
                // StartsWith lets the message carry further text after the named title.
                Assert.StartsWith("Neutral import would reuse the title of an owned open document: block.SLDPRT.", owned.Message);
            }
            // This second session has closeOwnedDocuments set, but a document opened through the
            // application itself is not its own, so the import is still refused, with a different
            // message.
            using (var session = SwConnect.Connect(closeOwnedDocuments: true))
            {
                // Opened by the application itself, not by the session.
                int errors = 0, warnings = 0;
                session.Application.OpenDoc6(In("block.SLDPRT"), 1, 0, string.Empty, ref errors, ref warnings);
                var unowned = Assert.Throws<InvalidOperationException>(() => SwDocument.OpenDocument(session, In("block.step")));
                Assert.StartsWith("Neutral import would collide with an unowned open document title: block.SLDPRT.", unowned.Message);
            }
        }

        [Fact]
        public void CloseVerifiedTaskDocumentByPathOrTitleAndType()
        {
            using (var session = SwConnect.Connect())
            {
                // A document made by NewDocument with no type name is saved as plate.SLDPRT and so
                // has a path, while the drawing stays unsaved and is known only by its title,
                // Draw1.
                var part = SwDocument.SaveDocument(session, SwDocument.NewDocument(session), In("plate.SLDPRT"));
                SwDocument.NewDocument(session, "drawing");
                // The command entry point requires an explicit confirm_task_owned flag; with only
                // a title in its arguments it throws before closing anything.
                var unconfirmed = Assert.Throws<ArgumentException>(() => DocumentCommands.CloseExplicitTaskDocument(session.Inner, new Arguments(new Dictionary<string, object> { { "title", "Draw1" } })));
                Assert.Equal("close-explicit-task-document requires confirm_task_owned=true.", unconfirmed.Message);
                // A type filter that the title's document does not have matches nothing.
                dynamic other = SwDocument.CloseVerifiedTaskDocument(session, title: "Draw1", documentType: 1);
                // Because no document matches both the title and the type, the result reports
                // alreadyClosed instead of throwing.
                Assert.True(other.alreadyClosed);
                // With the drawing's own type the match succeeds and the result reports closed.
                dynamic drawing = SwDocument.CloseVerifiedTaskDocument(session, title: "Draw1", documentType: 3);
                Assert.True(drawing.closed);
                // Closing by path reports the document's title; once both are closed, no document
                // remains open.
                dynamic byPath = SwDocument.CloseVerifiedTaskDocument(session, path: part.GetPathName());
                Assert.Equal("plate.SLDPRT", byPath.title);
                Assert.Empty(session.Application.GetDocuments() as object[]);
            }
        }

        [Fact]
        public void CloseByTitleRefusesATitleThatTwoDocumentsShare()
        {
            using (var session = SwConnect.Connect())
            {
                // Two parts with the same file name in different folders share the title
                // plate.SLDPRT.
                var first = SwDocument.SaveDocument(session, SwDocument.NewDocument(session), Path.Combine(folder, "a", "plate.SLDPRT"));
                SwDocument.SaveDocument(session, SwDocument.NewDocument(session), Path.Combine(folder, "b", "plate.SLDPRT"));
                // A title alone matches both documents, so the close is refused and the message
                // gives the match count.
                var byTitle = Assert.Throws<InvalidOperationException>(() => SwDocument.CloseVerifiedTaskDocument(session, title: "plate.SLDPRT"));
                Assert.Equal("Explicit task-document identity is ambiguous; matched 2 open documents.", byTitle.Message);
                // The path picks one document, but CloseDoc would close by the shared title.
                var byPath = Assert.Throws<InvalidOperationException>(() => SwDocument.CloseVerifiedTaskDocument(session, path: first.GetPathName()));
                Assert.Equal("CloseDoc title is ambiguous for explicit task document: plate.SLDPRT.", byPath.Message);
                // Both refusals leave both documents open.
                Assert.Equal(2, (session.Application.GetDocuments() as object[]).Length);
            }
        }

        [Fact]
        public void SessionActivatesAndClosesOnlyItsOwnDocuments()
        {
            using (var session = SwConnect.Connect())
            {
                // kept.SLDPRT is saved and closed at once, so a file exists on disk for OpenDoc6
                // to open later, outside the session.
                session.CloseOwnedDocument(SwDocument.SaveDocument(session, SwDocument.NewDocument(session), In("kept.SLDPRT")));
                var part = SwDocument.NewDocument(session);
                var assembly = SwDocument.NewDocument(session, "assembly");
                var drawing = SwDocument.NewDocument(session, "drawing");
                // Activating brings the first-created part in front of the later assembly and
                // drawing.
                session.ActivateDocument(part);
                Assert.Same(part, session.ActiveDocumentRequired());
                session.CloseOwnedDocument(assembly);
                // Closing one owned document leaves the others open, in creation order.
                Assert.Equal(new object[] { part, drawing }, session.Application.GetDocuments() as object[]);
                // Opened by the application itself, so not the session's to close.
                int errors = 0, warnings = 0;
                var foreign = session.Application.OpenDoc6(In("kept.SLDPRT"), 1, 0, string.Empty, ref errors, ref warnings);
                // CloseOwnedDocuments closes the part and the drawing but leaves the
                // application-opened document open.
                session.CloseOwnedDocuments();
                Assert.Equal(new object[] { foreign }, session.Application.GetDocuments() as object[]);
            }
        }

        [Fact]
        public void ImportMeshReferenceReadsObjAndStlIntoAPart()
        {
            using (var session = SwConnect.Connect())
            {
                // A cylinder of radius 15 mm and depth 40 mm is exported to roller.stl, with the
                // format name supplying the extension.
                SwPart.CreateBasicPart(session, "cylinder", radiusMm: 15, depthMm: 40, outputPath: In("roller.SLDPRT"));
                SwExport.ExportActive(session, In("roller"), "stl");
                // The OBJ describes a tetrahedron with corners at the origin and at 10, 20 and 5
                // mm on the three axes; the last face uses vertex/texture index pairs.
                File.WriteAllText(In("corner.obj"), "v 0 0 0\nv 10 0 0\nv 0 20 0\nv 0 0 5\nf 1 3 2\nf 1 2 4\nf 1 4 3\nf 2/1 3/1 4/1\n");
                // The mesh is in millimetres, the default of the import units preference.
                Assert.Equal("roller", session.ImportMeshReference(In("roller.stl")).GetTitle());
                // The cylinder's box is its 30 mm diameter in both cross directions by its 40 mm
                // depth.
                Assert.Equal(new[] { 30.0, 30.0, 40.0 }, SizeMm(session));
                // Four triangles give four part faces and a 10 x 20 x 5 mm box.
                Assert.Equal(4, SwPart.GetFaces(session.ImportMeshReference(In("corner.obj"))).Count);
                Assert.Equal(new[] { 10.0, 20.0, 5.0 }, SizeMm(session));
                Assert.Throws<FileNotFoundException>(() => session.ImportMeshReference(In("missing.stl")));
                // A native part file is not a mesh, so it is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => session.ImportMeshReference(In("roller.SLDPRT")));
            }
        }

        /// <summary>The active part's box size in millimetres, rounded.</summary>
        private static double[] SizeMm(SolidWorksSession session)
        {
            dynamic box = SwPart.InspectPartBox(session);
            // The cast requires sizeMm to hold a double array. Rounding to six decimals keeps
            // floating error out of exact comparisons; for example, 29.9999999 becomes 30.
            return ((double[])box.sizeMm).Select(value => Math.Round(value, 6)).ToArray();
        }
    }
}
