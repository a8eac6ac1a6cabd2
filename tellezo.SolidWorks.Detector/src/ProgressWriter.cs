/*
 * Writes machine-readable results as single-line JSON objects on standard output, each tagged with
 * a "type" of "status" or "failed" and flushed at once so a reading process sees it before exit.
 * ConfigureConsole must run before the first write to get UTF-8 output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace _tellezo.SolidWorksDetector
{
    internal static class ProgressWriter
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static void ConfigureConsole()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
        }

        public static void Status(
            bool installed,
            bool running,
            string version,
            string[] installedVersions,
            object[] installations,
            string message)
        {
            // Null arguments become empty strings or arrays, so all seven keys are present with
            // non-null values.
            Console.WriteLine(Serializer.Serialize(new Dictionary<string, object>
            {
                { "type", "status" },
                { "installed", installed },
                { "running", running },
                { "version", version ?? string.Empty },
                { "installedVersions", installedVersions ?? new string[0] },
                { "installations", installations ?? new object[0] },
                { "message", message ?? string.Empty }
            }));
            Console.Out.Flush();
        }

        public static void Failed(string code, string message)
        {
            // A null code or message falls back to a default, so both keys are always filled.
            Console.WriteLine(Serializer.Serialize(new Dictionary<string, object>
            {
                { "type", "failed" },
                { "code", code ?? "detector_failed" },
                { "message", message ?? "SolidWorks 检测失败。" }
            }));
            Console.Out.Flush();
        }
    }
}
