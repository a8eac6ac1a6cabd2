// Stand-in for the CAD application's drawings (SolidWorks.Interop.sldworks): sheets, views,
// notes, tables and dimensions of a drawing document.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class DrawingDoc : ModelDoc2
    {
        internal DrawingDoc(SldWorks app) : base(app, 3) { }
        public bool ActivateSheet(string name) { throw StandIn.Todo("DrawingDoc.ActivateSheet"); }
        public bool ActivateView(string name) { throw StandIn.Todo("DrawingDoc.ActivateView"); }
        public bool Create1stAngleViews2(string modelName) { throw StandIn.Todo("DrawingDoc.Create1stAngleViews2"); }
        public bool Create3rdAngleViews2(string modelName) { throw StandIn.Todo("DrawingDoc.Create3rdAngleViews2"); }
        public object CreateDetailViewAt4(double x, double y, double z, int style, double scale1, double scale2, string label, int showType, bool fullOutline, bool jaggedOutline, bool noOutline, int shapeType) { throw StandIn.Todo("DrawingDoc.CreateDetailViewAt4"); }
        public View CreateDrawViewFromModelView3(string modelName, string viewName, double x, double y, double z) { throw StandIn.Todo("DrawingDoc.CreateDrawViewFromModelView3"); }
        public View CreateSectionViewAt5(double x, double y, double z, string label, int options, object excludedComponents, double depth) { throw StandIn.Todo("DrawingDoc.CreateSectionViewAt5"); }
        public void ForceRebuild() { throw StandIn.Todo("DrawingDoc.ForceRebuild"); }
        public object GetCurrentSheet() { throw StandIn.Todo("DrawingDoc.GetCurrentSheet"); }
        public object GetSheetNames() { throw StandIn.Todo("DrawingDoc.GetSheetNames"); }
        public View IGetFirstView() { throw StandIn.Todo("DrawingDoc.IGetFirstView"); }
        public object InsertModelAnnotations3(int option, int types, bool allViews, bool duplicateDimensions, bool hiddenFeatureDimensions, bool usePlacementInSketch) { throw StandIn.Todo("DrawingDoc.InsertModelAnnotations3"); }
        public bool NewSheet4(string name, int paperSize, int templateIn, double scale1, double scale2, bool firstAngle, string templateName, double width, double height, string propertyViewName, double zoneLeftMargin, double zoneRightMargin, double zoneTopMargin, double zoneBottomMargin, int zoneRow, int zoneColumn) { throw StandIn.Todo("DrawingDoc.NewSheet4"); }
    }

    public partial class Sheet
    {
        public string GetTemplateName() { throw StandIn.Todo("Sheet.GetTemplateName"); }
        public void SetTemplateName(string name) { throw StandIn.Todo("Sheet.SetTemplateName"); }
        public int ReloadTemplate(bool keepModifications) { throw StandIn.Todo("Sheet.ReloadTemplate"); }
        public object GetViews() { throw StandIn.Todo("Sheet.GetViews"); }
    }

    public partial class View
    {
        public int Type { get { throw StandIn.Todo("View.Type"); } }
        public string ReferencedConfiguration { get; set; }
        public double[] ScaleRatio { get; set; }
        public string GetName2() { throw StandIn.Todo("View.GetName2"); }
        public string GetReferencedModelName() { throw StandIn.Todo("View.GetReferencedModelName"); }
        public object GetOutline() { throw StandIn.Todo("View.GetOutline"); }
        public object GetNotes() { throw StandIn.Todo("View.GetNotes"); }
        public object GetDisplayDimensions() { throw StandIn.Todo("View.GetDisplayDimensions"); }
        public object GetTableAnnotations() { throw StandIn.Todo("View.GetTableAnnotations"); }
        public View IGetNextView() { throw StandIn.Todo("View.IGetNextView"); }
        public BomTableAnnotation InsertBomTable4(bool useAnchorPoint, double x, double y, int anchorType, int bomType, string configuration, string tableTemplate, bool hidden, int indexType, bool detailedCutList) { throw StandIn.Todo("View.InsertBomTable4"); }
    }

    public partial class Note { public object GetAnnotation() { throw StandIn.Todo("Note.GetAnnotation"); } }

    public partial class Annotation
    {
        public bool Select2(bool append, int mark) { throw StandIn.Todo("Annotation.Select2"); }
        public bool SetPosition2(double x, double y, double z) { throw StandIn.Todo("Annotation.SetPosition2"); }
    }

    public partial class TableAnnotation { public int RowCount { get { throw StandIn.Todo("TableAnnotation.RowCount"); } } }
    public partial class BomTableAnnotation : TableAnnotation { }

    public interface IExportPdfData
    {
        bool ViewPdfAfterSaving { get; set; }
        bool SetSheets(int which, string[] sheets);
    }

    public partial class DisplayDimension { public object GetAnnotation() { throw StandIn.Todo("DisplayDimension.GetAnnotation"); } }

    public partial class ModelDoc2 { public object InsertNote(string text) { throw StandIn.Todo("ModelDoc2.InsertNote"); } }

    public partial class ModelDocExtension
    {
        public bool AlignDimensions(int arrangement, double gap) { throw StandIn.Todo("ModelDocExtension.AlignDimensions"); }
        public void ViewZoomToSheet() { throw StandIn.Todo("ModelDocExtension.ViewZoomToSheet"); }
    }

    public partial class SldWorks { public object GetExportFileData(int fileType) { throw StandIn.Todo("SldWorks.GetExportFileData"); } }
}
