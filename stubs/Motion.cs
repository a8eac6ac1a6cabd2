// Stand-in for the CAD application's motion studies (SolidWorks.Interop.swmotionstudy and the
// motor definition of SolidWorks.Interop.sldworks): an assembly's studies with constant-speed
// rotary motors, whose results are computed from each motor's speed and the study's duration.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.Interop.swmotionstudy
{
    public partial class MotionStudyManager
    {
        private readonly AssemblyDoc assembly;
        internal MotionStudyManager(AssemblyDoc assembly) { this.assembly = assembly; }

        /// <summary>A new study named "Motion Study" and the first number no study uses.</summary>
        public MotionStudy CreateMotionStudy()
        {
            int number = 1;
            while (assembly.Studies.Any(item => item.Name == "Motion Study " + number)) number++;
            var study = new MotionStudy(assembly) { Name = "Motion Study " + number };
            assembly.Studies.Add(study);
            return study;
        }

        public MotionStudy GetMotionStudy(string name) { return assembly.Studies.FirstOrDefault(item => item.Name == name); }
        public int GetMotionStudyCount() { return assembly.Studies.Count; }
        public object GetMotionStudyNames() { return assembly.Studies.Select(item => (object)item.Name).ToArray(); }
    }

    public partial class MotionStudy
    {
        private const int RotaryMotorDefinition = 78;
        private readonly AssemblyDoc assembly;
        private readonly List<Feature> motors = new List<Feature>();
        private double duration = 5;
        private MotionStudyResults results;

        internal MotionStudy(AssemblyDoc assembly) { this.assembly = assembly; }

        public string Name { get; set; }
        public int StudyType { get; set; }
        public bool IsActive { get { return assembly.ActiveStudy == this; } }
        /// <summary>Playback ends within <see cref="Play"/>.</summary>
        public bool IsPlaying { get { return false; } }
        public bool Activate() { assembly.ActiveStudy = this; return true; }

        /// <summary>Computes each motor's turns and end angle over the duration.</summary>
        public bool Calculate()
        {
            results = new MotionStudyResults();
            foreach (var motor in motors)
            {
                var data = (SimulationMotorFeatureData)motor.GetSpecificFeature2();
                double turns = data.Speed * duration / 60;
                results.Motors[motor.Name] = new[] { turns, 2 * Math.PI * turns * (data.ReverseDirection ? -1 : 1) };
            }
            return true;
        }

        /// <summary>Plays the calculated results; false when there are none or they are out of date.</summary>
        public bool Play() { return results != null && !results.IsOutOfDate(); }

        public object CreateDefinition(int type) { return type == RotaryMotorDefinition ? new SimulationMotorFeatureData() : null; }

        /// <summary>
        /// A motor feature turning the location's component about the direction reference's
        /// cylinder axis; null unless both are entities of this assembly's components, the
        /// direction a cylinder, and the speed is set.
        /// </summary>
        public object CreateFeature(SimulationMotorFeatureData definition)
        {
            var direction = definition == null ? null : definition.DirectionReference as ComponentEntity;
            var location = definition == null ? null : definition.Location as ComponentEntity;
            if (direction == null || location == null || direction.Component.Assembly != assembly || location.Component.Assembly != assembly
                || direction.Axis() == null || definition.RelativeComponent == null || double.IsNaN(definition.Speed)) return null;
            int number = 1;
            while (motors.Any(item => item.Name == "RotaryMotor" + number)) number++;
            var feature = new Feature(assembly, "RotaryMotor" + number, "RotaryMotor", definition);
            motors.Add(feature);
            Outdate();
            return feature;
        }

        public double GetDuration() { return duration; }

        public bool SetDuration(double seconds)
        {
            if (seconds <= 0) return false;
            duration = seconds;
            Outdate();
            return true;
        }

        private void Outdate() { if (results != null) results.OutOfDate = true; }

        public object GetMotionFeatures() { return motors.Cast<object>().ToArray(); }
        public int GetMotionFeaturesCount() { return motors.Count; }
        /// <summary>The stand-in's studies hold motors only.</summary>
        public int GetNumOfExternalForces() { return 0; }
        public int GetNumOfExternalMotors() { return motors.Count; }
        /// <summary>The calculated results of the study's own type; null before calculation or for another type.</summary>
        public object GetResults(int studyType) { return studyType == StudyType ? results : null; }
    }

    public partial class MotionStudyResults
    {
        internal bool OutOfDate;
        /// <summary>By motor name: turns and end angle in radians (negative in reverse).</summary>
        internal readonly Dictionary<string, double[]> Motors = new Dictionary<string, double[]>();
        public bool IsOutOfDate() { return OutOfDate; }
    }
}

namespace SolidWorks.Interop.sldworks
{
    using SolidWorks.Interop.swmotionstudy;

    public partial class AssemblyDoc
    {
        internal readonly List<MotionStudy> Studies = new List<MotionStudy>();
        internal MotionStudy ActiveStudy;
    }

    public partial class SimulationMotorFeatureData
    {
        /// <summary>Revolutions per minute; NaN until set.</summary>
        internal double Speed = double.NaN;
        public IEntity DirectionReference { get; set; }
        public IEntity Location { get; set; }
        public object[] LoadReferences { get; set; }
        public Component2 RelativeComponent { get; set; }
        public bool ReverseDirection { get; set; }
        public void ConstantSpeedMotor(double speed) { Speed = speed; }
    }

    public partial class ModelDocExtension
    {
        /// <summary>The studies of an assembly; null for other documents.</summary>
        public object GetMotionStudyManager() { var assembly = Doc as AssemblyDoc; return assembly == null ? null : new MotionStudyManager(assembly); }
    }
}
