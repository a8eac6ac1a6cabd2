using System;
using System.Collections.Generic;
using System.IO;

namespace CymeNia.SolidWorks.Tool
{
    internal static class BatchExportCommands
    {
        /// <summary>
        /// Opens each file, exports it once per format into output_dir as its file name with the
        /// format's extension, and closes it again when close_documents is set. An existing
        /// output stops the batch unless overwrite is set.
        /// </summary>
        public static object BatchExport(SolidWorksSession session, Arguments args)
        {
            var files = args.Strings("file_paths");
            var formats = args.Strings("formats");
            if (files.Count == 0 || formats.Count == 0) throw new ArgumentException("batch-export requires file_paths and formats.");
            var outputDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(args.RequiredString("output_dir")));
            var overwrite = args.Boolean("overwrite", false);
            var closeDocuments = args.Boolean("close_documents", true);
            Directory.CreateDirectory(outputDir);
            var exports = new List<object>();
            foreach (var file in files)
            {
                var document = session.OpenDocument(file, false, true);
                session.ActivateDocument(document);
                foreach (var format in formats)
                {
                    var outputPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(file) + ExportReviewCommands.ExtensionFor(format.Trim().ToLowerInvariant()));
                    if (File.Exists(outputPath) && !overwrite) throw new IOException("Batch export output exists and overwrite=false: " + outputPath);
                    exports.Add(ExportReviewCommands.ExportActive(session, new Arguments(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "output_path", outputPath },
                        { "export_format", format.Trim().ToLowerInvariant() },
                        { "stl_quality", args.String("stl_quality", "fine") }
                    })));
                }
                // Only a document the session owns (it opened or made it) is closed; one that was
                // open already, and not the session's, stays.
                if (closeDocuments) session.CloseOwnedDocument(document);
            }
            return new { command = "batch-export", outputDir, fileCount = files.Count, formats, exports, closedDocuments = closeDocuments };
        }
    }
}
