/*
 * Checks a job description before any drawing work and normalizes parts of it in place. Validate
 * first checks the operation and then applies path rules for that operation: create needs an
 * existing model and template and a projection, while edit and export need an existing drawing
 * file. It then validates each DrawingEdit, which rewrites kind and arrangementMode to lowercase
 * canonical forms, so later code can compare them as exact strings only after Validate has run.
 * Every failure throws, either InvalidOperationException or FileNotFoundException, and the first
 * rule broken stops the check.
 */
using System;
using System.IO;

namespace SolidWorksDrawingExport
{
    public sealed class JobConfig
    {
        public string operation { get; set; }
        public string modelPath { get; set; }
        public string drawingTemplate { get; set; }
        public string drawingPath { get; set; }
        public string pdfPath { get; set; }
        public string dxfPath { get; set; }
        public string previewBasePath { get; set; }
        public string projection { get; set; }
        public bool visible { get; set; }
        public DrawingEdit[] edits { get; set; }

        /// <summary>
        /// Rules run in a fixed order and the first failure throws. As a side effect, a null edits
        /// array becomes empty and each edit's kind is normalized.
        /// </summary>
        public void Validate()
        {
            // The operation is compared ignoring case but is not trimmed, so " create" or a null
            // operation fails all three comparisons.
            if (!String.Equals(operation, "create", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(operation, "export", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(operation, "edit", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("operation must be create, edit, or export.");

            // Every operation needs a rooted drawingPath, but only edit and export require it to
            // exist already.
            RequireAbsolute(drawingPath, "drawingPath");
            if (String.Equals(operation, "create", StringComparison.OrdinalIgnoreCase))
            {
                // For create, the model must exist as a file and carry an .sldprt or .sldasm
                // extension, in any case.
                RequireExistingAbsolute(modelPath, "modelPath");
                var modelExtension = Path.GetExtension(modelPath);
                if (!String.Equals(modelExtension, ".sldprt", StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(modelExtension, ".sldasm", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("modelPath must point to an SLDPRT or SLDASM file.");
                RequireExistingAbsolute(drawingTemplate, "drawingTemplate");
                if (!String.Equals(Path.GetExtension(drawingTemplate), ".drwdot", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("drawingTemplate must point to a DRWDOT file.");
                // Projection is checked only for create. Null or any other spelling throws, and
                // edit or export ignore it.
                if (!String.Equals(projection, "first-angle", StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(projection, "third-angle", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("projection must be first-angle or third-angle.");
            }
            else
            {
                RequireExistingAbsolute(drawingPath, "drawingPath");
                if (!String.Equals(Path.GetExtension(drawingPath), ".slddrw", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("drawingPath must point to an SLDDRW file.");
            }

            // Replacing null with an empty array lets the loop and the later Length checks run
            // without null tests.
            if (edits == null) edits = new DrawingEdit[0];
            for (var i = 0; i < edits.Length; i++)
            {
                // A null entry is rejected before its Validate call. The index is passed so error
                // messages can name the position.
                if (edits[i] == null) throw new InvalidOperationException("edits cannot contain null entries.");
                edits[i].Validate(i);
            }
            // Because this check comes after the loop, an invalid edit is reported ahead of the
            // rule that export takes no edits.
            if (String.Equals(operation, "export", StringComparison.OrdinalIgnoreCase) && edits.Length != 0)
                throw new InvalidOperationException("export does not modify drawing content; use edit.");
            // Blank output paths mean the output is not requested, and a non-blank path must be
            // rooted and have the matching extension.
            ValidateOptionalOutput(pdfPath, ".pdf", "pdfPath");
            ValidateOptionalOutput(dxfPath, ".dxf", "dxfPath");
            // The preview base only needs to be rooted. No extension is checked because it is a
            // base path, not a single file.
            if (!String.IsNullOrWhiteSpace(previewBasePath) && !Path.IsPathRooted(previewBasePath))
                throw new InvalidOperationException("previewBasePath must be absolute.");
            // Edit and export must have something to do. For example, edit with no edits and no
            // outputs throws, while edit with one note edit and no outputs passes. Create is
            // exempt from this rule.
            if ((String.Equals(operation, "export", StringComparison.OrdinalIgnoreCase)
                 || String.Equals(operation, "edit", StringComparison.OrdinalIgnoreCase))
                && String.IsNullOrWhiteSpace(pdfPath)
                && String.IsNullOrWhiteSpace(dxfPath)
                && String.IsNullOrWhiteSpace(previewBasePath)
                && edits.Length == 0)
                throw new InvalidOperationException("edit/export requires edits or at least one PDF, DXF, or preview output.");
        }

        /// <summary>
        /// Whitespace counts as absent. The extension compares ignoring case, so a path ending
        /// ".PDF" passes for ".pdf".
        /// </summary>
        private static void ValidateOptionalOutput(string path, string extension, string fieldName)
        {
            if (String.IsNullOrWhiteSpace(path)) return;
            RequireAbsolute(path, fieldName);
            if (!String.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(fieldName + " must use the " + extension + " extension.");
        }

        private static void RequireAbsolute(string path, string fieldName)
        {
            // Null, empty or whitespace paths fail here, together with relative paths, under one
            // message.
            if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new InvalidOperationException(fieldName + " must be an absolute path.");
        }
        private static void RequireExistingAbsolute(string path, string fieldName)
        {
            RequireAbsolute(path, fieldName);
            // File.Exists is false for a directory, so a folder path fails this check even when
            // the folder exists.
            if (!File.Exists(path)) throw new FileNotFoundException(fieldName + " was not found.", path);
        }
    }

    /// <summary>
    /// One requested change to a drawing. Validate checks only the fields that matter for its kind,
    /// apart from the scale check, which applies to every kind; unused fields keep their defaults.
    /// </summary>
    public sealed class DrawingEdit
    {
        public string kind { get; set; }
        public string text { get; set; }
        public string viewName { get; set; }
        public string parentViewName { get; set; }
        public bool allViews { get; set; }
        public string sheetName { get; set; }
        public string templatePath { get; set; }
        public string configuration { get; set; }
        public string paperSize { get; set; }
        public string arrangementMode { get; set; }
        public int parentViewIndex { get; set; }
        public double x_mm { get; set; }
        public double y_mm { get; set; }
        public double lineStartX_mm { get; set; }
        public double lineStartY_mm { get; set; }
        public double lineEndX_mm { get; set; }
        public double lineEndY_mm { get; set; }
        public double circleCenterX_mm { get; set; }
        public double circleCenterY_mm { get; set; }
        public double radius_mm { get; set; }
        public double sectionDepth_mm { get; set; }
        public string label { get; set; }
        public double width_mm { get; set; }
        public double height_mm { get; set; }
        public double scaleNumerator { get; set; }
        public double scaleDenominator { get; set; }
        public double spacing_mm { get; set; }
        public int annotationTypes { get; set; }
        public int bomType { get; set; }
        public int anchorType { get; set; }
        public int options { get; set; }
        public int style { get; set; }
        public int showType { get; set; }
        public int shapeIntensity { get; set; }
        public bool duplicateDimensions { get; set; }
        public bool hiddenDimensions { get; set; }
        public bool firstAngle { get; set; }
        public bool hiddenComponents { get; set; }
        public bool detailedCutList { get; set; }
        public bool dissolvePartLevelRows { get; set; }
        public bool displayAsOneItem { get; set; }
        public bool fullOutline { get; set; }
        public bool jaggedOutline { get; set; }
        public bool noOutline { get; set; }

        internal void Validate(int index)
        {
            // Null becomes empty and then fails the lookup; " Note " normalizes to "note" and is
            // accepted.
            var normalized = (kind ?? String.Empty).Trim().ToLowerInvariant();
            var supported = new[] { "note", "model-view", "model-annotations", "bom", "new-sheet",
                "sheet-format", "section-view", "detail-view", "auto-arrange-dimensions" };
            if (Array.IndexOf(supported, normalized) < 0)
                throw new InvalidOperationException("Unsupported drawing edit at index " + index + ": " + kind);
            // The normalized kind is written back so later code can match the exact strings listed
            // above.
            kind = normalized;
            if (normalized == "note" && String.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("note edit requires text.");
            if (normalized == "model-view" && String.IsNullOrWhiteSpace(viewName))
                throw new InvalidOperationException("model-view edit requires viewName.");
            // Zero is allowed here, so only negative indexes are rejected.
            if ((normalized == "section-view" || normalized == "detail-view") && parentViewIndex < 0)
                throw new InvalidOperationException(normalized + " parentViewIndex cannot be negative.");
            // Both output coordinates must be strictly positive, so 0.0 is rejected.
            if ((normalized == "section-view" || normalized == "detail-view")
                && (x_mm <= 0.0 || y_mm <= 0.0))
                throw new InvalidOperationException(normalized + " requires positive x_mm and y_mm output coordinates.");
            // The section line must not have zero length. Exact double equality means endpoints
            // that differ by any amount pass.
            if (normalized == "section-view"
                && lineStartX_mm == lineEndX_mm && lineStartY_mm == lineEndY_mm)
                throw new InvalidOperationException("section-view requires distinct line start and end coordinates.");
            if (normalized == "detail-view" && radius_mm <= 0.0)
                throw new InvalidOperationException("detail-view requires positive radius_mm.");
            // The bounds are inclusive, so style takes 0 to 4 and showType takes 0 to 2.
            if (normalized == "detail-view" && (style < 0 || style > 4))
                throw new InvalidOperationException("detail-view style must be between 0 and 4.");
            if (normalized == "detail-view" && (showType < 0 || showType > 2))
                throw new InvalidOperationException("detail-view showType must be between 0 and 2.");
            // Zero means not specified. Otherwise the value must be 1 to 5, so 3 passes while 6
            // and -1 throw.
            if (normalized == "detail-view" && shapeIntensity != 0
                && (shapeIntensity < 1 || shapeIntensity > 5))
                throw new InvalidOperationException("detail-view shapeIntensity must be 1 through 5 when specified.");
            // BOM and sheet-format need a template, whereas for new-sheet the template is optional
            // but must exist if given.
            if ((normalized == "bom" || normalized == "sheet-format")
                && (String.IsNullOrWhiteSpace(templatePath)
                    || !Path.IsPathRooted(templatePath)
                    || !File.Exists(templatePath)))
                throw new InvalidOperationException(normalized + " requires an existing absolute templatePath.");
            if (normalized == "new-sheet" && !String.IsNullOrWhiteSpace(templatePath)
                && (!Path.IsPathRooted(templatePath) || !File.Exists(templatePath)))
                throw new InvalidOperationException("new-sheet templatePath must be an existing absolute path.");
            // Zero scale values pass and only negatives throw, for every kind.
            if (scaleNumerator < 0.0 || scaleDenominator < 0.0)
                throw new InvalidOperationException("Drawing view/sheet scale values cannot be negative.");
            // Only values below 0 or above 100 throw, so both 0 and 100 are accepted.
            if (normalized == "auto-arrange-dimensions" && (spacing_mm < 0.0 || spacing_mm > 100.0))
                throw new InvalidOperationException("auto-arrange-dimensions spacing_mm must be in (0, 100] when specified.");
            if (normalized == "auto-arrange-dimensions" && !String.IsNullOrWhiteSpace(arrangementMode))
            {
                // Trim, lowercase, then underscores become hyphens: "Space_Evenly " becomes
                // "space-evenly".
                var mode = arrangementMode.Trim().ToLowerInvariant().Replace('_', '-');
                var supportedModes = new[] { "auto-arrange", "space-evenly", "colinear", "stagger",
                    "top-align-text", "bottom-align-text", "left-align-text", "right-align-text" };
                if (Array.IndexOf(supportedModes, mode) < 0)
                    throw new InvalidOperationException("Unsupported auto-arrange-dimensions arrangementMode: " + arrangementMode);
                // The canonical mode is stored back. A blank mode skips this block and is left
                // unchanged.
                arrangementMode = mode;
            }
        }
    }
}
