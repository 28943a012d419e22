/*
 * Declares TcpiTypes, a protobuf-mapped enum whose members name each four-bit code from 0 to 15
 * plus one out-of-range marker, with OriginalName giving each member its schema name.
 */
using Google.Protobuf.Reflection;

namespace KNX_Middleware
{
    public enum TcpiTypes
    {
        [OriginalName("TpciUDT")]
        TpciUdt = 0b00,
        [OriginalName("TpciIllegal1")]
        TpciIllegal1 = 0b01,
        [OriginalName("TpciIllegal2")]
        TpciIllegal2 = 0b10,
        [OriginalName("TpciIllegal3")]
        TpciIllegal3 = 0b11,

        /// <summary>
        /// TpciNdt differs from TpciUdt only in bit 2: 0b0100 is 4, while 0b00 is 0.
        /// </summary>
        [OriginalName("TpciNDT")]
        TpciNdt = 0b0100,
        [OriginalName("TpciIllegal5")]
        TpciIllegal5 = 0b0101,
        [OriginalName("TpciIllegal6")]
        TpciIllegal6 = 0b0110,
        [OriginalName("TpciIllegal7")]
        TpciIllegal7 = 0b0111,

        [OriginalName("TpciOpen")]
        TpciOpen = 0b1000,
        [OriginalName("TpciClose")]
        TpciClose = 0b1001,
        [OriginalName("TpciIllegal10")]
        TpciIllegal10 = 0b1010,
        [OriginalName("TpciIllegal11")]
        TpciIllegal11 = 0b1011,
        [OriginalName("TpciIllegal12")]
        TpciIllegal12 = 0b1100,
        [OriginalName("TpciIllegal13")]
        TpciIllegal13 = 0b1101,

        [OriginalName("TpciAck")]
        TpciAck = 0b1110,
        [OriginalName("TpciNak")]
        TpciNak = 0b1111,

        /// <summary>
        /// 0xFFFF is 65535, outside the four-bit range 0 to 15, so it cannot equal any code above.
        /// </summary>
        [OriginalName("TpciInvalid")]
        TpciInvalid = 0xFFFF,

    }
}
