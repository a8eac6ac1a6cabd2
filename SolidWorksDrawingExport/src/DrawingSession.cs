/*
 * Drives SolidWorks over COM to create, edit or export drawings, with each session serialized
 * across processes by a named mutex. Connect waits for the mutex, attaches to a running instance
 * or starts one, and records whether this process started it. Run validates a job and sends it to
 * the create, edit or export path. Each path opens or reuses documents, applies edits, rebuilds,
 * gathers metrics, saves, and writes PDF, DXF and BMP output into a DrawingResult. Documents
 * opened here are closed and checked in finally blocks. Dispose must follow Connect, since it
 * releases the mutex that blocks other sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksDrawingExport
{
    /// <summary>
    /// One session holds the cross-process mutex for its whole lifetime. Create it only through
    /// Connect, run any number of jobs, then dispose it.
    /// </summary>
    public sealed class DrawingSession : IDisposable
    {
        /// <summary>
        /// COM handle to the SolidWorks instance that every document operation in this session goes
        /// through.
        /// </summary>
        private readonly SldWorks application;
        /// <summary>
        /// True only when Connect saw exactly one new SLDWORKS process appear. Dispose never quits
        /// an instance that was already running.
        /// </summary>
        private readonly bool ownsApplication;
        /// <summary>
        /// When true, drawings produced by a job are closed after export. When false, they stay
        /// open and are prepared for the user.
        /// </summary>
        private readonly bool closeOwnedDocuments;
        /// <summary>
        /// Dispose quits the instance only when this flag and ownsApplication are both true.
        /// </summary>
        private readonly bool quitOwnedApplicationOnDispose;
        /// <summary>
        /// Named mutex that Connect acquired before building the session. The session owns it and
        /// disposes it.
        /// </summary>
        private readonly Mutex mutex;
        /// <summary>
        /// Starts true because Connect constructs a session only after acquiring the mutex. Dispose
        /// clears it, so a second Dispose does not release the mutex again.
        /// </summary>
        private bool mutexAcquired;
        /// <summary>
        /// Private so that every session is built by Connect with an already acquired mutex.
        /// </summary>
        private DrawingSession(SldWorks application, bool ownsApplication, Mutex mutex, bool closeOwnedDocuments, bool quitOwnedApplicationOnDispose)
        {
            this.application = application;
            this.ownsApplication = ownsApplication;
            this.mutex = mutex;
            this.closeOwnedDocuments = closeOwnedDocuments;
            this.quitOwnedApplicationOnDispose = quitOwnedApplicationOnDispose;
            mutexAcquired = true;
        }
        /// <summary>
        /// Returns a session or throws. On any failure after the mutex is acquired, the mutex is
        /// released and disposed before rethrowing. progId falls back first to the
        /// SOLIDWORKS_PROGID environment variable, then to SldWorks.Application.
        /// </summary>
        public static DrawingSession Connect(bool visible, int mutexTimeoutSeconds = 120, string progId = null, bool closeOwnedDocuments = false, bool quitOwnedApplicationOnDispose = false)
        {
            // The mutex is named, so every process using this name waits on the same gate, one
            // session at a time.
            var gate = new Mutex(false, "tellezo.SolidWorks.Skill.SerialGate");
            bool acquired;
            // An abandoned mutex still passes ownership to the waiting thread, so that case counts
            // as acquired rather than as a timeout.
            try { acquired = gate.WaitOne(TimeSpan.FromSeconds(mutexTimeoutSeconds)); }
            catch (AbandonedMutexException) { acquired = true; }
            // On timeout the mutex was never owned, so it is only disposed, not released.
            if (!acquired) { gate.Dispose(); throw new TimeoutException("Timed out waiting for the SolidWorks automation mutex."); }
            SldWorks app = null; bool owns = false;
            try
            {
                // Blank or whitespace-only progId values are treated as absent.
                string effective = string.IsNullOrWhiteSpace(progId) ? Environment.GetEnvironmentVariable("SOLIDWORKS_PROGID") : progId;
                if (string.IsNullOrWhiteSpace(effective)) effective = "SldWorks.Application";
                // Snapshot of SLDWORKS process ids, taken before attaching or starting, so that
                // ownership can be decided afterwards.
                int[] before = GetProcessIds();
                // A COMException here means no running instance is registered, and app stays null
                // so the next block starts one.
                try { app = (SldWorks)Marshal.GetActiveObject(effective); }
                catch (COMException) { }
                // Mono has no COM, so no instance can be found or started: the in-process
                // stand-in of stubs/ takes the place of a running one.
                catch (NotImplementedException) { app = new SldWorks(); }
                // Reached only when no running instance was found. A ProgID that is not registered
                // fails with a clear message instead of a null type.
                if (app == null)
                {
                    var type = Type.GetTypeFromProgID(effective);
                    if (type == null) throw new InvalidOperationException("SolidWorks COM registration was not found for " + effective + ".");
                    app = (SldWorks)Activator.CreateInstance(type);
                    // Pauses 1.5 seconds after starting the instance, before the second process
                    // snapshot is taken.
                    Thread.Sleep(1500);
                }
                int[] after = GetProcessIds();
                // Exactly one new process id means this call started SolidWorks. Example: before
                // {100}, after {100, 204} gives owns = true. Attaching to a running instance adds
                // no id, so owns = false.
                owns = after.Except(before).Count() == 1;
                // An instance that was already running is always made visible. Only an instance
                // this call started can stay hidden, and only when visible is false.
                if (visible || !owns) app.Visible = true; else app.Visible = false;
                return new DrawingSession(app, owns, gate, closeOwnedDocuments, quitOwnedApplicationOnDispose);
            }
            catch
            {
                // owns is assigned only after both snapshots are taken. A failure before that
                // point leaves any instance running.
                if (owns && app != null) app.ExitApp();
                gate.ReleaseMutex(); gate.Dispose(); throw;
            }
        }
        /// <summary>
        /// Validation runs before dispatch. Any operation other than create or edit, compared
        /// case-insensitively, is treated as an export.
        /// </summary>
        public DrawingResult Run(JobConfig job)
        {
            if (job == null) throw new ArgumentNullException("job");
            job.Validate();
            if (string.Equals(job.operation, "create", StringComparison.OrdinalIgnoreCase)) return CreateDrawing(job);
            if (string.Equals(job.operation, "edit", StringComparison.OrdinalIgnoreCase)) return EditDrawing(job);
            return ExportDrawing(job);
        }
        /// <summary>
        /// The finally block releases the mutex even when ExitApp throws, so another process can
        /// still connect.
        /// </summary>
        public void Dispose()
        {
            try { if (quitOwnedApplicationOnDispose && ownsApplication) application.ExitApp(); }
            finally { if (mutexAcquired) { mutex.ReleaseMutex(); mutexAcquired = false; } mutex.Dispose(); }
        }
        /// <summary>
        /// Builds a new drawing from modelPath with standard three views, applies edits, and
        /// requires at least three model views before saving. The source model is reused when it is
        /// already open. It is closed afterwards only if this method opened it.
        /// </summary>
        private DrawingResult CreateDrawing(JobConfig job)
        {
            var source = application.IGetOpenDocumentByName2(job.modelPath);
            // Remembered so the finally block closes the source only when this method opened it.
            bool sourceOpened = source == null;
            // The file extension picks the document type. .sldasm, in any case, opens as an
            // assembly, and anything else opens as a part.
            int err = 0, warn = 0; if (source == null) { int type = string.Equals(Path.GetExtension(job.modelPath), ".sldasm", StringComparison.OrdinalIgnoreCase) ? (int)swDocumentTypes_e.swDocASSEMBLY : (int)swDocumentTypes_e.swDocPART; source = application.OpenDoc6(job.modelPath, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref err, ref warn); }
            // A nonzero error code fails the call even when a document was returned.
            if (source == null || err != 0) throw new InvalidOperationException(string.Format("SolidWorks could not open the source model (errors={0}, warnings={1}).", err, warn));
            ModelDoc2 drawingDocument = null; bool preserveDrawing = false;
            try
            {
                // drawingTemplate gives the template path. The remaining arguments are fixed
                // values passed straight to SolidWorks.
                drawingDocument = application.INewDocument2(job.drawingTemplate, 12, 0, 0);
                if (drawingDocument == null) throw new InvalidOperationException("SolidWorks could not create a drawing document.");
                // Activated before the views are created so that the calls act on the new drawing.
                Activate(drawingDocument);
                var drawing = (DrawingDoc)drawingDocument;
                // Only the exact value first-angle, compared case-insensitively, selects
                // first-angle projection. Every other value uses third-angle.
                bool created = string.Equals(job.projection, "first-angle", StringComparison.OrdinalIgnoreCase)
                    ? drawing.Create1stAngleViews2(job.modelPath)
                    : drawing.Create3rdAngleViews2(job.modelPath);
                if (!created) throw new InvalidOperationException("SolidWorks could not create the standard drawing views.");
                // Activated again after view creation so that edits act on the drawing.
                Activate(drawingDocument);
                drawingDocument.ClearSelection2(true);
                // The open source document is passed in so that model-view edits can resolve view
                // names against it.
                var editMetrics = ApplyEdits(job, drawingDocument, drawing, job.modelPath, source);
                Rebuild(drawingDocument, drawing);
                var metrics = GetMetrics(drawing);
                // Metrics are collected after the rebuild, so the count reflects the edits too.
                // Views whose Type is 1 are not counted.
                if (metrics.ModelViewCount < 3)
                    throw new InvalidOperationException("A created drawing must contain at least three model views; actual count=" + metrics.ModelViewCount + ".");
                // The drawing is saved before export. Save warnings are reported as
                // nativeWarnings.
                int saveWarnings; SaveAs(drawingDocument, job.drawingPath, null, out saveWarnings);
                var result = ExportArtifacts(job, drawingDocument, drawing, metrics, saveWarnings, job.modelPath, editMetrics);
                if (!closeOwnedDocuments) PrepareForUser(drawingDocument);
                // Set only after every step succeeded. Any exception leaves it false, so the
                // finally block closes the partial drawing.
                preserveDrawing = true;
                return result;
            }
            finally
            {
                // The new drawing is closed when the job asks for it or when the job failed. A
                // successful drawing is otherwise left open for the user.
                if (drawingDocument != null && (closeOwnedDocuments || !preserveDrawing)) CloseAndVerify(drawingDocument);
                if (sourceOpened) CloseAndVerify(source);
            }
        }
        /// <summary>
        /// Opens or reuses the drawing at drawingPath, applies edits, saves it back to the same
        /// path, and exports. A drawing that was already open is never closed here.
        /// </summary>
        private DrawingResult EditDrawing(JobConfig job)
        {
            var existing = application.IGetOpenDocumentByName2(job.drawingPath); bool opened = existing == null;
            ModelDoc2 drawingDocument; int err = 0, warn = 0; drawingDocument = existing ?? application.OpenDoc6(job.drawingPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref err, ref warn);
            if (drawingDocument == null || err != 0) throw new InvalidOperationException(string.Format("SolidWorks could not open the drawing for editing (errors={0}, warnings={1}).", err, warn));
            ModelDoc2 referenced = null; bool referencedOpened = false;
            bool preserveDrawing = false;
            try
            {
                Activate(drawingDocument);
                var drawing = (DrawingDoc)drawingDocument;
                // The first model path referenced by any view is used both as the reported
                // modelPath and as the source for model-view edits.
                string referencedPath = GetFirstReferencedModel(drawing);
                referenced = string.IsNullOrWhiteSpace(referencedPath) ? null : application.IGetOpenDocumentByName2(referencedPath);
                // The referenced model is opened only when it is not already open, when some edit
                // is a model-view, and when the file exists. Other edits run without it.
                if (referenced == null && RequiresReferencedModel(job.edits) && !string.IsNullOrWhiteSpace(referencedPath) && File.Exists(referencedPath))
                {
                    int referencedError = 0, referencedWarnings = 0;
                    int type = string.Equals(Path.GetExtension(referencedPath), ".sldasm", StringComparison.OrdinalIgnoreCase) ? (int)swDocumentTypes_e.swDocASSEMBLY : (int)swDocumentTypes_e.swDocPART;
                    referenced = application.OpenDoc6(referencedPath, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref referencedError, ref referencedWarnings);
                    if (referenced == null || referencedError != 0)
                        throw new InvalidOperationException(string.Format("SolidWorks could not open the referenced model for drawing edits (errors={0}, warnings={1}).", referencedError, referencedWarnings));
                    referencedOpened = true;
                    // Opening the model can change the active document, so the drawing is
                    // activated again before the edits run.
                    Activate(drawingDocument);
                }
                var editMetrics = ApplyEdits(job, drawingDocument, drawing, referencedPath, referenced);
                Rebuild(drawingDocument, drawing);
                var metrics = GetMetrics(drawing);
                // Saving to drawingPath overwrites the opened file with the edited drawing.
                int warnings; SaveAs(drawingDocument, job.drawingPath, null, out warnings);
                var result = ExportArtifacts(job, drawingDocument, drawing, metrics, warnings, referencedPath, editMetrics);
                if (!closeOwnedDocuments) PrepareForUser(drawingDocument);
                preserveDrawing = true;
                return result;
            }
            finally
            {
                // Only a drawing this method opened can be closed. It is closed when the job asks
                // for it or when the job failed.
                if (opened && (closeOwnedDocuments || !preserveDrawing)) CloseAndVerify(drawingDocument);
                // The referenced model is closed only if this method opened it.
                if (referencedOpened) CloseAndVerify(referenced);
            }
        }
        /// <summary>
        /// Exports an existing drawing without editing it. The save step is skipped, so
        /// nativeWarnings is reported as 0 and every edit count is zero.
        /// </summary>
        private DrawingResult ExportDrawing(JobConfig job)
        {
            var existing = application.IGetOpenDocumentByName2(job.drawingPath); bool opened = existing == null;
            int err = 0, warn = 0; ModelDoc2 document = existing ?? application.OpenDoc6(job.drawingPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref err, ref warn);
            if (document == null || err != 0) throw new InvalidOperationException(string.Format("SolidWorks could not open the drawing (errors={0}, warnings={1}).", err, warn));
            bool preserveDrawing = false;
            try
            {
                Activate(document);
                var drawing = (DrawingDoc)document;
                // Rebuilt before metrics are gathered so that the counts and outlines match the
                // current geometry.
                Rebuild(document, drawing);
                var metrics = GetMetrics(drawing);
                // A drawing with only views whose Type is 1 has nothing to export and is rejected.
                if (metrics.ModelViewCount < 1)
                {
                    throw new InvalidOperationException("The drawing has no model views to export.");
                }
                var result = ExportArtifacts(job, document, drawing, metrics, 0, GetFirstReferencedModel(drawing), new DrawingEditMetrics());
                if (!closeOwnedDocuments) PrepareForUser(document);
                preserveDrawing = true;
                return result;
            }
            finally { if (opened && (closeOwnedDocuments || !preserveDrawing)) CloseAndVerify(document); }
        }
        /// <summary>
        /// Writes the optional PDF and DXF files and the BMP previews, then gathers every count
        /// into the result. A blank output path skips that format.
        /// </summary>
        private DrawingResult ExportArtifacts(JobConfig job, ModelDoc2 document, DrawingDoc drawing, DrawingMetrics metrics, int nativeWarnings, string modelPath, DrawingEditMetrics editMetrics)
        {
            int pdfWarnings = 0, dxfWarnings = 0;
            if (!string.IsNullOrWhiteSpace(job.pdfPath))
            {
                // The export data object carries the PDF options into SaveAs. The numeric
                // arguments are fixed values passed to SolidWorks.
                var data = (IExportPdfData)application.GetExportFileData(1);
                if (data == null) throw new InvalidOperationException("SolidWorks did not provide PDF export data.");
                data.ViewPdfAfterSaving = false;
                // Every sheet name from the metrics is passed, so the PDF covers all sheets.
                if (!data.SetSheets(3, metrics.SheetNames))
                    throw new InvalidOperationException("SolidWorks rejected the explicit PDF sheet selection.");
                SaveAs(document, job.pdfPath, data, out pdfWarnings);
            }
            if (!string.IsNullOrWhiteSpace(job.dxfPath))
            {
                // DXF output is refused for multi-sheet drawings. The single sheet is activated
                // first so the export acts on it.
                if (metrics.SheetNames.Length != 1) throw new InvalidOperationException("Deterministic DXF export supports exactly one drawing sheet.");
                if (!drawing.ActivateSheet(metrics.SheetNames[0])) throw new InvalidOperationException("SolidWorks could not activate the sheet for DXF export.");
                SaveAs(document, job.dxfPath, null, out dxfWarnings);
            }
            var previews = SavePreviews(document, drawing, metrics.SheetNames, job.previewBasePath);
            // Null output paths and a null modelPath are reported as empty strings. Operation
            // names are lowercased.
            return new DrawingResult
            {
                status = "ok", operation = job.operation.ToLowerInvariant(), modelPath = modelPath ?? string.Empty,
                drawing = job.drawingPath, pdf = job.pdfPath ?? string.Empty, dxf = job.dxfPath ?? string.Empty,
                previews = previews, sheetNames = metrics.SheetNames, sheetCount = metrics.SheetNames.Length,
                modelViewCount = metrics.ModelViewCount, nativeWarnings = nativeWarnings,
                pdfWarnings = pdfWarnings, dxfWarnings = dxfWarnings,
                noteCount = editMetrics.NoteCount, additionalViewCount = editMetrics.AdditionalViewCount,
                annotationCount = editMetrics.AnnotationCount, bomCount = editMetrics.BomCount, bomRowCount = editMetrics.BomRowCount,
                addedSheetCount = editMetrics.AddedSheetCount, sheetFormatCount = editMetrics.SheetFormatCount,
                sectionViewCount = editMetrics.SectionViewCount, detailViewCount = editMetrics.DetailViewCount,
                alignedDimensionViewCount = editMetrics.AlignedDimensionViewCount,
                attemptedDimensionViewCount = editMetrics.AttemptedDimensionViewCount,
                selectedDimensionCount = editMetrics.SelectedDimensionCount,
                drawingDimensionCount = metrics.DimensionCount, drawingNoteCount = metrics.NoteCount,
                drawingTableCount = metrics.TableCount, viewOutlineCount = metrics.ViewOutlineCount,
                sheetTemplates = metrics.SheetTemplates
            };
        }
        /// <summary>
        /// Leaves the document active with nothing selected, zoomed to fit, and redrawn. Runs only
        /// when documents are kept open.
        /// </summary>
        private void PrepareForUser(ModelDoc2 document)
        {
            Activate(document);
            document.ClearSelection2(true);
            document.ViewZoomtofit2();
            document.GraphicsRedraw2();
        }
        /// <summary>
        /// Read-only snapshot that GetMetrics takes after a rebuild. SheetNames and SheetTemplates
        /// are parallel, with one entry per sheet in sheet order.
        /// </summary>
        private sealed class DrawingMetrics
        {
            public DrawingMetrics(string[] sheetNames, int modelViewCount, int dimensionCount, int noteCount, int tableCount, int viewOutlineCount, string[] sheetTemplates)
            {
                SheetNames = sheetNames; ModelViewCount = modelViewCount; DimensionCount = dimensionCount; NoteCount = noteCount; TableCount = tableCount;
                ViewOutlineCount = viewOutlineCount;
                SheetTemplates = sheetTemplates;
            }
            public string[] SheetNames { get; private set; }
            public int ModelViewCount { get; private set; }
            public int DimensionCount { get; private set; }
            public int NoteCount { get; private set; }
            public int TableCount { get; private set; }
            public int ViewOutlineCount { get; private set; }
            public string[] SheetTemplates { get; private set; }
        }
        /// <summary>
        /// Totals from one auto-arrange pass. AttemptedViewCount counts views with at least two
        /// selected dimensions, and AlignedViewCount counts those where alignment succeeded.
        /// </summary>
        private sealed class AutoArrangeMetrics
        {
            public int AlignedViewCount;
            public int AttemptedViewCount;
            public int SelectedDimensionCount;
        }
        /// <summary>
        /// Running totals across all edits in one job. The export path passes a fresh instance, so
        /// every field is zero there.
        /// </summary>
        private sealed class DrawingEditMetrics
        {
            public int NoteCount;
            public int AdditionalViewCount;
            public int AnnotationCount;
            public int BomCount;
            public int BomRowCount;
            public int AddedSheetCount;
            public int SheetFormatCount;
            public int SectionViewCount;
            public int DetailViewCount;
            public int AlignedDimensionViewCount;
            public int AttemptedDimensionViewCount;
            public int SelectedDimensionCount;
        }
        /// <summary>
        /// Applies the job's edits in array order. A null array means no edits. Kinds are matched
        /// by exact, case-sensitive comparison, and a kind that matches no branch is skipped
        /// without error. Any failed step throws and stops the remaining edits. Positions and sizes
        /// given in millimetres go through Mm, so x_mm 150 becomes 0.15.
        /// </summary>
        private DrawingEditMetrics ApplyEdits(JobConfig job, ModelDoc2 document, DrawingDoc drawing, string modelPath, ModelDoc2 sourceDocument)
        {
            var metrics = new DrawingEditMetrics();
            foreach (var edit in job.edits ?? new DrawingEdit[0])
            {
                // A sheetName on any edit except new-sheet activates that sheet first, so the edit
                // lands there. For new-sheet, the name is used for the sheet being created.
                if (!string.IsNullOrWhiteSpace(edit.sheetName) && edit.kind != "new-sheet" && !drawing.ActivateSheet(edit.sheetName))
                    throw new InvalidOperationException("Drawing edit sheet was not found: " + edit.sheetName);
                if (edit.kind == "note")
                {
                    var note = document.InsertNote(edit.text) as Note;
                    if (note == null) throw new InvalidOperationException("SolidWorks could not insert drawing note.");
                    var annotation = note.GetAnnotation() as Annotation;
                    // The note is inserted first and then moved to the requested position. A
                    // failed move counts as a failed edit.
                    if (annotation == null || !annotation.SetPosition2(Mm(edit.x_mm), Mm(edit.y_mm), 0)) throw new InvalidOperationException("SolidWorks could not position drawing note.");
                    metrics.NoteCount++;
                }
                else if (edit.kind == "model-view")
                {
                    // An open source document's own path takes precedence over the modelPath
                    // argument.
                    string viewModelPath = sourceDocument == null ? modelPath : sourceDocument.GetPathName();
                    if (string.IsNullOrWhiteSpace(viewModelPath) || !File.Exists(viewModelPath)) throw new InvalidOperationException("model-view requires an existing referenced model.");
                    Activate(document);
                    document.ClearSelection2(true);
                    // Resolved against the source document's view names, so localized standard
                    // view names can still be matched.
                    string viewName = ResolveModelViewName(edit.viewName, sourceDocument);
                    var view = drawing.CreateDrawViewFromModelView3(
                        viewModelPath, viewName, Mm(edit.x_mm), Mm(edit.y_mm), 0);
                    // The error lists the model's view names so the caller can pick a valid one.
                    if (view == null)
                    {
                        string[] available = sourceDocument == null ? new string[0] : ToStringArray(sourceDocument.GetModelViewNames());
                        throw new InvalidOperationException("SolidWorks could not create model view " + viewName + "; available model views=" + string.Join(",", available) + ".");
                    }
                    // A scale is applied only when numerator and denominator are both positive.
                    // Otherwise the view keeps the scale SolidWorks chose.
                    if (edit.scaleNumerator > 0 && edit.scaleDenominator > 0)
                        view.ScaleRatio = new double[] { edit.scaleNumerator, edit.scaleDenominator };
                    metrics.AdditionalViewCount++;
                }
                else if (edit.kind == "model-annotations")
                {
                    // An annotationTypes value of 0 selects the fixed default mask 32768.
                    int mask = edit.annotationTypes == 0 ? 32768 : edit.annotationTypes;
                    var items = drawing.InsertModelAnnotations3(
                        0, mask, edit.allViews, edit.duplicateDimensions, edit.hiddenDimensions, false) as object[];
                    // Counts the annotations SolidWorks returned. A null result adds nothing.
                    metrics.AnnotationCount += items == null ? 0 : items.Length;
                }
                else if (edit.kind == "auto-arrange-dimensions")
                {
                    // A blank arrangementMode means auto-arrange. A spacing of 0 or less falls
                    // back to 0.01, the value Mm gives for 10 mm.
                    var result = AutoArrangeDimensions(
                        document, drawing, (string.IsNullOrWhiteSpace(edit.arrangementMode)
                            ? "auto-arrange"
                            : edit.arrangementMode),
                        edit.spacing_mm > 0 ? Mm(edit.spacing_mm) : 0.01);
                    // The totals are added before the failure check, so the counts are already
                    // recorded when the edit throws.
                    metrics.AlignedDimensionViewCount += result.AlignedViewCount;
                    metrics.AttemptedDimensionViewCount += result.AttemptedViewCount;
                    metrics.SelectedDimensionCount += result.SelectedDimensionCount;
                    // Fails when any view with two or more selected dimensions could not be
                    // aligned.
                    if (result.AttemptedViewCount > result.AlignedViewCount)
                        throw new InvalidOperationException("AlignDimensions failed for one or more drawing views; attempted=" +
                            result.AttemptedViewCount + ", aligned=" + result.AlignedViewCount + ".");
                }
                else if (edit.kind == "bom")
                {
                    // The BOM attaches to the first view whose Type is not 1. bomType defaults to
                    // 2 and anchorType to 1 when given as 0.
                    var baseView = FirstModelView(drawing);
                    int bomType = edit.bomType == 0 ? 2 : edit.bomType;
                    int anchor = edit.anchorType == 0 ? 1 : edit.anchorType;
                    // A blank configuration falls back to the base view's referenced
                    // configuration.
                    string configuration = string.IsNullOrWhiteSpace(edit.configuration)
                        ? baseView.ReferencedConfiguration : edit.configuration;
                    BomTableAnnotation bom;
                    // InsertBomTable6 is needed only for the dissolve and display-as-one-item
                    // options. It is called late-bound so that a version without it fails with
                    // NotSupportedException. The plain case uses InsertBomTable4.
                    if (edit.dissolvePartLevelRows || edit.displayAsOneItem)
                    {
                        bom = InvokeRequiredVersionedMethod(
                            baseView, "InsertBomTable6",
                            new object[] { false, Mm(edit.x_mm), Mm(edit.y_mm), anchor, bomType, configuration ?? string.Empty,
                                edit.templatePath, edit.hiddenComponents, 0, edit.detailedCutList,
                                edit.dissolvePartLevelRows, edit.displayAsOneItem }) as BomTableAnnotation;
                    }
                    else
                    {
                        bom = baseView.InsertBomTable4(
                            false, Mm(edit.x_mm), Mm(edit.y_mm), anchor, bomType, configuration ?? string.Empty,
                            edit.templatePath, edit.hiddenComponents, 0, edit.detailedCutList);
                    }
                    if (bom == null) throw new InvalidOperationException("SolidWorks could not insert BOM table.");
                    var table = (TableAnnotation)bom;
                    int rows = table.RowCount;
                    // A row count below 2 is treated as a table with no component rows.
                    // BomRowCount adds the full RowCount, including that row.
                    if (rows < 2) throw new InvalidOperationException(
                        "Inserted BOM table contains no component rows; rowCount=" + rows +
                        ", configuration=" + configuration + ".");
                    metrics.BomCount++;
                    metrics.BomRowCount += rows;
                }
                else if (edit.kind == "new-sheet")
                {
                    // paperSize maps to a numeric code through PaperSize. Scale values of 0 or
                    // less default to 1:1, and a blank name lets SolidWorks choose one.
                    int paper = PaperSize(edit.paperSize);
                    double numerator = edit.scaleNumerator > 0 ? edit.scaleNumerator : 1;
                    double denominator = edit.scaleDenominator > 0 ? edit.scaleDenominator : 1;
                    bool created = drawing.NewSheet4(string.IsNullOrWhiteSpace(edit.sheetName) ? "" : edit.sheetName,
                        paper, 12, numerator, denominator, edit.firstAngle,
                        edit.templatePath ?? string.Empty, Mm(edit.width_mm), Mm(edit.height_mm),
                        string.Empty, 0, 0, 0, 0, 0, 0);
                    if (!created) throw new InvalidOperationException("SolidWorks could not add drawing sheet.");
                    metrics.AddedSheetCount++;
                }
                else if (edit.kind == "sheet-format")
                {
                    // Acts on the current sheet, which is the one named by sheetName when that was
                    // given.
                    var sheet = drawing.GetCurrentSheet() as Sheet;
                    if (sheet == null) throw new InvalidOperationException("Current drawing sheet is unavailable.");
                    sheet.SetTemplateName(edit.templatePath);
                    // A reload result other than 0 is treated as failure.
                    int reloadResult = sheet.ReloadTemplate(true);
                    if (reloadResult != 0) throw new InvalidOperationException("SolidWorks could not reload the sheet-format template; result=" + reloadResult + ".");
                    metrics.SheetFormatCount++;
                }
                else if (edit.kind == "section-view")
                {
                    // The parent view is activated before the cutting line is sketched, so the
                    // line is drawn in that view.
                    var parent = FindModelView(drawing, edit.parentViewName, edit.parentViewIndex);
                    if (!drawing.ActivateView(parent.GetName2())) throw new InvalidOperationException("SolidWorks could not activate the parent view for a section view.");
                    document.ClearSelection2(true);
                    var line = document.SketchManager.CreateLine(Mm(edit.lineStartX_mm), Mm(edit.lineStartY_mm), 0,
                        Mm(edit.lineEndX_mm), Mm(edit.lineEndY_mm), 0);
                    if (line == null) throw new InvalidOperationException("SolidWorks could not create the section cutting line.");
                    // The label defaults to A. The selection is cleared afterwards so the sketched
                    // line does not carry into the next edit.
                    var section = drawing.CreateSectionViewAt5(Mm(edit.x_mm), Mm(edit.y_mm), 0,
                        string.IsNullOrWhiteSpace(edit.label) ? "A" : edit.label,
                        edit.options, null, Mm(edit.sectionDepth_mm));
                    document.ClearSelection2(true);
                    if (section == null) throw new InvalidOperationException("SolidWorks could not create the section view.");
                    metrics.SectionViewCount++;
                }
                else if (edit.kind == "detail-view")
                {
                    var parent = FindModelView(drawing, edit.parentViewName, edit.parentViewIndex);
                    if (!drawing.ActivateView(parent.GetName2())) throw new InvalidOperationException("SolidWorks could not activate the parent view for a detail view.");
                    document.ClearSelection2(true);
                    // The circle is defined by its centre and one point on it, placed radius_mm to
                    // the right of the centre along X.
                    double centerX = Mm(edit.circleCenterX_mm), centerY = Mm(edit.circleCenterY_mm);
                    var circle = document.SketchManager.CreateCircle(centerX, centerY, 0, centerX + Mm(edit.radius_mm), centerY, 0);
                    if (circle == null) throw new InvalidOperationException("SolidWorks could not create the detail circle.");
                    // The scale defaults to 2:1 when the values are 0 or less.
                    double numerator = edit.scaleNumerator > 0 ? edit.scaleNumerator : 2;
                    double denominator = edit.scaleDenominator > 0 ? edit.scaleDenominator : 1;
                    // A full outline is used when requested, or when neither jagged nor no-outline
                    // is set, so at least one outline style is always passed as true.
                    bool fullOutline = edit.fullOutline || (!edit.jaggedOutline && !edit.noOutline);
                    var detail = drawing.CreateDetailViewAt4(Mm(edit.x_mm), Mm(edit.y_mm), 0, edit.style,
                        numerator, denominator, string.IsNullOrWhiteSpace(edit.label) ? "A" : edit.label,
                        edit.showType, fullOutline, edit.jaggedOutline, edit.noOutline,
                        edit.shapeIntensity == 0 ? 5 : edit.shapeIntensity) as View;
                    document.ClearSelection2(true);
                    if (detail == null) throw new InvalidOperationException("SolidWorks could not create the detail view.");
                    metrics.DetailViewCount++;
                }
            }
            return metrics;
        }
        /// <summary>
        /// Calls a member by name through late binding, so code compiled against an interop without
        /// that member can still call it. A missing member, thrown directly or wrapped, becomes
        /// NotSupportedException. Any other wrapped exception is rethrown as its inner exception.
        /// </summary>
        private static object InvokeRequiredVersionedMethod(object target, string methodName, object[] arguments)
        {
            try
            {
                return target.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod,
                    null, target, arguments);
            }
            catch (MissingMethodException)
            {
                throw new NotSupportedException(methodName + " is not available in this SolidWorks version.");
            }
            catch (TargetInvocationException exception)
            {
                if (exception.InnerException is MissingMethodException)
                    throw new NotSupportedException(methodName + " is not available in this SolidWorks version.");
                throw exception.InnerException ?? exception;
            }
        }
        /// <summary>
        /// Selects the display dimensions in every view on every sheet,
        /// then applies SolidWorks' native dimension alignment command.
        /// </summary>
        private static AutoArrangeMetrics AutoArrangeDimensions(ModelDoc2 document, DrawingDoc drawing, string mode, double spacing)
        {
            // The mode is converted before any sheet is touched, so an unknown mode throws without
            // changing the selection.
            int alignType = AlignDimensionType(mode);
            var metrics = new AutoArrangeMetrics();
            // Every sheet is activated in turn, and the last sheet is left active.
            string[] sheetNames = ToStringArray(drawing.GetSheetNames());
            for (int sheetIndex = 0; sheetIndex < sheetNames.Length; sheetIndex++)
            {
                if (!drawing.ActivateSheet(sheetNames[sheetIndex]))
                    throw new InvalidOperationException("SolidWorks could not activate drawing sheet: " + sheetNames[sheetIndex]);
                var sheet = drawing.GetCurrentSheet() as Sheet;
                object[] rawViews = sheet == null ? null : sheet.GetViews() as object[];
                foreach (var view in (rawViews ?? new object[0]).Select(value => value as View).Where(value => value != null))
                {
                    object[] rawDimensions = view.GetDisplayDimensions() as object[] ?? new object[0];
                    // The selection is cleared per view, so AlignDimensions acts only on this
                    // view's dimensions.
                    document.ClearSelection2(true);
                    int selected = 0;
                    foreach (var dimension in rawDimensions.Select(value => value as DisplayDimension).Where(value => value != null))
                    {
                        var annotation = dimension.GetAnnotation() as Annotation;
                        // The first selection replaces the selection and later ones append to it.
                        // Example: three selectable dimensions give Select2(false), then
                        // Select2(true) twice, so selected = 3.
                        if (annotation != null && annotation.Select2(selected > 0, 0)) selected++;
                    }
                    metrics.SelectedDimensionCount += selected;
                    // Views with fewer than two selected dimensions still add to
                    // SelectedDimensionCount but are never attempted.
                    if (selected >= 2)
                    {
                        metrics.AttemptedViewCount++;
                        if (document.Extension.AlignDimensions(alignType, spacing)) metrics.AlignedViewCount++;
                    }
                }
            }
            document.ClearSelection2(true);
            document.GraphicsRedraw2();
            return metrics;
        }
        /// <summary>
        /// Input is trimmed, lowercased, and has underscores replaced by hyphens, so "Space_Evenly
        /// " maps to 1. Null means auto-arrange, which maps to 0. Any other value throws.
        /// </summary>
        private static int AlignDimensionType(string mode)
        {
            switch ((mode ?? "auto-arrange").Trim().ToLowerInvariant().Replace('_', '-'))
            {
                case "auto-arrange": return 0;
                case "space-evenly": return 1;
                case "colinear": return 2;
                case "stagger": return 3;
                case "top-align-text": return 4;
                case "bottom-align-text": return 5;
                case "left-align-text": return 6;
                case "right-align-text": return 7;
                default: throw new ArgumentException("Unknown drawing dimension arrangement mode: " + mode);
            }
        }
        /// <summary>
        /// Activates by title. Both a null return and a nonzero error code count as failure.
        /// </summary>
        private void Activate(ModelDoc2 document)
        {
            int err = 0; if (application.IActivateDoc3(document.GetTitle(), false, ref err) == null || err != 0)
                throw new InvalidOperationException("SolidWorks could not activate the drawing; error=" + err + ".");
        }
        /// <summary>
        /// Walks the view list from the start, skipping views whose Type is 1, and throws when none
        /// remain.
        /// </summary>
        private static View FirstModelView(DrawingDoc drawing)
        {
            var view = drawing.IGetFirstView();
            while (view != null && view.Type == 1) view = view.IGetNextView();
            if (view == null) throw new InvalidOperationException("Drawing contains no model view.");
            return view;
        }
        /// <summary>
        /// A non-blank requestedName matches a view name case-insensitively, and the index is
        /// ignored. Otherwise requestedIndex is a 1-based position among views whose Type is not 1,
        /// and values of 0 or less mean 1. Example: views [Type 1, A, B] with index 2 return B.
        /// </summary>
        private static View FindModelView(DrawingDoc drawing, string requestedName, int requestedIndex)
        {
            int targetIndex = requestedIndex <= 0 ? 1 : requestedIndex, modelIndex = 0;
            for (var view = drawing.IGetFirstView(); view != null; view = view.IGetNextView())
            {
                if (view.Type == 1) continue;
                modelIndex++;
                string name = view.GetName2();
                if ((!string.IsNullOrWhiteSpace(requestedName) && string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase)) ||
                    (string.IsNullOrWhiteSpace(requestedName) && modelIndex == targetIndex))
                    return view;
            }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(requestedName)
                ? "Drawing parent model view index was not found: " + targetIndex + "." : "Drawing parent model view was not found: " + requestedName + ".");
        }
        /// <summary>
        /// Adds a leading * when it is missing and returns the allowed entry's casing. Example:
        /// "front" becomes "*front", which returns "*Front". Null or blank becomes "*" and throws.
        /// </summary>
        private static string NormalizeViewName(string value)
        {
            string name = (value ?? string.Empty).Trim(); if (!name.StartsWith("*", StringComparison.Ordinal)) name = "*" + name;
            string[] allowed = { "*Front", "*Back", "*Top", "*Bottom", "*Left", "*Right", "*Isometric", "*Trimetric", "*Dimetric" };
            string canonical = allowed.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            if (canonical == null) throw new InvalidOperationException("Unsupported standard view name: " + value);
            return canonical;
        }
        /// <summary>
        /// Without a source document, the canonical name is returned unchecked. With one, an exact
        /// case-insensitive match returns the model's own spelling.
        /// </summary>
        private static string ResolveModelViewName(string requestedName, ModelDoc2 sourceDocument)
        {
            string canonicalName = NormalizeViewName(requestedName);
            if (sourceDocument == null) return canonicalName;

            string[] availableViews = ToStringArray(sourceDocument.GetModelViewNames());
            string exactMatch = availableViews.FirstOrDefault(
                item => string.Equals(item, canonicalName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(exactMatch)) return exactMatch;

            // The fallback uses the view's position in the model's view-name list, for models
            // whose standard names differ by locale. It is taken only when that entry begins with
            // *. Example: *Top uses availableViews[5].
            int standardViewIndex = StandardViewIndex(canonicalName);
            if (standardViewIndex >= 0 && standardViewIndex < availableViews.Length &&
                !string.IsNullOrWhiteSpace(availableViews[standardViewIndex]) &&
                availableViews[standardViewIndex].StartsWith("*", StringComparison.Ordinal))
                return availableViews[standardViewIndex];

            throw new InvalidOperationException(
                "The requested standard model view could not be resolved for this locale: " +
                requestedName + "; available model views=" + string.Join(",", availableViews) + ".");
        }
        /// <summary>
        /// Position of each standard view in the model's view-name list. No name maps to index 0,
        /// and unknown names give -1.
        /// </summary>
        private static int StandardViewIndex(string canonicalName)
        {
            if (canonicalName == "*Front") return 1;
            if (canonicalName == "*Back") return 2;
            if (canonicalName == "*Left") return 3;
            if (canonicalName == "*Right") return 4;
            if (canonicalName == "*Top") return 5;
            if (canonicalName == "*Bottom") return 6;
            if (canonicalName == "*Isometric") return 7;
            if (canonicalName == "*Trimetric") return 8;
            if (canonicalName == "*Dimetric") return 9;
            return -1;
        }
        /// <summary>
        /// Case-insensitive, unlike the kind checks in ApplyEdits. Null edits are skipped.
        /// </summary>
        private static bool RequiresReferencedModel(DrawingEdit[] edits)
        {
            return (edits ?? new DrawingEdit[0]).Any(
                edit => edit != null && string.Equals(edit.kind, "model-view", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A null value means A3. Input is trimmed and uppercased, so " a4" returns 6.
        /// </summary>
        private static int PaperSize(string value)
        {
            string text = (value ?? "A3").Trim().ToUpperInvariant();
            if (text == "A4") return 6;
            if (text == "A3") return 8;
            if (text == "A2") return 9;
            if (text == "A1") return 10;
            if (text == "A0") return 11;
            throw new InvalidOperationException("paperSize must be A0, A1, A2, A3, or A4.");
        }
        /// <summary>
        /// Converts millimetres to the metre values passed to SolidWorks. Example: 25.4 becomes
        /// 0.0254.
        /// </summary>
        private static double Mm(double value) { return value / 1000.0; }
        /// <summary>
        /// Closes by title, then checks every open document. A saved document still open under the
        /// same full path, compared case-insensitively, fails. For an unsaved document, the same
        /// title fails.
        /// </summary>
        private void CloseAndVerify(ModelDoc2 document)
        {
            string title = document.GetTitle(); string path = document.GetPathName();
            // A blank title throws before CloseDoc is called.
            if (string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException("A task-owned drawing document has no closeable title.");
            application.CloseDoc(title);
            foreach (object item in application.GetDocuments() as object[] ?? new object[0])
            {
                var open = item as ModelDoc2; if (open == null) continue;
                string openTitle = open.GetTitle(), openPath = open.GetPathName();
                bool samePath = !string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(openPath) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(openPath), StringComparison.OrdinalIgnoreCase);
                bool sameUnsavedTitle = string.IsNullOrWhiteSpace(path) && string.Equals(title, openTitle, StringComparison.OrdinalIgnoreCase);
                if (samePath || sameUnsavedTitle) throw new InvalidOperationException("CloseDoc postcondition failed for: " + title);
            }
        }
        /// <summary>
        /// Lists ids of processes named SLDWORKS. Connect compares two of these lists to decide
        /// ownership.
        /// </summary>
        private static int[] GetProcessIds() { return Process.GetProcessesByName("SLDWORKS").Select(process => process.Id).ToArray(); }
        /// <summary>
        /// Both rebuild calls run, but only ForceRebuild3's result decides success.
        /// </summary>
        private static void Rebuild(ModelDoc2 document, DrawingDoc drawing)
        {
            drawing.ForceRebuild();
            if (!document.ForceRebuild3(false)) throw new InvalidOperationException("SolidWorks failed to rebuild the drawing.");
        }
        /// <summary>
        /// Activates each sheet in turn, so the last sheet is left active. Dimensions, notes and
        /// tables are counted over every view, but only views whose Type is not 1 count as model
        /// views. An outline counts when it has at least four values.
        /// </summary>
        private static DrawingMetrics GetMetrics(DrawingDoc drawing)
        {
            var sheets = ToStringArray(drawing.GetSheetNames());
            if (sheets.Length == 0) throw new InvalidOperationException("The drawing contains no sheets.");
            int viewCount = 0, dimensions = 0, notes = 0, tables = 0, outlines = 0;
            var templates = new List<string>();
            for (int i = 0; i < sheets.Length; i++)
            {
                string sheetName = sheets[i];
                if (!drawing.ActivateSheet(sheetName)) throw new InvalidOperationException("SolidWorks could not activate drawing sheet: " + sheetName);
                var sheet = drawing.GetCurrentSheet() as Sheet;
                // One template entry per sheet, with an empty string when the sheet object is
                // unavailable.
                templates.Add(sheet == null ? string.Empty : sheet.GetTemplateName());
                for (var view = drawing.IGetFirstView(); view != null; view = view.IGetNextView())
                {
                    var rawDimensions = view.GetDisplayDimensions() as object[] ?? new object[0];
                    var rawNotes = view.GetNotes() as object[] ?? new object[0];
                    var rawTables = view.GetTableAnnotations() as object[] ?? new object[0];
                    dimensions += rawDimensions.Length; notes += rawNotes.Length; tables += rawTables.Length;
                    if (view.Type != 1)
                    {
                        viewCount++;
                        var outline = view.GetOutline() as double[];
                        if (outline != null && outline.Length >= 4) outlines++;
                    }
                }
            }
            return new DrawingMetrics(sheets, viewCount, dimensions, notes, tables, outlines, templates.ToArray());
        }
        /// <summary>
        /// Returns the first non-blank referenced model name in sheet and view order. Sheets that
        /// cannot be activated are skipped, and an empty string means no view references a model.
        /// </summary>
        private static string GetFirstReferencedModel(DrawingDoc drawing)
        {
            foreach (var sheetName in ToStringArray(drawing.GetSheetNames()))
            {
                if (!drawing.ActivateSheet(sheetName)) continue;
                for (var view = drawing.IGetFirstView(); view != null; view = view.IGetNextView())
                {
                    var model = view.GetReferencedModelName();
                    if (!string.IsNullOrWhiteSpace(model)) return model;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Writes one 1400 by 1000 BMP per sheet. Example: base out/p and the second sheet give
        /// out/p_sheet-002.bmp. A blank base path writes nothing and returns an empty array.
        /// </summary>
        private static string[] SavePreviews(ModelDoc2 document, DrawingDoc drawing, string[] sheetNames, string previewBasePath)
        {
            if (string.IsNullOrWhiteSpace(previewBasePath)) return new string[0];
            var paths = new List<string>();
            for (int index = 0; index < sheetNames.Length; index++)
            {
                string sheetName = sheetNames[index];
                if (!drawing.ActivateSheet(sheetName))
                    throw new InvalidOperationException("SolidWorks could not activate drawing sheet: " + sheetName);
                string path = previewBasePath + "_sheet-" + (index + 1).ToString("000") + ".bmp";
                EnsureDirectory(path);
                // Each sheet is zoomed and redrawn before capture so that the whole sheet is in
                // the image.
                document.Extension.ViewZoomToSheet();
                document.GraphicsRedraw2();
                if (!document.SaveBMP(path, 1400, 1000)) throw new InvalidOperationException("SolidWorks could not save the drawing preview: " + path);
                RequireNonEmptyFile(path, "Drawing preview");
                paths.Add(path);
            }
            return paths.ToArray();
        }
        /// <summary>
        /// The output format follows from the path. exportData carries format options such as the
        /// PDF settings. A false return or nonzero errors throws, and warnings are returned to the
        /// caller.
        /// </summary>
        private static void SaveAs(ModelDoc2 document, string path, object exportData, out int warnings)
        {
            EnsureDirectory(path); int errors = 0; warnings = 0;
            bool saved = document.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, exportData, ref errors, ref warnings);
            if (!saved || errors != 0) throw new InvalidOperationException(string.Format("SaveAs failed for {0} (errors={1}, warnings={2}).", path, errors, warnings));
            // A reported success still fails if the file is missing or empty.
            RequireNonEmptyFile(path, "Drawing export");
        }
        /// <summary>
        /// Accepts string arrays directly. object arrays are converted item by item, and
        /// Convert.ToString turns null items into empty strings. Any other value, including null,
        /// gives an empty array.
        /// </summary>
        private static string[] ToStringArray(object value)
        {
            var direct = value as string[]; if (direct != null) return direct;
            var raw = value as object[]; if (raw != null) return raw.Select(item => Convert.ToString(item)).ToArray();
            return new string[0];
        }
        /// <summary>
        /// A bare file name has no directory part, so nothing is created.
        /// </summary>
        private static void EnsureDirectory(string path) { var directory = Path.GetDirectoryName(path); if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory); }
        /// <summary>
        /// Used after every save, so a missing or zero-length file counts as failure.
        /// </summary>
        private static void RequireNonEmptyFile(string path, string artifactName) { if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new InvalidOperationException(artifactName + " is missing or empty: " + path); }
    }
}
