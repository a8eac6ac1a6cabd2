/*
 * Checks SwExport against one session per test instance; the session is created as a field and
 * disposed before the temporary folder is deleted. Exports of the active part are checked by each
 * file's leading text, batch exports by the files left in an output folder, and the flat-pattern
 * export by the DXF coordinates it writes. To give a saved part a sheet-metal feature, the
 * flat-pattern test edits the part's record through DocumentDataTests.EditRecord and then reopens
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L16: exports of the active document, batch exports and the flat pattern, and the rules of their file names.</summary>
    public sealed class ExportTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("export");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            // The session is disposed first, and then the folder it wrote into is deleted.
            session.Dispose();
            Directory.Delete(folder, true);
        }

        private string In(string name) { return Path.Combine(folder, name); }

        [Fact]
        public void ExportActiveWritesEachFormatByItsExtension()
        {
            SwPart.CreateBasicPart(session, "box", 30, 20, depthMm: 10);
            // Each format maps to the text its file must begin with; ExportActive adds the
            // format's extension to the bare path block.
            var formats = new Dictionary<string, string> { { "step", "ISO-10303-21;" }, { "stl", "solid Part1" }, { "iges", "Faceted model of Part1" }, { "parasolid", "**PARASOLID" }, { "pdf", "%PDF-1.4" }, { "dxf", "0\nSECTION" } };
            foreach (var format in formats)
            {
                dynamic result = SwExport.ExportActive(session, In("block"), format.Key);
                Assert.StartsWith(format.Value, File.ReadAllText(result.outputPath));
            }
            // Six formats leave exactly six files in the folder, with parasolid written as .x_t.
            Assert.Equal(new[] { ".dxf", ".iges", ".pdf", ".step", ".stl", ".x_t" }, Directory.GetFiles(folder).Select(Path.GetExtension).OrderBy(item => item));
            // The path's own extension wins over the format.
            dynamic named = SwExport.ExportActive(session, In("named.stl"), "step");
            // requestedFormat still reports step, although the file written is STL.
            Assert.Equal("step", named.requestedFormat);
            Assert.StartsWith("solid", File.ReadAllText(In("named.stl")));
            // obj is not a known format and the path has no extension, so the call is refused
            // before saving.
            var unknown = Assert.Throws<ArgumentException>(() => SwExport.ExportActive(session, In("block"), "obj"));
            Assert.Equal("output_path requires an extension or export_format.", unknown.Message);
            // With an unsupported extension and no format, the save itself fails, and its error
            // and warning codes appear in the message.
            var extension = Assert.Throws<InvalidOperationException>(() => SwExport.ExportActive(session, In("block.obj")));
            Assert.Equal("SolidWorks save failed (errors=256, warnings=0).", extension.Message);
        }

        [Fact]
        public void StlQualityCoarseWritesFewerFacets()
        {
            SwPart.CreateBasicPart(session, "cylinder", radiusMm: 20, depthMm: 40);
            SwExport.ExportActive(session, In("fine.stl"), "stl");
            SwExport.ExportActive(session, In("coarse.stl"), "stl", "coarse");
            // Counts facets by the endfacet keyword that closes each facet in an ASCII STL.
            Func<string, int> facets = name => Regex.Matches(File.ReadAllText(In(name)), "endfacet").Count;
            // The coarse file must have at least 12 facets and at most half as many as the fine
            // one.
            Assert.InRange(facets("coarse.stl"), 12, facets("fine.stl") / 2);
            SwExport.ExportActive(session, In("by-extension.stl"));
            // With no format or quality given, the extension alone yields the same facet count as
            // the default stl export.
            Assert.Equal(facets("fine.stl"), facets("by-extension.stl"));
        }

        [Fact]
        public void BatchExportWritesEachFileInEachFormatAndClosesThem()
        {
            SwPart.CreateBasicPart(session, "box", 30, 20, depthMm: 10, outputPath: In("block.SLDPRT"));
            SwPart.CreateBasicPart(session, "cylinder", radiusMm: 20, depthMm: 40, outputPath: In("roller.SLDPRT"));
            var parts = new[] { In("block.SLDPRT"), In("roller.SLDPRT") };
            // Format names match regardless of case, since STL writes .stl, and each output takes
            // its source's base name.
            dynamic result = SwExport.BatchExport(session, parts, In("out"), new[] { "step", "STL" });
            Assert.Equal(4, result.exports.Count);
            Assert.Equal(new[] { "block.step", "block.stl", "roller.step", "roller.stl" }, Directory.GetFiles(In("out")).Select(Path.GetFileName).OrderBy(item => item));
            // No document remains open afterwards, including the two parts created above.
            Assert.Empty(session.Application.GetDocuments() as object[]);
            // Without overwrite, an existing output stops the run with an IOException naming the
            // first clash.
            var exists = Assert.Throws<IOException>(() => SwExport.BatchExport(session, parts, In("out"), new[] { "step" }));
            Assert.Equal("Batch export output exists and overwrite=false: " + In("out/block.step"), exists.Message);
            // overwrite: true redoes both STEP exports.
            Assert.Equal(2, ((dynamic)SwExport.BatchExport(session, parts, In("out"), new[] { "step" }, overwrite: true)).exports.Count);
        }

        [Fact]
        public void FlatPatternNeedsASheetMetalFeature()
        {
            // A 100 x 60 x 2 mm plate, saved and left active.
            SwPart.CreateBasicPart(session, "box", 100, 60, depthMm: 2, outputPath: In("plate.SLDPRT"));
            var plain = Assert.Throws<InvalidOperationException>(() => SwExport.ExportFlatPattern(session, In("plate.dxf")));
            Assert.Equal("Active part has no sheet-metal or flat-pattern feature; generic DXF export is not a flat pattern.", plain.Message);
            // No code builds sheet metal, so the saved plate gets a sheet-metal feature in its record.
            session.CloseOwnedDocuments();
            DocumentDataTests.EditRecord(In("plate.SLDPRT"), record => ((ArrayList)record["features"]).Add(new Dictionary<string, object> { { "name", "Sheet-Metal1" }, { "type", "SheetMetal" } }));
            SwDocument.OpenDocument(session, In("plate.SLDPRT"));
            dynamic result = SwExport.ExportFlatPattern(session, In("plate.dxf"));
            Assert.Equal(new[] { "Sheet-Metal1|SheetMetal" }, result.detectedFeatures);
            var lines = File.ReadAllLines(In("plate.dxf"));
            // Group code and value lines alternate.
            Func<string, IEnumerable<double>> values = code => Enumerable.Range(0, lines.Length / 2).Where(i => lines[2 * i] == code).Select(i => double.Parse(lines[2 * i + 1]));
            // DXF group codes 10 and 11 hold the x of start and end points, and 20 and 21 the y;
            // the span of each set gives the flat size.
            var x = values("10").Concat(values("11")).ToList();
            var y = values("20").Concat(values("21")).ToList();
            // Spans are sorted largest first, so the check holds whichever axis the 100 mm side
            // lies on.
            Assert.Equal(new[] { 100.0, 60.0 }, new[] { x.Max() - x.Min(), y.Max() - y.Min() }.Select(size => Math.Round(size, 6)).OrderByDescending(size => size));
            // A second export to the same path is refused instead of overwriting the file.
            var exists = Assert.Throws<IOException>(() => SwExport.ExportFlatPattern(session, In("plate.dxf")));
            Assert.Equal("Flat-pattern output already exists: " + In("plate.dxf"), exists.Message);
        }
    }
}
