/*
 * Entry point of a console runner that checks the installed CAD application, runs self-tests, or
 * builds one gear. It talks to its caller only through JSON lines on standard output and text
 * commands on standard input. Main picks the mode from the first arguments and takes a named mutex
 * so only one build runs at a time. It then parses the optional installation selector and the gear
 * settings, and runs the demo with a RunnerControl whose background reader delivers cancel and
 * choice commands. Exit codes mean success 0, failure 1, busy 2, cancelled 3 and bad arguments 4.
 */
using System;
using System.Web.Script.Serialization;

namespace _tellezo.SolidWorksDemo
{
    internal static class Program
    {
        /// <summary>
        /// Puts the main thread in a single-threaded COM apartment before any COM object is
        /// created.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // This runs before anything is written, so every message, early failures included, is
            // UTF-8 without a byte-order mark.
            ProgressWriter.ConfigureConsole();
            try
            {
                // A lone "check" argument checks status with no installation preference.
                if (args.Length == 1 && string.Equals(args[0], "check", StringComparison.OrdinalIgnoreCase))
                {
                    SolidWorksGearDemo.CheckStatus(null, null, null);
                    return 0;
                }

                // Exactly three arguments form "check --solidworks-year Y" or "check
                // --solidworks-release NAME". Any other check form falls through to the usage
                // error below.
                if (args.Length == 3
                    && string.Equals(args[0], "check", StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(args[1], "--solidworks-year", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(args[1], "--solidworks-release", StringComparison.OrdinalIgnoreCase)))
                {
                    var installation = ParseSolidWorksInstallation(args[1], args[2]);
                    SolidWorksGearDemo.CheckStatus(
                        installation.ProgId,
                        installation.ReleaseName,
                        installation.ExecutablePath);
                    return 0;
                }

                if (args.Length == 1 && string.Equals(args[0], "self-test", StringComparison.OrdinalIgnoreCase))
                {
                    RunnerSelfTests.Run();
                    return 0;
                }

                // Anything else must start with "run gear". The usage error is an
                // ArgumentException, so it exits with code 4.
                if (args.Length < 2 || !string.Equals(args[0], "run", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(args[1], "gear", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        "用法：tellezo.SolidWorks.DemoRunner.exe run gear [--bore-feature keyway|spline] [--appearance graphite|blue|silver] [--solidworks-year <已安装年份> | --solidworks-release <注册版本名>]");
                }

                // The Local\ prefix limits the mutex to the current logon session. WaitOne(0)
                // tests without blocking, so a second runner reports busy and exits with 2 instead
                // of waiting.
                using (var mutex = new System.Threading.Mutex(false, @"Local\tellezo.SolidWorks.DemoRunner"))
                {
                    if (!mutex.WaitOne(0, false))
                    {
                        ProgressWriter.Failed("demo_busy", "另一个 SolidWorks 执行任务正在运行，请稍后再试。");
                        return 2;
                    }

                    // The installation selector is resolved before the gear settings, so a
                    // selector error is reported first. Slice passes everything after "run gear",
                    // selector pair included, and the gear parser ignores that pair.
                    var installation = ParseOptionalSolidWorksInstallation(args);
                    var gearParameters = GearParameters.Parse(Slice(args, 2));
                    using (var control = new RunnerControl())
                    {
                        // The reader thread starts before the demo, so cancel and choice lines are
                        // seen while it runs.
                        control.Start();
                        var demo = new SolidWorksGearDemo(
                            control,
                            installation == null ? null : installation.ProgId,
                            installation == null ? null : installation.ReleaseName,
                            installation == null ? null : installation.ExecutablePath);
                        try
                        {
                            demo.Run(gearParameters);
                            ProgressWriter.Completed(gearParameters);
                            return 0;
                        }
                        catch (OperationCanceledException exception)
                        {
                            ProgressWriter.Cancelled(exception.Message);
                            return 3;
                        }
                        finally
                        {
                            // The mutex is released on every exit from the demo run, before
                            // control is disposed.
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (ArgumentException exception)
            {
                ProgressWriter.Failed("invalid_parameters", exception.Message);
                return 4;
            }
            catch (Exception exception)
            {
                // Other errors report only the innermost exception's message.
                ProgressWriter.Failed("demo_failed", FriendlyMessage(exception));
                return 1;
            }
        }

        private static string[] Slice(string[] values, int start)
        {
            // Math.Max turns a start past the end into an empty array instead of a negative
            // length.
            var result = new string[Math.Max(0, values.Length - start)];
            Array.Copy(values, start, result, 0, result.Length);
            return result;
        }

        private static SolidWorksDetector.SolidWorksInstallation ParseOptionalSolidWorksInstallation(string[] args)
        {
            // The first selector found wins. A selector in the last position gets an empty value,
            // which fails in ParseSolidWorksInstallation.
            for (var index = 0; index < args.Length; index++)
            {
                if (!string.Equals(args[index], "--solidworks-year", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(args[index], "--solidworks-release", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return ParseSolidWorksInstallation(
                    args[index],
                    index + 1 < args.Length ? args[index + 1] : string.Empty);
            }

            return null;
        }

        private static SolidWorksDetector.SolidWorksInstallation ParseSolidWorksInstallation(string selector, string value)
        {
            if (string.Equals(selector, "--solidworks-release", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("参数 --solidworks-release 必须是已注册的版本名。");
                }

                return SolidWorksDetector.SolidWorksInstallationRegistry.FindByReleaseName(value);
            }

            int year;
            // This int.TryParse uses the current culture, and zero or negative years are rejected.
            if (!int.TryParse(value, out year) || year <= 0)
            {
                throw new ArgumentException("参数 --solidworks-year 必须是已安装版本的年份。");
            }

            return SolidWorksDetector.SolidWorksInstallationRegistry.FindByYear(year);
        }

        private static string FriendlyMessage(Exception error)
        {
            // Walks to the innermost exception and uses its message, or a fixed text when that
            // message is blank.
            var cursor = error;
            while (cursor.InnerException != null)
            {
                cursor = cursor.InnerException;
            }

            return string.IsNullOrWhiteSpace(cursor.Message) ? "齿轮执行失败。" : cursor.Message;
        }
    }

    internal static class ProgressWriter
    {
        /// <summary>
        /// One serializer handles all messages, and the Sync lock keeps concurrent callers from
        /// interleaving their lines.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly object Sync = new object();

        public static void ConfigureConsole()
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        }

        public static void Progress(string stage, string message, int percent)
        {
            Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "progress" },
                { "stage", stage },
                { "message", message },
                { "percent", percent }
            });
        }

        /// <summary>
        /// A null version or message becomes an empty string, so both fields are always JSON
        /// strings.
        /// </summary>
        public static void Status(bool installed, bool running, string version, string message)
        {
            Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "status" },
                { "installed", installed },
                { "running", running },
                { "version", version ?? string.Empty },
                { "message", message ?? string.Empty }
            });
        }

        /// <summary>
        /// Tells the caller it may answer with a "choice &lt;name&gt; &lt;value&gt;" line, which
        /// RunnerControl reads. The timeoutSeconds value is fixed at 5 here and is not tied to the
        /// timeout passed to WaitForChoice.
        /// </summary>
        public static void ChoiceRequired(string name, string[] options, string defaultValue, string message, int percent)
        {
            Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "choice_required" },
                { "name", name },
                { "options", options },
                { "defaultValue", defaultValue },
                { "message", message },
                { "percent", percent },
                { "timeoutSeconds", 5 }
            });
        }

        public static void Completed(GearParameters parameters)
        {
            Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "completed" },
                { "success", true },
                { "parameters", parameters.ToPublicDictionary() }
            });
        }

        public static void Cancelled(string message)
        {
            Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "cancelled" },
                { "success", false },
                { "message", message }
            });
        }

        public static void Failed(string code, string message)
        {
            Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "failed" },
                { "success", false },
                { "code", code ?? "demo_failed" },
                { "message", message ?? "齿轮执行失败。" }
            });
        }

        /// <summary>
        /// Each message is one JSON object on one line. It is flushed at once, so a process reading
        /// the pipe gets it without waiting for the buffer to fill.
        /// </summary>
        public static void Write(object value)
        {
            lock (Sync)
            {
                Console.WriteLine(Serializer.Serialize(value));
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// Shares a cancel flag and a per-name table of pending choices between a background
    /// standard-input reader and the working thread. The AutoResetEvent wakes a waiting
    /// WaitForChoice as soon as input arrives or cancellation is set.
    /// </summary>
    internal sealed class RunnerControl : IDisposable
    {
        private readonly object sync = new object();
        private readonly System.Threading.AutoResetEvent inputReceived = new System.Threading.AutoResetEvent(false);
        private readonly System.Collections.Generic.Dictionary<string, string> choices =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The field is volatile, so a flag set by the reader thread or by Dispose is seen by the
        /// worker without taking the lock.
        /// </summary>
        private volatile bool cancellationRequested;
        private System.Threading.Thread reader;

        public bool IsCancellationRequested
        {
            get { return cancellationRequested; }
        }

        /// <summary>
        /// Repeated calls do nothing. The reader is a background thread, so while it is blocked in
        /// ReadLine it does not keep the process alive after Main returns.
        /// </summary>
        public void Start()
        {
            if (reader != null)
            {
                return;
            }

            reader = new System.Threading.Thread(ReadCommands);
            reader.IsBackground = true;
            reader.Name = "tellezo-demo-command-reader";
            reader.Start();
        }

        /// <summary>
        /// Returns the named choice if it arrives in time and matches an allowed value in any
        /// letter case; the value comes back as typed. It returns the fallback on a mismatch or
        /// timeout, and throws OperationCanceledException once cancellation is seen. A choice sent
        /// before the call is already in the table and returns at once.
        /// </summary>
        public string WaitForChoice(string name, string[] allowedValues, string fallback, int timeoutSeconds)
        {
            // Timeouts under one second, zero and negative included, become one second.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
            while (DateTime.UtcNow < deadline)
            {
                ThrowIfCancelled();
                lock (sync)
                {
                    string selected;
                    if (choices.TryGetValue(name, out selected))
                    {
                        // The entry is removed, so each choice line answers only one wait.
                        choices.Remove(name);
                        return IsAllowed(selected, allowedValues) ? selected : fallback;
                    }
                }

                // Each round sleeps at most 250 ms, so a 5 s wait with no input takes about 20
                // rounds. Because the auto-reset event stays signaled until a wait consumes it,
                // input arriving between the table check and this wait is not missed.
                var waitMilliseconds = (int)Math.Max(1, Math.Min(250, (deadline - DateTime.UtcNow).TotalMilliseconds));
                inputReceived.WaitOne(waitMilliseconds);
            }

            // Cancellation is checked again after the deadline, so a cancel that arrives during
            // the last wait beats the fallback.
            ThrowIfCancelled();
            return fallback;
        }

        public void ThrowIfCancelled()
        {
            if (cancellationRequested)
            {
                throw new OperationCanceledException("已取消齿轮执行。");
            }
        }

        /// <summary>
        /// Dispose does not stop the reader thread. It sets the cancel flag and wakes any waiter,
        /// so later ThrowIfCancelled calls throw.
        /// </summary>
        public void Dispose()
        {
            cancellationRequested = true;
            inputReceived.Set();
        }

        private void ReadCommands()
        {
            try
            {
                string line;
                // End of input (null) ends the loop without requesting cancellation.
                while ((line = Console.ReadLine()) != null)
                {
                    var trimmed = line.Trim();
                    // "cancel" stops the reader entirely, so any later lines are never read.
                    if (string.Equals(trimmed, "cancel", StringComparison.OrdinalIgnoreCase))
                    {
                        cancellationRequested = true;
                        inputReceived.Set();
                        return;
                    }

                    // Only "choice <name> <value>" with exactly three space-separated words
                    // counts, and other lines are ignored. A newer value for a name replaces an
                    // unread older one.
                    var parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3 || !string.Equals(parts[0], "choice", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    lock (sync)
                    {
                        choices[parts[1]] = parts[2];
                    }

                    inputReceived.Set();
                }
            }
            catch
            {
                // Any read failure counts as cancellation. An ObjectDisposedException from
                // signaling the event is swallowed, so the thread ends quietly.
                cancellationRequested = true;
                try
                {
                    inputReceived.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static bool IsAllowed(string value, string[] allowedValues)
        {
            for (var index = 0; index < allowedValues.Length; index++)
            {
                if (string.Equals(value, allowedValues[index], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
