/*
 * Exercises each request type of the program on the TPUART: protobuf requests go to 45400, and
 * where a telegram must be seen, a fresh MonitorClient per test watches 45401. IClassFixture makes
 * one TpuartService, and so one program and one bus, serve every test in the class. Device state
 * written by one test therefore stays for the tests that run after it: memory, property 201, and
 * the address 1.1.30. Requests target 1.1.20 with request id 7 unless an address is given.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Xunit;
using static KNX_Middleware.Tests.Harness;

namespace KNX_Middleware.Tests
{
    /// <summary>The jobs of the program started on the TPUART (the bus stand-in), through its ports.</summary>
    public class TpuartTests : IClassFixture<TpuartService>
    {
        private readonly TpuartService service;

        public TpuartTests(TpuartService service)
        {
            this.service = service;
        }

        private static RequestTelegram Request(AcpiTypes type, string individualAddress = "1.1.20") =>
            new RequestTelegram { RequestId = 7, RequestType = type, IndividualAddress = Individual(individualAddress) };

        private static SimpleResponse Simple(RequestTelegram request) => Ask(request, SimpleResponse.Parser);

        private static SimpleResponse GroupRequest(AcpiTypes type, string group, uint main = 0, uint sub = 0, string value = "") =>
            Simple(new RequestTelegram { RequestId = 7, RequestType = type, GroupAddress = Group(group), DPTMain = main, DPTSub = sub, Value = value });

        /// <summary>
        /// Matches the service, a group destination and its address, and optionally the sender.
        /// Non-matching frames before it are dropped by MonitorClient.WaitFor.
        /// </summary>
        private static BusMonitorTelegram Seen(MonitorClient monitor, AcpiTypes type, string group, string source = null) =>
            monitor.WaitFor(t => t.Acpi == type && t.DestinationIsGroup && t.DestinationAddress == Group(group) && (source == null || t.SourceAddress == Individual(source)));

        [Fact]
        public void StartsKnxdOnTheTpuartAndAGroupReadIsAnsweredByTheDevice()
        {
            // The SDK unlock error is expected here, and the rest of the test still passes. The
            // logged knxd command line shows knxd started on the pseudo-terminal.
            Assert.Contains("Connection Type: tpuarts", service.Program.Output);
            Assert.Contains("Error unlocking Falcon Manufacturer SDK", service.Program.Output);
            Assert.Contains("-b tpuarts:/dev/obrevioKNX", service.Program.Output);
            using MonitorClient monitor = new MonitorClient();

            SimpleResponse response = GroupRequest(AcpiTypes.ApciValueRead, "1/2/3");

            Assert.Equal(ResultCodes.ResultcodeOk, response.ResultCode);
            // The answer echoes request id 7, set by GroupRequest.
            Assert.Equal(7ul, response.RequestId);
            // The read sent by the program is seen first, then the answer from 1.1.20 carrying 01.
            Seen(monitor, AcpiTypes.ApciValueRead, "1/2/3");
            Assert.Equal("01", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueResponse, "1/2/3", "1.1.20").RawPayload.ToByteArray()));
        }

        [Fact]
        public void GroupWriteEncodesTheValueForItsDptAndTheDeviceKeepsIt()
        {
            using MonitorClient monitor = new MonitorClient();

            // DPT 9.001 text "21.5" encodes as 0C33. Reading 1/2/4 back then yields the device's
            // stored bytes, the same 0C33.
            Assert.Equal(ResultCodes.ResultcodeOk, GroupRequest(AcpiTypes.ApciValueWrite, "1/2/4", 9, 1, "21.5").ResultCode);
            Assert.Equal("0C33", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueWrite, "1/2/4").RawPayload.ToByteArray()));
            Assert.Equal(ResultCodes.ResultcodeOk, GroupRequest(AcpiTypes.ApciValueRead, "1/2/4").ResultCode);
            Assert.Equal("0C33", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueResponse, "1/2/4", "1.1.20").RawPayload.ToByteArray()));

            Assert.Equal(ResultCodes.ResultcodeOk, GroupRequest(AcpiTypes.ApciValueWrite, "1/2/5", 1, 1, "1").ResultCode);
            Assert.Equal("01", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueWrite, "1/2/5").RawPayload.ToByteArray()));
            // Type 99 carries the text as raw hex, so 0A0B0C goes out unchanged.
            Assert.Equal(ResultCodes.ResultcodeOk, GroupRequest(AcpiTypes.ApciValueWrite, "1/2/8", 99, 0, "0A0B0C").ResultCode);
            Assert.Equal("0A0B0C", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueWrite, "1/2/8").RawPayload.ToByteArray()));

            // Text that does not parse as DPT 9.001 is answered with ResultcodeBadParameter.
            Assert.Equal(ResultCodes.ResultcodeBadParameter, GroupRequest(AcpiTypes.ApciValueWrite, "1/2/5", 9, 1, "abc").ResultCode);
        }

        [Fact]
        public void GroupResponseIsSentOnTheBus()
        {
            using MonitorClient monitor = new MonitorClient();

            // A group response is sent like a write: DPT 7.001 text "4660" is 0x1234 in two bytes.
            Assert.Equal(ResultCodes.ResultcodeOk, GroupRequest(AcpiTypes.ApciValueResponse, "1/2/6", 7, 1, "4660").ResultCode);

            Assert.Equal("1234", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueResponse, "1/2/6").RawPayload.ToByteArray()));
        }

        [Fact]
        public void BusMonitorFramesAGroupWriteOfAnotherClient()
        {
            using MonitorClient monitor = new MonitorClient();

            // 02, 1B and 03 are the monitor framing's SOH, escape and EOH bytes. This payload
            // checks that the monitor escapes them and that MonitorClient.Next restores them.
            Run("knxtool", "groupwrite local:/tmp/eib 1/2/7 02 1B 03");

            BusMonitorTelegram telegram = Seen(monitor, AcpiTypes.ApciValueWrite, "1/2/7");
            Assert.Equal("021B03", Convert.ToHexString(telegram.RawPayload.ToByteArray()));
            // The write comes from knxtool, not from the program, so only a non-zero source is
            // checked. The TPCI must be unnumbered data.
            Assert.NotEqual(0u, telegram.SourceAddress);
            Assert.Equal(TcpiTypes.TpciUdt, telegram.Tcpi);

            // The telegram arrives once: the next frame for 1/2/7 is the next write.
            Run("knxtool", "groupwrite local:/tmp/eib 1/2/7 04");
            Assert.Equal("04", Convert.ToHexString(Seen(monitor, AcpiTypes.ApciValueWrite, "1/2/7").RawPayload.ToByteArray()));
        }

        [Fact]
        public void PropertyWriteThenReadGivesTheNewValue()
        {
            // No device at 1.1.28: both are answered with an error, and the service goes on.
            RequestTelegram absent = Request(AcpiTypes.ApciPropertyWrite, "1.1.28");
            absent.PropertyID = 201;
            absent.Value = "1234";
            Assert.Equal(ResultCodes.ResultcodeUnknownError, Simple(absent).ResultCode);
            absent.RequestType = AcpiTypes.ApciPropertyRead;
            Assert.Equal(ResultCodes.ResultcodeUnknownError, Ask(absent, ByteResponse.Parser).SimpleResponse.ResultCode);
            // An odd number of hex digits is answered as a bad parameter.
            absent.RequestType = AcpiTypes.ApciPropertyWrite;
            absent.Value = "123";
            Assert.Equal(ResultCodes.ResultcodeBadParameter, Simple(absent).ResultCode);

            RequestTelegram write = Request(AcpiTypes.ApciPropertyWrite);
            write.PropertyID = 201;
            write.StartIndex = 1;
            write.NumberOfElements = 1;
            write.Value = "1234";
            // Element 1 of property 201 on 1.1.20 is written as one element of two bytes and is
            // then expected back unchanged.
            Assert.Equal(ResultCodes.ResultcodeOk, Simple(write).ResultCode);

            RequestTelegram read = Request(AcpiTypes.ApciPropertyRead);
            read.PropertyID = 201;
            read.StartIndex = 1;
            read.NumberOfElements = 1;
            ByteResponse response = Ask(read, ByteResponse.Parser);
            Assert.Equal(ResultCodes.ResultcodeOk, response.SimpleResponse.ResultCode);
            Assert.Equal("1234", Convert.ToHexString(response.Bytes.ToByteArray()));

            RequestTelegram control = Request(AcpiTypes.ApciPropertyWrite);
            control.PropertyID = 5;
            control.Value = "01";
            // The write answers OK, while its ending status, 2 here, appears only in the log.
            Assert.Equal(ResultCodes.ResultcodeOk, Simple(control).ResultCode);
            Assert.True(service.Program.WaitFor("Property control write ended with status 2", 5000), service.Program.Output);
        }

        [Fact]
        public void PropertyReadGivesTheDeviceBytes()
        {
            RequestTelegram read = Request(AcpiTypes.ApciPropertyRead);
            read.PropertyID = 12;
            read.StartIndex = 1;
            read.NumberOfElements = 1;

            ByteResponse response = Ask(read, ByteResponse.Parser);

            Assert.Equal(ResultCodes.ResultcodeOk, response.SimpleResponse.ResultCode);
            // SecureTests expects the same 00FA for property 12.
            Assert.Equal("00FA", Convert.ToHexString(response.Bytes.ToByteArray()));
        }

        [Fact]
        public void FunctionPropertyCommandAnswersReturnCodeAndData()
        {
            RequestTelegram command = Request(AcpiTypes.ApciFunctionPropertyCommand);
            command.PropertyID = 60;
            command.Value = "0102";
            FunctionPropertyResponse response = Ask(command, FunctionPropertyResponse.Parser);
            // Property 60 answers return code 0 and gives the command data 0102 back.
            Assert.Equal(ResultCodes.ResultcodeOk, response.ByteResponse.SimpleResponse.ResultCode);
            Assert.Equal(0, response.ResultCode);
            Assert.Equal("0102", Convert.ToHexString(response.ByteResponse.Bytes.ToByteArray()));

            command.PropertyID = 12;
            response = Ask(command, FunctionPropertyResponse.Parser);
            // The device's return code 128 is passed out in ResultCode, while the service result
            // is UnknownError.
            Assert.Equal(128, response.ResultCode);
            Assert.Equal(ResultCodes.ResultcodeUnknownError, response.ByteResponse.SimpleResponse.ResultCode);
        }

        [Fact]
        public void MemoryWritesThenReadsGiveTheWrittenBytes()
        {
            RequestTelegram write = Request(AcpiTypes.ApciMemoryWrite);
            write.StartIndex = 0x0200;
            write.Value = "A1B2C3";
            Assert.Equal(ResultCodes.ResultcodeOk, Simple(write).ResultCode);
            Assert.Equal("A1B2C3", ReadMemory(0x0200, 3));

            RequestTelegram blocks = Request(AcpiTypes.ApciMemoryWrite);
            // Two blocks go in one request, each with its own start. The request's own StartIndex
            // and Value stay unset.
            blocks.MemoryWrites.Add(new MemoryWrite { StartIndex = 0x0210, Value = "0102" });
            blocks.MemoryWrites.Add(new MemoryWrite { StartIndex = 0x0220, Value = "0304" });
            Assert.Equal(ResultCodes.ResultcodeOk, Simple(blocks).ResultCode);
            Assert.Equal("0102", ReadMemory(0x0210, 2));
            Assert.Equal("0304", ReadMemory(0x0220, 2));
        }

        /// <summary>
        /// Reads count bytes from start on 1.1.20, asserts OK and returns them as upper-case hex.
        /// </summary>
        private static string ReadMemory(uint start, uint count)
        {
            RequestTelegram read = Request(AcpiTypes.ApciMemoryRead);
            read.StartIndex = start;
            read.NumberOfElements = count;
            ByteResponse response = Ask(read, ByteResponse.Parser);
            Assert.Equal(ResultCodes.ResultcodeOk, response.SimpleResponse.ResultCode);
            return Convert.ToHexString(response.Bytes.ToByteArray());
        }

        private static DeviceFoundResponse Check(string address) => Ask(Request(AcpiTypes.ApciPhysAddrRead, address), DeviceFoundResponse.Parser);

        [Fact]
        public void AddressCheckTellsWhetherADeviceIsThere()
        {
            Assert.True(Check("1.1.20").DeviceFound);
            // An absent device is not an error: the result is OK and DeviceFound is false.
            DeviceFoundResponse absent = Check("1.1.99");
            Assert.Equal(ResultCodes.ResultcodeOk, absent.SimpleResponse.ResultCode);
            Assert.False(absent.DeviceFound);
        }

        [Fact]
        public void DeviceInProgrammingModeIsListedTakesANewAddressAndLeavesProgrammingModeOnRestart()
        {
            // Exactly one device is in programming mode, at 15.15.255 with serial 00FA00002155.
            ScanResponse scan = Ask(Request(AcpiTypes.ApciPhysAddrSnoRead), ScanResponse.Parser);
            Assert.Equal(ResultCodes.ResultcodeOk, scan.SimpleResponse.ResultCode);
            ScanResult found = Assert.Single(scan.ScanResults);
            Assert.Equal(Individual("15.15.255"), found.IndividualAddress);
            Assert.Equal("00FA00002155", Convert.ToHexString(found.SerialNumber.ToByteArray()));

            // PhysAddrWrite takes the new address from the request's IndividualAddress, here
            // 1.1.30. The device in programming mode is then expected to answer at 1.1.30.
            Assert.Equal(ResultCodes.ResultcodeOk, Simple(Request(AcpiTypes.ApciPhysAddrWrite, "1.1.30")).ResultCode);
            Assert.True(Check("1.1.30").DeviceFound);

            // After 1.1.30 restarts, the scan is empty, so the restart ended programming mode.
            Assert.Equal(ResultCodes.ResultcodeOk, Simple(Request(AcpiTypes.ApciRestart, "1.1.30")).ResultCode);
            Assert.Empty(Ask(Request(AcpiTypes.ApciPhysAddrSnoRead), ScanResponse.Parser).ScanResults);
        }

        [Fact]
        public void DeviceDescriptionGivesOrderInfoManufacturerAndApplicationVersion()
        {
            // Expected from 1.1.20: order info OBR-SIM-20, manufacturer 250 and application
            // version 0x12.
            DeviceDescriptionResponse response = Ask(Request(AcpiTypes.ApciMaskVersionRead), DeviceDescriptionResponse.Parser);

            Assert.Equal(ResultCodes.ResultcodeOk, response.SimpleResponse.ResultCode);
            Assert.Equal("OBR-SIM-20", response.DeviceType);
            Assert.Equal(250u, response.ManufacturerId);
            Assert.Equal(0x12u, response.ApplicationVersion);
        }

        [Fact]
        public void WrongRequestsAreAnsweredWithTheirResultCodes()
        {
            // A LinkRead request is answered with ResultcodeUnimplementedFunction.
            Assert.Equal(ResultCodes.ResultcodeUnimplementedFunction, Simple(Request(AcpiTypes.ApciLinkRead)).ResultCode);

            using System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", 45400);
            // Three 0xFF bytes start a protobuf varint whose continuation bit never clears before
            // the data ends. Parsing fails, and the server answers MalformedRequest and closes,
            // which ends ReadToEnd.
            client.GetStream().Write(new byte[] { 0xFF, 0xFF, 0xFF });
            Assert.Equal(ResultCodes.ResultcodeMalformedRequest, SimpleResponse.Parser.ParseFrom(ReadToEnd(client.GetStream())).ResultCode);
        }
    }
}
