using System.IO;
using Xunit;

namespace Calbevex.EDL.TraceService.Tests
{
    public class TraceServiceInstallerTests
    {
        // Mono's Installer base steps do nothing, so no step of TraceServiceInstaller can fail
        // here: this checks where such a failure is written.
        [Fact]
        public void AnInstallErrorLandsInTheInstallLogBesideTheConfigFolder()
        {
            string log = Path.Combine(TestEnv.Root, "install", "InstallLog.txt");

            TraceServiceInstaller.InstallLog("TraceService Install: the step failed");

            Assert.Contains("TraceService Install: the step failed", File.ReadAllText(log));
        }
    }
}
