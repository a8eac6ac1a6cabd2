/*
 * Runs a one-shot detection: given exactly the argument "check", it discovers registered
 * SolidWorks installations from the registry, tries to attach to a running instance through COM,
 * and writes one JSON status line to standard output. Exit code 2 means bad arguments, 1 means
 * discovery or reporting threw, and 0 means a status was written. Any COM object obtained is
 * released in a finally block before Main returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace _tellezo.SolidWorksDetector
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Set before any output so the Chinese messages are written as UTF-8 without a byte
            // order mark.
            ProgressWriter.ConfigureConsole();
            // The comparison ignores case, so "CHECK" is accepted, while zero arguments or a
            // second argument are rejected.
            if (args.Length != 1 || !string.Equals(args[0], "check", StringComparison.OrdinalIgnoreCase))
            {
                // Bad arguments produce a "failed" record, unlike every other outcome, which
                // produces a "status" record.
                ProgressWriter.Failed("invalid_parameters", "用法：tellezo.SolidWorks.Detector.exe check");
                return 2;
            }

            try
            {
                // Discover throws when nothing is found or a listed install cannot be matched to
                // its COM registration; that reaches the outer catch and reports not installed
                // with exit code 1.
                var installations = SolidWorksInstallationRegistry.Discover();
                // Blank names are dropped, duplicates merged ignoring case, and the rest sorted;
                // for example "2024", "2023", "2023" gives ["2023", "2024"].
                var installedVersions = installations
                    .Select(installation => installation.ReleaseName)
                    .Where(releaseName => !string.IsNullOrWhiteSpace(releaseName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(releaseName => releaseName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // One payload per installation with no merging, and the icon is an empty string
                // whenever extraction fails.
                var installationPayloads = installations.Select(installation => new Dictionary<string, object>
                {
                    { "releaseName", installation.ReleaseName },
                    {
                        "iconDataUrl",
                        SolidWorksIconReader.ReadPngDataUrl(installation.ExecutablePath)
                    }
                }).ToArray();
                // Declared outside the inner try so the finally block can release it.
                object application = null;
                try
                {
                    application = FindRunningApplication(installations);
                    var revision = string.Empty;
                    if (application != null)
                    {
                        // A failed revision query is ignored, so the status still reports running,
                        // with an empty version.
                        try { revision = RevisionNumber(application); }
                        catch (Exception) { }
                    }
                    ProgressWriter.Status(
                        installedVersions.Length > 0,
                        application != null,
                        revision,
                        installedVersions,
                        installationPayloads,
                        application == null ? "已检测到 SolidWorks，创建模型时会自动启动。" : "SolidWorks 已连接。");
                    return 0;
                }
                finally
                {
                    ReleaseCom(application);
                }
            }
            catch (Exception error)
            {
                ProgressWriter.Status(false, false, string.Empty, new string[0], new object[0], FriendlyMessage(error));
                return 1;
            }
        }

        private static object FindRunningApplication(IEnumerable<SolidWorksInstallation> installations)
        {
            foreach (var installation in installations)
            {
                try
                {
                    var candidate = Marshal.GetActiveObject(installation.ProgId);
                    if (candidate != null)
                    {
                        return candidate;
                    }
                }
                catch (COMException)
                {
                    // The SolidWorks release is installed but not currently running.
                }
                catch (NotImplementedException)
                {
                    // Mono has no COM, so no instance can be running.
                }
            }

            return null;
        }

        private static string RevisionNumber(object application)
        {
            var value = application.GetType().InvokeMember(
                "RevisionNumber",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                application,
                null);
            return value == null ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime wrapper reference at once; null and non-COM
        /// values are left alone.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }

        /// <summary>
        /// Walks to the innermost exception, so a COM error wrapped by reflection reports its own
        /// message; a blank message falls back to the generic text.
        /// </summary>
        private static string FriendlyMessage(Exception error)
        {
            var current = error;
            while (current.InnerException != null)
            {
                current = current.InnerException;
            }
            return string.IsNullOrWhiteSpace(current.Message) ? "SolidWorks 检测失败。" : current.Message;
        }
    }
}
