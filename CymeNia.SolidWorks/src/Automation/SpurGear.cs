/*
 * Holds the settings for a spur gear generated by a rack cutter, a part spec that adds face width,
 * bore and output path, and a read-only result that carries the profile points and key diameters.
 * The constructors only set defaults and the setters accept any value, so nothing in these types
 * checks that the settings are consistent.
 */
using System.Collections.Generic;

namespace CymeNia.SolidWorks.Automation {
    public class RackGeneratedSpurGearSpec {
        /// <summary>
        /// Starting values for each setting. A caller that changes only some properties keeps these
        /// for the rest.
        /// </summary>
        public RackGeneratedSpurGearSpec() {
            ToothCount = 40;
            ModuleMm = 2;
            PressureAngleDeg = 20;
            AddendumCoefficient = 1;
            DedendumCoefficient = 1.25;
            ClearanceCoefficient = 0.25;
            CutterTipRadiusCoefficient = 0.38;
            ProfileShiftCoefficient = 0;
            BacklashMm = 0;
            ChordToleranceMm = 0.005;
        }
        public int ToothCount { get; set; }
        public double ModuleMm { get; set; }
        public double PressureAngleDeg { get; set; }
        public double AddendumCoefficient { get; set; }
        public double DedendumCoefficient { get; set; }
        public double ClearanceCoefficient { get; set; }
        public double CutterTipRadiusCoefficient { get; set; }
        public double ProfileShiftCoefficient { get; set; }
        public double BacklashMm { get; set; }
        public double ChordToleranceMm { get; set; }
    }
    /// <summary>
    /// The base constructor runs first, so a new part spec has every gear default plus a face width
    /// of 10 and a bore of 0. OutputPath stays null until it is set.
    /// </summary>
    public sealed class SpurGearPartSpec : RackGeneratedSpurGearSpec {
        public SpurGearPartSpec() {
            FaceWidthMm = 10;
            BoreDiameterMm = 0;
        }
        public double FaceWidthMm { get; set; }
        public double BoreDiameterMm { get; set; }
        public string OutputPath { get; set; }
    }
    public sealed class RackGeneratedSpurGearProfile {
        /// <summary>
        /// Only code in this assembly can build a profile. The point list is stored as the same
        /// reference the caller passed, so later edits to that list show through PointsMm.
        /// </summary>
        internal RackGeneratedSpurGearProfile(IList<Point2Mm> pointsMm, double pitchDiameterMm,
            double baseDiameterMm, double outsideDiameterMm, double rootDiameterMm,
            double cutterTipRadiusMm, double maximumChordDeviationMm) {
            PointsMm = pointsMm;
            PitchDiameterMm = pitchDiameterMm;
            BaseDiameterMm = baseDiameterMm;
            OutsideDiameterMm = outsideDiameterMm;
            RootDiameterMm = rootDiameterMm;
            CutterTipRadiusMm = cutterTipRadiusMm;
            MaximumChordDeviationMm = maximumChordDeviationMm;
        }
        public IList<Point2Mm> PointsMm { get; private set; }
        public double PitchDiameterMm { get; private set; }
        public double BaseDiameterMm { get; private set; }
        public double OutsideDiameterMm { get; private set; }
        public double RootDiameterMm { get; private set; }
        public double CutterTipRadiusMm { get; private set; }
        public double MaximumChordDeviationMm { get; private set; }
    }
}
