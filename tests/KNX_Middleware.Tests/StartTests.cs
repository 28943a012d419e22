/*
 * Starts and ends the program as a user would and checks its log and its child processes. The help
 * and missing-option tests run the program to completion through Run. The other two use a
 * TpuartService and check with pgrep that the watchdog script and knxd are started and later gone.
 * The last test also breaks knxd twice: first for the watchdog to repair, then with the watchdog
 * killed so that the program itself must react.
 */
using System.IO;
using Xunit;
using static KNX_Middleware.Tests.Harness;

namespace KNX_Middleware.Tests
{
    /// <summary>Starting and ending the program as a user does.</summary>
    public class StartTests
    {
        private static ResultCodes GroupRead() =>
            Ask(new RequestTelegram { RequestType = AcpiTypes.ApciValueRead, GroupAddress = Group("1/2/3") }, SimpleResponse.Parser).ResultCode;

        [Fact]
        public void HelpShowsTheUsageWithItsFourExamples()
        {
            string output = Run("dotnet", Program + " --help");

            Assert.Contains("Use TPUART connection for KNX BUS without KNX Secure", output);
            Assert.Contains("Use TPUART connection for KNX BUS with KNX Secure", output);
            Assert.Contains("Connect to an external KNX IPRouter with Tunneling", output);
            Assert.Contains("Connect to an external KNX IPRouter with Routing", output);
        }

        [Fact]
        public void MissingRequiredOptionIsLoggedAsFatalAndTheProgramEnds()
        {
            // -D (discovery-name) is left out, so option parsing fails and the error message names
            // that option.
            string output = Run("dotnet", Program + " -c tpuarts -l 1.1.1");

            Assert.Contains("FATAL", output);
            Assert.Contains("Error parsing command line options", output);
            Assert.Contains("discovery-name", output);
        }

        [Fact]
        public void SigtermStopsThreadsWatchdogAndKnxd()
        {
            using TpuartService service = new TpuartService();
            // pgrep -f matches the full command line, so non-empty output means the watchdog
            // script is running.
            Assert.NotEmpty(Run("pgrep", "-f watchdog_knxd.sh").Trim());

            // Stop sends SIGTERM and waits up to 20 s for the exit.
            Assert.True(service.Program.Stop(), service.Program.Output);

            Assert.True(service.Program.WaitFor("Falcon KNX Driver END", 5000), service.Program.Output);
            Assert.Contains("thread joined", service.Program.Output);
            Assert.Empty(Run("pgrep", "-f watchdog_knxd.sh").Trim());
            Assert.Empty(Run("pgrep", "-x knxd").Trim());
        }

        [Fact]
        public void WatchdogBringsKnxdBackAndABrokenLinkMakesTheProgramStopKnxd()
        {
            using TpuartService service = new TpuartService();

            // After knxd is stopped through its init script, the watchdog is expected to start it
            // again within 20 s, and group reads are expected to succeed again within 60 s.
            Run("/etc/init.d/knxd", "stop");
            Assert.True(Until(() => Run("pgrep", "-x knxd").Trim().Length > 0, 20000), "the watchdog did not start knxd again: " + Run("ps", "-ef") + service.Program.Output);
            Assert.True(Until(() => GroupRead() == ResultCodes.ResultcodeOk, 60000), service.Program.Output);

            // With the watchdog gone, knxd stays down. The group read's result is ignored; it only
            // makes the program use the broken link before its restart message is awaited.
            Run("pkill", "-f watchdog_knxd.sh");
            Run("/etc/init.d/knxd", "stop");
            GroupRead();
            Assert.True(service.Program.WaitFor("Knxd service restart required", 60000), service.Program.Output);
        }
    }
}
