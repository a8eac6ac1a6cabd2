// Stand-in for the CAD application's motion studies (SolidWorks.Interop.swmotionstudy and the
// motor definition of SolidWorks.Interop.sldworks).
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.Interop.swmotionstudy
{
    public partial class MotionStudyManager
    {
        public MotionStudy CreateMotionStudy() { throw StandIn.Todo("MotionStudyManager.CreateMotionStudy"); }
        public MotionStudy GetMotionStudy(string name) { throw StandIn.Todo("MotionStudyManager.GetMotionStudy"); }
        public int GetMotionStudyCount() { throw StandIn.Todo("MotionStudyManager.GetMotionStudyCount"); }
        public object GetMotionStudyNames() { throw StandIn.Todo("MotionStudyManager.GetMotionStudyNames"); }
    }

    public partial class MotionStudy
    {
        public string Name { get; set; }
        public int StudyType { get; set; }
        public bool IsActive { get { throw StandIn.Todo("MotionStudy.IsActive"); } }
        public bool IsPlaying { get { throw StandIn.Todo("MotionStudy.IsPlaying"); } }
        public bool Activate() { throw StandIn.Todo("MotionStudy.Activate"); }
        public bool Calculate() { throw StandIn.Todo("MotionStudy.Calculate"); }
        public bool Play() { throw StandIn.Todo("MotionStudy.Play"); }
        public object CreateDefinition(int type) { throw StandIn.Todo("MotionStudy.CreateDefinition"); }
        public object CreateFeature(SimulationMotorFeatureData definition) { throw StandIn.Todo("MotionStudy.CreateFeature"); }
        public double GetDuration() { throw StandIn.Todo("MotionStudy.GetDuration"); }
        public bool SetDuration(double seconds) { throw StandIn.Todo("MotionStudy.SetDuration"); }
        public object GetMotionFeatures() { throw StandIn.Todo("MotionStudy.GetMotionFeatures"); }
        public int GetMotionFeaturesCount() { throw StandIn.Todo("MotionStudy.GetMotionFeaturesCount"); }
        public int GetNumOfExternalForces() { throw StandIn.Todo("MotionStudy.GetNumOfExternalForces"); }
        public int GetNumOfExternalMotors() { throw StandIn.Todo("MotionStudy.GetNumOfExternalMotors"); }
        public object GetResults(int studyType) { throw StandIn.Todo("MotionStudy.GetResults"); }
    }

    public partial class MotionStudyResults
    {
        public bool IsOutOfDate() { throw StandIn.Todo("MotionStudyResults.IsOutOfDate"); }
    }
}

namespace SolidWorks.Interop.sldworks
{
    public partial class SimulationMotorFeatureData
    {
        public IEntity DirectionReference { get; set; }
        public IEntity Location { get; set; }
        public object[] LoadReferences { get; set; }
        public Component2 RelativeComponent { get; set; }
        public bool ReverseDirection { get; set; }
        public void ConstantSpeedMotor(double speed) { throw StandIn.Todo("SimulationMotorFeatureData.ConstantSpeedMotor"); }
    }

    public partial class ModelDocExtension
    {
        public object GetMotionStudyManager() { throw StandIn.Todo("ModelDocExtension.GetMotionStudyManager"); }
    }
}
