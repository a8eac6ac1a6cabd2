/*
 * Builds a football-like solid part in SolidWorks and saves it. A closed semicircle is revolved a
 * full turn to make a solid sphere, which is coloured white. Six five-sided cuts are then made on
 * planes offset from the front, top and right planes, and each cut is coloured black after being
 * found by its feature name. Once the part rebuilds, the program saves it, reads its bounding box,
 * creates validation views, returns to an isometric view and prints the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal static class Program {
    /// <summary>
    /// Sets the profile size and both ends of the revolve axis, which run from y = -50 to y = 50.
    /// </summary>
    private const double BallRadiusMm = 50.0;

    [STAThread]
    private static int Main() {
        string outputDir = @"C:\Users\user\Desktop\project\desktop\outputs\solidworks-football";
        string pieceOutput = Path.Combine(outputDir, "football.SLDPRT");
        Directory.CreateDirectory(outputDir);

        using (SolidWorksSession session = SwConnect.Connect()) {
            // The profile's first and last points sit on the axis line x = 0, so closing the
            // profile adds a straight edge along the axis.
            var sphere = new ProfileFeatureSpec {
                CreateNewPart = true,
                FeatureType = "revolve-boss",
                ProfileType = "polyline",
                PointsMm = CreateSemicircleProfile(BallRadiusMm, 48),
                CloseProfile = true,
                AxisX1Mm = 0,
                AxisY1Mm = -BallRadiusMm,
                AxisX2Mm = 0,
                AxisY2Mm = BallRadiusMm,
                AngleDeg = 360,
                FeatureName = "Football_Sphere",
                SketchName = "Football_Sphere_Profile",
                ExpectedBodyCount = 1,
                OutputPath = pieceOutput
            };
            SwPart.CreateProfileFeature(session, sphere);
            // The model is fetched only after the first feature has created the new part.
            ModelDoc2 model = session.ActiveDocumentRequired();
            SwAppearance.SetDocument(model, "white", "");

            string[] planes = { "front", "front", "top", "top", "right", "right" };
            // Each 46.5 mm offset is less than the 50 mm radius, so every sketch plane lies inside
            // the sphere. Direction is true for positive offsets and false for negative ones, so
            // the two cuts in each pair are set opposite ways.
            double[] offsets = { 46.5, -46.5, 46.5, -46.5, 46.5, -46.5 };
            for (int i = 0; i < planes.Length; i++) {
                // The "00" format pads the number, giving "Black_Pentagon_01" through
                // "Black_Pentagon_06".
                string name = "Black_Pentagon_" + (i + 1).ToString("00");
                var panelCut = new ProfileFeatureSpec {
                    FeatureType = "cut",
                    ProfileType = "polygon",
                    Plane = planes[i],
                    OffsetPlaneMm = offsets[i],
                    SupportName = "Panel_Plane_" + (i + 1).ToString("00"),
                    CenterXMm = 0,
                    CenterYMm = 0,
                    RadiusMm = 13,
                    Sides = 5,
                    Inscribed = true,
                    DepthMm = 5,
                    Direction = offsets[i] > 0,
                    FeatureName = name,
                    SketchName = "Panel_Sketch_" + (i + 1).ToString("00"),
                    ExpectedBodyCount = 1
                };
                SwPart.CreateProfileFeature(session, panelCut);
                // The lookup uses the FeatureName from the spec and throws if no feature has that
                // name.
                SwAppearance.SetFeature(FindFeature(model, name), "black");
            }

            // A failed rebuild throws here, before anything is saved.
            if (!model.ForceRebuild3(false))
                throw new InvalidOperationException("Football rebuild failed.");

            SwDocument.SaveDocument(session, model, pieceOutput);
            object bounds = SwPart.InspectPartBox(session);
            object validation = SwReview.CreateModelValidationViews(session, outputDir, "football");

            // Return to a readable isometric pose.
            session.ActivateDocument(model);
            model.ClearSelection2(true);
            model.ShowNamedView2("*Isometric", (int)swStandardViews_e.swIsometricView);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();

            Console.WriteLine("Football model: " + pieceOutput);
            Console.WriteLine("Bounds: " + bounds);
            Console.WriteLine("Validation: " + validation);
        }
        return 0;
    }

    /// <summary>
    /// Returns segments + 1 points, sweeping from -π/2 to π/2. With segments = 48, point 0 is (0,
    /// -50), point 24 is (50, 0) and point 48 is (0, 50). Every x is zero or positive.
    /// </summary>
    private static IList<Point2Mm> CreateSemicircleProfile(double radiusMm, int segments) {
        var points = new List<Point2Mm>();
        for (int i = 0; i <= segments; i++) {
            double angle = -Math.PI / 2.0 + (Math.PI * i / segments);
            double rx = radiusMm * Math.Cos(angle);
            double ry = radiusMm * Math.Sin(angle);
            // At ±π/2 the cosine is a tiny nonzero value, so it is snapped to zero to keep the end
            // points exactly on the axis.
            if (Math.Abs(rx) < 1e-9) rx = 0.0;
            points.Add(new Point2Mm(rx, ry));
        }
        return points;
    }

    /// <summary>
    /// Walks the feature list from the first feature and returns the first one whose name matches,
    /// ignoring case.
    /// </summary>
    private static Feature FindFeature(ModelDoc2 model, string name) {
        Feature feature = model.IFirstFeature();
        while (feature != null) {
            if (string.Equals(feature.Name, name, StringComparison.OrdinalIgnoreCase))
                return feature;
            feature = feature.IGetNextFeature();
        }
        throw new InvalidOperationException("Feature was not found: " + name);
    }
}
