/*
 * Discovers SolidWorks installations by joining two registry sources: setup keys under the
 * machine's SOFTWARE\SOLIDWORKS, which give release names and install folders, and
 * SldWorks.Application.* ProgIds under classes root, which give COM server executables. Both the
 * 64-bit and 32-bit registry views are scanned, and an install folder is paired with its ProgId by
 * comparing canonical executable paths without regard to case. Discover throws instead of
 * returning an empty list, and also when a listed install has no matching COM registration or no
 * executable. The Find methods rerun the whole scan on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace _tellezo.SolidWorksDetector
{
    internal static class SolidWorksInstallationRegistry
    {
        /// <summary>
        /// Only installations whose release name parsed as an integer can match; the first in
        /// release-name order wins, and no match throws ArgumentException listing the registered
        /// releases.
        /// </summary>
        public static SolidWorksInstallation FindByYear(int year)
        {
            var installations = Discover();
            var installation = installations.FirstOrDefault(item => item.Year.HasValue && item.Year.Value == year);
            if (installation != null)
            {
                return installation;
            }

            throw new ArgumentException(
                "未检测到 SolidWorks " + year + "。已注册版本："
                + string.Join(", ", installations.Select(item => item.ReleaseName).ToArray()) + "。");
        }

        public static SolidWorksInstallation FindByReleaseName(string releaseName)
        {
            var installations = Discover();
            // Exact match ignoring case on the text after "SOLIDWORKS ", so "2024" matches the
            // subkey "SOLIDWORKS 2024".
            var installation = installations.FirstOrDefault(item => item.ReleaseName.Equals(releaseName, StringComparison.OrdinalIgnoreCase));
            if (installation != null)
            {
                return installation;
            }

            throw new ArgumentException(
                "未检测到 SolidWorks " + releaseName + "。已注册版本："
                + string.Join(", ", installations.Select(item => item.ReleaseName).ToArray()) + "。");
        }

        public static IList<SolidWorksInstallation> Discover()
        {
            var comRegistrations = DiscoverComRegistrations();
            var installations = new List<SolidWorksInstallation>();
            // The same install may be listed in both views; the duplicate is removed after the
            // loop by executable path.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var root = localMachine.OpenSubKey(@"SOFTWARE\SOLIDWORKS"))
                {
                    if (root == null)
                    {
                        continue;
                    }

                    // Only subkeys that start with "SOLIDWORKS " followed by a space count, and
                    // the rest of the name becomes the release name.
                    foreach (var subKeyName in root.GetSubKeyNames().Where(name => name.StartsWith("SOLIDWORKS ", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var setup = root.OpenSubKey(subKeyName + @"\Setup"))
                        {
                            // A missing Setup key, a missing value or a value that is not a string
                            // all give null, and that subkey is skipped.
                            string installDirectory = setup == null ? null : setup.GetValue("SolidWorks Folder") as string;
                            if (string.IsNullOrWhiteSpace(installDirectory))
                            {
                                continue;
                            }
                            // Expanding variables and taking the full path puts the folder in the
                            // same form as executable paths taken from COM registrations.
                            installDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(installDirectory));
                            // Unlike a missing folder value, a missing SLDWORKS.exe throws
                            // FileNotFoundException and aborts the whole discovery.
                            string executablePath = CanonicalFilePath(Path.Combine(installDirectory, "SLDWORKS.exe"));
                            // SingleOrDefault also throws if more than one registered ProgId
                            // resolves to this executable.
                            var comRegistration = comRegistrations.SingleOrDefault(
                                item => item.ExecutablePath.Equals(executablePath, StringComparison.OrdinalIgnoreCase));
                            if (comRegistration == null)
                            {
                                throw new InvalidOperationException("SolidWorks 安装缺少匹配的版本化 COM 注册：" + executablePath);
                            }
                            // For example, "SOLIDWORKS 2024" gives release name "2024" and year
                            // 2024, while a non-numeric suffix leaves Year null.
                            var releaseName = subKeyName.Substring("SOLIDWORKS ".Length);
                            int year;
                            installations.Add(new SolidWorksInstallation
                            {
                                ReleaseName = releaseName,
                                Year = int.TryParse(releaseName, out year) ? (int?)year : null,
                                ProgId = comRegistration.ProgId,
                                Clsid = comRegistration.Clsid,
                                ExecutablePath = executablePath,
                                InstallDirectory = installDirectory
                            });
                        }
                    }
                }
            }

            // The first entry per executable is kept, which is the 64-bit view's when both views
            // list it; the result is then sorted by release name ignoring case.
            var result = installations
                .GroupBy(item => item.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.ReleaseName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (result.Length == 0)
            {
                throw new InvalidOperationException("未检测到可启动的 SolidWorks 注册安装。");
            }

            return result;
        }

        /// <summary>
        /// Reads every SldWorks.Application.* ProgId, follows its CLSID default value to
        /// CLSID\{clsid}\LocalServer32, and takes the executable from that key's default command.
        /// </summary>
        private static List<ComRegistration> DiscoverComRegistrations()
        {
            var registrations = new List<ComRegistration>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view))
                {
                    foreach (var progId in classesRoot.GetSubKeyNames().Where(name => name.StartsWith("SldWorks.Application.", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var progIdKey = classesRoot.OpenSubKey(progId + @"\CLSID"))
                        {
                            string clsid = progIdKey == null ? null : progIdKey.GetValue(null) as string;
                            // ProgIds without a CLSID, without a LocalServer32 command or whose
                            // executable no longer exists are skipped rather than treated as
                            // errors.
                            if (string.IsNullOrWhiteSpace(clsid))
                            {
                                continue;
                            }
                            using (var server = classesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32"))
                            {
                                string command = server == null ? null : server.GetValue(null) as string;
                                // ExecutableFromCommand throws when the command has neither a
                                // quoted path nor ".exe", and that exception propagates out of
                                // Discover.
                                if (string.IsNullOrWhiteSpace(command) || !File.Exists(ExecutableFromCommand(command)))
                                {
                                    continue;
                                }
                                registrations.Add(new ComRegistration
                                {
                                    ProgId = progId,
                                    Clsid = clsid,
                                    ExecutablePath = CanonicalFilePath(ExecutableFromCommand(command))
                                });
                            }
                        }
                    }
                }
            }

            // Keeps the first registration per ProgId ignoring case, which is the 64-bit view's
            // when both views list it.
            return registrations
                .GroupBy(item => item.ProgId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Extracts the executable path from a server command line after expanding environment
        /// variables; for example "\"C:\Apps\SLDWORKS.exe\" /automation" gives
        /// C:\Apps\SLDWORKS.exe.
        /// </summary>
        private static string ExecutableFromCommand(string command)
        {
            string expanded = Environment.ExpandEnvironmentVariables(command.Trim());
            if (expanded.StartsWith("\"", StringComparison.Ordinal))
            {
                int closingQuote = expanded.IndexOf('"', 1);
                // Requires non-empty quoted text; an empty pair of quotes or a missing closing
                // quote falls through to the ".exe" search.
                if (closingQuote > 1)
                {
                    return expanded.Substring(1, closingQuote - 1);
                }
            }

            // Cuts after the first ".exe", so "C:\Apps\SLDWORKS.exe /x" gives
            // "C:\Apps\SLDWORKS.exe".
            int index = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                return expanded.Substring(0, index + 4).Trim();
            }

            throw new InvalidOperationException("COM LocalServer32 不包含可执行文件：" + command);
        }

        /// <summary>
        /// Returns the absolute FullName without changing letter case, which is why callers compare
        /// paths ignoring case; a missing file throws instead of returning.
        /// </summary>
        private static string CanonicalFilePath(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                throw new FileNotFoundException("SolidWorks 可执行文件不存在。", path);
            }
            return file.FullName;
        }

        /// <summary>
        /// Pairs a ProgId with its CLSID and resolved server executable, used only to match setup
        /// entries during discovery.
        /// </summary>
        private sealed class ComRegistration
        {
            public string ProgId { get; set; }
            public string Clsid { get; set; }
            public string ExecutablePath { get; set; }
        }
    }
}
