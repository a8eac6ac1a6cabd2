/*
 * Finds the SolidWorks installations on this machine by reading the registry, and matches a live
 * session's process to one of them. Discover first gathers SldWorks.Application ProgIds from
 * HKEY_CLASSES_ROOT and resolves each to the executable in its LocalServer32 command. It then
 * walks the release keys under HKLM SOFTWARE\SOLIDWORKS and pairs each install folder's
 * SLDWORKS.exe with the registration for the same path. FindByYear, FindByReleaseName and Inspect
 * each run Discover again, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace CymeNia.SolidWorks.Automation
{
    internal static class SolidWorksInstallationCatalog
    {
        public static IList<SolidWorksInstallation> Discover()
        {
            // Registrations are collected up front so each release key can be checked against
            // them.
            var comRegistrations = DiscoverComRegistrations();
            var discovered = new List<SolidWorksInstallation>();
            // The same release may appear in both registry views; the grouping after the loop
            // drops the repeats.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var solidWorks = local.OpenSubKey(@"SOFTWARE\SOLIDWORKS"))
                {
                    if (solidWorks == null) continue;
                    // A subkey named "SOLIDWORKS 2022" becomes release name "2022".
                    foreach (var name in solidWorks.GetSubKeyNames().Where(name => name.StartsWith("SOLIDWORKS ", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var setup = solidWorks.OpenSubKey(name + @"\Setup"))
                        {
                            var folder = setup == null ? null : setup.GetValue("SolidWorks Folder") as string;
                            if (string.IsNullOrWhiteSpace(folder)) continue;
                            folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
                            var executablePath = CanonicalFilePath(Path.Combine(folder, "SLDWORKS.exe"));
                            // SingleOrDefault throws if two ProgIds resolve to the same
                            // executable. A folder with no matching registration stops all
                            // discovery instead of being skipped.
                            var registration = comRegistrations.SingleOrDefault(item =>
                                item.ExecutablePath.Equals(executablePath, StringComparison.OrdinalIgnoreCase));
                            if (registration == null) throw new InvalidOperationException(
                                "SolidWorks installation has no matching version-specific COM registration: " + executablePath);
                            var release = name.Substring("SOLIDWORKS ".Length);
                            int year;
                            // The year is set only when the whole release text parses as an
                            // integer, so "2022" gives 2022 and "2022 Beta" gives null.
                            discovered.Add(new SolidWorksInstallation(
                                release,
                                int.TryParse(release, out year) ? (int?)year : null,
                                registration.ProgId,
                                registration.Clsid,
                                executablePath,
                                folder));
                        }
                    }
                }
            }

            // The first entry per executable wins, which is the 64-bit view's because it is read
            // first. Releases without a year sort last via int.MaxValue, so years 2024 and 2021
            // plus a release named "Beta" order as 2021, 2024, Beta.
            var installations = discovered.GroupBy(item => item.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Year ?? int.MaxValue)
                .ThenBy(item => item.ReleaseName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Callers therefore never receive an empty list.
            if (installations.Length == 0) throw new InvalidOperationException("No registered and launchable SolidWorks installation was found.");
            return Array.AsReadOnly(installations);
        }

        public static SolidWorksInstallation FindByYear(int year)
        {
            var installations = Discover();
            // Releases whose names did not parse as a year can only be found through
            // FindByReleaseName.
            var installation = installations.FirstOrDefault(item => item.Year.HasValue && item.Year.Value == year);
            if (installation != null) return installation;
            throw MissingInstallation(year.ToString(), installations);
        }

        public static SolidWorksInstallation FindByReleaseName(string releaseName)
        {
            if (string.IsNullOrWhiteSpace(releaseName)) throw new ArgumentException("SolidWorks release name is required.", "releaseName");
            var installations = Discover();
            var installation = installations.FirstOrDefault(item => item.ReleaseName.Equals(releaseName, StringComparison.OrdinalIgnoreCase));
            if (installation != null) return installation;
            throw MissingInstallation(releaseName, installations);
        }

        public static SolidWorksConnectionInfo Inspect(SolidWorksSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            // The process id comes from the COM application, and its main module path is
            // canonicalised the same way as discovered paths so the comparison below can match.
            var processId = session.Application.GetProcessID();
            string executablePath;
            using (var process = Process.GetProcessById(processId))
            {
                executablePath = CanonicalFilePath(process.MainModule.FileName);
            }
            // Unlike the Find methods, a process with no matching installation yields a null
            // installation rather than an exception. Discover itself still throws when nothing is
            // installed.
            var installation = Discover().FirstOrDefault(item => item.ExecutablePath.Equals(
                executablePath, StringComparison.OrdinalIgnoreCase));
            return new SolidWorksConnectionInfo(processId, session.Application.RevisionNumber(), executablePath, installation);
        }

        private static ArgumentException MissingInstallation(string requested, IEnumerable<SolidWorksInstallation> installations)
        {
            // The message lists every discovered release name so the caller can see the valid
            // choices.
            return new ArgumentException("SolidWorks " + requested + " is not installed. Registered releases: " +
                string.Join(", ", installations.Select(item => item.ReleaseName).ToArray()) + ".");
        }

        private static List<ComRegistration> DiscoverComRegistrations()
        {
            var registrations = new List<ComRegistration>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view))
                {
                    foreach (var progId in classes.GetSubKeyNames().Where(name =>
                        name.StartsWith("SldWorks.Application.", StringComparison.OrdinalIgnoreCase)))
                    {
                        string clsid;
                        using (var clsidKey = classes.OpenSubKey(progId + @"\CLSID"))
                        {
                            // A null value name reads the key's default value, which holds the
                            // CLSID string.
                            clsid = clsidKey == null ? null : clsidKey.GetValue(null) as string;
                        }
                        if (string.IsNullOrWhiteSpace(clsid)) continue;
                        string command;
                        // LocalServer32's default value is the command line COM uses to start the
                        // out-of-process server.
                        using (var server = classes.OpenSubKey(@"CLSID\" + clsid + @"\LocalServer32"))
                        {
                            command = server == null ? null : server.GetValue(null) as string;
                        }
                        if (string.IsNullOrWhiteSpace(command)) continue;
                        registrations.Add(new ComRegistration
                        {
                            ProgId = progId,
                            Clsid = clsid,
                            ExecutablePath = CanonicalFilePath(ExecutableFromCommand(command))
                        });
                    }
                }
            }
            // ProgIds seen in both views are reduced to the first, 64-bit, entry.
            return registrations.GroupBy(item => item.ProgId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// A quoted command such as "\"C:\\SW\\SLDWORKS.exe\" /automation" returns
        /// C:\SW\SLDWORKS.exe. An unquoted one is cut just after its first ".exe". An empty pair of
        /// quotes gives end 1 and falls through to the ".exe" search.
        /// </summary>
        private static string ExecutableFromCommand(string command)
        {
            var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
            if (expanded.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = expanded.IndexOf('"', 1);
                if (end > 1) return expanded.Substring(1, end - 1);
            }
            var index = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (index >= 0) return expanded.Substring(0, index + 4).Trim();
            throw new InvalidOperationException("SolidWorks COM LocalServer32 does not contain an executable: " + command);
        }

        private static string CanonicalFilePath(string path)
        {
            // FullName resolves relative segments. A missing file throws, so one stale
            // registration or install folder makes the whole discovery fail.
            var file = new FileInfo(path);
            if (!file.Exists) throw new FileNotFoundException("SolidWorks executable was not found.", path);
            return file.FullName;
        }

        /// <summary>
        /// Holds one resolved COM registration; ExecutablePath is already canonicalised when it is
        /// set.
        /// </summary>
        private sealed class ComRegistration
        {
            public string ProgId { get; set; }
            public string Clsid { get; set; }
            public string ExecutablePath { get; set; }
        }
    }
}
