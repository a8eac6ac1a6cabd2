// Stand-in for the CAD application's exchange files (SolidWorks.Interop.sldworks): exports by
// extension, imports, dependencies and pack-and-go.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class SldWorks
    {
        public object GetImportFileData(string fileName) { throw StandIn.Todo("SldWorks.GetImportFileData"); }
        public ModelDoc2 LoadFile4(string fileName, string argumentString, object importData, ref int errors) { throw StandIn.Todo("SldWorks.LoadFile4"); }
    }

    public partial class ModelDoc2
    {
        public object GetDependencies2(bool traverseFlag, bool searchFlag, bool addReadOnlyInfo) { throw StandIn.Todo("ModelDoc2.GetDependencies2"); }
    }

    public partial class PartDoc
    {
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, double[] alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views) { throw StandIn.Todo("PartDoc.ExportToDWG2"); }
    }

    public partial class ModelDocExtension
    {
        public PackAndGo GetPackAndGo() { throw StandIn.Todo("ModelDocExtension.GetPackAndGo"); }
        public object SavePackAndGo(PackAndGo packAndGo) { throw StandIn.Todo("ModelDocExtension.SavePackAndGo"); }
    }

    public partial class PackAndGo
    {
        public bool FlattenToSingleFolder { get; set; }
        public bool IncludeDrawings { get; set; }
        public bool IncludeSimulationResults { get; set; }
        public bool IncludeToolboxComponents { get; set; }
        public int GetDocumentNamesCount() { throw StandIn.Todo("PackAndGo.GetDocumentNamesCount"); }
        public bool SetSaveToName(bool flatten, string folder) { throw StandIn.Todo("PackAndGo.SetSaveToName"); }
    }
}
