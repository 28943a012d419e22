/*
 * Runs one end-to-end group read through knxd serving as a KNX IP interface or router on the bus.
 * The two tests differ only in knxd's service flags and the program's connection options. The
 * using declarations dispose monitor, program, knxd and bus in the reverse of their start order.
 */
using System;
using System.IO;
using Xunit;
using static KNX_Middleware.Tests.Harness;

namespace KNX_Middleware.Tests
{
    /// <summary>The program against a KNX IP interface (tunnelling) and a KNX IP router: knxd on the bus stand-in.</summary>
    public class IpTests
    {
        private static void ServesAGroupReadAnsweredByTheDevice(string knxdServices, string programArguments)
        {
            using Running bus = StartBus();
            Assert.True(Until(() => File.Exists("/dev/obrevioKNX"), 5000), bus.Output);
            using Running knxd = Start("knxd", "-e 1.1.250 -E 1.1.240:5 " + knxdServices + " -b tpuarts:/dev/obrevioKNX");
            using Running program = StartProgram(programArguments);
            using MonitorClient monitor = new MonitorClient();
            // Waits until the program logs the monitor connection before the read is sent.
            Assert.True(program.WaitFor("Added new client", 5000), program.Output);

            SimpleResponse response = Ask(new RequestTelegram { RequestType = AcpiTypes.ApciValueRead, GroupAddress = Group("1/2/3") }, SimpleResponse.Parser);

            Assert.Equal(ResultCodes.ResultcodeOk, response.ResultCode);
            // The test expects device 1.1.20 to answer the read with data 01.
            BusMonitorTelegram answer = monitor.WaitFor(t => t.Acpi == AcpiTypes.ApciValueResponse && t.SourceAddress == Individual("1.1.20"));
            Assert.Equal("01", Convert.ToHexString(answer.RawPayload.ToByteArray()));
        }

        [Fact]
        public void TunnellingToAKnxIpInterface()
        {
            ServesAGroupReadAnsweredByTheDevice("-DTS", "-c ipt -l 1.1.1 -D Test -a 127.0.0.1 -p 3671");
        }

        [Fact]
        public void RoutingToAKnxIpRouter()
        {
            ServesAGroupReadAnsweredByTheDevice("-DRTS", "-c ip -l 1.1.1 -D Test");
        }
    }
}
