/*
 * Static facade classes that turn typed C# parameters into string-keyed argument maps and hand
 * them to command handlers in the Tool namespace. Most methods take a SolidWorksSession, pass its
 * Inner to a handler and return that handler's untyped object result. The maps use snake_case keys
 * built through ApiBridge.Args or ApiBridge.Map. Optional nullable values are added only when they
 * hold a value, so the handler sees a missing key rather than a null entry. The session comes
 * first, typically from SwConnect.Connect, and every later call works on that session's Inner.
 * Hole operations also recount the active document's solid bodies after the handler returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;
using CymeNia.SolidWorks.Tool;

namespace CymeNia.SolidWorks.Automation
{
    /// <summary>
    /// Installation lookup and session creation; the version and release overloads only resolve a
    /// ProgId from the catalog and then defer to Connect.
    /// </summary>
    public static class SwConnect
    {
        public static IList<SolidWorksInstallation> DiscoverInstallations() { return SolidWorksInstallationCatalog.Discover(); }
        public static SolidWorksInstallation FindInstallation(int year) { return SolidWorksInstallationCatalog.FindByYear(year); }
        public static SolidWorksInstallation FindInstallation(string releaseName) { return SolidWorksInstallationCatalog.FindByReleaseName(releaseName); }
        /// <summary>
        /// Defaults open a visible application, leave documents open, wait up to 120 seconds on the
        /// mutex and keep the application running on dispose; a null progId is handed unchanged to
        /// SolidWorksSession.Connect.
        /// </summary>
        public static SolidWorksSession Connect(bool visible=true,bool closeOwnedDocuments=false,int mutexTimeoutSeconds=120,bool quitOwnedApplicationOnDispose=false,string progId=null) {return SolidWorksSession.Connect(visible,closeOwnedDocuments,mutexTimeoutSeconds,quitOwnedApplicationOnDispose,progId);}
        /// <summary>
        /// The lookup result is dereferenced without a check, so whatever FindInstallation does for
        /// a year with no installation decides how this call fails.
        /// </summary>
        public static SolidWorksSession ConnectVersion(int year,bool visible=true,bool closeOwnedDocuments=false,int mutexTimeoutSeconds=120,bool quitOwnedApplicationOnDispose=false){return Connect(visible,closeOwnedDocuments,mutexTimeoutSeconds,quitOwnedApplicationOnDispose,FindInstallation(year).ProgId);}
        public static SolidWorksSession ConnectRelease(string releaseName,bool visible=true,bool closeOwnedDocuments=false,int mutexTimeoutSeconds=120,bool quitOwnedApplicationOnDispose=false){return Connect(visible,closeOwnedDocuments,mutexTimeoutSeconds,quitOwnedApplicationOnDispose,FindInstallation(releaseName).ProgId);}
        public static SolidWorksConnectionInfo InspectConnection(SolidWorksSession session) { return SolidWorksInstallationCatalog.Inspect(session); }
        /// <summary>
        /// Both diagnostics receive only the inner session object and no argument map.
        /// </summary>
        public static object HealthCheck(SolidWorksSession session) {return DocumentCommands.HealthCheck(session.Inner);}
        public static object ProbeCapabilities(SolidWorksSession session) {return DocumentCommands.ProbeCapabilities(session.Inner);}
    }

    public static class SwDocument
    {
        /// <summary>
        /// New and Open go through the session object itself, while Save below goes through
        /// DocumentCommands with session.Inner.
        /// </summary>
        public static ModelDoc2 NewDocument(SolidWorksSession session,string documentType="part",string templatePath=null){return session.NewDocument(documentType,templatePath);}
        public static ModelDoc2 OpenDocument(SolidWorksSession session,string path,bool readOnly=false,bool silent=true){return session.OpenDocument(path,readOnly,silent);}
        public static ModelDoc2 SaveDocument(SolidWorksSession session,ModelDoc2 document,string outputPath){return DocumentCommands.Save(session.Inner,document,outputPath);}
        /// <summary>
        /// confirm_task_owned is always true here, and document_type is added only when a value is
        /// supplied; path and title go to ApiBridge.Map exactly as given.
        /// </summary>
        public static object CloseVerifiedTaskDocument(SolidWorksSession session,string path=null,string title=null,int? documentType=null){Dictionary<string,object> values=ApiBridge.Map("path",path,"title",title,"confirm_task_owned",true);if(documentType.HasValue){values["document_type"]=documentType.Value;}return DocumentCommands.CloseExplicitTaskDocument(session.Inner,new Arguments(values));}
    }

    public static class SwPart
    {
        /// <summary>
        /// Every dimension is sent whatever the shape, so a cylinder call still carries width,
        /// height and depth; the handler chooses which keys apply. All lengths are in millimetres.
        /// </summary>
        public static object CreateBasicPart(SolidWorksSession session,string shape="cylinder",double widthMm=80,double heightMm=60,double radiusMm=25,double depthMm=50,string templatePath=null,string outputPath=null,string color=null,bool direction=true){return PartCommands.CreateBasicPart(session.Inner,ApiBridge.Args("shape",shape,"width_mm",widthMm,"height_mm",heightMm,"radius_mm",radiusMm,"depth_mm",depthMm,"template_path",templatePath,"output_path",outputPath,"color",color,"direction",direction));}
        /// <summary>
        /// Spec objects turn themselves into an argument set through ToArguments, and a null spec
        /// is rejected before the session is touched.
        /// </summary>
        public static object CreateProfileFeature(SolidWorksSession session,ProfileFeatureSpec spec){if(spec==null){throw new ArgumentNullException("spec");}return PartFeatureCommands.CreateProfileFeature(session.Inner,spec.ToArguments());}
        /// <summary>
        /// Unlike its neighbours, this passes the spec object itself and returns a typed result,
        /// and it also rejects a null session.
        /// </summary>
        public static CantedLoftResult CreateCantedLoft(SolidWorksSession session,CantedLoftSpec spec){if(session==null){throw new ArgumentNullException("session");}if(spec==null){throw new ArgumentNullException("spec");}return CantedLoftCommands.CreateCantedLoft(session.Inner,spec);}
        public static object CreateAdvancedFeature(SolidWorksSession session,AdvancedPartFeatureSpec spec){if(spec==null){throw new ArgumentNullException("spec");}return PartAdvancedCommands.CreateAdvancedPartFeature(session.Inner,spec.ToArguments());}
        /// <summary>
        /// The body-count check runs only after the handler has finished, so when it throws the new
        /// hole feature is already in the model and its result is not returned.
        /// </summary>
        public static object CreateHole(SolidWorksSession session,HoleFeatureSpec spec){if(spec==null){throw new ArgumentNullException("spec");}object result=HoleCommands.CreateHoleFeature(session.Inner,new Arguments(spec.ToMap()));VerifyExpectedBodyCount(session,spec.ExpectedBodyCount);return result;}
        /// <summary>
        /// Each position becomes one row through Point2Mm.ToArray, and all of them go under
        /// positions_mm. The sequence is enumerated once, before the handler runs; an empty
        /// sequence produces an empty list instead of a missing key.
        /// </summary>
        public static object CreateHolePattern(SolidWorksSession session,HoleFeatureSpec spec,IEnumerable<Point2Mm> positions){if(spec==null){throw new ArgumentNullException("spec");}if(positions==null){throw new ArgumentNullException("positions");}Dictionary<string,object> values=spec.ToMap();List<object> rows=new List<object>();foreach(Point2Mm position in positions){rows.Add(position.ToArray());}values["positions_mm"]=rows;object result=HoleCommands.CreateHolePattern(session.Inner,new Arguments(values));VerifyExpectedBodyCount(session,spec.ExpectedBodyCount);return result;}
        public static object CreateThreadedHoleBlock(SolidWorksSession session,ThreadedHoleBlockSpec spec){if(spec==null){throw new ArgumentNullException("spec");}return ThreadCommands.CreateThreadedHoleBlock(session.Inner,spec.ToArguments());}
        public static object CreateCncMount(SolidWorksSession session,CncMountSpec spec){if(spec==null){throw new ArgumentNullException("spec");}return CncCommands.CreateCncMount(session.Inner,spec.ToArguments());}
        /// <summary>
        /// No options: the argument map is empty.
        /// </summary>
        public static object InspectPartBox(SolidWorksSession session){return GeometryCommands.InspectPartBox(session.Inner,ApiBridge.Args());}
        /// <summary>
        /// Default tolerances are 0.1 mm for position and 0.05 mm for diameter; the axis tolerance
        /// carries no unit suffix.
        /// </summary>
        public static object InspectHoles(SolidWorksSession session,IEnumerable<ExpectedHoleSpec> expectedHoles=null,double positionToleranceMm=0.1,double diameterToleranceMm=0.05,double axisTolerance=0.0001,bool mergeSplitCylinders=false){Dictionary<string,object> values=ApiBridge.Map("position_tolerance_mm",positionToleranceMm,"diameter_tolerance_mm",diameterToleranceMm,"axis_tolerance",axisTolerance,"merge_split_cylinders",mergeSplitCylinders);
 // expected_holes is added only for a non-null sequence, so passing an empty sequence sends an
 // empty list, which differs from passing null and sending no key.
 if(expectedHoles!=null){List<IDictionary<string,object>> expected=new List<IDictionary<string,object>>();foreach(ExpectedHoleSpec item in expectedHoles){expected.Add(item.ToMap());}values["expected_holes"]=expected;}return HoleCommands.InspectHoleFeatures(session.Inner,new Arguments(values));}
        /// <summary>
        /// Chamfer and fillet share EdgeArguments; the boolean only changes the key under which
        /// SizeMm is sent.
        /// </summary>
        public static object ChamferExtremeEdges(SolidWorksSession session,EdgeTreatmentSpec spec){if(spec==null){throw new ArgumentNullException("spec");}return GeometryCommands.CreateEdgeChamfer(session.Inner,EdgeArguments(spec,true));}
        public static object FilletExtremeEdges(SolidWorksSession session,EdgeTreatmentSpec spec){if(spec==null){throw new ArgumentNullException("spec");}return GeometryCommands.CreateEdgeFillet(session.Inner,EdgeArguments(spec,false));}
        /// <summary>
        /// Thin pass-throughs to PartGeometry for code that works on raw ModelDoc2 objects outside
        /// a command.
        /// </summary>
        public static double Mm(double value){return PartGeometry.Mm(value);}
        public static IList<Edge> GetEdges(ModelDoc2 model){return PartGeometry.GetEdges(model);}
        public static IList<Face2> GetFaces(ModelDoc2 model){return PartGeometry.GetFaces(model);}
        public static int SolidBodyCount(ModelDoc2 model){return PartGeometry.SolidBodyCount(model);}
        /// <summary>
        /// The map uses case-insensitive keys. SizeMm goes under distance_mm for a chamfer and
        /// radius_mm for a fillet. feature_name is added through ApiBridge.Put, while
        /// expected_edge_count, edge_query and circle_edge_query appear only when set; both queries
        /// may be sent together.
        /// </summary>
        private static Arguments EdgeArguments(EdgeTreatmentSpec spec,bool chamfer){Dictionary<string,object> values=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);values[chamfer?"distance_mm":"radius_mm"]=spec.SizeMm;values["axis"]=spec.Axis;values["side"]=spec.Side;values["curve_type"]=spec.CurveType;values["plane_tolerance_mm"]=spec.PlaneToleranceMm;ApiBridge.Put(values,"feature_name",spec.FeatureName);values["preserve_unselected_circular_edges"]=spec.PreserveUnselectedCircularEdges;values["minimum_new_round_faces"]=spec.MinimumNewRoundFaces;if(spec.ExpectedEdgeCount.HasValue){values["expected_edge_count"]=spec.ExpectedEdgeCount.Value;}if(spec.LinearQuery!=null){values["edge_query"]=spec.LinearQuery.ToMap();}if(spec.CircleQuery!=null){values["circle_edge_query"]=spec.CircleQuery.ToMap();}return new Arguments(values);}
        /// <summary>
        /// A null expectation skips the check. Otherwise the count comes from whichever document is
        /// active after the operation; for example, expected 1 and actual 2 throws with
        /// "expected=1, actual=2".
        /// </summary>
        private static void VerifyExpectedBodyCount(SolidWorksSession session,int? expectedBodyCount){if(!expectedBodyCount.HasValue){return;}int actual=PartGeometry.SolidBodyCount(session.ActiveDocumentRequired());if(actual!=expectedBodyCount.Value){throw new InvalidOperationException("Body count mismatch after hole operation: expected="+expectedBodyCount.Value+", actual="+actual+".");}}
    }

    public static class SwAssembly
    {
        /// <summary>
        /// Position is given in millimetres; the default empty configuration string is still sent
        /// under config_name.
        /// </summary>
        public static object AddComponent(SolidWorksSession session,string path,double xMm=0,double yMm=0,double zMm=0,string configuration="",bool fixComponent=false){return AssemblyCommands.AddComponent(session.Inner,ApiBridge.Args("path",path,"x_mm",xMm,"y_mm",yMm,"z_mm",zMm,"config_name",configuration,"fix_component",fixComponent));}
        public static object ListComponents(SolidWorksSession session,bool topLevelOnly=true){return AssemblyCommands.ListComponents(session.Inner,ApiBridge.Args("top_level_only",topLevelOnly));}
        public static object SetComponentFixed(SolidWorksSession session,string componentKeyword,bool fixedState=true){return AssemblyCommands.SetComponentFixed(session.Inner,ApiBridge.Args("component_keyword",componentKeyword,"fixed",fixedState));}
        /// <summary>
        /// The mate type is trimmed and lower-cased, and null counts as coincident. " Parallel "
        /// becomes "parallel" and selects 3 with add-parallel-mate, and "distance" selects 5. Any
        /// other text, including a misspelling, falls back to 0 and add-coincident-mate.
        /// distance_mm is sent for every type.
        /// </summary>
        public static object AddPlaneMate(SolidWorksSession session,string mateType,string componentAKeyword,string componentBKeyword,string featureAName="Front Plane",string featureBName="Front Plane",double distanceMm=0,string mateName=null){int type;string subcommand;string normalized=(mateType??"coincident").Trim().ToLowerInvariant();if(normalized=="distance"){type=5;subcommand="add-distance-mate";}else if(normalized=="parallel"){type=3;subcommand="add-parallel-mate";}else{type=0;subcommand="add-coincident-mate";}return AssemblyCommands.AddPlaneMate(session.Inner,ApiBridge.Args("component_a_keyword",componentAKeyword,"component_b_keyword",componentBKeyword,"feature_a_name",featureAName,"feature_b_name",featureBName,"distance_mm",distanceMm,"mate_name",mateName),type,subcommand);}
        /// <summary>
        /// Starts from the shared cylinder-mate map and adds lock_rotation.
        /// </summary>
        public static object AddConcentricMate(SolidWorksSession session,string componentAKeyword,string componentBKeyword,double radiusAMinMm=0,double? radiusAMaxMm=null,double radiusBMinMm=0,double? radiusBMaxMm=null,bool lockRotation=false,string mateName=null){Dictionary<string,object> values=CylinderMateArguments(componentAKeyword,componentBKeyword,radiusAMinMm,radiusAMaxMm,radiusBMinMm,radiusBMaxMm,mateName);values["lock_rotation"]=lockRotation;return AssemblyCommands.AddConcentricMate(session.Inner,new Arguments(values));}
        public static object AddRevoluteJoint(SolidWorksSession session,string componentAKeyword,string componentBKeyword,double radiusAMinMm=0,double? radiusAMaxMm=null,double radiusBMinMm=0,double? radiusBMaxMm=null,string mateName=null){return AssemblyCommands.AddRevoluteJoint(session.Inner,new Arguments(CylinderMateArguments(componentAKeyword,componentBKeyword,radiusAMinMm,radiusAMaxMm,radiusBMinMm,radiusBMaxMm,mateName)));}
        /// <summary>
        /// Tooth counts are sent as doubles alongside the shared cylinder-mate keys.
        /// </summary>
        public static object AddGearMate(SolidWorksSession session,string componentAKeyword,string componentBKeyword,double teethA,double teethB,double radiusAMinMm=0,double? radiusAMaxMm=null,double radiusBMinMm=0,double? radiusBMaxMm=null,string mateName=null){Dictionary<string,object> values=CylinderMateArguments(componentAKeyword,componentBKeyword,radiusAMinMm,radiusAMaxMm,radiusBMinMm,radiusBMaxMm,mateName);values["teeth_a"]=teethA;values["teeth_b"]=teethB;return AssemblyCommands.AddGearMate(session.Inner,new Arguments(values));}
        public static object TransformComponent(SolidWorksSession session,string componentKeyword,double xMm=0,double yMm=0,double zMm=0,double angleDegrees=0){return AssemblyCommands.TransformComponent(session.Inner,ApiBridge.Args("component_keyword",componentKeyword,"x_mm",xMm,"y_mm",yMm,"z_mm",zMm,"angle_degrees",angleDegrees));}
        public static object SetComponentSuppressed(SolidWorksSession session,string componentKeyword,bool suppressed=true){return AssemblyCommands.SetComponentSuppressed(session.Inner,ApiBridge.Args("component_keyword",componentKeyword,"suppressed",suppressed));}
        /// <summary>
        /// By default only the matched component is replaced, mates are reattached but not updated,
        /// and the configuration is an empty string.
        /// </summary>
        public static object ReplaceComponent(SolidWorksSession session,string componentKeyword,string replacementPath,string configuration="",bool updateMates=false,bool replaceAllInstances=false,bool reattachMates=true){return AssemblyCommands.ReplaceComponent(session.Inner,ApiBridge.Args("component_keyword",componentKeyword,"replacement_path",replacementPath,"configuration",configuration,"update_mates",updateMates,"replace_all_instances",replaceAllInstances,"reattach_mates",reattachMates));}
        /// <summary>
        /// All four interference flags are always sent, with their defaults unless overridden.
        /// </summary>
        public static object InspectInterferences(SolidWorksSession session,bool treatSubassembliesAsComponents=true,bool treatCoincidenceAsInterference=false,bool includeMultibodyPartInterferences=true,bool ignoreHiddenBodies=false){return AssemblyCommands.InspectInterferences(session.Inner,ApiBridge.Args("treat_subassemblies_as_components",treatSubassembliesAsComponents,"treat_coincidence_as_interference",treatCoincidenceAsInterference,"include_multibody_part_interferences",includeMultibodyPartInterferences,"ignore_hidden_bodies",ignoreHiddenBodies));}
        /// <summary>
        /// CylinderMateArguments always sends both minimum radii, defaulting to 0. A maximum is
        /// added only when it has a value, so an unset upper bound reaches the handler as a missing
        /// key rather than null.
        /// </summary>
        public static object InspectMates(SolidWorksSession session){return AssemblyCommands.InspectMates(session.Inner);}        private static Dictionary<string,object> CylinderMateArguments(string componentAKeyword,string componentBKeyword,double radiusAMinMm,double? radiusAMaxMm,double radiusBMinMm,double? radiusBMaxMm,string mateName){Dictionary<string,object> values=ApiBridge.Map("component_a_keyword",componentAKeyword,"component_b_keyword",componentBKeyword,"radius_a_min_mm",radiusAMinMm,"radius_b_min_mm",radiusBMinMm,"mate_name",mateName);if(radiusAMaxMm.HasValue){values["radius_a_max_mm"]=radiusAMaxMm.Value;}if(radiusBMaxMm.HasValue){values["radius_b_max_mm"]=radiusBMaxMm.Value;}return values;}
    }

    public static class SwMotion
    {
        /// <summary>
        /// Study and motor share the same default name. Calculation runs by default and playback
        /// does not. As with mates, a maximum radius key is present only when given.
        /// </summary>
        public static object AddRotaryMotor(SolidWorksSession session,string shaftComponentKeyword,string rotorComponentKeyword,double rpm=60,double durationSeconds=4,string studyName="Skill_Rotary_Motor",string motorName="Skill_Rotary_Motor",double shaftRadiusMinMm=0,double? shaftRadiusMaxMm=null,double rotorRadiusMinMm=0,double? rotorRadiusMaxMm=null,bool reverse=false,bool calculate=true,bool play=false){Dictionary<string,object> values=ApiBridge.Map("shaft_component_keyword",shaftComponentKeyword,"rotor_component_keyword",rotorComponentKeyword,"rpm",rpm,"duration_seconds",durationSeconds,"study_name",studyName,"motor_name",motorName,"shaft_radius_min_mm",shaftRadiusMinMm,"rotor_radius_min_mm",rotorRadiusMinMm,"reverse",reverse,"calculate",calculate,"play",play);if(shaftRadiusMaxMm.HasValue){values["shaft_radius_max_mm"]=shaftRadiusMaxMm.Value;}if(rotorRadiusMaxMm.HasValue){values["rotor_radius_max_mm"]=rotorRadiusMaxMm.Value;}return MotionCommands.AddRotaryMotor(session.Inner,new Arguments(values));}
        /// <summary>
        /// Takes no options; the handler receives an empty argument map.
        /// </summary>
        public static object InspectStudies(SolidWorksSession session){return MotionCommands.InspectMotionStudies(session.Inner,ApiBridge.Args());}
        /// <summary>
        /// The defaults require a duration of at least 0.001 seconds, at least one motor and
        /// computed results. A null study name is passed through to the handler, and
        /// expected_study_type is added only when supplied.
        /// </summary>
        public static object ValidateStudy(SolidWorksSession session,string studyName=null,double minimumDurationSeconds=0.001,int minimumMotorCount=1,bool requireResults=true,int? expectedStudyType=null){Dictionary<string,object> values=ApiBridge.Map("study_name",studyName,"minimum_duration_seconds",minimumDurationSeconds,"minimum_motor_count",minimumMotorCount,"require_results",requireResults);if(expectedStudyType.HasValue){values["expected_study_type"]=expectedStudyType.Value;}return MotionCommands.ValidateMotionStudy(session.Inner,new Arguments(values));}
    }

    /// <summary>
    /// These methods take SOLIDWORKS objects directly instead of a session and return the double
    /// array produced by AppearanceCommands.
    /// </summary>
    public static class SwAppearance
    {
        public static double[] SetDocument(ModelDoc2 model,string color,string configuration=""){return AppearanceCommands.ApplyDocumentColor(model,color,configuration);}
        public static double[] SetFeature(Feature feature,string color,string configuration=""){return AppearanceCommands.ApplyFeatureColor(feature,color,configuration);}
        public static double[] SetComponent(Component2 component,string color,string configuration=""){return AppearanceCommands.ApplyComponentColor(component,color,configuration);}
    }

    public static class SwDocumentData
    {
        /// <summary>
        /// Only session.Inner is passed; there are no options.
        /// </summary>
        public static object InspectConfigurations(SolidWorksSession session){return DocumentDataCommands.InspectConfigurations(session.Inner);}
        /// <summary>
        /// configuration_names is copied into a new list at call time and only when supplied. The
        /// mode defaults to "current", with a rebuild and no save.
        /// </summary>
        public static object UpdateDimensionMm(SolidWorksSession session,string dimensionName,double valueMm,string configurationMode="current",IEnumerable<string> configurationNames=null,bool rebuild=true,bool save=false){Dictionary<string,object> values=ApiBridge.Map("dimension_name",dimensionName,"value_mm",valueMm,"configuration_mode",configurationMode,"rebuild",rebuild,"save",save);if(configurationNames!=null){values["configuration_names"]=new List<string>(configurationNames);}return DocumentDataCommands.UpdateDimension(session.Inner,new Arguments(values));}
        /// <summary>
        /// Copying propertyNames into a List throws ArgumentNullException when the sequence is
        /// null, before the handler runs.
        /// </summary>
        public static object ReadCustomProperties(SolidWorksSession session,IEnumerable<string> propertyNames,string configuration=""){return DocumentDataCommands.ReadCustomProperties(session.Inner,ApiBridge.Args("property_names",new List<string>(propertyNames),"configuration_name",configuration));}
        /// <summary>
        /// The properties dictionary is placed in the arguments as the same instance, not a copy.
        /// </summary>
        public static object SetCustomProperties(SolidWorksSession session,IDictionary<string,object> properties,string configuration="",string propertyType="text",bool save=false){return DocumentDataCommands.SetCustomProperties(session.Inner,ApiBridge.Args("properties",properties,"configuration_name",configuration,"property_type",propertyType,"save",save));}
    }

    public static class SwExport
    {
        /// <summary>
        /// An empty format string is sent by default, and STL quality defaults to "fine".
        /// </summary>
        public static object ExportActive(SolidWorksSession session,string outputPath,string format="",string stlQuality="fine"){return ExportReviewCommands.ExportActive(session.Inner,ApiBridge.Args("output_path",outputPath,"export_format",format,"stl_quality",stlQuality));}
        /// <summary>
        /// Both sequences are copied into lists, so a null filePaths or formats throws
        /// ArgumentNullException here. Documents are closed and existing outputs are kept by
        /// default.
        /// </summary>
        public static object BatchExport(SolidWorksSession session,IEnumerable<string> filePaths,string outputDirectory,IEnumerable<string> formats,bool overwrite=false,bool closeDocuments=true,string stlQuality="fine"){return BatchExportCommands.BatchExport(session.Inner,ApiBridge.Args("file_paths",new List<string>(filePaths),"output_dir",outputDirectory,"formats",new List<string>(formats),"overwrite",overwrite,"close_documents",closeDocuments,"stl_quality",stlQuality));}
        /// <summary>
        /// Every flat-pattern option is always sent with its default; geometry and bend lines are
        /// included by default.
        /// </summary>
        public static object ExportFlatPattern(SolidWorksSession session,string outputPath,string sourcePath=null,bool overwrite=false,bool includeGeometry=true,bool includeHiddenEdges=false,bool includeBendLines=true,bool includeSketches=false,bool mergeCoplanarFaces=false,bool includeBoundingBox=false,bool flipX=false,bool flipY=false){
            return ExportReviewCommands.ExportFlatPattern(session.Inner,ApiBridge.Args("output_path",outputPath,"source_path",sourcePath,"overwrite",overwrite,"include_geometry",includeGeometry,"include_hidden_edges",includeHiddenEdges,"include_bend_lines",includeBendLines,"include_sketches",includeSketches,"merge_coplanar_faces",mergeCoplanarFaces,"include_bounding_box",includeBoundingBox,"flip_x",flipX,"flip_y",flipY));
        }
    }

    public static class SwDelivery
    {
        /// <summary>
        /// Defaults keep existing output and leave excluded components out of the BOM.
        /// </summary>
        public static object ExportAssemblyBom(SolidWorksSession session,string outputPath,bool overwrite=false,bool includeExcluded=false){return DeliveryCommands.ExportAssemblyBom(session.Inner,ApiBridge.Args("output_path",outputPath,"overwrite",overwrite,"include_excluded",includeExcluded));}
        /// <summary>
        /// All packing options are always sent, and fallback_policy defaults to
        /// "stage_dependencies".
        /// </summary>
        public static object PackAndGo(SolidWorksSession session,string outputDirectory,bool overwrite=false,bool includeDrawings=true,bool includeSimulationResults=false,bool includeToolboxComponents=true,bool includeSuppressed=false,bool flatten=false,string fallbackPolicy="stage_dependencies"){return DeliveryCommands.PackAndGoActive(session.Inner,ApiBridge.Args("output_dir",outputDirectory,"overwrite",overwrite,"include_drawings",includeDrawings,"include_simulation_results",includeSimulationResults,"include_toolbox_components",includeToolboxComponents,"include_suppressed",includeSuppressed,"flatten",flatten,"fallback_policy",fallbackPolicy));}
    }

    /// <summary>
    /// Both reviews call the same ReviewActive handler and differ only in their arguments.
    /// </summary>
    public static class SwReview
    {
        /// <summary>
        /// Adds view_set "orthographic", which CreatePreviews omits, so previews get whatever the
        /// handler uses when view_set is absent.
        /// </summary>
        public static object CreateModelValidationViews(SolidWorksSession session,string outputDirectory,string basename="model-validation"){return ExportReviewCommands.ReviewActive(session.Inner,ApiBridge.Args("output_dir",outputDirectory,"basename",basename,"view_set","orthographic"));}
        public static object CreatePreviews(SolidWorksSession session,string outputDirectory,string basename="review"){return ExportReviewCommands.ReviewActive(session.Inner,ApiBridge.Args("output_dir",outputDirectory,"basename",basename));}
    }

}
