/*
 * Connects to a SolidWorks application over COM and keeps a list of the documents this session
 * created, opened or imported, so that it can later close them by title and confirm that they are
 * gone. Connect attaches to a running instance or starts a new one. It compares SLDWORKS process
 * ids before and after to decide whether the session started the application. NewDocument,
 * OpenDocument and ImportMeshReference register their results through Track, and
 * CloseOwnedDocument, CloseOwnedDocumentsNow and Dispose close those documents and drop them from
 * the list. Inside the list, documents are matched by reference; against the application's open
 * documents, they are matched by full path, or by title when they have no path.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    /// <summary>
    /// Dispose closes tracked documents only when closeOwnedDocuments was passed as true; nothing
    /// in this class quits the application.
    /// </summary>
    internal sealed class SolidWorksSession : IDisposable
    {
        private readonly SldWorks application;
        /// <summary>
        /// Tracked documents in the order they were added, compared by reference; Track keeps
        /// duplicates out, and the list position is the tiebreak for close order.
        /// </summary>
        private readonly List<ModelDoc2> ownedDocuments = new List<ModelDoc2>();
        private readonly bool closeOwnedDocuments;
        /// <summary>
        /// SLDWORKS process ids recorded before Connect attached to or started the application;
        /// this class only exposes them.
        /// </summary>
        private readonly int[] baselineProcessIds;
        /// <summary>
        /// True only when exactly one new SLDWORKS process appeared during Connect.
        /// </summary>
        private readonly bool ownsApplication;
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposed;

        private SolidWorksSession(SldWorks application, bool closeOwnedDocuments, int[] baselineProcessIds, bool ownsApplication)
        {
            this.application = application;
            this.closeOwnedDocuments = closeOwnedDocuments;
            this.baselineProcessIds = baselineProcessIds;
            this.ownsApplication = ownsApplication;
        }

        public SldWorks Application { get { return application; } }
        public bool OwnsApplication { get { return ownsApplication; } }
        public int[] BaselineProcessIds { get { return baselineProcessIds; } }

        /// <summary>
        /// Matches by reference identity, so a different object that refers to the same document is
        /// not counted as owned.
        /// </summary>
        public bool OwnsDocument(ModelDoc2 document)
        {
            return document != null && ownedDocuments.Any(item => object.ReferenceEquals(item, document));
        }

        /// <summary>
        /// Keeps the list position, so the index tiebreak in CloseOwnedDocumentsNow is unchanged;
        /// does nothing when original is not tracked.
        /// </summary>
        public void ReplaceOwnedDocument(ModelDoc2 original, ModelDoc2 replacement)
        {
            if (original == null) throw new ArgumentNullException("original");
            if (replacement == null) throw new ArgumentNullException("replacement");
            int index = ownedDocuments.FindIndex(item => object.ReferenceEquals(item, original));
            if (index < 0) return;
            ownedDocuments[index] = replacement;
        }

        /// <summary>
        /// Activates by title, then checks that the document that became active has the same full
        /// path, compared case-insensitively. For an unsaved document with an empty path, the title
        /// match alone is accepted.
        /// </summary>
        public void ActivateDocument(ModelDoc2 document)
        {
            if (document == null) throw new ArgumentNullException("document");
            int errors = 0;
            ModelDoc2 active = application.IActivateDoc3(document.GetTitle(), false, ref errors);
            if (active == null || errors != 0)
            {
                throw new InvalidOperationException("Could not activate document " + document.GetTitle() + "; error=" + errors + ".");
            }
            string expectedPath = document.GetPathName();
            string activePath = active.GetPathName();
            if (!string.IsNullOrWhiteSpace(expectedPath) &&
                !string.Equals(
                    Path.GetFullPath(expectedPath),
                    Path.GetFullPath(activePath),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Activated document path does not match the requested document.");
            }
        }

        public void CloseOwnedDocument(ModelDoc2 document)
        {
            // Untracked documents are ignored, so this never closes something the session did not
            // register.
            if (!OwnsDocument(document)) return;
            // A tracked document that is already closed elsewhere is only dropped from the list.
            if (IsDocumentOpen(document))
            {
                CloseAndVerify(document);
            }
            RemoveOwnedReference(document);
        }

        /// <summary>
        /// The ProgID comes from the argument, then from the SOLIDWORKS_PROGID environment
        /// variable, then from the default "SldWorks.Application".
        /// </summary>
        public static SolidWorksSession Connect(bool visible, bool closeOwnedDocuments, string progId = null)
        {
            string selectedProgId = string.IsNullOrWhiteSpace(progId)
                ? Environment.GetEnvironmentVariable("SOLIDWORKS_PROGID")
                : progId;
            if (string.IsNullOrWhiteSpace(selectedProgId))
            {
                selectedProgId = "SldWorks.Application";
            }

            // Taken before attaching, so that a process started by CreateInstance shows up in the
            // difference computed below.
            int[] before = GetProcessIds();
            SldWorks application = null;
            try
            {
                // When no running instance is registered, a COMException is thrown and the code
                // falls through to creating one.
                application = (SldWorks)Marshal.GetActiveObject(selectedProgId);
            }
            catch (COMException)
            {
                application = null;
            }
            catch (NotImplementedException)
            {
                // Mono has no COM, so no instance can be found or started: the in-process
                // stand-in of stubs/ takes the place of a running one.
                application = new SldWorks();
            }

            if (application == null)
            {
                Type type = Type.GetTypeFromProgID(selectedProgId);
                if (type == null)
                {
                    throw new InvalidOperationException("SolidWorks COM registration was not found for " + selectedProgId + ".");
                }
                application = (SldWorks)Activator.CreateInstance(type);
                // The second process snapshot is taken only after this 1.5 second pause.
                Thread.Sleep(1500);
            }

            int[] after = GetProcessIds();
            // Example: before {100}, after {100, 240}, giving one new id, so the session owns the
            // application. Attaching to a running instance gives no new id, and two new ids also
            // give false.
            bool ownsApplication = after.Except(before).Count() == 1;
            // An attached instance is always made visible; only an instance that this session
            // started can stay hidden when visible is false.
            if (visible || !ownsApplication)
            {
                application.Visible = true;
            }

            return new SolidWorksSession(application, closeOwnedDocuments, before, ownsApplication);
        }

        public ModelDoc2 ActiveDocumentRequired()
        {
            // Returns whatever document is active, owned or not, and does not track it.
            ModelDoc2 document = application.ActiveDoc as ModelDoc2;
            if (document == null)
            {
                throw new InvalidOperationException("No active SolidWorks document. Add new-document or open-document first.");
            }
            return document;
        }

        public ModelDoc2 NewDocument(string documentType, string templatePath)
        {
            // An explicit template path has environment variables expanded and is made absolute;
            // otherwise the configured or installed template for the type is searched for.
            string template = string.IsNullOrWhiteSpace(templatePath)
                ? FindTemplate(documentType)
                : Path.GetFullPath(Environment.ExpandEnvironmentVariables(templatePath));
            if (!File.Exists(template))
            {
                throw new FileNotFoundException("SolidWorks template was not found.", template);
            }

            // The paper size and the zero width and height are passed for every document type; the
            // result is tracked so that it can be closed later.
            ModelDoc2 model = application.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as ModelDoc2;
            if (model == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create a document.");
            }
            Track(model);
            return model;
        }

        public ModelDoc2 OpenDocument(string inputPath, bool readOnly, bool silent)
        {
            string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(inputPath));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("SolidWorks input document was not found.", path);
            }

            // A document that is already open is returned without being tracked, so this session
            // will not close it unless it was tracked earlier.
            ModelDoc2 existing = application.IGetOpenDocumentByName2(path);
            if (existing != null)
            {
                return existing;
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            int errors = 0;
            ModelDoc2 model;
            // STEP and IGES files go through the import path: title collisions are cleared first,
            // then LoadFile4 runs with the application's import data for that file.
            if (extension == ".step" || extension == ".stp" || extension == ".igs" || extension == ".iges")
            {
                PrepareNeutralImport(path);
                object importData = application.GetImportFileData(path);
                if (importData == null)
                {
                    throw new InvalidOperationException("SolidWorks returned no import data for: " + path);
                }
                model = application.LoadFile4(path, "r", importData, ref errors);
            }
            else
            {
                int warnings = 0;
                int options = 0;
                // Both flags can combine; with neither set the options value stays 0.
                if (silent) options |= (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
                if (readOnly) options |= (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;
                model = application.OpenDoc6(path, DocumentTypeFromExtension(extension), options, string.Empty, ref errors, ref warnings);
                // Warnings cause a failure here only when no model came back; with a model,
                // warnings are ignored, but nonzero errors still fail below.
                if (warnings != 0 && model == null)
                {
                    throw new InvalidOperationException("OpenDoc6 warnings=" + warnings + " for " + path);
                }
            }

            if (model == null || errors != 0)
            {
                throw new InvalidOperationException("SolidWorks could not open " + path + "; errors=" + errors + ".");
            }
            Track(model);
            return model;
        }

        /// <summary>
        /// Checks every open document whose title without its extension equals the input file name
        /// without its extension, ignoring case. For example, importing bracket.step while
        /// "Bracket.SLDPRT" is open is a collision. Each collision must be owned,
        /// closeOwnedDocuments must be true, and the exact title must appear once; only then is the
        /// document closed, otherwise the method throws.
        /// </summary>
        private void PrepareNeutralImport(string path)
        {
            string inputStem = Path.GetFileNameWithoutExtension(path);
            object[] openDocuments = application.GetDocuments() as object[] ?? new object[0];
            var collisions = openDocuments
                .Select(value => value as ModelDoc2)
                .Where(value => value != null &&
                    string.Equals(
                        Path.GetFileNameWithoutExtension(value.GetTitle()),
                        inputStem,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (collisions.Count == 0) return;

            foreach (ModelDoc2 collision in collisions)
            {
                ModelDoc2 owned = FindOwnedEquivalent(collision);
                if (owned == null)
                {
                    throw new InvalidOperationException(
                        "Neutral import would collide with an unowned open document title: " +
                        collision.GetTitle() +
                        ". Close or rename it explicitly first.");
                }
                if (!closeOwnedDocuments)
                {
                    throw new InvalidOperationException(
                        "Neutral import would reuse the title of an owned open document: " +
                        collision.GetTitle() +
                        ". Close that document first or run verification with closeOwnedDocuments=true.");
                }

                // CloseAndVerify closes by title, so the title must name exactly one open
                // document; two open documents titled "Part1" cause a refusal. The count uses the
                // snapshot taken before the loop.
                int titleMatches = openDocuments
                    .Select(value => value as ModelDoc2)
                    .Count(value => value != null &&
                        string.Equals(value.GetTitle(), collision.GetTitle(), StringComparison.OrdinalIgnoreCase));
                if (titleMatches != 1)
                {
                    throw new InvalidOperationException(
                        "Neutral import title collision is ambiguous for " +
                        collision.GetTitle() +
                        "; refusing an unsafe CloseDoc call.");
                }
                CloseOwnedDocument(owned);
            }
        }

        /// <summary>
        /// Looks for a reference match first, then for the same full path ignoring case. Unsaved
        /// documents with an empty path match only by reference. A tracked document whose path can
        /// no longer be read through COM is skipped.
        /// </summary>
        private ModelDoc2 FindOwnedEquivalent(ModelDoc2 document)
        {
            string path = document.GetPathName();
            foreach (ModelDoc2 owned in ownedDocuments)
            {
                if (object.ReferenceEquals(owned, document)) return owned;
                try
                {
                    string ownedPath = owned.GetPathName();
                    if (!string.IsNullOrWhiteSpace(path) &&
                        !string.IsNullOrWhiteSpace(ownedPath) &&
                        string.Equals(
                            Path.GetFullPath(path),
                            Path.GetFullPath(ownedPath),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return owned;
                    }
                }
                catch (COMException)
                {
                }
            }
            return null;
        }

        public ModelDoc2 ImportMeshReference(string inputPath)
        {
            string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(inputPath));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Mesh reference file was not found.", path);
            }
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Only OBJ and STL are accepted, compared after lowercasing the extension.
            if (extension != ".obj" && extension != ".stl")
            {
                throw new ArgumentException("Mesh reference input must be OBJ or STL.");
            }

            int errors = 0;
            // DispatchWrapper(null) passes a null COM dispatch pointer as the import data. Unlike
            // OpenDocument, this method does not look for an already-open copy or for title
            // collisions.
            ModelDoc2 model = application.LoadFile4(path, "r", new DispatchWrapper(null), ref errors);
            if (model == null || errors != 0)
            {
                throw new InvalidOperationException("LoadFile4 could not import " + path + "; errors=" + errors + ".");
            }
            Track(model);
            return model;
        }

        public string FindTemplate(string documentType)
        {
            int preference;
            string pattern;
            // Null, and any type other than assembly or drawing, is treated as a part.
            string normalized = (documentType ?? "part").Trim().ToLowerInvariant();
            if (normalized == "assembly")
            {
                preference = (int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly;
                pattern = "*.asmdot";
            }
            else if (normalized == "drawing")
            {
                preference = (int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing;
                pattern = "*.drwdot";
            }
            else
            {
                preference = (int)swUserPreferenceStringValue_e.swDefaultTemplatePart;
                pattern = "*.prtdot";
            }

            // The preference may hold several entries separated by ';'. Each entry can be a
            // template file, returned directly, or a folder, searched without recursion for the
            // first file matching the pattern.
            string configured = application.GetUserPreferenceStringValue(preference);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                foreach (string raw in configured.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Entries may carry surrounding spaces and quotes, and both are stripped.
                    string candidate = raw.Trim().Trim('"');
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                    if (Directory.Exists(candidate))
                    {
                        string found = Directory.GetFiles(candidate, pattern).FirstOrDefault();
                        if (found != null) return Path.GetFullPath(found);
                    }
                }
            }

            // Fallback: a recursive search under the common application data SOLIDWORKS folder.
            // The first file returned wins, and Directory.GetFiles does not promise any sort
            // order.
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string root = Path.Combine(commonData, "SOLIDWORKS");
            if (Directory.Exists(root))
            {
                string found = Directory.GetFiles(root, pattern, SearchOption.AllDirectories).FirstOrDefault();
                if (found != null) return Path.GetFullPath(found);
            }
            throw new FileNotFoundException("No SolidWorks " + normalized + " template was found.");
        }

        public void CloseOwnedDocumentsNow()
        {
            var errors = new List<Exception>();
            // Sorts drawings (0), then assemblies (1), then other documents (2), then documents
            // whose type can't be read (3), with the most recently tracked first within each
            // group. Example: tracked [part A, assembly, drawing, part B] closes as drawing,
            // assembly, part B, part A.
            var ordered = ownedDocuments
                .Select((document, index) => new { Document = document, Index = index, Priority = ClosePriority(document) })
                .OrderBy(item => item.Priority)
                .ThenByDescending(item => item.Index)
                .Select(item => item.Document)
                .ToList();
            // ordered is a separate list, so removing entries from ownedDocuments inside the loop
            // does not disturb the iteration.
            foreach (ModelDoc2 document in ordered)
            {
                try
                {
                    if (IsDocumentOpen(document)) CloseAndVerify(document);
                    RemoveOwnedReference(document);
                }
                catch (Exception exc)
                {
                    // A failure does not stop the remaining closes; the failing document stays
                    // tracked, and all failures are thrown together at the end.
                    errors.Add(exc);
                }
            }
            if (errors.Count > 0)
            {
                throw new AggregateException("One or more task-owned documents could not be closed.", errors);
            }
        }

        private static int ClosePriority(ModelDoc2 document)
        {
            try
            {
                // This is ModelDoc2's own GetType, which returns the document type as an int, not
                // object.GetType.
                switch (document.GetType())
                {
                    case (int)swDocumentTypes_e.swDocDRAWING: return 0;
                    case (int)swDocumentTypes_e.swDocASSEMBLY: return 1;
                    default: return 2;
                }
            }
            catch (COMException)
            {
                return 3;
            }
        }

        /// <summary>
        /// Returns false when the document's title or path can no longer be read. Otherwise, a
        /// saved document is found by full path and an unsaved one, with an empty path, by title.
        /// </summary>
        private bool IsDocumentOpen(ModelDoc2 document)
        {
            string title;
            string path;
            try
            {
                title = document.GetTitle();
                path = document.GetPathName();
            }
            catch (COMException)
            {
                return false;
            }

            object[] documents = application.GetDocuments() as object[] ?? new object[0];
            foreach (object value in documents)
            {
                ModelDoc2 current = value as ModelDoc2;
                if (current == null) continue;
                string currentTitle = current.GetTitle();
                string currentPath = current.GetPathName();
                bool samePath = !string.IsNullOrWhiteSpace(path) &&
                    !string.IsNullOrWhiteSpace(currentPath) &&
                    string.Equals(
                        Path.GetFullPath(path),
                        Path.GetFullPath(currentPath),
                        StringComparison.OrdinalIgnoreCase);
                bool sameNewTitle = string.IsNullOrWhiteSpace(path) &&
                    string.Equals(title, currentTitle, StringComparison.OrdinalIgnoreCase);
                if (samePath || sameNewTitle)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            if (disposed) return;
            // Set before closing, so a close that throws is not retried by a second Dispose; the
            // exception still reaches the caller.
            disposed = true;
            if (closeOwnedDocuments)
            {
                CloseOwnedDocumentsNow();
            }
        }

        /// <summary>
        /// Reference check keeps a document from being listed twice when it is returned again.
        /// </summary>
        private void Track(ModelDoc2 document)
        {
            if (!ownedDocuments.Any(item => object.ReferenceEquals(item, document)))
            {
                ownedDocuments.Add(document);
            }
        }

        private void RemoveOwnedReference(ModelDoc2 document)
        {
            int index = ownedDocuments.FindIndex(item => object.ReferenceEquals(item, document));
            if (index >= 0) ownedDocuments.RemoveAt(index);
        }

        /// <summary>
        /// Closes by title and then polls the open documents up to 20 times, 100 ms apart (about 2
        /// seconds). A saved document counts as gone when no open document has its full path; an
        /// unsaved one when no open document has its title. If it is still found after the last
        /// poll, the method throws.
        /// </summary>
        private void CloseAndVerify(ModelDoc2 document)
        {
            string title = document.GetTitle();
            string path = document.GetPathName();
            // CloseDoc needs a title, so a document without one is refused before any close is
            // attempted.
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new InvalidOperationException("A task-owned document has no closeable title.");
            }
            application.CloseDoc(title);
            for (int attempt = 0; attempt < 20; attempt++)
            {
                object[] documents = application.GetDocuments() as object[] ?? new object[0];
                bool stillOpen = false;
                foreach (object item in documents)
                {
                    ModelDoc2 current = item as ModelDoc2;
                    if (current == null) continue;
                    string currentPath = current.GetPathName();
                    string currentTitle = current.GetTitle();
                    bool samePath = !string.IsNullOrWhiteSpace(path) &&
                        !string.IsNullOrWhiteSpace(currentPath) &&
                        string.Equals(
                            Path.GetFullPath(path),
                            Path.GetFullPath(currentPath),
                            StringComparison.OrdinalIgnoreCase);
                    bool sameNewTitle = string.IsNullOrWhiteSpace(path) &&
                        string.Equals(currentTitle, title, StringComparison.OrdinalIgnoreCase);
                    if (samePath || sameNewTitle)
                    {
                        stillOpen = true;
                        break;
                    }
                }
                // Checked before sleeping, so a close that is already finished returns without
                // waiting.
                if (!stillOpen) return;
                Thread.Sleep(100);
            }
            throw new InvalidOperationException(
                "CloseDoc postcondition failed after 2 seconds for title=" +
                title + ", path=" + path + ".");
        }

        /// <summary>
        /// Expects a lowercased extension, which the caller supplies; anything other than .sldasm
        /// or .slddrw, including unknown extensions, is opened as a part.
        /// </summary>
        private static int DocumentTypeFromExtension(string extension)
        {
            if (extension == ".sldasm") return (int)swDocumentTypes_e.swDocASSEMBLY;
            if (extension == ".slddrw") return (int)swDocumentTypes_e.swDocDRAWING;
            return (int)swDocumentTypes_e.swDocPART;
        }

        private static int[] GetProcessIds()
        {
            // Matched by process name only; Connect compares two of these snapshots.
            return Process.GetProcessesByName("SLDWORKS").Select(process => process.Id).ToArray();
        }
    }
}
