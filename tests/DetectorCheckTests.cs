using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Every test starts processes and writes a registry folder and install folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolidWorks.Tests
{
    /// <summary>
    /// Runs the built detector under mono against a registry of its own (MONO_REGISTRY_PATH) that
    /// stubs/register-installation.sh fills with stand-in installations.
    /// </summary>
    public sealed class DetectorCheckTests : IDisposable
    {
        /// <summary>
        /// A fresh root per test instance keeps each test's registry and installs apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "detector-" + Guid.NewGuid().ToString("N"));

        private string Store => Path.Combine(root, "registry");

        private string Installs => Path.Combine(root, "installs");

        public void Dispose()
        {
            // The registry and the install folders both live under root.
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void CheckReportsEachRegisteredRelease()
        {
            // With nothing registered the detector still prints one status line, but it exits with
            // 1.
            var nothing = Check("check");
            Assert.Equal(1, nothing.ExitCode);
            Assert.Equal(false, nothing.Line["installed"]);
            Assert.Equal(false, nothing.Line["running"]);

            Register("2024", "2023");
            var result = Check("check");
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("status", result.Line["type"]);
            Assert.Equal(true, result.Line["installed"]);
            Assert.Equal(false, result.Line["running"]);
            // Releases come back sorted ascending even though they were registered as 2024, 2023.
            Assert.Equal(new[] { "2023", "2024" }, ((ArrayList)result.Line["installedVersions"]).Cast<string>());
            // Mono reads one store for both registry views, so each release is listed once.
            var installations = ((ArrayList)result.Line["installations"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(new[] { "2023", "2024" }, installations.Select(item => (string)item["releaseName"]));
            Assert.All(installations, item => Assert.IsType<string>(item["iconDataUrl"]));
        }

        [Theory]
        [InlineData("check", "extra")]
        [InlineData]
        public void BadArgumentsGiveTheFailedLine(params string[] arguments)
        {
            var result = Check(arguments);
            Assert.Equal(2, result.ExitCode);
            Assert.Equal("failed", result.Line["type"]);
            Assert.Equal("invalid_parameters", result.Line["code"]);
        }

        [Fact]
        public void InstallWithoutFolderValueIsSkipped()
        {
            Register("2023");
            // An empty setup key for 2022, holding no folder value, is skipped without failing the
            // check.
            Directory.CreateDirectory(Path.Combine(Store, "LocalMachine", "software", "solidworks", "solidworks 2022", "setup"));
            var result = Check("check");
            Assert.Equal(0, result.ExitCode);
            Assert.Equal(new[] { "2023" }, ((ArrayList)result.Line["installedVersions"]).Cast<string>());
        }

        [Fact]
        public void LeftoverComRegistrationOfAnUninstalledReleaseIsSkipped()
        {
            Register("2022", "2023");
            // 2022 is uninstalled, but its versioned COM registration is left behind.
            Directory.Delete(Path.Combine(Installs, "SOLIDWORKS 2022"), true);
            // Removing both the install folder and the setup key leaves only the COM registration
            // of 2022.
            Directory.Delete(Path.Combine(Store, "LocalMachine", "software", "solidworks", "solidworks 2022"), true);
            var result = Check("check");
            Assert.Equal(0, result.ExitCode);
            Assert.Equal(new[] { "2023" }, ((ArrayList)result.Line["installedVersions"]).Cast<string>());
        }

        [Fact]
        public void InstallWithoutVersionedComRegistrationFailsDiscovery()
        {
            Register("2023", "2024");
            // The script registers release 2024 under the ProgId SldWorks.Application.32.
            Directory.Delete(Path.Combine(Store, "ClassesRoot", "sldworks.application.32"), true);
            var result = Check("check");
            // One installation without its versioned COM registration fails the whole discovery,
            // although 2023 is intact. The message names that installation's executable.
            Assert.Equal(1, result.ExitCode);
            Assert.Equal(false, result.Line["installed"]);
            Assert.Contains(Path.Combine(Installs, "SOLIDWORKS 2024", "SLDWORKS.exe"), (string)result.Line["message"]);
        }

        [Fact]
        public void QuotedAndUnquotedServerCommandsBothPair()
        {
            Register("2023", "2024");
            // The script writes quoted commands; 2023's becomes unquoted with a trailing switch.
            var executable = Path.Combine(Installs, "SOLIDWORKS 2023", "SLDWORKS.exe");
            // Exactly one server entry under clsid must name 2023's executable.
            var server = Directory.GetFiles(Path.Combine(Store, "ClassesRoot", "clsid"), "values.xml", SearchOption.AllDirectories)
                .Single(file => File.ReadAllText(file).Contains(executable));
            File.WriteAllText(server, File.ReadAllText(server).Replace("\"" + executable + "\"", executable + " /automation"));
            var result = Check("check");
            Assert.Equal(0, result.ExitCode);
            Assert.Equal(new[] { "2023", "2024" }, ((ArrayList)result.Line["installedVersions"]).Cast<string>());
        }

        private void Register(params string[] releases)
        {
            var script = Path.Combine(Programs.Repository, "stubs", "register-installation.sh");
            // Releases are passed unquoted here, so only names without spaces can be registered.
            Assert.Equal(0, Programs.Run("bash", "\"" + script + "\" add " + string.Join(" ", releases), Environment()).ExitCode);
        }

        private (int ExitCode, Dictionary<string, object> Line) Check(params string[] arguments)
        {
            var result = Programs.Mono("tellezo.SolidWorks.Detector.exe", string.Join(" ", arguments), Environment());
            // The detector must write exactly one JSON line per run.
            return (result.ExitCode, Programs.JsonLines(result.Output).Single());
        }

        private Dictionary<string, string> Environment()
        {
            return new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Store }, { "SOLIDWORKS_STANDIN_DIR", Installs } };
        }
    }
}
