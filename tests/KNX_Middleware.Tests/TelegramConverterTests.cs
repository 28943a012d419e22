/*
 * Feeds hex TP1 frames through FalconTelegramConverter and checks the service, TPCI, destination
 * and data it reads. The local Convert helper hides System.Convert, so the hex parse names
 * System.Convert in full.
 */
using System;
using Knx.Falcon;
using Xunit;

namespace KNX_Middleware.Tests
{
    /// <summary>How FalconTelegramConverter reads raw TP1 frames (control, source, destination, length, TPCI/APCI, data, checksum).</summary>
    public class TelegramConverterTests
    {
        private static FalconTelegramConverter Convert(string hex) =>
            new FalconTelegramConverter(new KnxMessageEventArgs { RawMessage = System.Convert.FromHexString(hex) });

        [Fact]
        public void RawFramesGiveTheirServiceAddressAndData()
        {
            // BC is control, 1105 is source 1.1.5, and 0A07 is 1/2/7 (main 0x0A>>3 = 1, middle
            // 0x0A&7 = 2, sub 7). E2 sets the group flag and length 2. Then 00 80 2A is a write of
            // 2A, and 5E is the checksum.
            FalconTelegramConverter write = Convert("BC11050A07E200802A5E");
            Assert.Equal(AcpiTypes.ApciValueWrite, write.RawApci);
            Assert.Equal("1/2/7", write.DestinationAddressString);
            Assert.Equal("2A", write.HexValue);

            Assert.Equal(AcpiTypes.ApciSec, Convert("BC11050A07E203F1105E").RawApci);
            Assert.Equal(AcpiTypes.ApciRestart, Convert("B0110111056103805E").RawApci);
            Assert.Equal(TcpiTypes.TpciOpen, Convert("B011011105608000").Tpci);
            Assert.Equal(TcpiTypes.TpciClose, Convert("B011011105608100").Tpci);
        }
    }
}
