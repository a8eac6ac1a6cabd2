/*
 * Two immutable records used in SolidWorks connection work. SolidWorksInstallation describes one
 * release found in the Windows COM registry, and SolidWorksConnectionInfo ties a running process
 * id and revision string to one of those installations. Constructors are internal and setters
 * private, so public callers can read these values but cannot build or change them.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CymeNia.SolidWorks.Automation
{
    /// <summary>
    /// Immutable description of one SolidWorks release visible to the Windows COM registry.
    /// </summary>
    public sealed class SolidWorksInstallation
    {
        internal SolidWorksInstallation(string releaseName, int? year, string progId, string clsid,
            string executablePath, string installDirectory)
        {
            ReleaseName = releaseName; Year = year; ProgId = progId; Clsid = clsid;
            ExecutablePath = executablePath; InstallDirectory = installDirectory;
            // Derived from the install directory by adding api\redist. Path.Combine throws on a
            // null installDirectory, so every installation needs one.
            InteropDirectory = Path.Combine(installDirectory, "api", "redist");
        }

        public string ReleaseName { get; private set; }
        /// <summary>
        /// Null when no year is known for the release.
        /// </summary>
        public int? Year { get; private set; }
        public string ProgId { get; private set; }
        public string Clsid { get; private set; }
        public string ExecutablePath { get; private set; }
        public string InstallDirectory { get; private set; }
        public string InteropDirectory { get; private set; }
    }

    /// <summary>Process and SolidWorks fingerprint for an out-of-process COM session.</summary>
    public sealed class SolidWorksConnectionInfo
    {
        internal SolidWorksConnectionInfo(int processId, string revision, string executablePath,
            SolidWorksInstallation installation)
        {
            ProcessId = processId; Revision = revision;
            ExecutablePath = executablePath; Installation = installation;
        }
        public int ProcessId { get; private set; }
        public string Revision { get; private set; }
        public string ExecutablePath { get; private set; }
        public SolidWorksInstallation Installation { get; private set; }
    }
}
