/*
 * Runs the program on the TPUART with -e and a keyring and password file written by the test. The
 * keyring's password line holds the SHA-256 hex of "secret", and only 1/2/4 has a group key. The
 * first test checks which path each group write takes and which device requests still succeed. The
 * second checks that a wrong password leaves the keyring unloaded and the service working.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static KNX_Middleware.Tests.Harness;

namespace KNX_Middleware.Tests
{
    /// <summary>KNX Secure mode: group addresses in the keyring go through the Falcon bus, the rest through knxd's tools.</summary>
    public class SecureTests
    {
        private static string SecureArguments(string password)
        {
            // With any password other than "secret" the hash comparison fails, so the keyring is
            // not loaded.
            File.WriteAllText("/tmp/knx_test_keyring", "password " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("secret"))) + "\ngroup 1/2/4 00112233445566778899AABBCCDDEEFF\n");
            File.WriteAllText("/tmp/knx_test_password", password + "\n");
            return "-e -k /tmp/knx_test_keyring -s /tmp/knx_test_password";
        }

        /// <summary>
        /// Every device request here targets 1.1.20.
        /// </summary>
        private static RequestTelegram Request(AcpiTypes type, uint propertyId = 0, uint start = 0, uint count = 0, string value = "") =>
            new RequestTelegram { RequestType = type, IndividualAddress = Individual("1.1.20"), PropertyID = propertyId, StartIndex = start, NumberOfElements = count, Value = value };

        private static SimpleResponse GroupWrite(string group) =>
            Ask(new RequestTelegram { RequestType = AcpiTypes.ApciValueWrite, GroupAddress = Group(group), DPTMain = 5, DPTSub = 10, Value = "66" }, SimpleResponse.Parser);

        [Fact]
        public void KeyringSplitsGroupsBetweenFalconAndKnxdToolsAndDeviceOperationsUseTheTools()
        {
            using TpuartService service = new TpuartService(SecureArguments("secret"));
            using MonitorClient monitor = new MonitorClient();
            Assert.True(service.Program.WaitFor("Added new client", 5000), service.Program.Output);

            // 1/2/3 has no key, so the program is expected to log a knxtool groupwrite to
            // local:/tmp/eib for it. No such command may name 1/2/4, which has a key. Both reach
            // the bus as 42, since DPT 5.010 text "66" is 0x42.
            Assert.Equal(ResultCodes.ResultcodeOk, GroupWrite("1/2/3").ResultCode);
            Assert.Contains("groupwrite local:/tmp/eib 1/2/3", service.Program.Output);
            Assert.Equal("42", Convert.ToHexString(monitor.WaitFor(t => t.DestinationAddress == Group("1/2/3")).RawPayload.ToByteArray()));
            Assert.Equal(ResultCodes.ResultcodeOk, GroupWrite("1/2/4").ResultCode);
            Assert.DoesNotContain("local:/tmp/eib 1/2/4", service.Program.Output);
            Assert.Equal("42", Convert.ToHexString(monitor.WaitFor(t => t.DestinationAddress == Group("1/2/4")).RawPayload.ToByteArray()));

            ByteResponse property = Ask(Request(AcpiTypes.ApciPropertyRead, 12, 1, 1), ByteResponse.Parser);
            Assert.Equal("00FA", Convert.ToHexString(property.Bytes.ToByteArray()));
            Assert.Equal(ResultCodes.ResultcodeOk, Ask(Request(AcpiTypes.ApciMemoryWrite, 0, 0x0300, 0, "CAFE"), SimpleResponse.Parser).ResultCode);
            ByteResponse memory = Ask(Request(AcpiTypes.ApciMemoryRead, 0, 0x0300, 2), ByteResponse.Parser);
            Assert.Equal("CAFE", Convert.ToHexString(memory.Bytes.ToByteArray()));

            // In this mode the programming-mode scan and the function property command are
            // expected to answer UnknownError, while the property and memory requests above
            // succeed.
            Assert.Equal(ResultCodes.ResultcodeUnknownError, Ask(Request(AcpiTypes.ApciPhysAddrSnoRead), ScanResponse.Parser).SimpleResponse.ResultCode);
            FunctionPropertyResponse function = Ask(Request(AcpiTypes.ApciFunctionPropertyCommand, 60, 0, 0, "01"), FunctionPropertyResponse.Parser);
            Assert.Equal(ResultCodes.ResultcodeUnknownError, function.ByteResponse.SimpleResponse.ResultCode);
        }

        [Fact]
        public void WrongPasswordLeavesTheKeyringUnloadedAndTheServiceUnsecured()
        {
            using TpuartService service = new TpuartService(SecureArguments("wrong"));

            Assert.Contains("Error loading KNX Secure keychain", service.Program.Output);
            // Without a loaded keyring the group write still succeeds, and no knxtool command
            // appears in the output.
            Assert.Equal(ResultCodes.ResultcodeOk, GroupWrite("1/2/3").ResultCode);
            Assert.DoesNotContain("knxtool", service.Program.Output);
        }
    }
}
