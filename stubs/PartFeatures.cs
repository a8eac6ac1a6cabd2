// Stand-in for the CAD application's other part features (SolidWorks.Interop.sldworks):
// revolves, chamfers, fillets, shells, mirrors, patterns, ribs and axes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class FeatureManager
    {
        public Feature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool bothDirectionUpToSameEntity, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1, double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatScope, bool useAutoSelect) { throw StandIn.Todo("FeatureManager.FeatureRevolve2"); }
        public Feature InsertFeatureChamfer(int options, int chamferType, double width, double angle, double otherDist, double vertexChamDist1, double vertexChamDist2, double vertexChamDist3) { throw StandIn.Todo("FeatureManager.InsertFeatureChamfer"); }
        public object FeatureFillet(int options, double r1, int ftyp, int overflowType, object radii, object setBackDistances, object pointRadiusArray) { throw StandIn.Todo("FeatureManager.FeatureFillet"); }
        public Feature FeatureLinearPattern3(int num1, double spacing1, int num2, double spacing2, bool flipDir1, bool flipDir2, string dName1, string dName2, bool geometryPattern, bool varySketch) { throw StandIn.Todo("FeatureManager.FeatureLinearPattern3"); }
        public Feature FeatureCircularPattern4(int number, double spacing, bool flipDirection, string dName, bool geometryPattern, bool equalSpacing, bool varySketch) { throw StandIn.Todo("FeatureManager.FeatureCircularPattern4"); }
        public Feature InsertMirrorFeature2(bool bodyMirror, bool geometryPattern, bool merge, bool knit, int scopeOptions) { throw StandIn.Todo("FeatureManager.InsertMirrorFeature2"); }
        public Feature InsertProtrusionBlend(bool closed, bool keepTangency, bool forceNonRational, double tessToleranceFactor, short startMatchingType, short endMatchingType, bool isThinBody, double thickness1, double thickness2, short thinType, bool merge, bool useFeatScope, bool useAutoSelect) { throw StandIn.Todo("FeatureManager.InsertProtrusionBlend"); }
        public void InsertRib(bool is2Sided, bool reverseThicknessDir, double thickness, int referenceEdgeIndex, bool reverseMaterialDir, bool isDrafted, bool draftOutward, double draftAngle, bool isNormToSketch, bool isThin) { throw StandIn.Todo("FeatureManager.InsertRib"); }
    }

    public partial class ModelDoc2
    {
        public bool InsertAxis2(bool autoSize) { throw StandIn.Todo("ModelDoc2.InsertAxis2"); }
        public void InsertFeatureShell(double thickness, bool outward) { throw StandIn.Todo("ModelDoc2.InsertFeatureShell"); }
    }
}
