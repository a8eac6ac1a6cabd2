// Stand-in for the CAD application's exchange files (SolidWorks.Interop.sldworks): exports by
// extension and imports.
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

    public partial class PartDoc
    {
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, double[] alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views) { throw StandIn.Todo("PartDoc.ExportToDWG2"); }
    }
}
