/*
 * A plain result record with lowercase property names. It carries a status, the operation, file
 * paths for the model, drawing, PDF and DXF, string arrays for previews, sheet names and sheet
 * templates, and integer counters for warnings, sheets, views, notes, annotations, tables and
 * dimensions.
 */
namespace SolidWorksDrawingExport
{
    public sealed class DrawingResult
    {
        public string status { get; set; }
        public string operation { get; set; }
        public string modelPath { get; set; }
        public string drawing { get; set; }
        public string pdf { get; set; }
        public string dxf { get; set; }
        /// <summary>
        /// The array properties stay null until assigned, while every int counter starts at zero,
        /// so an unset counter reads the same as a counted zero.
        /// </summary>
        public string[] previews { get; set; }
        public string[] sheetNames { get; set; }
        /// <summary>
        /// The counters are independent integers, and nothing here ties them to each other or to
        /// the lengths of the arrays.
        /// </summary>
        public int sheetCount { get; set; }
        public int modelViewCount { get; set; }
        public int nativeWarnings { get; set; }
        public int pdfWarnings { get; set; }
        public int dxfWarnings { get; set; }
        public int noteCount { get; set; }
        public int additionalViewCount { get; set; }
        public int annotationCount { get; set; }
        public int bomCount { get; set; }
        public int bomRowCount { get; set; }
        public int addedSheetCount { get; set; }
        public int sheetFormatCount { get; set; }
        public int sectionViewCount { get; set; }
        public int detailViewCount { get; set; }
        public int alignedDimensionViewCount { get; set; }
        public int attemptedDimensionViewCount { get; set; }
        public int selectedDimensionCount { get; set; }
        public int drawingDimensionCount { get; set; }
        public int drawingNoteCount { get; set; }
        public int drawingTableCount { get; set; }
        public int viewOutlineCount { get; set; }
        public string[] sheetTemplates { get; set; }
    }
}
