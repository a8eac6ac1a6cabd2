// Stand-in for the CAD application's delivery of assemblies (SolidWorks.Interop.sldworks):
// referenced documents and pack-and-go.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class ModelDoc2
    {
        public object GetDependencies2(bool traverseFlag, bool searchFlag, bool addReadOnlyInfo) { throw StandIn.Todo("ModelDoc2.GetDependencies2"); }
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
