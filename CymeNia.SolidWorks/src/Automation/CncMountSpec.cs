/*
 * Mutable parameter set for the CNC mount command, with defaults filled in by the constructor.
 * SwPart.CreateCncMount calls ToArguments, which flattens every property into one snake_case map
 * for CncCommands.CreateCncMount. Callers change only the values they need before that call.
 */
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;
using CymeNia.SolidWorks.Tool;

namespace CymeNia.SolidWorks.Automation
{
    /// <summary>
    /// Plain data holder: setters accept any value and nothing here checks the dimensions against
    /// each other.
    /// </summary>
    public sealed class CncMountSpec
    {
        /// <summary>
        /// All lengths are in millimetres. TemplatePath, OutputPath and ParametersPath are not set
        /// here and stay null unless the caller assigns them.
        /// </summary>
        public CncMountSpec()
        {
            LengthMm = 120.0;
            WidthMm = 80.0;
            ThicknessMm = 18.0;
            BossLengthMm = 58.0;
            BossWidthMm = 34.0;
            BossHeightMm = 10.0;
            BaseCornerRadiusMm = 8.0;
            BossCornerRadiusMm = 5.0;
            TopChamferMm = 1.0;
            BottomChamferMm = 0.8;
            BossTopChamferMm = 0.8;
            HoleChamferMm = 0.5;
            MountHoleDiameterMm = 7.0;
            CounterboreDiameterMm = 13.0;
            CounterboreDepthMm = 4.0;
            MountHoleXMm = 46.0;
            MountHoleYMm = 28.0;
            DowelHoleDiameterMm = 5.0;
            DowelHoleXMm = 32.0;
            SlotLengthMm = 62.0;
            SlotWidthMm = 16.0;
            PocketLengthMm = 24.0;
            PocketWidthMm = 30.0;
            PocketCenterXMm = 43.0;
            PocketDepthMm = 4.0;
            Color = "metallic-silver";
        }
        public double LengthMm { get; set; }
        public double WidthMm { get; set; }
        public double ThicknessMm { get; set; }
        public double BossLengthMm { get; set; }
        public double BossWidthMm { get; set; }
        public double BossHeightMm { get; set; }
        public double BaseCornerRadiusMm { get; set; }
        public double BossCornerRadiusMm { get; set; }
        public double TopChamferMm { get; set; }
        public double BottomChamferMm { get; set; }
        public double BossTopChamferMm { get; set; }
        public double HoleChamferMm { get; set; }
        public double MountHoleDiameterMm { get; set; }
        public double CounterboreDiameterMm { get; set; }
        public double CounterboreDepthMm { get; set; }
        public double MountHoleXMm { get; set; }
        public double MountHoleYMm { get; set; }
        public double DowelHoleDiameterMm { get; set; }
        public double DowelHoleXMm { get; set; }
        public double SlotLengthMm { get; set; }
        public double SlotWidthMm { get; set; }
        public double PocketLengthMm { get; set; }
        public double PocketWidthMm { get; set; }
        public double PocketCenterXMm { get; set; }
        public double PocketDepthMm { get; set; }
        public string Color { get; set; }
        public string TemplatePath { get; set; }
        public string OutputPath { get; set; }
        public string ParametersPath { get; set; }

        /// <summary>
        /// Every property is sent on each call, including null paths. Each key is the property name
        /// in snake_case, so LengthMm becomes length_mm; the handler, not this class, decides how
        /// nulls and values are used.
        /// </summary>
        internal Arguments ToArguments()
        {
            return ApiBridge.Args("length_mm",LengthMm,"width_mm",WidthMm,"thickness_mm",ThicknessMm,"boss_length_mm",BossLengthMm,"boss_width_mm",BossWidthMm,"boss_height_mm",BossHeightMm,"base_corner_radius_mm",BaseCornerRadiusMm,"boss_corner_radius_mm",BossCornerRadiusMm,"top_chamfer_mm",TopChamferMm,"bottom_chamfer_mm",BottomChamferMm,"boss_top_chamfer_mm",BossTopChamferMm,"hole_chamfer_mm",HoleChamferMm,"mount_hole_diameter_mm",MountHoleDiameterMm,"counterbore_diameter_mm",CounterboreDiameterMm,"counterbore_depth_mm",CounterboreDepthMm,"mount_hole_x_mm",MountHoleXMm,"mount_hole_y_mm",MountHoleYMm,"dowel_hole_diameter_mm",DowelHoleDiameterMm,"dowel_hole_x_mm",DowelHoleXMm,"slot_length_mm",SlotLengthMm,"slot_width_mm",SlotWidthMm,"pocket_length_mm",PocketLengthMm,"pocket_width_mm",PocketWidthMm,"pocket_center_x_mm",PocketCenterXMm,"pocket_depth_mm",PocketDepthMm,"color",Color,"template_path",TemplatePath,"output_path",OutputPath,"parameters_path",ParametersPath);
        }
    }

}
