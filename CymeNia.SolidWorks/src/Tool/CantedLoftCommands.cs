using System;
using System.IO;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Tool
{
    internal static class CantedLoftCommands
    {
        /// <summary>
        /// Sketches the base section on the front plane and the tip section on a plane offset
        /// from it, lofts between the two sketches, and checks the body count. The active part is
        /// used, or a new one when none is open.
        /// </summary>
        public static CantedLoftResult CreateCantedLoft(SolidWorksSession session, CantedLoftSpec spec)
        {
            if (spec.BaseSection == null || spec.TipSection == null) throw new ArgumentException("Canted loft requires a base and a tip section.");
            var model = session.Application.ActiveDoc as ModelDoc2 ?? session.NewDocument("part", null);
            if (model.GetType() != (int)swDocumentTypes_e.swDocPART) throw new InvalidOperationException("create-canted-loft requires a part document.");
            PartGeometry.SelectPlane(model, "front");
            var baseSketch = Section(model, spec.BaseSection);
            var support = PartGeometry.CreateOffsetPlane(model, "front", PartGeometry.Mm(spec.OffsetPlaneMm), spec.SupportName);
            var tipSketch = Section(model, spec.TipSection);
            // Both sketches are selected as the loft's profiles, base first.
            model.ClearSelection2(true);
            PartGeometry.SelectFeatureWithMark(model, baseSketch, false, 1);
            PartGeometry.SelectFeatureWithMark(model, tipSketch, true, 1);
            var selectedProfileCount = ((SelectionMgr)model.SelectionManager).GetSelectedObjectCount2(1);
            var feature = model.FeatureManager.InsertProtrusionBlend(false, true, false, 1.0, 0, 0, false, 0.0, 0.0, 0, spec.Merge, true, true);
            if (feature == null) throw new InvalidOperationException("Canted loft creation failed.");
            if (!string.IsNullOrWhiteSpace(spec.FeatureName)) feature.Name = spec.FeatureName;
            if (!model.ForceRebuild3(false)) throw new InvalidOperationException("Canted loft rebuild failed.");
            PartGeometry.HideReferenceGeometry(model, support);
            var bodyCount = PartGeometry.SolidBodyCount(model);
            if (spec.ExpectedBodyCount.HasValue && bodyCount != spec.ExpectedBodyCount.Value)
                throw new InvalidOperationException("Body count mismatch: expected=" + spec.ExpectedBodyCount.Value + ", actual=" + bodyCount + ".");
            if (!string.IsNullOrWhiteSpace(spec.OutputPath)) model = DocumentCommands.Save(session, model, Path.GetFullPath(Environment.ExpandEnvironmentVariables(spec.OutputPath)));
            return new CantedLoftResult(feature, baseSketch.Name, tipSketch.Name, support.Name, spec.OffsetPlaneMm, selectedProfileCount, bodyCount, model.GetPathName());
        }

        /// <summary>Sketches one closed section on the selected plane and names its sketch.</summary>
        private static Feature Section(ModelDoc2 model, CantedLoftSectionSpec section)
        {
            var sketch = ProfileFactory.Create(model, section.ToArguments(), true, false).SketchFeature;
            if (!string.IsNullOrWhiteSpace(section.SketchName)) sketch.Name = section.SketchName;
            return sketch;
        }
    }
}
