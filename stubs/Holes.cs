// Stand-in for the CAD application's thread features and 3D sketches
// (SolidWorks.Interop.sldworks). It cuts no helical thread: it knows no feature definition, so
// CreateDefinition returns null for every type (and CreateFeature makes nothing from one), which
// the callers take as "no real thread here" and fall back to a cosmetic thread. A cosmetic
// thread is what it is in a drawing: a feature that records the thread on the selected circular
// edge and leaves the body as it is. A 3D sketch holds lines in model space (segment kind
// "line3d": both ends in x, y and z).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial class FeatureManager
    {
        /// <summary>Null: the stand-in has no feature definitions to fill in.</summary>
        public object CreateDefinition(int type) { return null; }

        /// <summary>Null: no definition the stand-in made can be turned into a feature.</summary>
        public Feature CreateFeature(object definition) { return null; }

        /// <summary>
        /// Records a cosmetic thread on the selected circular edge of a part; null when none is
        /// selected or the diameter or blind length is not positive.
        /// </summary>
        public Feature InsertCosmeticThread3(int standard, string standardType, string size, double diameter, int endCondition, double length, string threadCallout)
        {
            var edge = doc.Selected<Edge>().FirstOrDefault(item => item.Curve.IsCircle());
            if (!(doc is PartDoc) || edge == null || diameter <= 0 || (endCondition == 0 && length <= 0)) return null;
            return AddFeature("Cosmetic Thread", "CosmeticThread", null);
        }
    }

    public partial class SketchManager
    {
        /// <summary>Opens a 3D sketch (model coordinates), or closes the active sketch.</summary>
        public void Insert3DSketch(bool updateEditRebuild)
        {
            if (ActiveSketch != null) { InsertSketch(updateEditRebuild); return; }
            var sketch = new Sketch(Frame.Front);
            sketch.Feature = doc.AddFeature(doc.NextName("3DSketch"), Sketch.SpaceType, sketch);
            doc.ClearSelection2(true);
            ActiveSketch = sketch;
        }
    }

    public partial class Sketch
    {
        internal const string SpaceType = "3DProfileFeature";
        /// <summary>True for a 3D sketch, whose lines keep their z.</summary>
        internal bool Space { get { return Feature != null && Feature.TypeName == SpaceType; } }
    }
}
