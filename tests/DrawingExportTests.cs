/*
 * Drives the SolidWorksDrawingExport program as a separate process through JSON job files, and
 * also checks JobConfig validation and private DrawingSession helpers directly. The constructor
 * saves a dimensioned plate part. CreateJob builds a create job that draws it, and the edit and
 * export tests run that job first so that a saved plate.SLDDRW exists. Run writes the job to
 * job.json, runs the executable under Programs.Mono and parses the first JSON line of the output
 * as the result, keeping the trimmed output for failure messages. The validation tests deserialize
 * jobs with JavaScriptSerializer and compare the message of the exception Validate throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using SolidWorksDrawingExport;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job P6: the 006 program runs create, edit and export jobs; and the rules its jobs rest on.</summary>
    public sealed class DrawingExportTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("drawing");
        private readonly string template = Path.Combine(Programs.Repository, "stubs", "templates", "Drawing.drwdot");
        private readonly string format = Path.Combine(Programs.Repository, "stubs", "templates", "A3-landscape.slddrt");
        private readonly string part;

        /// <summary>A 40 x 30 x 10 mm plate with its sketch dimensioned, saved for the jobs to draw.</summary>
        public DrawingExportTests()
        {
            // The part is saved in the same folder that Dispose deletes.
            part = Path.Combine(folder, "plate.SLDPRT");
            // The session is disposed before any job runs, so the program opens the saved part on
            // its own.
            using (var session = SwConnect.Connect())
                SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { CreateNewPart = true, AutoDimension = true, OutputPath = part });
        }

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>Runs the program on the job written as a JSON file: its exit code, output and result line.</summary>
        private (int ExitCode, string Output, Dictionary<string, object> Result) Run(Dictionary<string, object> job)
        {
            // Every run overwrites the same job.json with the new job.
            var file = Path.Combine(folder, "job.json");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(job));
            // The path is quoted so that a folder containing spaces stays one argument.
            var (exitCode, output) = Programs.Mono("SolidWorksDrawingExport.exe", "\"" + file + "\"");
            // The result is null when the output has no JSON line, as with refused jobs, whose
            // tests compare the plain output instead.
            return (exitCode, output.Trim(), Programs.JsonLines(output).FirstOrDefault());
        }

        private Dictionary<string, object> CreateJob(string projection = "third-angle")
        {
            // Every create job writes the drawing, PDF, DXF and previews inside the test folder
            // and adds one note, PLATE, at (300, 30) mm.
            return new Dictionary<string, object>
            {
                { "operation", "create" }, { "modelPath", part }, { "drawingTemplate", template }, { "projection", projection },
                { "drawingPath", Path.Combine(folder, "plate.SLDDRW") }, { "pdfPath", Path.Combine(folder, "plate.pdf") },
                { "dxfPath", Path.Combine(folder, "plate.dxf") }, { "previewBasePath", Path.Combine(folder, "plate") },
                { "edits", new object[] { new Dictionary<string, object> { { "kind", "note" }, { "text", "PLATE" }, { "x_mm", 300 }, { "y_mm", 30 } } } }
            };
        }

        /// <summary>
        /// Convert.ToInt32 accepts whatever numeric type the parsed result holds, so counts compare
        /// as ints.
        /// </summary>
        private static int Count(Dictionary<string, object> result, string name) { return Convert.ToInt32(result[name]); }

        private void AssertOutputs(Dictionary<string, object> result, params string[] names)
        {
            // Each named output and every path in the result's previews list must be a nonempty
            // file; the file name serves as the failure message.
            Assert.All(names.Select(name => (string)result[name]).Concat(((ArrayList)result["previews"]).Cast<string>()),
                file => Assert.True(new FileInfo(file).Length > 0, file));
        }

        [Theory]
        [InlineData("first-angle")]
        [InlineData("third-angle")]
        public void CreateDrawsTheStandardViewsAndWritesEveryOutput(string projection)
        {
            // Both projections must give the same counts: three model views, one sheet, the job's
            // one note and one outline per view.
            var (exitCode, output, result) = Run(CreateJob(projection));
            // Passing output as the message shows the program's own text when it fails.
            Assert.True(exitCode == 0, output);
            Assert.Equal(3, Count(result, "modelViewCount"));
            Assert.Equal(new[] { "Sheet1" }, ((ArrayList)result["sheetNames"]).Cast<string>());
            Assert.Equal(1, Count(result, "noteCount"));
            Assert.Equal(3, Count(result, "viewOutlineCount"));
            AssertOutputs(result, "drawing", "pdf", "dxf");
            // The PDF is recognised by its header signature.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "plate.pdf")));
        }

        [Fact]
        public void EditAppliesEachKindToTheSavedDrawing()
        {
            // The edit job works on the drawing this create run saved.
            Assert.Equal(0, Run(CreateJob()).ExitCode);
            // Turns alternating key and value items into one edit; for example, ("note", {"text",
            // "X", "x_mm", 300}) gives kind=note, text=X, x_mm=300.
            Func<string, object[], Dictionary<string, object>> edit = (kind, pairs) =>
            {
                var values = new Dictionary<string, object> { { "kind", kind } };
                for (int i = 0; i < pairs.Length; i += 2) values[(string)pairs[i]] = pairs[i + 1];
                return values;
            };
            // The section line runs from x 100 to x 180 at y 150, across the front view's centre.
            // The detail circle at (160, 163.5) lies 20 mm right of and 15 mm above that centre,
            // which is half of 40 x 30. The sheet format goes onto Sheet1, and new-sheet adds an
            // A4 sheet named Parts list.
            var job = new Dictionary<string, object>
            {
                { "operation", "edit" }, { "drawingPath", Path.Combine(folder, "plate.SLDDRW") },
                { "pdfPath", Path.Combine(folder, "edited.pdf") }, { "previewBasePath", Path.Combine(folder, "edited") },
                { "edits", new object[]
                    {
                        edit("note", new object[] { "text", "SECOND NOTE", "x_mm", 300, "y_mm", 40 }),
                        edit("model-view", new object[] { "viewName", "isometric", "x_mm", 330, "y_mm", 220, "scaleNumerator", 1, "scaleDenominator", 2 }),
                        edit("model-annotations", new object[] { "allViews", true }),
                        edit("auto-arrange-dimensions", new object[] { "arrangementMode", "Space_Evenly", "spacing_mm", 8 }),
                        // The front view of the plate is centred at (140, 148.5) mm on the A3 sheet.
                        edit("section-view", new object[] { "parentViewName", "Drawing View1", "lineStartX_mm", 100, "lineStartY_mm", 150, "lineEndX_mm", 180, "lineEndY_mm", 150, "x_mm", 140, "y_mm", 60, "label", "B" }),
                        edit("detail-view", new object[] { "parentViewIndex", 1, "circleCenterX_mm", 160, "circleCenterY_mm", 163.5, "radius_mm", 8, "x_mm", 330, "y_mm", 80, "label", "C" }),
                        edit("sheet-format", new object[] { "templatePath", format }),
                        edit("new-sheet", new object[] { "sheetName", "Parts list", "paperSize", "A4" })
                    } }
            };
            var (exitCode, output, result) = Run(job);
            Assert.True(exitCode == 0, output);
            // The added sheet follows Sheet1.
            Assert.Equal(new[] { "Sheet1", "Parts list" }, ((ArrayList)result["sheetNames"]).Cast<string>());
            var counts = new[] { "noteCount", "additionalViewCount", "sectionViewCount", "detailViewCount", "sheetFormatCount", "addedSheetCount", "alignedDimensionViewCount", "attemptedDimensionViewCount" };
            // Each edit kind reports one success in its own count, and noteCount counts only this
            // job's note; the drawing as a whole holds two notes, as checked below.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, counts.Select(name => Count(result, name)));
            // The plate's four sketch dimensions show in the front view, the one that faces its sketch.
            Assert.Equal(4, Count(result, "annotationCount"));
            Assert.Equal(4, Count(result, "selectedDimensionCount"));
            Assert.Equal(4, Count(result, "drawingDimensionCount"));
            Assert.Equal(2, Count(result, "drawingNoteCount"));
            // Six model views: the three from the create job plus the isometric, section and
            // detail views.
            Assert.Equal(6, Count(result, "modelViewCount"));
            // Only Sheet1 took the format, so the added sheet reports no template path.
            Assert.Equal(new[] { format, "" }, ((ArrayList)result["sheetTemplates"]).Cast<string>());
            // This job gave no dxfPath, so only the drawing and the PDF are checked, along with
            // two previews.
            AssertOutputs(result, "drawing", "pdf");
            Assert.Equal(2, ((ArrayList)result["previews"]).Count);
        }

        [Fact]
        public void BomListsTheAssemblysPartsOnItsDrawing()
        {
            var assembly = Path.Combine(folder, "pair.SLDASM");
            // The assembly holds two instances of the plate part and is saved before the session
            // is disposed.
            using (var session = SwConnect.Connect())
            {
                var document = SwDocument.NewDocument(session, "assembly");
                SwAssembly.AddComponent(session, part);
                SwAssembly.AddComponent(session, part, 60);
                SwDocument.SaveDocument(session, document, assembly);
            }
            var job = CreateJob();
            // The create job is reused with the assembly as its model and two BOM tables in place
            // of the note.
            job["modelPath"] = assembly;
            var bomTemplate = Path.Combine(Programs.Repository, "stubs", "templates", "bom-standard.sldbomtbt");
            // The second table, displayed as one item, takes the newer insert call.
            job["edits"] = new object[]
            {
                new Dictionary<string, object> { { "kind", "bom" }, { "x_mm", 300 }, { "y_mm", 200 }, { "templatePath", bomTemplate } },
                new Dictionary<string, object> { { "kind", "bom" }, { "x_mm", 250 }, { "y_mm", 100 }, { "templatePath", bomTemplate }, { "displayAsOneItem", true } }
            };
            var (exitCode, output, result) = Run(job);
            Assert.True(exitCode == 0, output);
            Assert.Equal(2, Count(result, "bomCount"));
            // Each table has the header and one row for the plate, twice over.
            Assert.Equal(4, Count(result, "bomRowCount"));
        }

        [Fact]
        public void ExportWritesTheOutputsAgainAndRefusesADrawingWithoutModelViews()
        {
            // The create run comes first so that the export has a saved drawing to reopen.
            Assert.Equal(0, Run(CreateJob()).ExitCode);
            var job = new Dictionary<string, object>
            {
                { "operation", "EXPORT" }, { "drawingPath", Path.Combine(folder, "plate.SLDDRW") },
                { "pdfPath", Path.Combine(folder, "again.pdf") }, { "dxfPath", Path.Combine(folder, "again.dxf") }, { "previewBasePath", Path.Combine(folder, "again") }
            };
            var (exitCode, output, result) = Run(job);
            Assert.True(exitCode == 0, output);
            Assert.Equal("export", result["operation"]);
            // The job gives no modelPath, yet the result names the plate part, which the program
            // reads from the drawing.
            Assert.Equal(part, result["modelPath"]);
            Assert.Equal(3, Count(result, "modelViewCount"));
            AssertOutputs(result, "pdf", "dxf");

            // A new drawing saved with no views triggers the refusal.
            var empty = Path.Combine(folder, "empty.SLDDRW");
            using (var session = SwConnect.Connect())
                SwDocument.SaveDocument(session, SwDocument.NewDocument(session, "drawing"), empty);
            job["drawingPath"] = empty;
            var refused = Run(job);
            // A refused job exits with code 1 and prints only its message, with no JSON line.
            Assert.Equal(1, refused.ExitCode);
            Assert.Equal("The drawing has no model views to export.", refused.Output);
        }

        [Theory]
        [InlineData("operation", "print", "operation must be create, edit, or export.")]
        [InlineData("modelPath", "plate.SLDPRT", "modelPath must be an absolute path.")]
        [InlineData("edits", "section", "section-view requires distinct line start and end coordinates.")]
        public void AnInvalidJobPrintsJobConfigsMessage(string field, string value, string message)
        {
            // Each case spoils one field of a valid create job. For edits, the section line's
            // start and end x are both 5 and neither y is set, so the two points coincide.
            var job = CreateJob();
            job[field] = field == "edits"
                ? new object[] { new Dictionary<string, object> { { "kind", "section-view" }, { "x_mm", 10 }, { "y_mm", 10 }, { "lineStartX_mm", 5 }, { "lineEndX_mm", 5 } } }
                : (object)value;
            var (exitCode, output, _) = Run(job);
            Assert.Equal(1, exitCode);
            Assert.Equal(message, output);
            // Validation fails before any drawing is written.
            Assert.False(File.Exists(Path.Combine(folder, "plate.SLDDRW")));
        }

        [Theory]
        [InlineData("{\"operation\":\"export\",\"drawingPath\":\"DRAWING\",\"pdfPath\":\"/out/a.PDF\",\"edits\":[{\"kind\":\"note\",\"text\":\"x\"}]}", "export does not modify drawing content; use edit.")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\"}", "edit/export requires edits or at least one PDF, DXF, or preview output.")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\",\"dxfPath\":\"/out/a.dwg\"}", "dxfPath must use the .dxf extension.")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\",\"edits\":[{\"kind\":\"balloon\"}]}", "Unsupported drawing edit at index 0: balloon")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\",\"edits\":[{\"kind\":\"note\",\"text\":\"x\"},{\"kind\":\"detail-view\",\"x_mm\":1,\"y_mm\":1}]}", "detail-view requires positive radius_mm.")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\",\"edits\":[{\"kind\":\"note\",\"text\":\"x\",\"scaleNumerator\":-1}]}", "Drawing view/sheet scale values cannot be negative.")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\",\"edits\":[{\"kind\":\"sheet-format\",\"templatePath\":\"/missing.slddrt\"}]}", "sheet-format requires an existing absolute templatePath.")]
        [InlineData("{\"operation\":\"edit\",\"drawingPath\":\"DRAWING\",\"edits\":[{\"kind\":\"auto-arrange-dimensions\",\"arrangementMode\":\"diagonal\"}]}", "Unsupported auto-arrange-dimensions arrangementMode: diagonal")]
        public void JobConfigRejectsTheFirstProblemItFinds(string json, string message)
        {
            // A file is written at drawingPath, and DRAWING in each JSON is replaced by its path,
            // so each case reaches the problem it names. In the detail-view case the valid note
            // comes first, so the second edit's error is the one reported.
            var drawing = Path.Combine(folder, "a.SLDDRW");
            File.WriteAllText(drawing, "{}");
            var job = new JavaScriptSerializer().Deserialize<JobConfig>(json.Replace("DRAWING", drawing));
            // ThrowsAny accepts any exception type; only the message is compared.
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => job.Validate()).Message);
        }

        [Fact]
        public void ValidationNormalizesEditKindsAndArrangementModes()
        {
            // Validate trims the kind and lowercases it, and turns the arrangement mode's
            // underscore into a hyphen, also in lower case.
            var job = new JobConfig { operation = "Edit", drawingPath = Path.Combine(folder, "a.SLDDRW"), edits = new[] { new DrawingEdit { kind = " Auto-Arrange-Dimensions ", arrangementMode = "Space_Evenly" } } };
            File.WriteAllText(job.drawingPath, "{}");
            job.Validate();
            Assert.Equal("auto-arrange-dimensions", job.edits[0].kind);
            Assert.Equal("space-evenly", job.edits[0].arrangementMode);
            // With edits null, a pdfPath alone counts as output, and Validate replaces the null
            // edits with an empty array.
            job.edits = null;
            job.pdfPath = Path.Combine(folder, "a.pdf");
            job.Validate();
            Assert.Empty(job.edits);
        }

        private static object Rule(string method, string value)
        {
            // Calls a private static DrawingSession method by name through reflection. An
            // exception thrown inside arrives wrapped in TargetInvocationException, so its inner
            // message is returned, and one theory can compare either results or error messages.
            try { return typeof(DrawingSession).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { value }); }
            catch (TargetInvocationException exception) { return exception.InnerException.Message; }
        }

        /// <summary>
        /// The cases show NormalizeViewName trimming and keeping a leading asterisk, PaperSize
        /// trimming and ignoring case with a default for null, and AlignDimensionType defaulting to
        /// 0 for null.
        /// </summary>
        [Theory]
        [InlineData("NormalizeViewName", " *ISOMETRIC ", "*Isometric")]
        [InlineData("NormalizeViewName", "side", "Unsupported standard view name: side")]
        [InlineData("PaperSize", null, 8)]
        [InlineData("PaperSize", " a4 ", 6)]
        [InlineData("PaperSize", "Letter", "paperSize must be A0, A1, A2, A3, or A4.")]
        [InlineData("AlignDimensionType", null, 0)]
        [InlineData("AlignDimensionType", "Space_Evenly", 1)]
        [InlineData("AlignDimensionType", "zigzag", "Unknown drawing dimension arrangement mode: zigzag")]
        public void ViewNamesPaperSizesAndArrangementModesMapAsTheCodeSays(string method, string value, object expected)
        {
            // The expected numbers are boxed ints, so the numeric cases pass only if the method
            // also returns an int.
            Assert.Equal(expected, Rule(method, value));
        }
    }
}
