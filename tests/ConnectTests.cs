/*
 * Tests installation discovery, connection and the session reports. The discovery test registers
 * two releases with a shell script into a registry of its own. InRegistry then runs every
 * registry-dependent call in a child application domain, which returns the results as strings so
 * that the assertions run after the domain is unloaded. The second test uses a plain connection to
 * check the health and capability replies. Dispose removes the folder that holds the registry and
 * the install directories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>
    /// Job L1: finding installations and connecting. The registry calls run in a fresh application
    /// domain, because Mono reads MONO_REGISTRY_PATH (here a registry of the test's own, filled by
    /// stubs/register-installation.sh) once per domain.
    /// </summary>
    public sealed class ConnectTests : IDisposable
    {
        private readonly string root = Programs.TemporaryFolder("connect");

        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void ConnectsByYearAndByReleaseToTheRegisteredInstallations()
        {
            // Everything inside this lambda runs in the child domain, and only the string list
            // comes back.
            var lines = InRegistry(new[] { "2023", "2024 Beta" }, () =>
            {
                // Each release is recorded as name=year; "2024 beta" has no numeric year, so its
                // year is empty.
                var lines = new List<string> { string.Join(",", SwConnect.DiscoverInstallations().Select(item => item.ReleaseName + "=" + item.Year)) };
                // The name lookup ignores case: "2024 BETA" finds the release registered as "2024
                // Beta".
                lines.Add(SwConnect.FindInstallation(2023).ProgId + "," + SwConnect.FindInstallation("2024 BETA").ProgId);
                using (var session = SwConnect.ConnectVersion(2023))
                {
                    var info = SwConnect.InspectConnection(session);
                    lines.Add(info.ProcessId + "," + info.ExecutablePath + "," + (info.Installation == null) + "," + info.Revision);
                }
                using (var session = SwConnect.ConnectRelease("2024 beta")) lines.Add(session.Application.RevisionNumber());
                // A release whose name is no number has no year: only its name finds it.
                foreach (var year in new[] { 2024, 1999 })
                {
                    // Both years fail with ArgumentException, and the messages are kept; a success
                    // would instead add "connected" and the year.
                    try { SwConnect.ConnectVersion(year).Dispose(); lines.Add("connected " + year); }
                    catch (ArgumentException exception) { lines.Add(exception.Message); }
                }
                return lines;
            });
            // Mono keeps registry key names in lower case.
            Assert.Equal("2023=2023,2024 beta=", lines[0]);
            Assert.Equal("sldworks.application.31,sldworks.application.32", lines[1]);
            // The stand-in runs in this process, whose executable (mono) is no registered one.
            string executable;
            // FileInfo normalises the module path into the full form that InspectConnection is
            // expected to report; the process object is disposed after use.
            using (var process = Process.GetCurrentProcess()) executable = new FileInfo(process.MainModule.FileName).FullName;
            // The expected line is the process id, the executable, whether Installation is null
            // (True) and the revision.
            Assert.Equal(Process.GetCurrentProcess().Id + "," + executable + ",True,stand-in 1.0", lines[2]);
            Assert.Equal("stand-in 1.0", lines[3]);
            // The error lists the registered releases comma-separated, by the names the registry
            // keeps.
            Assert.Equal("SolidWorks 2024 is not installed. Registered releases: 2023, 2024 beta.", lines[4]);
            Assert.Equal("SolidWorks 1999 is not installed. Registered releases: 2023, 2024 beta.", lines[5]);
        }

        [Fact]
        public void HealthCheckAndProbeReportTheSession()
        {
            using (var session = SwConnect.Connect())
            {
                var part = SwDocument.NewDocument(session);
                // The reply is read as dynamic, so its members are looked up by name at run time.
                dynamic health = SwConnect.HealthCheck(session);
                Assert.True(health.connected);
                Assert.Equal(part.GetTitle(), health.activeDocument.title);
                // Only the part created above is open.
                Assert.Equal(1, health.documents.Count);
                dynamic probe = SwConnect.ProbeCapabilities(session);
                Assert.Equal("stand-in 1.0", probe.revision);
                // The drawing template path must equal the one the session itself finds.
                Assert.Equal(session.FindTemplate("drawing"), probe.templates.drawing.path);
            }
        }

        /// <summary>Registers the releases in a registry of this test, then runs the calls in a domain that reads it.</summary>
        private List<string> InRegistry(string[] releases, Func<List<string>> calls)
        {
            // The script writes the registry under MONO_REGISTRY_PATH and its install folders
            // under SOLIDWORKS_STANDIN_DIR, both inside this test's root.
            var environment = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(root, "registry") }, { "SOLIDWORKS_STANDIN_DIR", Path.Combine(root, "installs") } };
            var script = Path.Combine(Programs.Repository, "stubs", "register-installation.sh");
            // Each release is quoted so that "2024 Beta" reaches the script as one argument; the
            // script must exit with 0.
            Assert.Equal(0, Programs.Run("bash", "\"" + script + "\" add " + string.Join(" ", releases.Select(release => "\"" + release + "\"")), environment).ExitCode);
            // The old value is kept so the finally block can restore it even when a call throws.
            var previous = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", environment["MONO_REGISTRY_PATH"]);
            // The same setup information lets the child domain load the test and library
            // assemblies.
            var domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("calls", calls);
                // The delegate's result is stored as a string array, which GetData can carry back
                // across the domain boundary.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("lines", ((Func<List<string>>)AppDomain.CurrentDomain.GetData("calls"))().ToArray()));
                return ((string[])domain.GetData("lines")).ToList();
            }
            finally
            {
                // Unloaded before the variable is restored, so the child domain never sees the old
                // value.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", previous);
            }
        }
    }
}
