// Stand-in for the CAD application's thread features and 3D sketches
// (SolidWorks.Interop.sldworks).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class FeatureManager
    {
        public object CreateDefinition(int type) { throw StandIn.Todo("FeatureManager.CreateDefinition"); }
        public Feature CreateFeature(object definition) { throw StandIn.Todo("FeatureManager.CreateFeature"); }
        public Feature InsertCosmeticThread3(int standard, string standardType, string size, double diameter, int endCondition, double length, string threadCallout) { throw StandIn.Todo("FeatureManager.InsertCosmeticThread3"); }
    }

    public partial class SketchManager
    {
        public void Insert3DSketch(bool updateEditRebuild) { throw StandIn.Todo("SketchManager.Insert3DSketch"); }
    }
}
