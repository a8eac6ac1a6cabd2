/*
 * Tests BOM export and pack-and-go on the plate-and-shaft rig. Before each test, the constructor
 * builds the rig with AssemblyTests.Rig and saves it as rig.SLDASM, and that saved assembly stays
 * active for the commands. Pack-and-go output is checked by reopening the package in a second
 * session, and the fallback test shows when missing files are staged and when the call stops
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CymeNia.SolidWorks.Automation;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L17: the BOM of the plate and shaft assembly, and its pack-and-go with the fallback policy.</summary>
    public sealed class DeliveryTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("delivery");
        private readonly SolidWorksSession session = SwConnect.Connect();
        private readonly AssemblyDoc assembly;

        public DeliveryTests()
        {
            // Runs once per test, so every test starts from a freshly saved rig in its own folder.
            assembly = AssemblyTests.Rig(session, folder);
            SwDocument.SaveDocument(session, assembly, Path.Combine(folder, "rig.SLDASM"));
        }

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        private string Output(string name) { return Path.Combine(folder, name); }

        [Fact]
        public void ExportAssemblyBomListsTheComponentsAndExcludedOnesOnRequest()
        {
            SwAssembly.AddComponent(session, Output("shaft.SLDPRT"), 100);
            SwAssembly.AddComponent(session, Output("shaft.SLDPRT"), 200);
            // The shafts at 100 and 200 mm become shaft-2 and shaft-3, and only the third is
            // suppressed.
            SwAssembly.SetComponentSuppressed(session, "shaft-3");
            ((Component2)((object[])assembly.GetComponents(true))[0]).ExcludeFromBOM = true;
            var result = Programs.Json(SwDelivery.ExportAssemblyBom(session, Output("bom.csv")));
            // One row with quantity 2: shaft-1 and shaft-2 count, shaft-3 is suppressed and the
            // plate is excluded.
            Assert.Equal(new object[] { 1, 2 }, new[] { result["rowsExported"], result["totalQuantity"] });
            var lines = File.ReadAllLines(Output("bom.csv"));
            Assert.Equal("1,shaft,,,2," + Output("shaft.SLDPRT") + ",Default,shaft-1,false", lines[1]);
            // bom.csv already exists, so this call throws IOException; the next call, with its
            // fourth argument also true, succeeds over the same file.
            Assert.Throws<IOException>(() => SwDelivery.ExportAssemblyBom(session, Output("bom.csv"), includeExcluded: true));
            SwDelivery.ExportAssemblyBom(session, Output("bom.csv"), true, true);
            // With excluded components included, the plate is row 1, and its last column shows
            // true.
            Assert.Equal("1,plate,,,1," + Output("plate.SLDPRT") + ",Default,plate-1,true", File.ReadAllLines(Output("bom.csv"))[1]);
        }

        [Fact]
        public void PackAndGoCopiesTheAssemblyAndItsParts()
        {
            var result = Programs.Json(SwDelivery.PackAndGo(session, Output("pack")));
            // Three files are packed natively, the assembly and its two parts, with no fallback.
            Assert.Equal(new object[] { "pass", false, 3 }, new[] { result["stage"], result["usedFallback"], result["count"] });
            // The packed assembly opens with its components from the package.
            using (var other = SwConnect.Connect())
            {
                SwDocument.OpenDocument(other, Path.Combine(Output("pack"), "rig.SLDASM"));
                var components = ((IEnumerable)Programs.Json(SwAssembly.ListComponents(other))["components"]).Cast<Dictionary<string, object>>();
                Assert.Equal(new[] { Path.Combine(Output("pack"), "plate.SLDPRT"), Path.Combine(Output("pack"), "shaft.SLDPRT") }, components.Select(item => item["path"]));
            }
            // Packing into a folder that is already filled throws IOException.
            Assert.Throws<IOException>(() => SwDelivery.PackAndGo(session, Output("pack")));
        }

        [Fact]
        public void PackAndGoStagesWhatTheNativePackageLeftOutOnlyUnderTheStagingPolicy()
        {
            // The native package leaves suppressed components' files out and cannot be asked to include them.
            SwAssembly.SetComponentSuppressed(session, "shaft");
            // Under the default policy the missing file is staged, the stage is "pilot", and
            // fallbackReason gives the manifest path.
            var staged = Programs.Json(SwDelivery.PackAndGo(session, Output("staged")));
            Assert.Equal(new object[] { "pilot", "SW_PACK_AND_GO_NATIVE_ENUMERATION_INCOMPLETE", Path.Combine(Output("staged"), "pack-and-go-staged-manifest.json") }, new[] { staged["stage"], staged["failureCode"], staged["fallbackReason"] });
            Assert.True(File.Exists(Path.Combine(Output("staged"), "shaft.SLDPRT")));
            // Under "blocked" the call stops and names the file the native package left out.
            Assert.EndsWith("fallback_policy=blocked. Missing: " + Output("shaft.SLDPRT"), Assert.Throws<InvalidOperationException>(() => SwDelivery.PackAndGo(session, Output("blocked"), fallbackPolicy: "blocked")).Message);
            Assert.EndsWith("cannot include suppressed files through Pack and Go.", Assert.Throws<InvalidOperationException>(() => SwDelivery.PackAndGo(session, Output("suppressed"), includeSuppressed: true, fallbackPolicy: "blocked")).Message);
            // The policy name is case-sensitive, so "Blocked" is rejected as an argument.
            Assert.Throws<ArgumentException>(() => SwDelivery.PackAndGo(session, Output("other"), fallbackPolicy: "Blocked"));
        }
    }
}
