/*
 * Tests use these helpers to find the repository, start built programs as child processes with
 * redirected input and output, turn printed or returned results into JSON dictionaries, and make
 * scratch folders. Mono builds a quoted command line and hands it to Run. Run writes the input,
 * closes it, reads all of standard output and then waits for exit. JsonLines parses that output,
 * and Json sends an in-process result through the same serializer so both give the same value
 * types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace SolidWorks.Tests
{
    /// <summary>Starts the solution's programs as their README start commands do.</summary>
    internal static class Programs
    {
        /// <summary>The repository root, found upwards from the test assembly.</summary>
        public static string Repository
        {
            get
            {
                // The loop climbs parent folders until one holds SolidWorks.sln; if none does,
                // directory becomes null past the root and the next FullName access throws.
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "SolidWorks.sln"))) directory = directory.Parent;
                return directory.FullName;
            }
        }

        /// <summary>Runs a built exe under mono; the project references copy each one next to the tests.</summary>
        public static (int ExitCode, string Output) Mono(string exe, string arguments, IDictionary<string, string> environment = null, string input = null, string workingDirectory = null)
        {
            // The exe path is quoted so a folder with spaces stays one argument; the arguments
            // follow unquoted after a space.
            return Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments, environment, input, workingDirectory);
        }

        public static (int ExitCode, string Output) Run(string fileName, string arguments, IDictionary<string, string> environment = null, string input = null, string workingDirectory = null)
        {
            // Redirection and per-process environment changes both need UseShellExecute off; only
            // standard output is captured, so standard error is not returned.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory
            };
            // A null value removes the variable from the inherited set, and any other value adds
            // or overrides it.
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                if (pair.Value == null) startInfo.EnvironmentVariables.Remove(pair.Key);
                else startInfo.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(startInfo))
            {
                if (input != null) process.StandardInput.Write(input);
                // Standard input is closed even when no input is given, so a program that reads to
                // end-of-file stops waiting.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a child that fills the pipe
                // buffer cannot block both processes.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>Each line of the output that holds a JSON object.</summary>
        public static List<Dictionary<string, object>> JsonLines(string output)
        {
            // Trim strips the '\r' of CRLF endings; lines not starting with '{' are skipped as
            // plain text, and a line that starts with '{' but is not valid JSON throws.
            return output.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("{"))
                .Select(line => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line)).ToList();
        }

        /// <summary>A command's result as JSON values.</summary>
        public static Dictionary<string, object> Json(object result)
        {
            var serializer = new JavaScriptSerializer();
            // The round trip makes whole numbers come back as int: a value of 12 or 12.0 is
            // written as 12 and read as int 12, which lets tests compare against int literals.
            return serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(result));
        }

        public static string TemporaryFolder(string prefix)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call makes a new folder.
            var folder = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
