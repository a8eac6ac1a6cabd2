/*
 * Checks the rack-generated spur profile's diameters, cutter tip radius and point radii against
 * closed-form gear formulas. It then builds spur gear parts through a live session, saves and
 * reopens them, and measures their bounding boxes. Each instance holds one session and one
 * temporary folder, and Dispose releases the session before deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L11: the rack-generated spur profile and the spur gear parts of 001's SwGear.</summary>
    public sealed class GearTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("gear");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        private static double[] SizeMm(ModelDoc2 model)
        {
            var box = (double[])((PartDoc)model).GetPartBox(true);
            // GetPartBox returns min x, y, z and then max x, y, z in metres. Each size is max
            // minus min, times 1000, rounded to 0.1 mm, so a 0.044 m span reads as 44.0.
            return Enumerable.Range(0, 3).Select(i => Math.Round((box[i + 3] - box[i]) * 1000, 1)).ToArray();
        }

        [Theory]
        [InlineData(31, 1.5, 0.4, 46.5, 50.7, 43.95)]
        public void RackProfileFollowsTheGearFormulas(int teeth, double module, double shift, double pitch, double outside, double root)
        {
            var profile = SwGear.CreateRackGeneratedSpurProfile(new RackGeneratedSpurGearSpec { ToothCount = teeth, ModuleMm = module, ProfileShiftCoefficient = shift });
            // With 31 teeth, module 1.5 and shift 0.4: pitch 46.5 = 31 × 1.5; base = pitch × cos
            // 20°; outside 50.7 = 46.5 + 2 × 1.5 × 1.4; root 43.95 = 46.5 − 2 × 1.5 × 0.85. The
            // tip radius is the smaller of 0.38 and 0.25 / (1 − sin 20°), times the module.
            Assert.Equal(new[] { pitch, pitch * Math.Cos(Math.PI / 9), outside, root, Math.Min(0.38, 0.25 / (1 - Math.Sin(Math.PI / 9))) * module }.Select(value => Math.Round(value, 9)),
                new[] { profile.PitchDiameterMm, profile.BaseDiameterMm, profile.OutsideDiameterMm, profile.RootDiameterMm, profile.CutterTipRadiusMm }.Select(value => Math.Round(value, 9)));
            var radii = profile.PointsMm.Select(point => Math.Sqrt(point.X * point.X + point.Y * point.Y)).ToList();
            // Every point lies between the root and outside circles, and both circles are reached
            // to within 1e-6 mm.
            Assert.Equal(outside / 2, radii.Max(), 6);
            Assert.Equal(root / 2, radii.Min(), 6);
            Assert.InRange(profile.MaximumChordDeviationMm, 0, 0.005);
            // The profile needs at least 8 points per tooth (248 here) and at most 20000.
            Assert.InRange(profile.PointsMm.Count, teeth * 8, 20000);
        }

        [Fact]
        public void SpurGearIsExtrudedToItsFaceWidthAndReopens()
        {
            var path = Path.Combine(folder, "gear-20.SLDPRT");
            // 20 teeth at module 2 give a 40 mm pitch and a 44 mm outside diameter, which are the
            // x and y sizes; the face width of 10 gives z.
            var gear = SwGear.CreateSpurGear(session, 20, 2, 10, path);
            Assert.Equal(path, gear.GetPathName());
            Assert.Equal(new[] { 44.0, 44.0, 10 }, SizeMm(SwDocument.OpenDocument(session, path)));

            // The sub folder does not exist beforehand, yet the save to it succeeds.
            var bored = Path.Combine(folder, "sub", "gear-31.SLDPRT");
            SwGear.CreateSpurGear(session, new SpurGearPartSpec { ToothCount = 31, ModuleMm = 1.5, FaceWidthMm = 8, BoreDiameterMm = 12, OutputPath = bored });
            var reopened = SwDocument.OpenDocument(session, bored);
            Assert.Equal(1, SwPart.SolidBodyCount(reopened));
            Assert.Equal(8, SizeMm(reopened)[2]);
            // The bore appears as a cylindrical face whose normal runs against its surface sense,
            // as a hole wall does.
            Assert.Contains(SwPart.GetFaces(reopened), face => ((Surface)face.GetSurface()).IsCylinder() && !face.FaceInSurfaceSense());
        }

        [Fact]
        public void SpurGearChecksItsOutputPathAndTeeth()
        {
            // A relative output path is rejected under the name spec.OutputPath, and five teeth
            // are out of range. A 36 mm bore exceeds the 35 mm root diameter of a 20-tooth, module
            // 2 gear (40 − 2.5 × 2).
            Assert.Equal("spec.OutputPath", Assert.Throws<ArgumentException>(() => SwGear.CreateSpurGear(session, 20, 2, 10, "gear.SLDPRT")).ParamName);
            Assert.Equal("ToothCount", Assert.Throws<ArgumentOutOfRangeException>(() => SwGear.CreateSpurGear(session, 5, 2, 10, Path.Combine(folder, "gear.SLDPRT"))).ParamName);
            Assert.Throws<ArgumentException>(() => SwGear.CreateSpurGear(session, 20, 2, 10, Path.Combine(folder, "gear.SLDPRT"), boreDiameterMm: 36));
        }
    }
}
