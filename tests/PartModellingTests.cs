/*
 * Builds parts in a live session through SwPart and SwAppearance, then checks each command's
 * result, the part's measured box, its faces and bodies, and the errors raised for bad input.
 * Results are anonymous objects read by reflection through Field. Mm rounds sizes to four places
 * so float noise does not break exact comparisons. Block gives a test a fresh part, and later
 * calls without CreateNewPart act on whichever document is active. HoleWalls counts inward-facing
 * cylinders, which is how cuts and bores are counted. Each instance owns a session and a temporary
 * folder, released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Jobs L3-L7 and L14: parts built through 001's SwPart and SwAppearance, as 002 and 004 call them.</summary>
    public sealed class PartModellingTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("part");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>A property of a command's anonymous result.</summary>
        private static object Field(object result, string name) { return result.GetType().GetProperty(name).GetValue(result); }

        /// <summary>
        /// Four places turn 17.32050808 into 17.3205 and 20.78460969 into 20.7846.
        /// </summary>
        private static double[] Mm(object values) { return ((double[])values).Select(value => Math.Round(value, 4)).ToArray(); }

        /// <summary>
        /// Measures the active document, so it reflects whichever part was made or opened last.
        /// </summary>
        private double[] Size() { return Mm(Field(SwPart.InspectPartBox(session), "sizeMm")); }

        /// <summary>A new part holding the 40 x 30 mm rectangle on the front plane, 10 mm deep behind it.</summary>
        private ModelDoc2 Block()
        {
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { CreateNewPart = true, FeatureName = "Block" });
            return session.ActiveDocumentRequired();
        }

        private static Feature Find(ModelDoc2 model, string name)
        {
            // Walks the feature tree from the first feature and returns the first exact name
            // match, or null when none matches.
            for (var feature = model.IFirstFeature(); feature != null; feature = feature.IGetNextFeature()) if (feature.Name == name) return feature;
            return null;
        }

        /// <summary>
        /// A cylindrical face with FaceInSurfaceSense false faces towards its axis, as a hole wall
        /// does. A boss's outer wall faces away and is not counted.
        /// </summary>
        private static int HoleWalls(ModelDoc2 model) { return SwPart.GetFaces(model).Count(face => ((Surface)face.GetSurface()).IsCylinder() && !face.FaceInSurfaceSense()); }

        [Fact]
        public void BasicPartMeasuresTheBoxAndTheCylinderItBuilt()
        {
            // The box extrudes 50 mm behind the front plane, so its minimum z is −50. The
            // cylinder, with direction false, grows forward from z 0.
            var box = SwPart.CreateBasicPart(session, "box", 80, 60, depthMm: 50);
            Assert.Equal(new[] { 80.0, 60, 50 }, Mm(Field(box, "dimensionsMm")));
            Assert.Equal(-50, Mm(Field(Field(box, "bboxMm"), "min"))[2]);
            var path = Path.Combine(folder, "cylinder.SLDPRT");
            // A 30 mm radius gives a 60 × 60 footprint, and red reads back from the reopened file
            // as a red component of 200/255.
            var cylinder = SwPart.CreateBasicPart(session, "cylinder", radiusMm: 30, depthMm: 20, outputPath: path, color: "red", direction: false);
            Assert.Equal(new[] { 60.0, 60, 20 }, Mm(Field(cylinder, "dimensionsMm")));
            Assert.Equal(0, Mm(Field(Field(cylinder, "bboxMm"), "min"))[2]);
            Assert.Equal(path, Field(cylinder, "outputPath"));
            var reopened = SwDocument.OpenDocument(session, path);
            Assert.Equal(1, SwPart.SolidBodyCount(reopened));
            Assert.Equal(200 / 255.0, reopened.MaterialPropertyValues[0], 6);
        }

        [Fact]
        public void BasicPartRejectsAnUnknownShapeAndANonPositiveSize()
        {
            Assert.Equal("shape must be box or cylinder.", Assert.Throws<ArgumentException>(() => SwPart.CreateBasicPart(session, "cone")).Message);
            Assert.Equal("width_mm", Assert.Throws<ArgumentOutOfRangeException>(() => SwPart.CreateBasicPart(session, "box", widthMm: 0)).ParamName);
        }

        [Fact]
        public void BoundsCheckAllowsTwoTenthsOfAPercent()
        {
            // A template holding an 80.1 mm wide box: the new 80 mm box merges into it, 0.1 mm over and within 0.16 mm.
            var template = Path.Combine(folder, "wider.SLDPRT");
            SwPart.CreateBasicPart(session, "box", 80.1, 60, depthMm: 50, outputPath: template);
            Assert.Equal(new[] { 80.1, 60, 50 }, Mm(Field(SwPart.CreateBasicPart(session, "box", 80, 60, depthMm: 50, templatePath: template), "dimensionsMm")));
        }

        [Theory]
        [InlineData("center-rectangle", 40, 30)]
        [InlineData("corner-rectangle", 40, 30)]
        [InlineData("circle", 20, 20)]
        [InlineData("polygon", 20, 17.3205)]
        [InlineData("slot", 40, 12)]
        [InlineData("rounded-tab", 40, 30)]
        [InlineData("polyline", 30, 20)]
        public void ProfileFeatureExtrudesEachClosedProfile(string profile, double width, double height)
        {
            // One spec serves every profile type, and each type reads only its own fields. For the
            // expected sizes: 17.3205 is 20 × √3 / 2, the slot's WidthMm of 12 becomes its height,
            // and the polyline's three points span 30 × 20.
            var spec = new ProfileFeatureSpec { CreateNewPart = true, ProfileType = profile, WidthMm = profile == "slot" ? 12 : 40, PointsMm = { new Point2Mm(0, 0), new Point2Mm(30, 0), new Point2Mm(10, 20) } };
            var result = SwPart.CreateProfileFeature(session, spec);
            Assert.Equal(1, Field(result, "body_count"));
            // Every profile here is extruded 10 mm deep.
            Assert.Equal(new[] { width, height, 10 }, Size());
        }

        [Fact]
        public void ProfileFeatureRevolvesABossAndACutAboutTheSketchAxis()
        {
            // A 10 mm square ring between radii 10 and 20 about the front plane's y axis, half a turn.
            var ring = new ProfileFeatureSpec { CreateNewPart = true, FeatureType = "revolve-boss", ProfileType = "corner-rectangle", X1Mm = 10, Y1Mm = -5, X2Mm = 20, Y2Mm = 5, AngleDeg = 180 };
            // Half a turn of the ring between radii 10 and 20 spans x from −20 to 20 (40), its 10
            // mm height in y, and 20 in z on one side only.
            Assert.Equal("sketch-feature-mark-0-plus-axis-mark-16", Field(SwPart.CreateProfileFeature(session, ring), "axis_selection"));
            Assert.Equal(new[] { 40.0, 10, 20 }, Size());
            var model = session.ActiveDocumentRequired();
            // The ring's inner wall at radius 10 is its only inward-facing cylinder.
            Assert.Equal(1, HoleWalls(model));
            // A full turn cuts a groove round the ring's outer wall; the cut's far wall, with the material beyond it, is a hole's kind.
            var groove = new ProfileFeatureSpec { FeatureType = "revolve-cut", ProfileType = "center-rectangle", CenterXMm = 20, WidthMm = 4, HeightMm = 4, FeatureName = "Groove" };
            // With no CreateNewPart the cut goes into the ring's part. The 4 mm square spans radii
            // 18 to 22, across the outer wall at 20.
            Assert.Equal("Groove", Field(SwPart.CreateProfileFeature(session, groove), "feature_name"));
            Assert.Equal(2, HoleWalls(model));
            Assert.Equal(1, SwPart.SolidBodyCount(model));
        }

        [Fact]
        public void ProfileFeatureCutsThroughFromAnOffsetPlaneAndSaves()
        {
            var model = Block();
            var path = Path.Combine(folder, "drilled.SLDPRT");
            // An offset of −10 puts the Base_Plane sketch plane at the block's back face. The cut
            // then goes through all from there, checks for one body and saves to the path.
            var cut = new ProfileFeatureSpec { FeatureType = "cut", ProfileType = "circle", RadiusMm = 4, ThroughAll = true, OffsetPlaneMm = -10, SupportName = "Base_Plane", ExpectedBodyCount = 1, OutputPath = path };
            Assert.Equal(path, Field(SwPart.CreateProfileFeature(session, cut), "output_path"));
            Assert.Equal(1, HoleWalls(model));
            // The offset plane stays in the feature tree under its support name.
            Assert.NotNull(Find(model, "Base_Plane"));
            Assert.Equal(1, HoleWalls(SwDocument.OpenDocument(session, path)));
        }

        [Fact]
        public void ProfileFeatureBuildsAMidplaneBossAndADimensionedSketch()
        {
            Block();
            // On the right plane the circle centred at sketch x 5 with radius 5 stays within the
            // block's 10 mm depth. Its 60 mm midplane extrusion sets the x span to 60.
            var boss = new ProfileFeatureSpec { FeatureType = "midplane-boss", Plane = "right", ProfileType = "circle", CenterXMm = 5, RadiusMm = 5, DepthMm = 60 };
            SwPart.CreateProfileFeature(session, boss);
            Assert.Equal(new[] { 60.0, 30, 10 }, Size());
            // A sketch-only feature leaves just an auto-dimensioned line sketch named Guide.
            var sketch = new ProfileFeatureSpec { FeatureType = "sketch-only", ProfileType = "line", AutoDimension = true, SketchName = "Guide" };
            var result = SwPart.CreateProfileFeature(session, sketch);
            Assert.Equal("Guide", Field(result, "sketch_name"));
            Assert.True((int)Field(result, "display_dimension_count") > 0);
        }

        [Fact]
        public void ProfileFeatureChecksTheProfileTheFeatureAndTheBodyCount()
        {
            var open = new ProfileFeatureSpec { CreateNewPart = true, ProfileType = "arc" };
            // The open arc is refused without leaving a sketch open.
            Assert.Equal("profile_type arc is open and cannot create a solid feature.", Assert.Throws<ArgumentException>(() => SwPart.CreateProfileFeature(session, open)).Message);
            Assert.Null(session.ActiveDocumentRequired().SketchManager.ActiveSketch);
            Assert.Throws<NotSupportedException>(() => SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { FeatureType = "sweep" }));
            Assert.Throws<NotSupportedException>(() => SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { CreateNewPart = true, ProfileType = "star" }));
            // The first call makes one block. Moved 100 mm along x, the second call would add a
            // detached block, so the count check throws with both values.
            var apart = new ProfileFeatureSpec { CreateNewPart = true, ExpectedBodyCount = 1 };
            SwPart.CreateProfileFeature(session, apart);
            apart.CreateNewPart = false;
            apart.CenterXMm = 100;
            Assert.Equal("Body count mismatch: expected=1, actual=2.", Assert.Throws<InvalidOperationException>(() => SwPart.CreateProfileFeature(session, apart)).Message);
        }

        [Fact]
        public void CantedLoftJoinsTheBaseAndTipSections()
        {
            // The default loft spans 20 × 20 at the base and 30 mm to the tip plane, selecting two
            // profiles and making one body.
            var straight = SwPart.CreateCantedLoft(session, new CantedLoftSpec());
            Assert.Equal(new object[] { "CantedLoft", "CantedLoft_Base_Profile", "CantedLoft_Tip_Profile", "CantedLoft_Tip_Plane", 2, 1 },
                new object[] { straight.FeatureName, straight.BaseSketchName, straight.TipSketchName, straight.SupportName, straight.SelectedProfileCount, straight.BodyCount });
            Assert.Equal(new[] { 20.0, 20, 30 }, Size());

            // A hexagon to a triangle set off to one side, in a new part saved to a file.
            SwDocument.NewDocument(session);
            var path = Path.Combine(folder, "canted.SLDPRT");
            // The hexagon of radius 12 spans x from −12 to 12 and 20.7846 across flats (24 × √3 /
            // 2). The triangle reaches x 18, which widens x to 30, and the tip plane 25 mm away
            // gives z.
            var canted = new CantedLoftSpec { OffsetPlaneMm = 25, OutputPath = path, BaseSection = { Sides = 6, RadiusMm = 12 } };
            canted.TipSection = new CantedLoftSectionSpec { ProfileType = "polyline", PointsMm = { new Point2Mm(5, -3), new Point2Mm(18, -3), new Point2Mm(10, 6) } };
            var result = SwPart.CreateCantedLoft(session, canted);
            Assert.Equal(path, result.OutputPath);
            Assert.Equal(new[] { 30.0, 20.7846, 25 }, Size());
            Assert.Equal(1, SwPart.SolidBodyCount(SwDocument.OpenDocument(session, path)));
        }

        [Fact]
        public void CantedLoftChecksTheSectionsAndTheBodyCount()
        {
            // An unknown tip profile is not supported, and expecting two bodies from a loft that
            // makes one fails after the loft.
            Assert.Throws<NotSupportedException>(() => SwPart.CreateCantedLoft(session, new CantedLoftSpec { TipSection = { ProfileType = "star" } }));
            SwDocument.NewDocument(session);
            var error = Assert.Throws<InvalidOperationException>(() => SwPart.CreateCantedLoft(session, new CantedLoftSpec { ExpectedBodyCount = 2 }));
            Assert.Equal("Body count mismatch: expected=2, actual=1.", error.Message);
        }

        [Fact]
        public void ShellOpensTheExtremeFaceInwardsOrOutwards()
        {
            Block();
            // A 2 mm inward shell keeps the 40 × 30 × 10 outside. 0.0012 m² equals 40 × 30 mm,
            // which is 1200 mm².
            var shell = SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "shell", ThicknessMm = 2, ResultName = "Tray" });
            Assert.Equal(new object[] { "Tray", "Shell", 1, 0.0012 }, new[] { "featureName", "featureType", "bodyCount", "planarFaceAreaM2" }.Select(name => Field(shell, name) is double area ? Math.Round(area, 9) : Field(shell, name)));
            Assert.Equal(new[] { 40.0, 30, 10 }, Size());
            Block();
            // Outward on the min face adds 2 mm on each side and at the far end, giving 44 × 34 ×
            // 12.
            SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "shell", ThicknessMm = 2, FaceSide = "min", Outward = true });
            Assert.Equal(new[] { 44.0, 34, 12 }, Size());
        }

        [Fact]
        public void MirrorAndPatternsRepeatTheSeedFeature()
        {
            var model = Block();
            // The 5 mm lug at x 25 reaches x 30, and mirroring it across the block spans x from
            // −30 to 30, which is 60.
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { ProfileType = "circle", CenterXMm = 25, RadiusMm = 5, FeatureName = "Lug" });
            SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "mirror-feature", FeatureName = "Lug" });
            Assert.Equal(new[] { 60.0, 30, 10 }, Size());

            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { FeatureType = "cut", ProfileType = "circle", CenterXMm = -15, CenterYMm = -8, RadiusMm = 2, ThroughAll = true, Direction = false, FeatureName = "Row" });
            // The seed hole at (−15, −8), repeated 4 times 10 mm apart and twice 16 mm apart,
            // gives 8 hole walls.
            var row = SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "linear-pattern", FeatureName = "Row", Count = 4, SpacingMm = 10, Count2 = 2, Spacing2Mm = 16 });
            Assert.Equal(8, HoleWalls(model));
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { FeatureType = "cut", ProfileType = "circle", CenterXMm = 6, RadiusMm = 1, ThroughAll = true, Direction = false, FeatureName = "Ring" });
            // Six holes at radius 6 about z join the eight, giving 14 hole walls in the saved
            // plate.
            var ring = SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "circular-pattern", FeatureName = "Ring", Axis = "z", Count = 6, OutputPath = Path.Combine(folder, "plate.SLDPRT") });
            Assert.Equal(new object[] { "LinearPattern", "CircularPattern" }, new[] { Field(row, "featureType"), Field(ring, "featureType") });
            Assert.Equal(14, HoleWalls(SwDocument.OpenDocument(session, (string)Field(ring, "outputPath"))));
            // The circular pattern leaves a named axis feature for z in the tree.
            Assert.True(Find(model, "Axis_Advanced_Z") != null);
        }

        [Fact]
        public void RibCarriesTheOpenProfileIntoTheBody()
        {
            Block();
            // On the right plane (sketch x is -z): a chain leaving the block's back face, carried back into it.
            var rib = new AdvancedPartFeatureSpec { Operation = "rib", ProfileType = "spline", PointsMm = new List<Point2Mm> { new Point2Mm(10, 15), new Point2Mm(25, 0) }, ThicknessMm = 4 };
            Assert.Equal("Rib", Field(SwPart.CreateAdvancedFeature(session, rib), "featureType"));
            // Sketch x 10 to 25 maps to z −10 to −25, so the rib deepens the block from 10 to 25.
            Assert.Equal(new[] { 40.0, 30, 25 }, Size());
        }

        [Fact]
        public void AdvancedFeatureChecksTheOperationAndTheBodyCount()
        {
            Block();
            // draft is not supported, a shell with no thickness names thickness_mm, and a rib
            // needs an open profile rather than a circle.
            Assert.Throws<NotSupportedException>(() => SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "draft" }));
            Assert.Equal("thickness_mm", Assert.Throws<ArgumentOutOfRangeException>(() => SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "shell" })).ParamName);
            Assert.Throws<ArgumentException>(() => SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "rib", ProfileType = "circle", ThicknessMm = 3 }));
            // A lug clear of the block, mirrored, leaves three bodies where one is expected.
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { ProfileType = "circle", CenterXMm = 40, RadiusMm = 5, FeatureName = "Lug" });
            var error = Assert.Throws<InvalidOperationException>(() => SwPart.CreateAdvancedFeature(session, new AdvancedPartFeatureSpec { Operation = "mirror-feature", FeatureName = "Lug" }));
            Assert.Equal("Body count mismatch: expected=1, actual=3.", error.Message);
        }

        [Fact]
        public void EdgeTreatmentsAndTopologyQueriesReadThePart()
        {
            var model = Block();
            // A plain block has 12 edges, 6 faces and 1 body, and SwPart.Mm turns 25 mm into 0.025
            // m.
            Assert.Equal(new[] { 12, 6, 1 }, new[] { SwPart.GetEdges(model).Count, SwPart.GetFaces(model).Count, SwPart.SolidBodyCount(model) });
            Assert.Equal(0.025, SwPart.Mm(25));
            // The extreme face holds four straight edges, and the reported face area is 1200 mm²,
            // the size of the 40 × 30 face.
            var chamfer = SwPart.ChamferExtremeEdges(session, new EdgeTreatmentSpec { SizeMm = 1, CurveType = "line", ExpectedEdgeCount = 4 });
            Assert.Equal(new object[] { 4, 1200.0 }, new[] { Field(chamfer, "selectedEdgeCount"), Math.Round((double)Field(chamfer, "faceAreaMm2"), 6) });
            // The edge along x at y −15 and z −10 is the single bottom back edge of the block.
            var query = new LinearEdgeQuerySpec { DirectionAxis = "x", ConstantCoordinatesMm = new AxisCoordinatesMm { Y = -15, Z = -10 } };
            var fillet = SwPart.FilletExtremeEdges(session, new EdgeTreatmentSpec { SizeMm = 2, CurveType = "line", LinearQuery = query });
            Assert.Equal(new object[] { 1, 1 }, new[] { Field(fillet, "selectedEdgeCount"), Field(fillet, "newRoundSurfaceCount") });
            // The chamfer and fillet trim edges without changing the overall box.
            Assert.Equal(new[] { 40.0, 30, 10 }, Mm(Field(SwPart.InspectPartBox(session), "sizeMm")));

            SwPart.CreateBasicPart(session, "cylinder", radiusMm: 25, depthMm: 50);
            var circle = new CircleEdgeQuerySpec { RadiusMm = 25, CenterMinMm = 0 };
            // Both ends of the cylinder carry 25 mm circles, and the minimum centre bound leaves
            // one to fillet.
            var round = SwPart.FilletExtremeEdges(session, new EdgeTreatmentSpec { SizeMm = 3, CurveType = "circle", CircleQuery = circle });
            Assert.Equal("bounded-circular-edge-query", Field(round, "selector"));
            Assert.Equal(1, Field(round, "newRoundSurfaceCount"));
        }

        [Fact]
        public void ExtremeEdgeSelectionChecksTheExpectedEdgeCount()
        {
            Block();
            // The min side has four edges, so expecting three fails with both counts.
            var error = Assert.Throws<InvalidOperationException>(() => SwPart.ChamferExtremeEdges(session, new EdgeTreatmentSpec { SizeMm = 1, Side = "min", ExpectedEdgeCount = 3 }));
            Assert.Equal("Chamfer edge count mismatch: expected=3, actual=4.", error.Message);
            Assert.Throws<ArgumentException>(() => SwPart.FilletExtremeEdges(session, new EdgeTreatmentSpec { SizeMm = 1, CircleQuery = new CircleEdgeQuerySpec { RadiusMm = 5 } }));
        }

        [Fact]
        public void AppearanceColoursTheDocumentAndAFeature()
        {
            var model = Block();
            // #C83232 is red 200, green 50 and blue 50, each returned divided by 255.
            Assert.Equal(new[] { 200 / 255.0, 50 / 255.0, 50 / 255.0 }, SwAppearance.SetDocument(model, "#C83232").Take(3));
            // Colour names are trimmed, so " Blue " gives 50, 100, 200 over 255, and purple is not
            // known and throws FormatException.
            Assert.Equal(new[] { 50 / 255.0, 100 / 255.0, 200 / 255.0 }, SwAppearance.SetFeature(Find(model, "Block"), " Blue ").Take(3));
            Assert.Throws<FormatException>(() => SwAppearance.SetFeature(Find(model, "Block"), "purple"));
        }
    }
}
