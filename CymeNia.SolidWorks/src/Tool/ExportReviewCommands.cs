/*
 * Runs export and review commands against the active SolidWorks document. ExportActive saves the
 * document to a path whose extension picks the format, and sets STL quality first when the target
 * is .stl. ExportFlatPattern checks that the active part has sheet-metal features, saves it if it
 * has no path, then writes a DXF or DWG flat pattern using option bits built from the arguments.
 * ReviewActive rebuilds the model, saves a BMP per standard view, hashes each one and writes a
 * JSON report beside them. All three call into DocumentCommands for saving, file checks or the
 * document summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace CymeNia.SolidWorks.Tool
{
    internal static class ExportReviewCommands
    {
        private const int StlQualityPreference = 78;

        /// <summary>
        /// Each flat-pattern option is its own bit, OR-ed into the export data word passed to
        /// ExportToDWG2.
        /// </summary>
        private const int FlatPatternGeometry = 1;
        private const int FlatPatternHiddenEdges = 2;
        private const int FlatPatternBendLines = 4;
        private const int FlatPatternSketches = 8;
        private const int FlatPatternMergeCoplanarFaces = 16;
        private const int FlatPatternLibraryFeatures = 32;
        private const int FlatPatternFormingTools = 64;
        private const int FlatPatternBoundingBox = 2048;

        /// <summary>
        /// The reported requestedFormat falls back to the final extension without its dot. For
        /// example, an output of part.STEP with no format reports "STEP". The byte count is read
        /// from the file after Save.
        /// </summary>
        public static object ExportActive(SolidWorksSession session, Arguments args)
        {
            var doc = session.ActiveDocumentRequired();
            var outputPath = args.String("output_path", null);
            if (string.IsNullOrWhiteSpace(outputPath)) outputPath = args.RequiredString("outputPath");
            outputPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputPath));
            // Lowercasing lets ExtensionFor accept "STEP" as "step". An empty format with a path
            // that has no extension makes ExtensionFor throw.
            var requestedFormat = args.String("export_format", args.String("exportFormat", "")).ToLowerInvariant();
            // The extension comes from export_format only when the path has none; an existing
            // extension always wins over the requested format, and so decides the STL quality.
            if (string.IsNullOrWhiteSpace(Path.GetExtension(outputPath))) outputPath += ExtensionFor(requestedFormat);
            if (string.Equals(Path.GetExtension(outputPath), ".stl", StringComparison.OrdinalIgnoreCase))
            {
                var quality = args.String("stl_quality", args.String("stlQuality", "fine"));
                // "coarse" writes 0 and any other stl_quality value writes 1 (fine), and the
                // preference stays set on the document after this call.
                doc.SetUserPreferenceIntegerValue(StlQualityPreference, quality == "coarse" ? 0 : 1);
            }
            DocumentCommands.Save(session, doc, outputPath);
            return new
            {
                command = "export-active",
                requestedFormat = string.IsNullOrWhiteSpace(requestedFormat) ? Path.GetExtension(outputPath).TrimStart('.') : requestedFormat,
                outputPath = outputPath,
                bytes = new FileInfo(outputPath).Length
            };
        }

        public static object ExportFlatPattern(SolidWorksSession session, Arguments args)
        {
            var doc = session.ActiveDocumentRequired();
            var part = doc as PartDoc;
            // The document must both cast to PartDoc and carry the part type code; failing either
            // one rejects the call.
            if (part == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART)
                throw new InvalidOperationException("export-flat-pattern requires an active part document.");
            var sheetMetalFeatures = new List<string>();
            // Walks the whole feature tree and records "name|type" for each feature whose type
            // name contains SheetMetal, FlatPattern or SMBaseFlange in any case. These entries are
            // returned as detectedFeatures.
            for (var feature = doc.IFirstFeature(); feature != null; feature = feature.IGetNextFeature())
            {
                var type = feature.GetTypeName2() ?? string.Empty;
                if (type.IndexOf("SheetMetal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("FlatPattern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("SMBaseFlange", StringComparison.OrdinalIgnoreCase) >= 0)
                    sheetMetalFeatures.Add((feature.Name ?? string.Empty) + "|" + type);
            }
            if (sheetMetalFeatures.Count == 0)
                throw new InvalidOperationException("Active part has no sheet-metal or flat-pattern feature; generic DXF export is not a flat pattern.");
            // ExportToDWG2 takes a source file path. An unsaved document is therefore first saved
            // to source_path, and that path is passed on.
            var sourcePath = doc.GetPathName();
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                var requestedSource = args.String("source_path", args.String("sourcePath", null));
                if (string.IsNullOrWhiteSpace(requestedSource))
                    throw new InvalidOperationException("The sheet-metal part must be saved; provide source_path for an unsaved document.");
                sourcePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(requestedSource));
                doc = DocumentCommands.Save(session, doc, sourcePath);
            }
            var output = args.String("output_path", args.String("outputPath", null));
            if (string.IsNullOrWhiteSpace(output)) throw new ArgumentException("export-flat-pattern requires output_path.");
            var outputPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(output));
            var extension = Path.GetExtension(outputPath);
            if (!string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Flat-pattern output must use .dxf or .dwg.");
            // An existing output is deleted only when overwrite is true. Removing it first means
            // the non-empty check below can pass only on a file written by this export.
            var overwrite = args.Boolean("overwrite", false);
            if (File.Exists(outputPath))
            {
                if (!overwrite) throw new IOException("Flat-pattern output already exists: " + outputPath);
                File.Delete(outputPath);
            }
            DocumentCommands.EnsureParentDirectory(outputPath);
            // Geometry and bend lines are on unless their argument says false; every other option
            // is off unless set. With no flags the word is 1|4 = 5, and adding
            // include_bounding_box makes it 5|2048 = 2053.
            var exportData = 0;
            if (!args.Contains("include_geometry") || args.Boolean("include_geometry", true)) exportData |= FlatPatternGeometry;
            if (args.Boolean("include_hidden_edges", false)) exportData |= FlatPatternHiddenEdges;
            if (!args.Contains("include_bend_lines") || args.Boolean("include_bend_lines", true)) exportData |= FlatPatternBendLines;
            if (args.Boolean("include_sketches", false)) exportData |= FlatPatternSketches;
            if (args.Boolean("merge_coplanar_faces", false)) exportData |= FlatPatternMergeCoplanarFaces;
            if (args.Boolean("include_library_features", false)) exportData |= FlatPatternLibraryFeatures;
            if (args.Boolean("include_forming_tools", false)) exportData |= FlatPatternFormingTools;
            if (args.Boolean("include_bounding_box", false)) exportData |= FlatPatternBoundingBox;
            // A request with include_geometry false is rejected instead of exported.
            if ((exportData & FlatPatternGeometry) == 0)
                throw new ArgumentException("include_geometry must remain true for an auditable flat-pattern export.");
            // flip_x and flip_y fall back to flipX and flipY, and both default to false.
            var exported = part.ExportToDWG2(
                outputPath,
                sourcePath,
                (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                true,
                new double[12],
                args.Boolean("flip_x", args.Boolean("flipX", false)),
                args.Boolean("flip_y", args.Boolean("flipY", false)),
                exportData,
                null);
            if (!exported) throw new InvalidOperationException("IPartDoc.ExportToDWG2 rejected the flat-pattern export.");
            // Beyond the true return value, the written file is also checked for content.
            DocumentCommands.RequireNonEmptyFile(outputPath, "Flat-pattern DXF/DWG");
            return new
            {
                command = "export-flat-pattern",
                outputPath,
                bytes = new FileInfo(outputPath).Length,
                flatPatternExportData = exportData,
                detectedFeatureCount = sheetMetalFeatures.Count,
                detectedFeatures = sheetMetalFeatures,
                sourceDocumentSaved = true
            };
        }

        /// <summary>
        /// The report is written as &lt;basename&gt;_review_report.json next to the previews,
        /// replacing any earlier file. The command result repeats only part of that report.
        /// </summary>
        public static object ReviewActive(SolidWorksSession session, Arguments args)
        {
            var doc = session.ActiveDocumentRequired();
            var outputDir = args.String("output_dir", null);
            if (string.IsNullOrWhiteSpace(outputDir)) outputDir = args.RequiredString("outputDir");
            outputDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outputDir));
            var basename = args.String("basename", "review");
            Directory.CreateDirectory(outputDir);
            // The rebuild must succeed before any preview is taken, and the selection is cleared
            // so previews are captured with nothing selected.
            var rebuilt = doc.ForceRebuild3(false);
            if (!rebuilt) throw new InvalidOperationException("Review rebuild failed.");
            doc.ClearSelection2(true);
            // view_set is trimmed and lowercased, so " Orthographic " is accepted. The review set
            // adds isometric ahead of front, top and right, giving four previews instead of three.
            var viewSet = args.String("view_set", args.String("viewSet", "review")).Trim().ToLowerInvariant();
            string[] viewNames;
            int[] viewTypes;
            if (viewSet == "orthographic")
            {
                viewNames = new[] { "front", "top", "right" };
                viewTypes = new[] { (int)swStandardViews_e.swFrontView, (int)swStandardViews_e.swTopView, (int)swStandardViews_e.swRightView };
            }
            else if (viewSet == "review")
            {
                viewNames = new[] { "isometric", "front", "top", "right" };
                viewTypes = new[] { (int)swStandardViews_e.swIsometricView, (int)swStandardViews_e.swFrontView, (int)swStandardViews_e.swTopView, (int)swStandardViews_e.swRightView };
            }
            else throw new ArgumentException("view_set must be review or orthographic.");
            var previews = new List<object>();
            var hashes = new List<string>();
            // For each view, the code shows the named view (prefixed with "*") with its standard
            // view code, zooms to fit and redraws before SaveBMP, so each bitmap frames the whole
            // model in that orientation.
            for (var i = 0; i < viewNames.Length; i++)
            {
                doc.ShowNamedView2("*" + viewNames[i], viewTypes[i]);
                doc.ViewZoomtofit2();
                doc.GraphicsRedraw2();
                // With the default basename this gives names such as review_front.bmp.
                var path = Path.Combine(outputDir, basename + "_" + viewNames[i] + ".bmp");
                if (!doc.SaveBMP(path, 0, 0)) throw new InvalidOperationException("SolidWorks could not save preview: " + path);
                DocumentCommands.RequireNonEmptyFile(path, "Review preview");
                var hash = HashFile(path);
                hashes.Add(hash);
                previews.Add(new { view = viewNames[i], outputPath = path, bytes = new FileInfo(path).Length, sha256 = hash });
            }
            var featureCount = 0;
            for (var feature = doc.IFirstFeature(); feature != null; feature = feature.IGetNextFeature()) featureCount++;
            var geometry = HoleCommands.CollectGeometrySummary(doc);
            // Counts surplus copies of identical previews. Hashes a, a, b, a group as a×3 and b×1,
            // giving (3-1)+(1-1) = 2.
            var duplicatePreviewCount = hashes.GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Sum(group => Math.Max(0, group.Count() - 1));
            // Solid bodies are counted only for part documents; every other type reports 0.
            // orthographicViewsPresent is true for both accepted view sets, since each contains
            // front, top and right.
            var report = new
            {
                status = "ok",
                identity = DocumentCommands.Summary(doc),
                featureTree = new
                {
                    featureCount = featureCount,
                    solidBodyCount = doc.GetType() == (int)swDocumentTypes_e.swDocPART ? PartGeometry.SolidBodyCount(doc) : 0
                },
                geometry,
                viewSet,
                previewCount = previews.Count,
                previews = previews,
                checks = new
                {
                    rebuildSucceeded = rebuilt,
                    previewFilesNonEmpty = true,
                    duplicatePreviewCount,
                    orthographicViewsPresent = viewNames.Contains("front") && viewNames.Contains("top") && viewNames.Contains("right"),
                    reportWritten = true
                },
                limitations = new[]
                {
                    "B-Rep measurements identify envelope and cylindrical/hole candidates, not full design intent.",
                    "Preview hashes detect identical files but do not replace visual inspection."
                }
            };
            var reportPath = Path.Combine(outputDir, basename + "_review_report.json");
            File.WriteAllText(reportPath, new JavaScriptSerializer().Serialize(report));
            DocumentCommands.RequireNonEmptyFile(reportPath, "Review report");
            return new
            {
                command = "review-active",
                reportPath = reportPath,
                viewSet,
                previews = previews.Count,
                previewData = previews,
                geometry,
                duplicatePreviewCount
            };
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns all 64 lowercase hex characters, unlike the
        /// 24-character geometry signature.
        /// </summary>
        private static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Maps a lowercase format name to the extension appended to the path; parasolid gives
        /// .x_t. Any other name, the empty one included, throws.
        /// </summary>
        internal static string ExtensionFor(string format)
        {
            switch (format)
            {
                case "step": return ".step";
                case "stl": return ".stl";
                case "iges": return ".iges";
                case "parasolid": return ".x_t";
                case "pdf": return ".pdf";
                case "dxf": return ".dxf";
                default: throw new ArgumentException("output_path requires an extension or export_format.");
            }
        }
    }
}
