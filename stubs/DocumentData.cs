// Stand-in for the CAD application's document data (SolidWorks.Interop.sldworks):
// configurations, custom properties, dimensions and per-configuration appearance.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class ModelDoc2
    {
        public ConfigurationManager ConfigurationManager { get { throw StandIn.Todo("ModelDoc2.ConfigurationManager"); } }
        public object GetConfigurationNames() { throw StandIn.Todo("ModelDoc2.GetConfigurationNames"); }
        public object Parameter(string name) { throw StandIn.Todo("ModelDoc2.Parameter"); }
    }

    public partial class ConfigurationManager { public Configuration ActiveConfiguration { get { throw StandIn.Todo("ConfigurationManager.ActiveConfiguration"); } } }
    public partial class Configuration { public string Name { get; set; } }

    public partial class Dimension
    {
        public double GetSystemValue2(string configuration) { throw StandIn.Todo("Dimension.GetSystemValue2"); }
        public int SetSystemValue3(double value, int option, object configurations) { throw StandIn.Todo("Dimension.SetSystemValue3"); }
    }

    public partial class CustomPropertyManager
    {
        public int Add3(string name, int type, string value, int option) { throw StandIn.Todo("CustomPropertyManager.Add3"); }
        public int Get5(string name, bool useCached, out string value, out string resolvedValue, out bool wasResolved) { throw StandIn.Todo("CustomPropertyManager.Get5"); }
        public object GetNames() { throw StandIn.Todo("CustomPropertyManager.GetNames"); }
    }

    /// <summary>The indexed CustomPropertyManager property of the interop, which C# cannot declare: indexed by configuration name.</summary>
    public partial class CustomPropertyManagerIndexer
    {
        public CustomPropertyManager this[string configuration] { get { throw StandIn.Todo("IModelDocExtension.CustomPropertyManager"); } }
    }

    public partial class ModelDocExtension
    {
        public CustomPropertyManagerIndexer CustomPropertyManager { get { throw StandIn.Todo("IModelDocExtension.CustomPropertyManager"); } }
        public CustomPropertyManager get_CustomPropertyManager(string configuration) { throw StandIn.Todo("ModelDocExtension.get_CustomPropertyManager"); }
        public object GetMaterialPropertyValues(int option, object configurations) { throw StandIn.Todo("ModelDocExtension.GetMaterialPropertyValues"); }
        public void SetMaterialPropertyValues(double[] values, int option, object configurations) { throw StandIn.Todo("ModelDocExtension.SetMaterialPropertyValues"); }
    }
}
