// Replacement for the Falcon SDK: KNX addresses, group values and serial numbers.
using System;
using System.Linq;

namespace Knx.Falcon
{
    /// <summary>Individual address area.line.device, 4.4.8 bits.</summary>
    public class IndividualAddress : IEquatable<IndividualAddress>
    {
        public ushort FullAddress { get; }

        public IndividualAddress() { }

        public IndividualAddress(ushort fullAddress) { FullAddress = fullAddress; }

        public IndividualAddress(string text)
        {
            string[] parts = text.Split('.');
            if (parts.Length != 3) throw new FormatException("Not an individual address: " + text);
            int area = int.Parse(parts[0]), line = int.Parse(parts[1]), device = int.Parse(parts[2]);
            if (area > 15 || line > 15 || device > 255 || area < 0 || line < 0 || device < 0) throw new FormatException("Not an individual address: " + text);
            FullAddress = (ushort)((area << 12) | (line << 8) | device);
        }

        public static explicit operator IndividualAddress(string text) => text == null ? null : new IndividualAddress(text);
        public static explicit operator string(IndividualAddress address) => address?.ToString();

        public override string ToString() => (FullAddress >> 12) + "." + ((FullAddress >> 8) & 0x0F) + "." + (FullAddress & 0xFF);
        public bool Equals(IndividualAddress other) => other is not null && other.FullAddress == FullAddress;
        public override bool Equals(object obj) => Equals(obj as IndividualAddress);
        public override int GetHashCode() => FullAddress;
    }

    /// <summary>Group address main/middle/sub, 5.3.8 bits.</summary>
    public readonly record struct GroupAddress(ushort Address)
    {
        public static explicit operator string(GroupAddress address) => address.ToString();

        public static GroupAddress Parse(string text)
        {
            int[] parts = text.Split('/').Select(int.Parse).ToArray();
            if (parts.Length != 3 || parts[0] > 31 || parts[1] > 7 || parts[2] > 255 || parts.Min() < 0) throw new FormatException("Not a group address: " + text);
            return new GroupAddress((ushort)((parts[0] << 11) | (parts[1] << 8) | parts[2]));
        }

        public override string ToString() => (Address >> 11) + "/" + ((Address >> 8) & 0x07) + "/" + (Address & 0xFF);
    }

    /// <summary>A group value: a byte array, or a short value of at most 6 bits carried in the APCI byte.</summary>
    public class GroupValue
    {
        public byte[] Value { get; }
        public int SizeInBit { get; }
        public bool IsShort => SizeInBit <= 6;

        public GroupValue(byte[] value)
        {
            Value = value;
            SizeInBit = value.Length * 8;
        }

        public GroupValue(byte value, int sizeInBit)
        {
            if (sizeInBit < 1 || sizeInBit > 6 || value >> sizeInBit != 0) throw new ArgumentOutOfRangeException(nameof(value));
            Value = new[] { value };
            SizeInBit = sizeInBit;
        }

        public override string ToString() => BitConverter.ToString(Value) + (IsShort ? " (" + SizeInBit + " bit)" : "");
    }

    /// <summary>The 6-byte serial number of a KNX device.</summary>
    public readonly struct SerialNumber
    {
        private readonly byte[] bytes;

        public SerialNumber(byte[] bytes) { this.bytes = (byte[])bytes.Clone(); }

        public static SerialNumber None => new SerialNumber(new byte[6]);

        public static explicit operator byte[](SerialNumber serialNumber) => (byte[])(serialNumber.bytes ?? new byte[6]).Clone();

        public override string ToString() => BitConverter.ToString(bytes ?? new byte[6]).Replace("-", "");
    }
}
