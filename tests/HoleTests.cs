/*
 * Cuts holes of several kinds into a fresh block in a live session and checks SwPart.InspectHoles.
 * InspectHoles matches expected holes to the cylinders it finds and throws
 * InvalidOperationException when an expected hole goes unmatched. Each instance connects a session
 * and builds the block in its constructor, so every test starts from the same part, and Dispose
 * closes the session. One Hole overload builds an expected hole from a diameter and position. The
 * other creates a hole feature named after its kind that must leave one body. Inspection results
 * are read after Programs.Json turns them into dictionaries and ArrayLists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L8: holes of every kind, hole patterns and their inspection against expected holes.</summary>
    public sealed class HoleTests : IDisposable
    {
        private readonly SolidWorksSession session = SwConnect.Connect();

        public HoleTests()
        {
            // An 80 x 60 x 20 mm block standing on the front plane, which the holes cut into.
            SwPart.CreateBasicPart(session, "box", 80, 60, 25, 20, direction: false);
        }

        public void Dispose() { session.Dispose(); }

        /// <summary>
        /// Positions are given with two or three coordinates in these tests.
        /// </summary>
        private static ExpectedHoleSpec Hole(double diameter, params double[] position) { return new ExpectedHoleSpec { DiameterMm = diameter, PositionMm = position }; }

        private object Inspect(params ExpectedHoleSpec[] expected) { return SwPart.InspectHoles(session, expected); }

        private void Hole(string kind, double x, double y, double diameter, Action<HoleFeatureSpec> more = null)
        {
            // ExpectedBodyCount 1 makes CreateHole check that the cut leaves a single body. The
            // optional hook can overwrite any field, including that count.
            var spec = new HoleFeatureSpec { HoleType = kind, FeatureName = kind, CenterXMm = x, CenterYMm = y, DiameterMm = diameter, ExpectedBodyCount = 1 };
            if (more != null) more(spec);
            SwPart.CreateHole(session, spec);
        }

        [Fact]
        public void HolesOfEveryKindAndAPatternAreFoundWhereTheyWereMade()
        {
            Hole("through", -25, 15, 6);
            Hole("blind", 25, 15, 5, spec => spec.DepthMm = 8);
            Hole("counterbore", -25, -15, 6, spec => { spec.CounterboreDiameterMm = 11; spec.CounterboreDepthMm = 5; });
            Hole("countersink", 25, -15, 5, spec => spec.CountersinkDiameterMm = 10);
            Hole("Semicircular-Slot", -10, 22, 6, spec => { spec.SlotEndXMm = 10; spec.SlotEndYMm = 22; });
            // Two points give two 4 mm holes at x −8 and x 8 on the block's centre line.
            var pattern = Programs.Json(SwPart.CreateHolePattern(session, new HoleFeatureSpec { FeatureName = "Row", DiameterMm = 4, ExpectedBodyCount = 1 }, new[] { new Point2Mm(-8, 0), new Point2Mm(8, 0) }));
            Assert.Equal(2, pattern["count"]);

            // Seven expected holes cover six hole features. The counterbore is listed at both its
            // 6 mm hole and its 11 mm bore, the pattern once per hole, and the slot not at all,
            // yet no actual hole is left unmatched.
            var result = Programs.Json(SwPart.InspectHoles(session, new[]
            {
                new ExpectedHoleSpec { Id = "through", DiameterMm = 6, PositionMm = new double[] { -25, 15, 12 }, Axis = new double[] { 0, 0, 1 }, MinimumAxialLengthMm = 20 },
                Hole(5, 25, 15), Hole(6, -25, -15), Hole(11, -25, -15), Hole(5, 25, -15), Hole(4, -8, 0), Hole(4, 8, 0)
            }));
            var validation = (Dictionary<string, object>)result["validation"];
            Assert.Equal("pass", validation["result"]);
            Assert.Equal(0, validation["unmatched_actual_holes"]);
            // The counterbore's two diameters share one axis: a compound hole.
            var brep = (Dictionary<string, object>)result["B_Rep"];
            var compound = (Dictionary<string, object>)Assert.Single((ArrayList)brep["compound_hole_groups"]);
            Assert.Equal(new[] { 6.0, 11.0 }, ((ArrayList)compound["diameter_values_mm"]).Cast<object>().Select(Convert.ToDouble));
            // The slot's rounded ends are half cylinders, not holes.
            Assert.Equal(2, ((ArrayList)brep["slot_arc_candidates"]).Count);

            // A wrong diameter or position fails the inspection.
            foreach (var wrong in new[] { Hole(7, -25, 15), Hole(6, -24, 15) })
                Assert.Equal("One or more expected holes failed B-Rep validation.", Assert.Throws<InvalidOperationException>(() => Inspect(wrong)).Message);
        }

        [Fact]
        public void ExpectedHolesMatchWithinTheirTolerancesOncePerHole()
        {
            // This blind 5 mm hole, 8 mm deep at (10, 5), is the only hole the checks below can
            // match.
            Hole("blind", 10, 5, 5, spec => spec.DepthMm = 8);
            // Within the default 0.05 mm diameter and 0.1 mm position tolerance; at any depth on the axis.
            Inspect(Hole(5.04, 10.09, 5, 3));
            // 5.04 against 5 is off by 0.04, which is inside the default tolerance but outside
            // 0.03. Likewise, a 0.09 mm position error passes by default and fails at 0.05.
            Assert.Throws<InvalidOperationException>(() => SwPart.InspectHoles(session, new[] { Hole(5.04, 10, 5) }, diameterToleranceMm: 0.03));
            Assert.Throws<InvalidOperationException>(() => SwPart.InspectHoles(session, new[] { Hole(5, 10.09, 5) }, positionToleranceMm: 0.05));
            // An expected axis along x cannot match this hole, which runs along z.
            Assert.Throws<InvalidOperationException>(() => Inspect(new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 0, 5, 0 }, Axis = new double[] { 1, 0, 0 } }));
            // The hole is 8 mm long on its axis, so a minimum axial length of 7.95 passes and 9
            // fails.
            Inspect(new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 10, 5 }, MinimumAxialLengthMm = 7.95 });
            Assert.Throws<InvalidOperationException>(() => Inspect(new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 10, 5 }, MinimumAxialLengthMm = 9 }));
            // One hole cannot satisfy two expected holes.
            Assert.Throws<InvalidOperationException>(() => Inspect(Hole(5, 10, 5), Hole(5, 10, 5)));

            // The range checks fire even with a null expected list: a zero position tolerance and
            // an axis tolerance of 1.5 are out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => SwPart.InspectHoles(session, null, positionToleranceMm: 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => SwPart.InspectHoles(session, null, axisTolerance: 1.5));
            // A zero minimum length is out of range, and an expected axis along y is rejected as
            // an argument error.
            Assert.Throws<ArgumentOutOfRangeException>(() => Inspect(new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 10, 5 }, MinimumAxialLengthMm = 0 }));
            Assert.Throws<ArgumentException>(() => Inspect(new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 10, 5 }, Axis = new double[] { 0, 1, 0 } }));
        }

        [Fact]
        public void AHoleSplitByASlotMatchesOnlyWhenItsPiecesAreMerged()
        {
            // A 4 mm slot from x −15 to 15 runs through the 10 mm hole's centre and splits its
            // wall into two faces.
            Hole("through", 0, 0, 10);
            Hole("semicircular_slot", -15, 0, 4, spec => { spec.SlotEndXMm = 15; spec.SlotEndYMm = 0; });
            Assert.Throws<InvalidOperationException>(() => Inspect(Hole(10, 0, 0)));
            var result = Programs.Json(SwPart.InspectHoles(session, new[] { Hole(10, 0, 0) }, mergeSplitCylinders: true));
            var check = (Dictionary<string, object>)((ArrayList)((Dictionary<string, object>)result["validation"])["checks"])[0];
            Assert.Equal(true, check["merged_split_cylinder"]);
            Assert.Equal(2, check["source_face_count"]);
        }

        [Fact]
        public void ACountersinkOffTheTopPlanesCentreFindsItsEntryEdge()
        {
            // A block hanging below the top plane, whose sketch y runs along -Z.
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { CreateNewPart = true, Plane = "top", WidthMm = 80, HeightMm = 60, DepthMm = 20, Direction = false });
            // Sketch point (20, −10) on the top plane lies at model x 20, z 10, which is why the
            // expected position is (20, 0, 10) with a y axis.
            Hole("countersink", 20, -10, 5, spec => { spec.Plane = "top"; spec.CountersinkDiameterMm = 10; });
            Inspect(new ExpectedHoleSpec { DiameterMm = 5, PositionMm = new double[] { 20, 0, 10 }, Axis = new double[] { 0, 1, 0 } });
        }

        [Fact]
        public void MistakesInAHoleGiveTheCodesOwnErrors()
        {
            // Each mistake has its own exception. A zero diameter names diameter_mm, and a
            // counterbore no wider than its hole is an argument error. A 170° included angle is
            // out of range, a slot with coinciding ends is an argument error, and the tapped kind
            // is not supported.
            Assert.Equal("diameter_mm", Assert.Throws<ArgumentOutOfRangeException>(() => Hole("through", 0, 0, 0)).ParamName);
            Assert.Throws<ArgumentException>(() => Hole("counterbore", 0, 0, 6, spec => { spec.CounterboreDiameterMm = 6; spec.CounterboreDepthMm = 2; }));
            Assert.Throws<ArgumentOutOfRangeException>(() => Hole("countersink", 0, 0, 6, spec => { spec.CountersinkDiameterMm = 9; spec.IncludedAngleDeg = 170; }));
            Assert.Throws<ArgumentException>(() => Hole("semicircular_slot", 5, 5, 4, spec => { spec.SlotEndXMm = 5; spec.SlotEndYMm = 5; }));
            Assert.Throws<NotSupportedException>(() => Hole("tapped", 0, 0, 6));
            // A pattern with no points is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => SwPart.CreateHolePattern(session, new HoleFeatureSpec(), new Point2Mm[0]));
            // The block keeps one body, so expecting two fails after the hole is cut, and the
            // message gives both counts.
            var error = Assert.Throws<InvalidOperationException>(() => Hole("through", 0, 0, 6, spec => spec.ExpectedBodyCount = 2));
            Assert.Equal("Body count mismatch after hole operation: expected=2, actual=1.", error.Message);
        }
    }
}
