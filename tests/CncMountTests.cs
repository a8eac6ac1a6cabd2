/*
 * Builds the CNC mount with SwPart.CreateCncMount and checks it three ways: the JSON reply, the
 * parameters JSON file written with it, and the geometry read back through hole and envelope
 * inspection. The default build is also reopened in a second session to check its body count,
 * colour and counterbored holes. Parameters reads a parameters file and returns its "parameters"
 * object, and Hole builds one expected hole for InspectHoles. The last test checks that bad sizes
 * or paths stop with a message naming the stage that failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L10: the CNC mount built stage by stage, with its part, colour and parameters file.</summary>
    public sealed class CncMountTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("cnc");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        private static Dictionary<string, object> Parameters(string path)
        {
            // Throws KeyNotFoundException if the file has no "parameters" key.
            return (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path))["parameters"];
        }

        private static ExpectedHoleSpec Hole(double diameter, double x, double y) { return new ExpectedHoleSpec { DiameterMm = diameter, PositionMm = new[] { x, y } }; }

        [Fact]
        public void DefaultMountIsSavedWithItsParametersAndReopens()
        {
            var part = Path.Combine(folder, "mount.SLDPRT");
            // Only the output path is set, so every size takes its default.
            var result = Programs.Json(SwPart.CreateCncMount(session, new CncMountSpec { OutputPath = part }));
            Assert.Equal(1, result["solid_bodies"]);
            Assert.Equal(13, ((ArrayList)result["features"]).Count);
            Assert.Equal(part, result["path_name"]);
            // The parameters file sits beside the part, named after it with the suffix
            // _parameters.json.
            var parameters = Parameters(Path.Combine(folder, "mount_parameters.json"));
            // JavaScriptSerializer returns whole numbers as int, so the expected values are ints.
            Assert.Equal(120, parameters["Length"]);
            Assert.Equal(62, parameters["SlotLength"]);

            using (var other = SwConnect.Connect())
            {
                var model = SwDocument.OpenDocument(other, part);
                Assert.Equal(1, SwPart.SolidBodyCount(model));
                // The first three material values are colour fractions; multiplying by 255 and
                // rounding gives 191, 196, 200.
                Assert.Equal(new[] { 191.0, 196.0, 200.0 }, model.MaterialPropertyValues.Take(3).Select(value => Math.Round(value * 255)));
                // Four counterbored mount holes: 7 mm through, 13 mm counterbores on the same axes.
                var corners = new[] { -46.0, 46.0 }.SelectMany(x => new[] { -28.0, 28.0 }.Select(y => new[] { x, y })).ToList();
                // Eight expected holes, 7 mm and 13 mm on the same four corners (x ±46, y ±28),
                // which should pair into four compound groups.
                var result2 = Programs.Json(SwPart.InspectHoles(other, corners.Select(p => Hole(7, p[0], p[1])).Concat(corners.Select(p => Hole(13, p[0], p[1])))));
                Assert.Equal(4, ((ArrayList)((Dictionary<string, object>)result2["B_Rep"])["compound_hole_groups"]).Count);
            }
        }

        [Fact]
        public void ChangedSizesReachTheGeometryColourAndParametersFile()
        {
            var path = Path.Combine(folder, "changed.json");
            // No OutputPath is set, so the part is not saved, but the parameters still go to the
            // given path.
            var spec = new CncMountSpec { LengthMm = 150, WidthMm = 100, ThicknessMm = 20, BossHeightMm = 12, MountHoleXMm = 60, MountHoleYMm = 36, DowelHoleXMm = 45, SlotWidthMm = 12, Color = "blue", ParametersPath = path };
            var result = Programs.Json(SwPart.CreateCncMount(session, spec));
            Assert.Equal(string.Empty, result["path_name"]);
            Assert.Equal(45, Parameters(path)["DowelHoleX"]);
            // The part was never saved, so it is read from the active document.
            var model = session.Application.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            Assert.Equal(new[] { 50.0, 100.0, 200.0 }, model.MaterialPropertyValues.Take(3).Select(value => Math.Round(value * 255)));
            var inspection = Programs.Json(SwPart.InspectHoles(session, new[] { Hole(7, 60, 36), Hole(5, -45, 0), Hole(5, 45, 0) }));
            var envelope = (Dictionary<string, object>)((Dictionary<string, object>)inspection["B_Rep"])["envelope_mm"];
            // z is 32 mm: the 20 mm thickness plus the 12 mm boss height.
            Assert.Equal(new[] { 150.0, 100.0, 32.0 }, new[] { "x", "y", "z" }.Select(axis => Math.Round(Convert.ToDouble(envelope[axis]), 6)));
        }

        [Fact]
        public void MistakesStopAtTheStageTheyBreak()
        {
            // A 120 x 80 mm boss makes the base fillet stage find 8 vertical edges instead of 4,
            // and the build stops there.
            Assert.Equal("base vertical fillet expected 4 edges; actual=8.", Assert.Throws<InvalidOperationException>(() => SwPart.CreateCncMount(session, new CncMountSpec { BossLengthMm = 120, BossWidthMm = 80 })).Message);
            Assert.Equal("Boss extrusion failed.", Assert.Throws<InvalidOperationException>(() => SwPart.CreateCncMount(session, new CncMountSpec { ThicknessMm = 0 })).Message);
            // Only the .SLDPRT extension is accepted, and the check raises ArgumentException.
            Assert.Equal("output_path must end in .SLDPRT.", Assert.Throws<ArgumentException>(() => SwPart.CreateCncMount(session, new CncMountSpec { OutputPath = Path.Combine(folder, "mount.step") })).Message);
        }
    }
}
