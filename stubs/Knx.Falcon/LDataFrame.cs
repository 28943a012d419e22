// Replacement for the Falcon SDK: the cEMI L_Data frame that the links carry, and its TP1 form.
using System;

namespace Knx.Falcon.Sdk
{
    public class LDataFrame
    {
        public const byte LDataReq = 0x11, LDataCon = 0x2E, LDataInd = 0x29;

        public byte MessageCode = LDataReq;
        /// <summary>cEMI control field 1: standard frame, not repeated, broadcast, low priority.</summary>
        public byte Control1 = 0xBC;
        /// <summary>cEMI control field 2: bit 7 group destination, bits 6..4 hop count.</summary>
        public byte Control2 = 0x60;
        public ushort Source;
        public ushort Destination;
        /// <summary>TPCI/APCI octet onwards; the frame's length field is Tpdu.Length - 1.</summary>
        public byte[] Tpdu = new byte[1];

        public bool IsGroup
        {
            get { return (Control2 & 0x80) != 0; }
            set { Control2 = (byte)(value ? Control2 | 0x80 : Control2 & 0x7F); }
        }

        public static LDataFrame FromCemi(byte[] data, int offset)
        {
            int p = offset + 2 + data[offset + 1];
            int length = data[p + 6];
            if (data.Length < p + 8 + length) throw new FormatException("cEMI frame too short");
            return new LDataFrame
            {
                MessageCode = data[offset],
                Control1 = data[p],
                Control2 = data[p + 1],
                Source = (ushort)((data[p + 2] << 8) | data[p + 3]),
                Destination = (ushort)((data[p + 4] << 8) | data[p + 5]),
                Tpdu = data.AsSpan(p + 7, length + 1).ToArray()
            };
        }

        public byte[] ToCemi()
        {
            byte[] cemi = new byte[9 + Tpdu.Length];
            cemi[0] = MessageCode;
            cemi[2] = Control1;
            cemi[3] = Control2;
            cemi[4] = (byte)(Source >> 8);
            cemi[5] = (byte)Source;
            cemi[6] = (byte)(Destination >> 8);
            cemi[7] = (byte)Destination;
            cemi[8] = (byte)(Tpdu.Length - 1);
            Tpdu.CopyTo(cemi, 9);
            return cemi;
        }

        /// <summary>The TP1 standard frame: control, source, destination, DAF/hop count/length, TPDU (no checksum).</summary>
        public byte[] ToTp1()
        {
            byte[] tp1 = new byte[6 + Tpdu.Length];
            tp1[0] = (byte)((Control1 & 0x2C) | 0x90);
            tp1[1] = (byte)(Source >> 8);
            tp1[2] = (byte)Source;
            tp1[3] = (byte)(Destination >> 8);
            tp1[4] = (byte)Destination;
            tp1[5] = (byte)((Control2 & 0xF0) | ((Tpdu.Length - 1) & 0x0F));
            Tpdu.CopyTo(tp1, 6);
            return tp1;
        }
    }
}
