/*
 * Runs each assembly command against a live session and checks its JSON reply, parsed by
 * Programs.Json, and sometimes the component's own transform or a second session that reopens the
 * saved file. Each test first builds the plate-and-shaft rig with Rig and then acts on that active
 * assembly. xUnit creates a new instance for every test, so each test connects its own session and
 * gets its own temporary folder in the field initialisers. Dispose closes that session and then
 * deletes the folder. Items turns a reply array into dictionaries, and Component finds a top-level
 * component by its exact instance name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Jobs L12 and L14 SetComponent: an assembly of a saved plate and shaft, and the rules its commands rest on.</summary>
    public sealed class AssemblyTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("assembly");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            session.Dispose();
            // Recursive, so the saved parts and assemblies in the folder go with it.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Saves the plate (80 x 60 x 10 mm with a hole of radius 10 mm through it) and the shaft
        /// (radius 9.5 mm, 60 mm long) made with the part API, and returns a new assembly holding
        /// the plate, fixed, at the origin and the shaft 20 mm behind it, through the plate.
        /// </summary>
        internal static AssemblyDoc Rig(SolidWorksSession session, string folder)
        {
            // The box stays the active part, and the cut on the next line acts on it and saves the
            // result as plate, so these two calls must stay in this order.
            SwPart.CreateBasicPart(session, "box", 80, 60, depthMm: 10, direction: false);
            SwPart.CreateProfileFeature(session, new ProfileFeatureSpec { FeatureType = "cut", ProfileType = "circle", RadiusMm = 10, ThroughAll = true, OutputPath = Path.Combine(folder, "plate.SLDPRT") });
            SwPart.CreateBasicPart(session, "cylinder", radiusMm: 9.5, depthMm: 60, outputPath: Path.Combine(folder, "shaft.SLDPRT"), direction: false);
            // The new assembly becomes the active document that every AddComponent call below
            // works on; the typed handle is returned so tests can read its components directly.
            var assembly = (AssemblyDoc)SwDocument.NewDocument(session, "assembly");
            // Added first, so it is named plate-1 and listed before the shaft.
            SwAssembly.AddComponent(session, Path.Combine(folder, "plate.SLDPRT"), fixComponent: true);
            // The shaft is not fixed, so the move, suppress and replace tests can act on it; its
            // position is given in millimetres.
            SwAssembly.AddComponent(session, Path.Combine(folder, "shaft.SLDPRT"), 0, 0, -20);
            return assembly;
        }

        private static IList<Dictionary<string, object>> Items(Dictionary<string, object> result, string key)
        {
            // The cast throws InvalidCastException if any element of the array is not a
            // dictionary.
            return ((IEnumerable)result[key]).Cast<Dictionary<string, object>>().ToList();
        }

        private Component2 Component(AssemblyDoc assembly, string name)
        {
            // GetComponents(true) returns top-level components only; Single throws when no name or
            // more than one name equals the argument exactly.
            return ((object[])assembly.GetComponents(true)).Cast<Component2>().Single(item => item.Name2 == name);
        }

        [Fact]
        public void AddComponentInsertsTheSavedPartAtItsPosition()
        {
            var assembly = Rig(session, folder);
            // The rig already holds shaft-1, so this instance is numbered shaft-2; 5, 6, 7 are x,
            // y, z in mm and "Default" is the configuration.
            var added = Programs.Json(SwAssembly.AddComponent(session, Path.Combine(folder, "shaft.SLDPRT"), 5, 6, 7, "Default"));
            var component = (Dictionary<string, object>)added["component"];
            Assert.Equal("shaft-2", component["name"]);
            Assert.Equal(Path.Combine(folder, "shaft.SLDPRT"), component["path"]);
            // Elements 9 to 11 of the 16-value transform are the translation in metres, so 5 mm
            // reads back as 0.005; rounding to 9 places drops floating noise.
            Assert.Equal(new[] { 0.005, 0.006, 0.007 }, ((double[])Component(assembly, "shaft-2").Transform2.ArrayData).Skip(9).Take(3).Select(value => Math.Round(value, 9)));
            Assert.Throws<FileNotFoundException>(() => SwAssembly.AddComponent(session, Path.Combine(folder, "missing.SLDPRT")));
        }

        [Fact]
        public void ListComponentsGivesTheTopLevelOrEveryLevel()
        {
            var rig = Rig(session, folder);
            SwDocument.SaveDocument(session, rig, Path.Combine(folder, "rig.SLDASM"));
            SwDocument.NewDocument(session, "assembly");
            SwAssembly.AddComponent(session, Path.Combine(folder, "rig.SLDASM"));
            var top = Programs.Json(SwAssembly.ListComponents(session));
            Assert.Equal(new object[] { "rig-1" }, Items(top, "components").Select(item => item["name"]));
            // With false the listing descends into the subassembly: rig-1 plus its plate and shaft
            // gives 3.
            Assert.Equal(3, Programs.Json(SwAssembly.ListComponents(session, false))["count"]);
        }

        [Fact]
        public void ComponentKeywordMustMatchExactlyOneComponent()
        {
            Rig(session, folder);
            // Matching ignores case: "PLATE" resolves to plate-1.
            Assert.Equal("plate-1", ((Dictionary<string, object>)Programs.Json(SwAssembly.SetComponentFixed(session, "PLATE"))["component"])["name"]);
            Assert.Equal("Component keyword must resolve uniquely: bolt; matches=0.", Assert.Throws<InvalidOperationException>(() => SwAssembly.SetComponentFixed(session, "bolt")).Message);
            // "-1" appears in both plate-1 and shaft-1, so the keyword matches two components and
            // is rejected.
            Assert.EndsWith("matches=2.", Assert.Throws<InvalidOperationException>(() => SwAssembly.SetComponentFixed(session, "-1")).Message);
        }

        [Fact]
        public void AFixedComponentFailsTheTransformReadBackUntilUnfixed()
        {
            Rig(session, folder);
            // Rig fixed the plate, so the move does not take and the read-back check fails, naming
            // plate-1.
            Assert.Equal("Component transform read-back verification failed: plate-1", Assert.Throws<InvalidOperationException>(() => SwAssembly.TransformComponent(session, "plate", zMm: 100)).Message);
            Assert.False((bool)Programs.Json(SwAssembly.SetComponentFixed(session, "plate", false))["fixedState"]);
            Assert.True((bool)Programs.Json(SwAssembly.TransformComponent(session, "plate", zMm: 100))["verified"]);
        }

        [Fact]
        public void TransformComponentReadsBackTheMoveAndTheTurnAboutX()
        {
            Rig(session, folder);
            // Moves the shaft to 200, 10, 0 mm and turns it 90 degrees about x.
            var result = Programs.Json(SwAssembly.TransformComponent(session, "shaft", 200, 10, 0, 90));
            var actual = ((IEnumerable)result["actualWithUnits"]).Cast<object>().Select(value => Math.Round(Convert.ToDouble(value), 9));
            // The first nine values are the rotation: 90 degrees about x gives rows 1,0,0 / 0,0,-1
            // / 0,1,0. Next come the translation in metres (0.2, 0.01, 0), the scale 1 and three
            // zeros.
            Assert.Equal(new[] { 1.0, 0, 0, 0, 0, -1, 0, 1, 0, 0.2, 0.01, 0, 1, 0, 0, 0 }, actual);
        }

        [Theory]
        [InlineData("coincident", 0, "add-coincident-mate", 0.0, "MateCoincident")]
        [InlineData(" Distance ", 5, "add-distance-mate", 5.0, "MateDistance")]
        [InlineData("parallel", 3, "add-parallel-mate", 0.0, "MateParallel")]
        [InlineData("tangent", 0, "add-coincident-mate", 0.0, "MateCoincident")]
        public void PlaneMateTypesMapToTheirCodes(string mateType, int code, string action, double distanceMm, string featureType)
        {
            Rig(session, folder);
            // Every row passes the same planes and a 5 mm distance; only the distance mate reports
            // 5 back, and the rest report 0. " Distance " shows that the type is matched after
            // trimming and regardless of case, and "tangent" comes back as the coincident action
            // with code 0.
            var result = Programs.Json(SwAssembly.AddPlaneMate(session, mateType, "plate", "shaft", "Top Plane", "Top Plane", 5));
            Assert.Equal(new object[] { action, code, distanceMm }, new[] { result["action"], result["type"], Convert.ToDouble(result["distanceMm"]) });
            // Item 0 is the "Mates" group, so the new mate is item 1.
            Assert.Equal(featureType, Items(Programs.Json(SwAssembly.InspectMates(session)), "items")[1]["type"]);
        }

        [Fact]
        public void ConcentricMatePicksTheCylindersInTheRadiusRanges()
        {
            Rig(session, folder);
            // The shaft's 9.5 mm cylinder lies in 9 to 10, but the plate range 10.5 to 12 excludes
            // the 10 mm hole, so the error names plate-1.
            Assert.Equal("No cylinder face matched component: plate-1", Assert.Throws<InvalidOperationException>(() => SwAssembly.AddConcentricMate(session, "shaft", "plate", 9, 10, 10.5, 12)).Message);
            // Both limits are inclusive: the hole's radius is 10 mm.
            Assert.True((bool)Programs.Json(SwAssembly.AddConcentricMate(session, "shaft", "plate", 9.5, 9.5, 10, 10, true))["lockRotation"]);
            var mates = Items(Programs.Json(SwAssembly.InspectMates(session)), "items");
            Assert.Equal(new object[] { "Mates", "Concentric1" }, mates.Select(item => item["name"]));
        }

        [Fact]
        public void RevoluteJointIsAConcentricMateLeftFreeToTurn()
        {
            Rig(session, folder);
            // Only the plate's radius range is given here; the reply reports lockRotation false.
            Assert.False((bool)Programs.Json(SwAssembly.AddRevoluteJoint(session, "shaft", "plate", radiusBMinMm: 9, radiusBMaxMm: 11))["lockRotation"]);
            Assert.Equal("MateConcentric", Items(Programs.Json(SwAssembly.InspectMates(session)), "items")[1]["type"]);
        }

        [Fact]
        public void GearMateTakesTheTeethRatio()
        {
            Rig(session, folder);
            // 20 and 40 teeth give the ratio 20 / 40 = 0.5, compared as a decimal so it matches
            // exactly.
            var result = Programs.Json(SwAssembly.AddGearMate(session, "shaft", "plate", 20, 40));
            Assert.Equal(new object[] { 0.5m, true }, new[] { Convert.ToDecimal(result["ratio"]), result["verified"] });
            // A tooth count of zero is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => SwAssembly.AddGearMate(session, "shaft", "plate", 0, 40));
        }

        [Fact]
        public void SuppressedComponentsAreReadBackSuppressedAndUnsuppressed()
        {
            Rig(session, folder);
            Assert.True((bool)Programs.Json(SwAssembly.SetComponentSuppressed(session, "shaft"))["suppressed"]);
            // Listed in insertion order: plate-1 is unsuppressed and shaft-1 is suppressed.
            Assert.Equal(new object[] { false, true }, Items(Programs.Json(SwAssembly.ListComponents(session)), "components").Select(item => item["suppressed"]));
            Assert.False((bool)Programs.Json(SwAssembly.SetComponentSuppressed(session, "shaft", false))["suppressed"]);
        }

        [Fact]
        public void ReplaceComponentPutsTheNewFileInPlaceWithItsMates()
        {
            var collar = Path.Combine(folder, "collar.SLDPRT");
            // Saved before Rig runs, so the rig's assembly is still the active document when the
            // replacement happens.
            SwPart.CreateBasicPart(session, "cylinder", radiusMm: 15, depthMm: 8, outputPath: collar);
            Rig(session, folder);
            SwAssembly.AddConcentricMate(session, "shaft", "plate");
            // A second shaft at x = 100 mm, named shaft-2 and without mates.
            SwAssembly.AddComponent(session, Path.Combine(folder, "shaft.SLDPRT"), 100);
            // Only the one instance is replaced: updating mates is not replacing all instances.
            var result = Programs.Json(SwAssembly.ReplaceComponent(session, "shaft-1", collar, updateMates: true));
            // candidateMatches is 1 because "shaft-1" does not occur in shaft-2's name.
            Assert.Equal(new object[] { "shaft-1", collar, 1 }, new[] { result["oldName"], result["replacementPath"], result["candidateMatches"] });
            // collar-1 takes shaft-1's place in the order, and shaft-2 stays.
            Assert.Equal(new object[] { "plate-1", "collar-1", "shaft-2" }, Items(Programs.Json(SwAssembly.ListComponents(session)), "components").Select(item => item["name"]));
            // Two items: the "Mates" group and the concentric mate that was carried over to the
            // collar.
            Assert.Equal(2, Programs.Json(SwAssembly.InspectMates(session))["count"]);
        }

        [Fact]
        public void InterferenceOfOverlappingComponentsHasTheOverlapVolume()
        {
            Rig(session, folder);
            var result = Programs.Json(SwAssembly.InspectInterferences(session));
            Assert.Equal(new object[] { "warn", 1 }, new[] { result["status"], result["count"] });
            var item = Items(result, "items").Single();
            // Expected 19 x 19 x 10 = 3610 mm³, compared to 6 decimal places.
            Assert.Equal(19 * 19 * 10, Convert.ToDouble(item["volumeMm3"]), 6);
            Assert.Equal(new object[] { "plate-1", "shaft-1" }, ((IEnumerable)item["components"]).Cast<object>());
            // Moving the shaft to x = 200 mm takes it clear of the plate, so no interference
            // remains.
            SwAssembly.TransformComponent(session, "shaft", 200);
            Assert.Equal(0, Programs.Json(SwAssembly.InspectInterferences(session))["count"]);
        }

        [Fact]
        public void TouchingComponentsInterfereOnlyWhenCoincidenceCounts()
        {
            Rig(session, folder);
            // At z = 10 mm the shaft touches the plate without overlapping, so the default check
            // finds nothing and the coincidence flag yields one item with zero volume.
            SwAssembly.TransformComponent(session, "shaft", zMm: 10);
            Assert.Equal(0, Programs.Json(SwAssembly.InspectInterferences(session))["count"]);
            var touching = Programs.Json(SwAssembly.InspectInterferences(session, treatCoincidenceAsInterference: true));
            Assert.Equal(0.0, Convert.ToDouble(Items(touching, "items").Single()["volumeMm3"]));
        }

        [Fact]
        public void InspectMatesListsTheMateGroupAndItsMatesAfterReopening()
        {
            var assembly = Rig(session, folder);
            SwAssembly.AddPlaneMate(session, "distance", "plate", "shaft", distanceMm: 4, mateName: "Gap4");
            SwAssembly.AddConcentricMate(session, "shaft", "plate");
            SwDocument.SaveDocument(session, assembly, Path.Combine(folder, "rig.SLDASM"));
            // A second session reads the mates from the saved file rather than from the first
            // session's memory.
            using (var other = SwConnect.Connect())
            {
                SwDocument.OpenDocument(other, Path.Combine(folder, "rig.SLDASM"));
                var mates = Items(Programs.Json(SwAssembly.InspectMates(other)), "items");
                // Depth 0 is the group, and depth 1 is each mate inside it; the distance mate
                // keeps its given name Gap4.
                Assert.Equal(new[] { "Mates:MateGroup:0", "Gap4:MateDistance:1", "Concentric1:MateConcentric:1" }, mates.Select(item => item["name"] + ":" + item["type"] + ":" + item["depth"]));
            }
        }

        [Fact]
        public void SetComponentColoursTheComponentInItsConfiguration()
        {
            var assembly = Rig(session, folder);
            var shaft = Component(assembly, "shaft-1");
            // The first three returned values are the red, green and blue fractions: ff is 255/255
            // = 1, 80 is 128/255 ≈ 0.502, which rounds to 0.5, and 00 is 0.
            Assert.Equal(new[] { 1.0, 0.5, 0.0 }, SwAppearance.SetComponent(shaft, "#ff8000").Take(3).Select(value => Math.Round(value, 2)));
            // Pure blue needs no rounding; this call also names the configuration.
            Assert.Equal(new[] { 0.0, 0.0, 1.0 }, SwAppearance.SetComponent(shaft, "#0000ff", "Default").Take(3));
            // Four hex digits are not a valid colour, so a FormatException is raised.
            Assert.Throws<FormatException>(() => SwAppearance.SetComponent(shaft, "#ff80"));
        }
    }
}
