// Stand-in for the CAD application's assemblies (SolidWorks.Interop.sldworks): components,
// their transforms and states, mates and interference.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class AssemblyDoc : ModelDoc2
    {
        internal AssemblyDoc(SldWorks app) : base(app, 2) { }
        public Component2 AddComponent4(string compName, string configName, double x, double y, double z) { throw StandIn.Todo("AssemblyDoc.AddComponent4"); }
        public Component2 AddComponent5(string compName, int configOption, string newConfigName, bool useConfigForPartReferences, string existingConfigName, double x, double y, double z) { throw StandIn.Todo("AssemblyDoc.AddComponent5"); }
        public Mate2 AddMate5(int mateType, int align, bool flip, double distance, double distanceUpper, double distanceLower, double gearNumerator, double gearDenominator, double angle, double angleUpper, double angleLower, bool forPositioningOnly, bool lockRotation, int widthOption, out int errorStatus) { throw StandIn.Todo("AssemblyDoc.AddMate5"); }
        public void FixComponent() { throw StandIn.Todo("AssemblyDoc.FixComponent"); }
        public void UnfixComponent() { throw StandIn.Todo("AssemblyDoc.UnfixComponent"); }
        public object GetComponents(bool topLevelOnly) { throw StandIn.Todo("AssemblyDoc.GetComponents"); }
        public InterferenceDetectionMgr InterferenceDetectionManager { get { throw StandIn.Todo("AssemblyDoc.InterferenceDetectionManager"); } }
        public bool ReplaceComponents2(string fileName, string configName, bool replaceAllInstances, int useConfigChoice, bool reattachMates) { throw StandIn.Todo("AssemblyDoc.ReplaceComponents2"); }
    }

    public partial class Component2
    {
        public bool ExcludeFromBOM { get; set; }
        public string Name2 { get; set; }
        public string ReferencedConfiguration { get; set; }
        public int Visible { get; set; }
        public object MaterialPropertyValues { get; set; }
        public MathTransform Transform2 { get; set; }
        public Feature FeatureByName(string name) { throw StandIn.Todo("Component2.FeatureByName"); }
        public object GetCorresponding(object entity) { throw StandIn.Todo("Component2.GetCorresponding"); }
        public object GetMaterialPropertyValues2(int option, object configurations) { throw StandIn.Todo("Component2.GetMaterialPropertyValues2"); }
        public void SetMaterialPropertyValues2(double[] values, int option, object configurations) { throw StandIn.Todo("Component2.SetMaterialPropertyValues2"); }
        public object GetModelDoc2() { throw StandIn.Todo("Component2.GetModelDoc2"); }
        public string GetPathName() { throw StandIn.Todo("Component2.GetPathName"); }
        public bool IsSuppressed() { throw StandIn.Todo("Component2.IsSuppressed"); }
        public bool Select4(bool append, SelectData data, bool showPopup) { throw StandIn.Todo("Component2.Select4"); }
        public int SetSuppression2(int state) { throw StandIn.Todo("Component2.SetSuppression2"); }
        public bool SetTransformAndSolve2(MathTransform transform) { throw StandIn.Todo("Component2.SetTransformAndSolve2"); }
    }

    public class Mate2 { }

    public class MathTransform { public object ArrayData { get; set; } }

    public class Interference
    {
        public object Components { get; set; }
        public bool Ignore { get; set; }
        public bool IsFastener { get; set; }
        public bool IsPossibleInterference { get; set; }
        public double Volume { get; set; }
    }

    public partial class InterferenceDetectionMgr
    {
        public bool IgnoreHiddenBodies { get; set; }
        public bool IncludeMultibodyPartInterferences { get; set; }
        public bool TreatCoincidenceAsInterference { get; set; }
        public bool TreatSubAssembliesAsComponents { get; set; }
        public void Done() { throw StandIn.Todo("InterferenceDetectionMgr.Done"); }
        public int GetInterferenceCount() { throw StandIn.Todo("InterferenceDetectionMgr.GetInterferenceCount"); }
        public object GetInterferences() { throw StandIn.Todo("InterferenceDetectionMgr.GetInterferences"); }
    }

    internal static class StandIn
    {
        /// <summary>A member whose behaviour another issue brings.</summary>
        public static NotImplementedException Todo(string member) { return new NotImplementedException("stand-in: " + member); }
    }
}
