using System;
using System.IO;
using System.Web.Script.Serialization;

namespace SolidWorksDrawingExport
{
    /// <summary>
    /// Runs one drawing job: reads the JobConfig from the JSON file named on the command line and
    /// prints the DrawingResult as one JSON line. An invalid job or a failure prints its message
    /// and exits with 1.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 1) throw new ArgumentException("usage: SolidWorksDrawingExport.exe <job.json>");
                var serializer = new JavaScriptSerializer();
                var job = serializer.Deserialize<JobConfig>(File.ReadAllText(args[0]));
                if (job == null) throw new InvalidOperationException("The job file holds no job.");
                using (var session = DrawingSession.Connect(job.visible))
                    Console.WriteLine(serializer.Serialize(session.Run(job)));
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
