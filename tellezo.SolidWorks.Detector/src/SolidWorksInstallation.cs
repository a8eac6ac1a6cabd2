/*
 * Holds one discovered installation: release name, optional numeric year, COM identifiers, and
 * resolved executable and install paths.
 */
namespace _tellezo.SolidWorksDetector
{
    internal sealed class SolidWorksInstallation
    {
        public string ReleaseName { get; set; }
        public int? Year { get; set; }
        public string ProgId { get; set; }
        public string Clsid { get; set; }
        public string ExecutablePath { get; set; }
        public string InstallDirectory { get; set; }
    }
}
