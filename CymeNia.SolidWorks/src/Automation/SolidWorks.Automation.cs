/*
 * Provides the public automation entry point: a session object that serializes access to the
 * application, plus typed option objects that are flattened into keyed maps for the tool layer.
 * Connect acquires a SerialGate before opening the inner Tool session, the session forwards its
 * document calls to that inner session, and Dispose releases the gate last. Each spec class sets
 * its defaults in its constructor and turns its properties into a case-insensitive dictionary of
 * snake_case keys. Most wrap that dictionary in Arguments, while HoleFeatureSpec and the
 * edge-query classes return plain dictionaries. Nullable properties are written only when they
 * have a value, and point lists become lists of two-element object arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CymeNia.SolidWorks.Tool;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Automation
{
    /// <summary>
    /// Wraps a Tool.SolidWorksSession so that the instance holds a SerialGate from creation to
    /// disposal. The constructor is private, so Connect is the only way to build one here, and it
    /// always supplies a gate it has just acquired. Every document method below only forwards to
    /// the inner session.
    /// </summary>
    public sealed class SolidWorksSession : IDisposable
    {
        /// <summary>
        /// Acquired in Connect before the inner session exists, and released only at the very end
        /// of Dispose, so the whole connection lifetime runs while the gate is held.
        /// </summary>
        private readonly SerialGate gate;
        private readonly Tool.SolidWorksSession inner;
        /// <summary>
        /// Set at Connect. Dispose uses it together with inner.OwnsApplication to decide whether to
        /// call ExitApp.
        /// </summary>
        private readonly bool quitOwnedApplicationOnDispose;
        /// <summary>
        /// Makes Dispose run its steps at most once.
        /// </summary>
        private bool disposed;
        private SolidWorksSession(SerialGate gate, Tool.SolidWorksSession inner, bool quitOwnedApplicationOnDispose)
        {
            this.gate = gate;
            this.inner = inner;
            this.quitOwnedApplicationOnDispose = quitOwnedApplicationOnDispose;
        }
        /// <summary>
        /// Internal access to the wrapped session, for code in this assembly that needs the
        /// tool-level API directly.
        /// </summary>
        internal Tool.SolidWorksSession Inner { get { return inner; } }
        public SldWorks Application { get { return inner.Application; } }
        public bool OwnsApplication { get { return inner.OwnsApplication; } }
        public int[] BaselineProcessIds { get { return inner.BaselineProcessIds; } }
        /// <summary>
        /// Acquires the gate first and passes it mutexTimeoutSeconds, so the inner connection is
        /// made while the gate is held. If the inner Connect or the constructor throws, the catch
        /// disposes the gate and rethrows. Without that, a failed connection would keep the gate
        /// held with no object left to release it.
        /// </summary>
        public static SolidWorksSession Connect(bool visible = true, bool closeOwnedDocuments = false, int mutexTimeoutSeconds = 120, bool quitOwnedApplicationOnDispose = false, string progId = null)
        {
            SerialGate acquired = SerialGate.Acquire(mutexTimeoutSeconds);
            try
            {
                return new SolidWorksSession(acquired, Tool.SolidWorksSession.Connect(visible, closeOwnedDocuments, progId), quitOwnedApplicationOnDispose);
            }
            catch { acquired.Dispose(); throw; }
        }
        public ModelDoc2 ActiveDocumentRequired() { return inner.ActiveDocumentRequired(); }
        public ModelDoc2 NewDocument(string documentType = "part", string templatePath = null) { return inner.NewDocument(documentType, templatePath); }
        public ModelDoc2 OpenDocument(string path, bool readOnly = false, bool silent = true) { return inner.OpenDocument(path, readOnly, silent); }
        public ModelDoc2 ImportMeshReference(string path) { return inner.ImportMeshReference(path); }
        public void ActivateDocument(ModelDoc2 document) { inner.ActivateDocument(document); }
        public void CloseOwnedDocument(ModelDoc2 document) { inner.CloseOwnedDocument(document); }
        /// <summary>
        /// Forwards to CloseOwnedDocumentsNow on the inner session, which is a differently named
        /// method from the single-document CloseOwnedDocument above.
        /// </summary>
        public void CloseOwnedDocuments() { inner.CloseOwnedDocumentsNow(); }
        public string FindTemplate(string documentType = "part") { return inner.FindTemplate(documentType); }
        /// <summary>
        /// Three steps run in a fixed order: dispose the inner session, optionally exit the
        /// application, then release the gate. The nested finally blocks mean ExitApp is still
        /// attempted if inner.Dispose throws, and the gate is still released if ExitApp throws.
        /// ExitApp is called only when quitOwnedApplicationOnDispose is true and the inner session
        /// reports that it owns the application, so an instance this session did not start is not
        /// exited here.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            // The flag is set before any cleanup runs, so a second call returns at once even if
            // the first call threw partway through.
            disposed = true;
            try { inner.Dispose(); }
            finally
            {
                try
                {
                    if (quitOwnedApplicationOnDispose && inner.OwnsApplication) inner.Application.ExitApp();
                }
                finally { gate.Dispose(); }
            }
        }
    }
    /// <summary>
    /// Immutable 2D point. ToArray boxes the coordinates into a two-element object array, so (3, 4)
    /// becomes { 3.0, 4.0 }. This is the form the spec classes put under points_mm.
    /// </summary>
    public sealed class Point2Mm { public Point2Mm(double x, double y) { X = x; Y = y; } public double X { get; private set; } public double Y { get; private set; } internal object[] ToArray() { return new object[] { X, Y }; } }
    /// <summary>
    /// Options for one sketch-plus-feature operation. ToArguments flattens them into snake_case
    /// keys for the tool layer.
    /// </summary>
    public sealed class ProfileFeatureSpec
    {
        /// <summary>
        /// With these defaults, a new spec describes a boss built from a 40 by 30 center rectangle
        /// on the front plane, extruded 10 in one direction and merged. The polygon and revolve
        /// fields hold defaults of 6 sides, inscribed, and 360 degrees.
        /// </summary>
        public ProfileFeatureSpec() { FeatureType = "boss"; ProfileType = "center-rectangle"; Plane = "front"; WidthMm = 40; HeightMm = 30; RadiusMm = 10; DepthMm = 10; Direction = true; Merge = true; ThroughAll = false; AngleDeg = 360; Sides = 6; Inscribed = true; CloseProfile = true; PointsMm = new List<Point2Mm>(); }
        public string FeatureType { get; set; }
        public string ProfileType { get; set; }
        public string Plane { get; set; }
        public bool CreateNewPart { get; set; }
        public string TemplatePath { get; set; }
        public double? OffsetPlaneMm { get; set; }
        public string SupportName { get; set; }
        public string SketchName { get; set; }
        public string FeatureName { get; set; }
        public double CenterXMm { get; set; }
        public double CenterYMm { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double RadiusMm { get; set; }
        public double? X1Mm { get; set; }
        public double? Y1Mm { get; set; }
        public double? X2Mm { get; set; }
        public double? Y2Mm { get; set; }
        public int Sides { get; set; }
        public bool Inscribed { get; set; }
        public string CapSide { get; set; }
        public bool CloseProfile { get; set; }
        public IList<Point2Mm> PointsMm { get; set; }
        public double? AxisX1Mm { get; set; }
        public double? AxisY1Mm { get; set; }
        public double? AxisX2Mm { get; set; }
        public double? AxisY2Mm { get; set; }
        public bool AutoDimension { get; set; }
        public double DepthMm { get; set; }
        public double StartOffsetMm { get; set; }
        public bool FlipStartOffset { get; set; }
        public bool Direction { get; set; }
        public bool Merge { get; set; }
        public bool ThroughAll { get; set; }
        public double AngleDeg { get; set; }
        public bool ReverseDirection { get; set; }
        public int? ExpectedBodyCount { get; set; }
        public string OutputPath { get; set; }
        /// <summary>
        /// Keys are matched case-insensitively. String properties go through ApiBridge.Put, and
        /// non-nullable numbers and flags are always written. Nullable properties are written only
        /// when set, so a consumer can tell "unset" from zero. For example, CenterXMm = 0 still
        /// produces center_x_mm = 0, but X1Mm = null produces no x1_mm key at all.
        /// </summary>
        internal Arguments ToArguments()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            ApiBridge.Put(values, "feature_type", FeatureType); ApiBridge.Put(values, "profile_type", ProfileType); ApiBridge.Put(values, "plane", Plane);
            values["create_new_part"] = CreateNewPart; ApiBridge.Put(values, "template_path", TemplatePath);
            if (OffsetPlaneMm.HasValue) values["offset_plane_mm"] = OffsetPlaneMm.Value;
            ApiBridge.Put(values, "support_name", SupportName); ApiBridge.Put(values, "sketch_name", SketchName); ApiBridge.Put(values, "feature_name", FeatureName);
            values["center_x_mm"] = CenterXMm; values["center_y_mm"] = CenterYMm; values["width_mm"] = WidthMm; values["height_mm"] = HeightMm; values["radius_mm"] = RadiusMm;
            if (X1Mm.HasValue) values["x1_mm"] = X1Mm.Value; if (Y1Mm.HasValue) values["y1_mm"] = Y1Mm.Value; if (X2Mm.HasValue) values["x2_mm"] = X2Mm.Value; if (Y2Mm.HasValue) values["y2_mm"] = Y2Mm.Value;
            values["sides"] = Sides; values["inscribed"] = Inscribed; values["angle_deg"] = AngleDeg; ApiBridge.Put(values, "cap_side", CapSide); values["close_profile"] = CloseProfile;
            // points_mm is added only for a non-empty list. Every entry must be non-null, because
            // ToArray is called on each entry directly.
            if (PointsMm != null && PointsMm.Count > 0) { List<object> points = new List<object>(); foreach (Point2Mm point in PointsMm) points.Add(point.ToArray()); values["points_mm"] = points; }
            if (AxisX1Mm.HasValue) values["axis_x1_mm"] = AxisX1Mm.Value; if (AxisY1Mm.HasValue) values["axis_y1_mm"] = AxisY1Mm.Value; if (AxisX2Mm.HasValue) values["axis_x2_mm"] = AxisX2Mm.Value; if (AxisY2Mm.HasValue) values["axis_y2_mm"] = AxisY2Mm.Value; values["auto_dimension"] = AutoDimension;
            values["depth_mm"] = DepthMm; values["start_offset_mm"] = StartOffsetMm; values["flip_start_offset"] = FlipStartOffset; values["direction"] = Direction; values["merge"] = Merge; values["through_all"] = ThroughAll; values["reverse_direction"] = ReverseDirection;
            if (ExpectedBodyCount.HasValue) values["expected_body_count"] = ExpectedBodyCount.Value; ApiBridge.Put(values, "output_path", OutputPath);
            return new Arguments(values);
        }
    }
    /// <summary>
    /// Describes one cross-section of a canted loft. By default it is a 4-sided inscribed polygon
    /// of radius 10 centred at the origin.
    /// </summary>
    public sealed class CantedLoftSectionSpec
    {
        public CantedLoftSectionSpec() { ProfileType = "polygon"; RadiusMm = 10; Sides = 4; Inscribed = true; PointsMm = new List<Point2Mm>(); }
        public string ProfileType { get; set; }
        public string SketchName { get; set; }
        public double CenterXMm { get; set; }
        public double CenterYMm { get; set; }
        public double RadiusMm { get; set; }
        public int Sides { get; set; }
        public bool Inscribed { get; set; }
        public IList<Point2Mm> PointsMm { get; set; }
        internal Arguments ToArguments()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // close_profile is always written as true, so a loft section is always requested as a
            // closed profile.
            ApiBridge.Put(values, "profile_type", ProfileType); values["center_x_mm"] = CenterXMm; values["center_y_mm"] = CenterYMm; values["radius_mm"] = RadiusMm; values["sides"] = Sides; values["inscribed"] = Inscribed; values["close_profile"] = true;
            if (PointsMm != null && PointsMm.Count > 0)
            {
                List<object> points = new List<object>();
                // A null point is kept as a null entry instead of being skipped, so the positions
                // of the other points in the list do not shift.
                foreach (Point2Mm point in PointsMm) points.Add(point == null ? null : point.ToArray());
                values["points_mm"] = points;
            }
            return new Arguments(values);
        }
    }
    /// <summary>
    /// By default the base section has radius 10 and the tip section radius 6, on a support plane
    /// 30 from the base. Both sections and the support plane get fixed names, and one resulting
    /// body is expected.
    /// </summary>
    public sealed class CantedLoftSpec
    {
        public CantedLoftSpec() { BaseSection = new CantedLoftSectionSpec { SketchName = "CantedLoft_Base_Profile" }; TipSection = new CantedLoftSectionSpec { RadiusMm = 6, SketchName = "CantedLoft_Tip_Profile" }; OffsetPlaneMm = 30; SupportName = "CantedLoft_Tip_Plane"; FeatureName = "CantedLoft"; Merge = true; ExpectedBodyCount = 1; }
        public CantedLoftSectionSpec BaseSection { get; set; }
        public CantedLoftSectionSpec TipSection { get; set; }
        public double OffsetPlaneMm { get; set; }
        public string SupportName { get; set; }
        public string FeatureName { get; set; }
        public bool Merge { get; set; }
        public int? ExpectedBodyCount { get; set; }
        public string OutputPath { get; set; }
    }
    /// <summary>
    /// Read-only result of a canted loft. All values are fixed at construction.
    /// </summary>
    public sealed class CantedLoftResult
    {
        /// <summary>
        /// FeatureName is read from feature.Name once, at construction. It becomes the empty string
        /// when no feature is given, so callers never see null there.
        /// </summary>
        internal CantedLoftResult(Feature feature, string baseSketchName, string tipSketchName, string supportName, double offsetPlaneMm, int selectedProfileCount, int bodyCount, string outputPath)
        { Feature = feature; FeatureName = feature == null ? string.Empty : feature.Name; BaseSketchName = baseSketchName; TipSketchName = tipSketchName; SupportName = supportName; OffsetPlaneMm = offsetPlaneMm; SelectedProfileCount = selectedProfileCount; BodyCount = bodyCount; OutputPath = outputPath; }
        public Feature Feature { get; private set; }
        public string FeatureName { get; private set; }
        public string BaseSketchName { get; private set; }
        public string TipSketchName { get; private set; }
        public string SupportName { get; private set; }
        public double OffsetPlaneMm { get; private set; }
        public int SelectedProfileCount { get; private set; }
        public int BodyCount { get; private set; }
        public string OutputPath { get; private set; }
    }
    /// <summary>
    /// Options for a single hole feature. By default it is a through hole of diameter 5 on the
    /// front plane, with a 90-degree included angle.
    /// </summary>
    public sealed class HoleFeatureSpec
    {
        public HoleFeatureSpec() { HoleType = "through"; Plane = "front"; FeatureName = "CSharp_Hole"; DiameterMm = 5; IncludedAngleDeg = 90; Direction = true; }
        public string HoleType { get; set; }
        public string Plane { get; set; }
        public string FeatureName { get; set; }
        public double CenterXMm { get; set; }
        public double CenterYMm { get; set; }
        public double DiameterMm { get; set; }
        public double? DepthMm { get; set; }
        public double? CounterboreDiameterMm { get; set; }
        public double? CounterboreDepthMm { get; set; }
        public double? CountersinkDiameterMm { get; set; }
        public double? SlotEndXMm { get; set; }
        public double? SlotEndYMm { get; set; }
        public double IncludedAngleDeg { get; set; }
        public bool Direction { get; set; }
        public int? ExpectedBodyCount { get; set; }
        /// <summary>
        /// Returns a plain dictionary rather than Arguments. Its key names differ from the other
        /// specs: the hole type is written as feature_kind and the plane as plane_name.
        /// </summary>
        internal Dictionary<string, object> ToMap()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            values["feature_kind"] = HoleType; values["plane_name"] = Plane; values["feature_name"] = FeatureName; values["center_x_mm"] = CenterXMm; values["center_y_mm"] = CenterYMm; values["diameter_mm"] = DiameterMm; values["direction"] = Direction; values["included_angle_deg"] = IncludedAngleDeg;
            // The counterbore and countersink diameters share the secondary_diameter_mm key. The
            // countersink value is written second, so it wins when both are set. For example,
            // counterbore 10 and countersink 12 leave secondary_diameter_mm = 12.
            if (DepthMm.HasValue) values["depth_mm"] = DepthMm.Value; if (CounterboreDiameterMm.HasValue) values["secondary_diameter_mm"] = CounterboreDiameterMm.Value; if (CounterboreDepthMm.HasValue) values["secondary_depth_mm"] = CounterboreDepthMm.Value; if (CountersinkDiameterMm.HasValue) values["secondary_diameter_mm"] = CountersinkDiameterMm.Value;
            if (SlotEndXMm.HasValue) values["slot_end_x_mm"] = SlotEndXMm.Value; if (SlotEndYMm.HasValue) values["slot_end_y_mm"] = SlotEndYMm.Value;
            return values;
        }
    }
    /// <summary>
    /// One option bag shared by several part operations, chosen by the Operation string, which is
    /// passed through unchanged under the operation key.
    /// </summary>
    public sealed class AdvancedPartFeatureSpec
    {
        public AdvancedPartFeatureSpec()
        {
            // Defaults: one expected body, a count of 2 by 1, 360 degrees, equal spacing, the
            // reference hidden, the max side along z, axes x and y, the right plane, two-sided,
            // and drafting outward.
            ExpectedBodyCount = 1;
            Count = 2;
            Count2 = 1;
            AngleDeg = 360;
            EqualSpacing = true;
            HideReference = true;
            FaceAxis = "z";
            FaceSide = "max";
            Axis = "x";
            Axis2 = "y";
            Plane = "right";
            TwoSided = true;
            DraftOutward = true;
        }
        public string Operation { get; set; }
        public string FeatureName { get; set; }
        public string ResultName { get; set; }
        public double ThicknessMm { get; set; }
        public string FaceAxis { get; set; }
        public string FaceSide { get; set; }
        public bool Outward { get; set; }
        public string MirrorPlane { get; set; }
        public int Count { get; set; }
        public int Count2 { get; set; }
        public double SpacingMm { get; set; }
        public double Spacing2Mm { get; set; }
        public string Axis { get; set; }
        public string Axis2 { get; set; }
        public double AngleDeg { get; set; }
        public bool Flip { get; set; }
        public bool Flip2 { get; set; }
        public bool GeometryPattern { get; set; }
        public bool EqualSpacing { get; set; }
        public string Plane { get; set; }
        public string ProfileType { get; set; }
        public IList<Point2Mm> PointsMm { get; set; }
        public bool TwoSided { get; set; }
        public bool ReverseThickness { get; set; }
        public bool ReverseMaterial { get; set; }
        public bool Drafted { get; set; }
        public bool DraftOutward { get; set; }
        public double DraftAngleDeg { get; set; }
        public bool NormalToSketch { get; set; }
        public int ExpectedBodyCount { get; set; }
        public bool HideReference { get; set; }
        public string OutputPath { get; set; }
        /// <summary>
        /// Unlike ProfileFeatureSpec, every number and flag here is written unconditionally,
        /// including expected_body_count, because ExpectedBodyCount is a plain int. It is therefore
        /// always 1 unless the caller changes it.
        /// </summary>
        internal Arguments ToArguments()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            ApiBridge.Put(values, "operation", Operation);
            ApiBridge.Put(values, "feature_name", FeatureName);
            ApiBridge.Put(values, "result_name", ResultName);
            values["thickness_mm"] = ThicknessMm;
            ApiBridge.Put(values, "face_axis", FaceAxis);
            ApiBridge.Put(values, "face_side", FaceSide);
            values["outward"] = Outward;
            ApiBridge.Put(values, "mirror_plane", MirrorPlane);
            values["count"] = Count;
            values["count2"] = Count2;
            values["spacing_mm"] = SpacingMm;
            values["spacing2_mm"] = Spacing2Mm;
            ApiBridge.Put(values, "axis", Axis);
            ApiBridge.Put(values, "axis2", Axis2);
            values["angle_deg"] = AngleDeg;
            values["flip"] = Flip;
            values["flip2"] = Flip2;
            values["geometry_pattern"] = GeometryPattern;
            values["equal_spacing"] = EqualSpacing;
            ApiBridge.Put(values, "plane", Plane);
            ApiBridge.Put(values, "profile_type", ProfileType);
            // Same rule as ProfileFeatureSpec: points_mm is added only for a non-empty list, and
            // each entry must be non-null.
            if (PointsMm != null && PointsMm.Count > 0)
            {
                List<object> points = new List<object>();
                foreach (Point2Mm point in PointsMm) points.Add(point.ToArray());
                values["points_mm"] = points;
            }
            values["two_sided"] = TwoSided;
            values["reverse_thickness"] = ReverseThickness;
            values["reverse_material"] = ReverseMaterial;
            values["drafted"] = Drafted;
            values["draft_outward"] = DraftOutward;
            values["draft_angle_deg"] = DraftAngleDeg;
            values["normal_to_sketch"] = NormalToSketch;
            values["expected_body_count"] = ExpectedBodyCount;
            values["hide_reference"] = HideReference;
            ApiBridge.Put(values, "output_path", OutputPath);
            return new Arguments(values);
        }
    }

    /// <summary>
    /// Options for treating edges: a size, a face chosen by axis and side within PlaneToleranceMm,
    /// and an optional linear or circular edge query. The nested query objects produce their own
    /// maps through ToMap.
    /// </summary>
    public sealed class EdgeTreatmentSpec
    {
        public EdgeTreatmentSpec()
        {
            Axis = "z";
            Side = "max";
            CurveType = "all";
            PlaneToleranceMm = 0.05;
            PreserveUnselectedCircularEdges = true;
            // By default at least one new round face is required, and circular edges that are not
            // selected are preserved.
            MinimumNewRoundFaces = 1;
        }
        public double SizeMm { get; set; }
        public string Axis { get; set; }
        public string Side { get; set; }
        public string CurveType { get; set; }
        public double PlaneToleranceMm { get; set; }
        public string FeatureName { get; set; }
        public bool PreserveUnselectedCircularEdges { get; set; }
        public int? ExpectedEdgeCount { get; set; }
        public int MinimumNewRoundFaces { get; set; }
        public LinearEdgeQuerySpec LinearQuery { get; set; }
        public CircleEdgeQuerySpec CircleQuery { get; set; }
    }

    /// <summary>
    /// Selects straight edges by direction axis, by optional fixed or midpoint coordinates, and by
    /// length bounds. The maximums default to 1000000 and the minimums to 0, so the length limits
    /// are very wide unless they are narrowed.
    /// </summary>
    public sealed class LinearEdgeQuerySpec
    {
        public LinearEdgeQuerySpec()
        {
            DirectionAxis = "z";
            CoordinateToleranceMm = 0.05;
            AngularToleranceDeg = 0.1;
            MaximumEdgeLengthMm = 1000000;
            MaximumTotalLengthMm = 1000000;
        }
        public string DirectionAxis { get; set; }
        public AxisCoordinatesMm ConstantCoordinatesMm { get; set; }
        public AxisCoordinatesMm MidpointCoordinatesMm { get; set; }
        public double CoordinateToleranceMm { get; set; }
        public double AngularToleranceDeg { get; set; }
        public double MinimumEdgeLengthMm { get; set; }
        public double MaximumEdgeLengthMm { get; set; }
        public double MinimumTotalLengthMm { get; set; }
        public double MaximumTotalLengthMm { get; set; }
        internal Dictionary<string, object> ToMap()
        {
            // ApiBridge.Map is called with alternating key and value arguments. Its result is then
            // extended with the indexer, so the dictionary it returns must be writable.
            Dictionary<string, object> values = ApiBridge.Map(
                "direction_axis", DirectionAxis,
                "coordinate_tolerance_mm", CoordinateToleranceMm,
                "angular_tolerance_deg", AngularToleranceDeg,
                "minimum_edge_length_mm", MinimumEdgeLengthMm,
                "maximum_edge_length_mm", MaximumEdgeLengthMm,
                "minimum_total_length_mm", MinimumTotalLengthMm,
                "maximum_total_length_mm", MaximumTotalLengthMm);
            // The coordinate constraints are nested as sub-maps and included only when set, so
            // leaving one null drops that constraint entirely rather than sending an empty map.
            if (ConstantCoordinatesMm != null) values["constant_coordinates_mm"] = ConstantCoordinatesMm.ToMap();
            if (MidpointCoordinatesMm != null) values["midpoint_coordinates_mm"] = MidpointCoordinatesMm.ToMap();
            return values;
        }
    }

    /// <summary>
    /// A partial point: each axis that is left null is simply left out of the map.
    /// </summary>
    public sealed class AxisCoordinatesMm
    {
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
        /// <summary>
        /// For example, Z = 5 alone gives { z: 5 }, and leaving all three null gives an empty map.
        /// </summary>
        internal Dictionary<string, object> ToMap()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (X.HasValue) values["x"] = X.Value;
            if (Y.HasValue) values["y"] = Y.Value;
            if (Z.HasValue) values["z"] = Z.Value;
            return values;
        }
    }

    /// <summary>
    /// Selects circular edges by axis, radius with a tolerance, and a bounded range for the centre.
    /// Every field is always sent.
    /// </summary>
    public sealed class CircleEdgeQuerySpec
    {
        public CircleEdgeQuerySpec()
        {
            Axis = "z";
            RadiusToleranceMm = 0.05;
            // Centre bounds default to plus or minus 1000000, so the centre range does not
            // restrict the search unless narrowed.
            CenterMinMm = -1000000;
            CenterMaxMm = 1000000;
            CenterToleranceMm = 0.05;
            AxisAlignment = 0.9999;
        }
        public string Axis { get; set; }
        public double RadiusMm { get; set; }
        public double RadiusToleranceMm { get; set; }
        public double CenterMinMm { get; set; }
        public double CenterMaxMm { get; set; }
        public double CenterToleranceMm { get; set; }
        public double AxisAlignment { get; set; }
        internal Dictionary<string, object> ToMap()
        {
            return ApiBridge.Map(
                "axis", Axis,
                "radius_mm", RadiusMm,
                "radius_tolerance_mm", RadiusToleranceMm,
                "center_min_mm", CenterMinMm,
                "center_max_mm", CenterMaxMm,
                "center_tolerance_mm", CenterToleranceMm,
                "axis_alignment", AxisAlignment);
        }
    }

    /// <summary>
    /// Describes one hole that a caller expects to find. It is serialized by ToMap.
    /// </summary>
    public sealed class ExpectedHoleSpec
    {
        /// <summary>
        /// PositionMm starts as an empty array, so position_mm holds an empty array rather than
        /// null unless a caller assigns null.
        /// </summary>
        public ExpectedHoleSpec() { PositionMm = new double[0]; }
        public string Id { get; set; }
        public double DiameterMm { get; set; }
        public double[] PositionMm { get; set; }
        public double[] Axis { get; set; }
        public double? MinimumAxialLengthMm { get; set; }
        internal Dictionary<string, object> ToMap()
        {
            // id, diameter_mm and position_mm are always present. axis is added only when
            // non-null, and minimum_axial_length_mm only when set.
            Dictionary<string, object> values = ApiBridge.Map("id", Id, "diameter_mm", DiameterMm, "position_mm", PositionMm);
            if (Axis != null) values["axis"] = Axis;
            if (MinimumAxialLengthMm.HasValue) values["minimum_axial_length_mm"] = MinimumAxialLengthMm.Value;
            return values;
        }
    }

    /// <summary>
    /// Options for a block containing a threaded hole. By default it is an M6 thread in a 50 by 32
    /// by 18 block, on the front face, with a 0.6 mouth chamfer, a visible helix and a
    /// metallic-silver colour.
    /// </summary>
    public sealed class ThreadedHoleBlockSpec
    {
        public ThreadedHoleBlockSpec()
        {
            Thread = "M6";
            BlockLengthMm = 50;
            BlockWidthMm = 32;
            BlockThicknessMm = 18;
            MouthChamferMm = 0.6;
            HoleFace = "front";
            VisibleHelix = true;
            Color = "metallic-silver";
        }
        public string Thread { get; set; }
        public double BlockLengthMm { get; set; }
        public double BlockWidthMm { get; set; }
        public double BlockThicknessMm { get; set; }
        public double HoleXMm { get; set; }
        public double HoleYMm { get; set; }
        public double? TapDrillMm { get; set; }
        public bool ThroughHole { get; set; }
        public double? ThreadDepthMm { get; set; }
        public double? PilotDepthMm { get; set; }
        public double MouthChamferMm { get; set; }
        public string HoleFace { get; set; }
        public bool VisibleHelix { get; set; }
        public string Color { get; set; }
        public string TemplatePath { get; set; }
        public string OutputPath { get; set; }
        public string ParametersPath { get; set; }
        internal Arguments ToArguments()
        {
            // Every non-nullable field and every string, including the template, output and
            // parameter paths, is passed to ApiBridge.Map whatever its value.
            Dictionary<string, object> values = ApiBridge.Map("thread", Thread, "block_length_mm", BlockLengthMm, "block_width_mm", BlockWidthMm, "block_thickness_mm", BlockThicknessMm, "hole_x_mm", HoleXMm, "hole_y_mm", HoleYMm, "through_hole", ThroughHole, "mouth_chamfer_mm", MouthChamferMm, "hole_face", HoleFace, "visible_helix", VisibleHelix, "color", Color, "template_path", TemplatePath, "output_path", OutputPath, "parameters_path", ParametersPath);
            // Tap drill, thread depth and pilot depth are optional. Each is left out of the map
            // when unset, so a missing key means the caller did not specify that value.
            if (TapDrillMm.HasValue) values["tap_drill_mm"] = TapDrillMm.Value;
            if (ThreadDepthMm.HasValue) values["thread_depth_mm"] = ThreadDepthMm.Value;
            if (PilotDepthMm.HasValue) values["pilot_depth_mm"] = PilotDepthMm.Value;
            return new Arguments(values);
        }
    }
}
