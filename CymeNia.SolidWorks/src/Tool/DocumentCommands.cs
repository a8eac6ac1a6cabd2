/*
 * Runs document-level commands against a SolidWorks session: it reports connection and capability
 * status, creates and opens documents, saves them, and closes one explicitly identified document.
 * Each public command takes the session, plus parsed arguments where needed, and returns an
 * anonymous object describing the outcome. Invalid input and results that cannot be verified raise
 * exceptions instead. Save is also called from the data commands. After a native save to a new
 * path it rebinds through BindNativeDocument, so callers must keep using the instance it returns.
 * SafePath, PathMatches and Summary are shared helpers that read identity and paths from open
 * documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class DocumentCommands
    {
        /// <summary>
        /// Lists every open entry that casts to ModelDoc2, plus the active document. Other entries
        /// returned by GetDocuments are skipped, and a null active document is reported as null.
        /// </summary>
        public static object HealthCheck(SolidWorksSession session)
        {
            var active = session.Application.ActiveDoc as ModelDoc2;
            var documents = new List<object>();
            // GetDocuments may return null or a value that is not object[]. Both fall back to an
            // empty array, so the loop runs zero times and documents stays empty.
            var raw = session.Application.GetDocuments() as object[] ?? new object[0];
            foreach (var item in raw)
            {
                var document = item as ModelDoc2;
                if (document != null)
                {
                    documents.Add(Summary(document));
                }
            }

            return new
            {
                operation = "health-check",
                connected = true,
                revision = session.Application.RevisionNumber(),
                ownsApplication = session.OwnsApplication,
                baselineProcessIds = session.BaselineProcessIds,
                activeDocument = active == null ? null : Summary(active),
                documents
            };
        }

        /// <summary>
        /// Reports interop assembly and process facts without touching any document. The
        /// verifiedOperations block is fixed text, not computed here. A template lookup failure is
        /// captured per type by TryTemplate rather than failing the whole probe.
        /// </summary>
        public static object ProbeCapabilities(SolidWorksSession session)
        {
            return new
            {
                operation = "probe-capabilities",
                status = "ok",
                backend = "csharp-interop",
                mutatesDocuments = false,
                activeDocumentPresent = session.Application.ActiveDoc != null,
                responsive = true,
                processIs64Bit = Environment.Is64BitProcess,
                revision = session.Application.RevisionNumber(),
                interop = new
                {
                    assemblyPath = typeof(SldWorks).Assembly.Location,
                    interopPath = typeof(swDocumentTypes_e).Assembly.Location,
                    interopVersion = typeof(SldWorks).Assembly.GetName().Version.ToString(),
                    interopConstantsVersion = typeof(swDocumentTypes_e).Assembly.GetName().Version.ToString()
                },
                templates = new
                {
                    part = TryTemplate(session, "part"),
                    assembly = TryTemplate(session, "assembly"),
                    drawing = TryTemplate(session, "drawing")
                },
                verifiedOperations = new
                {
                    healthCheck = "verified",
                    probeCapabilities = "verified",
                    createPartDocument = "verified",
                    configurationRead = "verified",
                    customPropertyRead = "verified",
                    dimensionWrite = "verified",
                    configurationSpecificDimensionWrite = "verified",
                    customPropertyWrite = "verified",
                    documentSave = "verified",
                    closeExplicitTaskDocument = "verified",
                    sheetMetalInputConstruction = "requires-sheet-metal-input"
                }
            };
        }

        public static object NewDocument(SolidWorksSession session, Arguments args)
        {
            // The snake_case key wins, and camelCase is only the fallback default. For example,
            // {documentType:"assembly"} yields "assembly", and with neither key the value is
            // "part".
            var type = args.String("doc_type", args.String("documentType", "part"));
            var template = args.String("template_path", args.String("templatePath", null));
            var document = session.NewDocument(type, template);
            return new
            {
                operation = "new-document",
                document = Summary(document)
            };
        }

        public static object OpenDocument(SolidWorksSession session, Arguments args)
        {
            // Key precedence is path, then input_path, then inputPath. A blank result from all
            // three is rejected below.
            var path = args.String("path", args.String("input_path", args.String("inputPath", null)));
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("open-document requires path (input_path is accepted as an alias).");
            }
            var readOnly = args.Boolean("read_only", args.Boolean("readOnly", false));
            // silent defaults to true and read_only/readOnly to false, so an unqualified open
            // suppresses prompts and is writable.
            var silent = args.Boolean("silent", true);
            var document = session.OpenDocument(path, readOnly, silent);
            return new
            {
                operation = "open-document",
                document = Summary(document)
            };
        }

        /// <summary>
        /// Closes exactly one open document, identified by full path (preferred) or by title, and
        /// only after the caller confirms ownership. Zero matches is reported as already closed
        /// rather than as an error. More than one match, a title shared by several open documents,
        /// or the document surviving CloseDoc all throw.
        /// </summary>
        public static object CloseExplicitTaskDocument(SolidWorksSession session, Arguments args)
        {
            if (!args.Boolean("confirm_task_owned", args.Boolean("confirmTaskOwned", false)))
            {
                throw new ArgumentException("close-explicit-task-document requires confirm_task_owned=true.");
            }
            var path = args.String("path", null);
            var title = args.String("title", null);
            // document_type is read as a double and truncated to int. The default -1 disables the
            // type filter, and any value of zero or more must equal ModelDoc2.GetType().
            var documentType = (int)args.Double("document_type", args.Double("documentType", -1));
            if (String.IsNullOrWhiteSpace(path) && String.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("close-explicit-task-document requires an exact path or title.");
            }
            // Normalised once so comparisons use absolute paths with environment variables
            // expanded, e.g. "%TEMP%\a.sldprt" becomes a full path. An empty value means matching
            // falls back to title.
            var expectedPath = String.IsNullOrWhiteSpace(path) ? String.Empty : Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            var raw = session.Application.GetDocuments() as object[] ?? new object[0];
            var matches = new List<ModelDoc2>();
            foreach (var item in raw)
            {
                var document = item as ModelDoc2;
                // Documents of another type are skipped before any path or title is read, so they
                // can never be counted as matches.
                if (document == null || (documentType >= 0 && document.GetType() != documentType)) continue;
                var actualPath = SafePath(document);
                var pathMatches = !String.IsNullOrWhiteSpace(expectedPath)
                    && !String.IsNullOrWhiteSpace(actualPath)
                    && String.Equals(Path.GetFullPath(actualPath), expectedPath, StringComparison.OrdinalIgnoreCase);
                var titleMatches = !String.IsNullOrWhiteSpace(title)
                    && String.Equals(document.GetTitle(), title, StringComparison.OrdinalIgnoreCase);
                // When a path is supplied, the title is ignored, and a document that matches only
                // by title is not added.
                if (pathMatches || (String.IsNullOrWhiteSpace(expectedPath) && titleMatches)) matches.Add(document);
            }
            if (matches.Count == 0)
            {
                return new
                {
                    operation = "close-explicit-task-document",
                    closed = false,
                    alreadyClosed = true,
                    path = expectedPath,
                    title = title ?? String.Empty
                };
            }
            if (matches.Count != 1)
            {
                throw new InvalidOperationException("Explicit task-document identity is ambiguous; matched " + matches.Count + " open documents.");
            }
            // CloseDoc works by title, so even a unique path match must also have a title that is
            // unique across all open documents of any type. Otherwise a different document with
            // the same title could be closed.
            var matchedTitle = matches[0].GetTitle();
            var matchedDocumentType = matches[0].GetType();
            var openTitleMatches = 0;
            foreach (var item in raw)
            {
                var document = item as ModelDoc2;
                if (document != null && String.Equals(document.GetTitle(), matchedTitle, StringComparison.OrdinalIgnoreCase)) openTitleMatches++;
            }
            if (openTitleMatches != 1)
            {
                throw new InvalidOperationException("CloseDoc title is ambiguous for explicit task document: " + matchedTitle + ".");
            }
            session.Application.CloseDoc(matchedTitle);
            // Re-enumerates after closing and applies the same path-or-title rule to confirm the
            // document is really gone.
            var after = session.Application.GetDocuments() as object[] ?? new object[0];
            foreach (var item in after)
            {
                var document = item as ModelDoc2;
                if (document == null) continue;
                var actualPath = SafePath(document);
                var pathMatches = !String.IsNullOrWhiteSpace(expectedPath)
                    && !String.IsNullOrWhiteSpace(actualPath)
                    && String.Equals(Path.GetFullPath(actualPath), expectedPath, StringComparison.OrdinalIgnoreCase);
                if (pathMatches || (String.IsNullOrWhiteSpace(expectedPath)
                    && String.Equals(document.GetTitle(), matchedTitle, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("Explicit task document remained open after CloseDoc: " + matchedTitle + ".");
                }
            }
            return new
            {
                operation = "close-explicit-task-document",
                closed = true,
                alreadyClosed = false,
                path = expectedPath,
                title = matchedTitle,
                documentType = matchedDocumentType
            };
        }

        /// <summary>
        /// With no path the active document is saved in place; otherwise it is saved to that path.
        /// The summary describes the document Save returns, which may be a different instance from
        /// the one passed in.
        /// </summary>
        public static object SaveActive(SolidWorksSession session, Arguments args)
        {
            var document = session.ActiveDocumentRequired();
            var path = args.String("path", null);
            document = Save(session, document, path);
            return new
            {
                operation = "save-document",
                path = document.GetPathName(),
                document = Summary(document)
            };
        }

        /// <summary>
        /// A blank requestedPath saves in place. Otherwise the target is expanded and made
        /// absolute, and its parent directory is created. Native extensions (.sldprt, .sldasm,
        /// .slddrw) save in place when the target equals the current path, or use Save As after
        /// activating the document and clearing selections. Any other extension goes straight to
        /// SaveAs. A false result or a nonzero error code throws, but warnings alone do not.
        /// </summary>
        public static ModelDoc2 Save(SolidWorksSession session, ModelDoc2 document, string requestedPath)
        {
            int errors = 0;
            int warnings = 0;
            bool saved;
            if (String.IsNullOrWhiteSpace(requestedPath))
            {
                saved = document.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
            }
            else
            {
                var target = Path.GetFullPath(Environment.ExpandEnvironmentVariables(requestedPath));
                EnsureParentDirectory(target);
                // The extension is lowercased so ".SLDPRT" and ".sldprt" are treated alike when
                // choosing the native path.
                var extension = Path.GetExtension(target).ToLowerInvariant();
                var isNativeModel = extension == ".sldprt" || extension == ".sldasm" || extension == ".slddrw";
                if (isNativeModel)
                {
                    var currentPath = SafePath(document);
                    if (!String.IsNullOrWhiteSpace(currentPath) && String.Equals(Path.GetFullPath(currentPath), target, StringComparison.OrdinalIgnoreCase))
                    {
                        saved = document.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                    }
                    else
                    {
                        session.ActivateDocument(document);
                        document.ClearSelection2(true);
                        saved = document.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
                    }
                }
                else
                {
                    saved = document.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
                }
            }
            if (!saved || errors != 0)
            {
                throw new InvalidOperationException(String.Format("SolidWorks save failed (errors={0}, warnings={1}).", errors, warnings));
            }
            // After saving to a path, the file must exist and be non-empty. For native formats the
            // returned document is rebound, because the document now representing that file may
            // not be the one passed in.
            if (!String.IsNullOrWhiteSpace(requestedPath))
            {
                var actual = Path.GetFullPath(Environment.ExpandEnvironmentVariables(requestedPath));
                RequireNonEmptyFile(actual, "SolidWorks save");
                var extension = Path.GetExtension(actual).ToLowerInvariant();
                if (extension == ".sldprt" || extension == ".sldasm" || extension == ".slddrw")
                {
                    document = BindNativeDocument(session, document, actual);
                }
            }
            return document;
        }

        /// <summary>
        /// Tries three things in order. First it returns the original if its path already equals
        /// the target. Next it uses the active document if that path matches, moving session
        /// ownership to it. Finally, only for a session-owned original, it closes the document and
        /// reopens the file from disk. An unowned original is never closed here; that case throws
        /// instead.
        /// </summary>
        private static ModelDoc2 BindNativeDocument(SolidWorksSession session, ModelDoc2 original, string path)
        {
            if (PathMatches(original, path)) return original;
            var candidate = session.Application.ActiveDoc as ModelDoc2;
            if (PathMatches(candidate, path))
            {
                session.ReplaceOwnedDocument(original, candidate);
                return candidate;
            }
            if (!session.OwnsDocument(original))
            {
                throw new InvalidOperationException("Native save wrote a file but did not bind the unowned active document to " + path + "; refusing to close or replace a user-owned document.");
            }
            session.CloseOwnedDocument(original);
            var reopened = session.OpenDocument(path, false, true);
            // The reopened document must report the saved path; otherwise this throws, even though
            // the original has already been closed.
            if (!PathMatches(reopened, path))
            {
                throw new InvalidOperationException("Native save recovery reopened a document with an unexpected path: " + SafePath(reopened) + ".");
            }
            return reopened;
        }

        /// <summary>
        /// A null document or an empty path gives false. Otherwise both sides are made absolute and
        /// compared case-insensitively.
        /// </summary>
        private static bool PathMatches(ModelDoc2 document, string expectedPath)
        {
            var actual = SafePath(document);
            return !String.IsNullOrWhiteSpace(actual) && String.Equals(Path.GetFullPath(actual), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a null document, or a COM failure while reading the path, into an empty string.
        /// Callers then treat unsaved or unreachable documents as having no path.
        /// </summary>
        private static string SafePath(ModelDoc2 document)
        {
            if (document == null) return String.Empty;
            try { return document.GetPathName() ?? String.Empty; }
            catch (System.Runtime.InteropServices.COMException) { return String.Empty; }
        }

        /// <summary>
        /// Reads the title, path and type directly, unlike SafePath, so a null document or a COM
        /// error propagates to the caller.
        /// </summary>
        public static object Summary(ModelDoc2 document)
        {
            return new
            {
                title = document.GetTitle(),
                path = document.GetPathName(),
                documentType = document.GetType()
            };
        }

        /// <summary>
        /// A bare file name has no directory part, so nothing is created. Directory.CreateDirectory
        /// also succeeds when the directory already exists.
        /// </summary>
        public static void EnsureParentDirectory(string path)
        {
            var parent = Path.GetDirectoryName(path);
            if (!String.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }
        }

        /// <summary>
        /// A zero-byte file fails just like a missing one. The artifact text prefixes the error
        /// message.
        /// </summary>
        public static void RequireNonEmptyFile(string path, string artifact)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                throw new InvalidOperationException(artifact + " is missing or empty: " + path);
            }
        }

        /// <summary>
        /// Any exception from FindTemplate becomes an "unavailable" entry carrying its message, so
        /// a single missing template does not abort the probe.
        /// </summary>
        private static object TryTemplate(SolidWorksSession session, string type)
        {
            try
            {
                var path = session.FindTemplate(type);
                return new { status = "available", path };
            }
            catch (Exception ex)
            {
                return new { status = "unavailable", path = String.Empty, message = ex.Message };
            }
        }
    }
}
