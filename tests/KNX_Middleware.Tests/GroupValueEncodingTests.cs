/*
 * Checks the bytes and the bit size that FalconBusManager.GetGroupValue builds from a datapoint
 * main and sub type and a value text. It also checks that text which cannot be parsed for its type
 * throws.
 */
using System;
using Knx.Falcon;
using Xunit;

namespace KNX_Middleware.Tests
{
    /// <summary>The encoding rules of FalconBusManager.GetGroupValue and the datapoint types it picks.</summary>
    public class GroupValueEncodingTests
    {
        /// <summary>
        /// For example, 9.001 "21.5" is 2150 hundredths. That is above 2047, so it is halved once
        /// to mantissa 1075 (0x433) with exponent 1, and 0x0800 | 0x433 gives 0C33. Likewise 11.001
        /// "2024-05-17" gives day 0x11, month 05 and year 24 = 0x18. Type 99 takes the text as hex
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData(1u, 1u, "1", "01", 1)]
        [InlineData(3u, 7u, "1,3", "0B", 4)]
        [InlineData(5u, 1u, "50", "80", 8)]
        [InlineData(5u, 3u, "360", "FF", 8)]
        [InlineData(7u, 5u, "60000", "003C", 16)]
        [InlineData(8u, 1u, "-2", "FFFE", 16)]
        [InlineData(9u, 1u, "21.5", "0C33", 16)]
        [InlineData(10u, 1u, "3,13:45:30", "6D2D1E", 24)]
        [InlineData(11u, 1u, "2024-05-17", "110518", 24)]
        [InlineData(14u, 0u, "1", "3F800000", 32)]
        [InlineData(16u, 0u, "KNX is OK", "4B4E58206973204F4B0000000000", 112)]
        [InlineData(232u, 600u, "255,128,0", "FF8000", 24)]
        [InlineData(99u, 1u, "0AFF", "0AFF", 16)]
        public void EncodesTheValueTextForItsDatapointType(uint main, uint sub, string text, string hex, int sizeInBit)
        {
            GroupValue value = FalconBusManager.GetGroupValue(main, sub, text);

            Assert.Equal(hex, Convert.ToHexString(value.Value));
            Assert.Equal(sizeInBit, value.SizeInBit);
        }

        [Fact]
        public void ValueThatDoesNotFitItsTypeThrows()
        {
            Assert.ThrowsAny<Exception>(() => FalconBusManager.GetGroupValue(9, 1, "abc"));
        }
    }
}
