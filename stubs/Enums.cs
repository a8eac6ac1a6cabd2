// Stand-in for the CAD application's constants interop (SolidWorks.Interop.swconst): the enum
// members the project's code names. Values the code also writes as literal numbers keep them.
namespace SolidWorks.Interop.swconst
{
    public enum swBodyType_e { swSolidBody = 0 }
    public enum swChamferType_e { swChamferAngleDistance = 1 }
    public enum swCustomInfoGetResult_e { swCustomInfoGetResult_NotPresent = 1 }
    public enum swCustomInfoType_e { swCustomInfoText = 30, swCustomInfoDate = 64, swCustomInfoNumber = 3, swCustomInfoDouble = 5, swCustomInfoYesOrNo = 11 }
    public enum swCustomPropertyAddOption_e { swCustomPropertyReplaceValue = 2 }
    /// <summary>
    /// The real swDocumentTypes_e also has swDocNONE = 0, and other document kinds, which this stub
    /// leaves out.
    /// </summary>
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swDwgPaperSizes_e { swDwgPaperAsize = 0 }
    public enum swEndConditions_e { swEndCondBlind = 0, swEndCondThroughAll = 1, swEndCondMidPlane = 6 }
    public enum swExportToDWG_e { swExportToDWG_ExportSheetMetal = 1 }
    public enum swFeatureChamferOption_e { swFeatureChamferTangentPropagation = 1, swFeatureChamferKeepFeature = 4 }
    public enum swFeatureFilletOptions_e { swFeatureFilletPropagate = 1, swFeatureFilletUniformRadius = 2, swFeatureFilletKeepFeatures = 4, swFeatureFilletAttachEdges = 8 }
    public enum swInConfigurationOpts_e { swThisConfiguration = 1, swSpecifyConfiguration = 3 }
    public enum swLengthUnit_e { swMM = 0, swCM = 1, swMETER = 2, swINCHES = 3, swFEET = 4 }
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1, swOpenDocOptions_ReadOnly = 2 }
    public enum swRefPlaneReferenceConstraints_e { swRefPlaneReferenceConstraint_Distance = 8, swRefPlaneReferenceConstraint_OptionFlip = 256 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swSetValueInConfiguration_e { swSetValue_InThisConfiguration = 1, swSetValue_InAllConfigurations = 2, swSetValue_InSpecificConfigurations = 3 }
    public enum swSketchSlotCreationTypes_e { swSketchSlotCreationTypes_line = 0 }
    public enum swSketchSlotLengthType_e { swSketchSlotLengthType_CenterCenter = 0 }
    public enum swStandardViews_e { swFrontView = 1, swTopView = 5, swRightView = 4, swIsometricView = 7 }
    public enum swStartConditions_e { swStartSketchPlane = 0, swStartOffset = 3 }
    public enum swThinWallType_e { swThinWallOneDirection = 0 }
    public enum swUserPreferenceStringValue_e { swDefaultTemplatePart = 8, swDefaultTemplateAssembly = 9, swDefaultTemplateDrawing = 10 }
    public enum swUserPreferenceToggle_e { swImportStlVrmlTextureInformation = 1, swVrmlStlImportAsPSMesh = 2, swVrmlStlImportSegmented = 3 }
}
