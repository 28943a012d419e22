// Replacement for the Falcon SDK: the sizes of the KNX property data types.
using System;

namespace Knx.Falcon.ApplicationData
{
    public static class PropertyDataTypes
    {
        public sealed class Pdt
        {
            /// <summary>Size of one element; 0 for the types of variable length.</summary>
            public int SizeInBit { get; init; }
        }

        public static class PdtFactory
        {
            public static Pdt Create(PropertyDataType type)
            {
                int bytes = type switch
                {
                    PropertyDataType.ControlType or PropertyDataType.Char or PropertyDataType.UnsignedChar => 1,
                    PropertyDataType.Int or PropertyDataType.UnsignedInt or PropertyDataType.KnxFloat => 2,
                    PropertyDataType.Date or PropertyDataType.Time or PropertyDataType.PollGroupSettings => 3,
                    PropertyDataType.Long or PropertyDataType.UnsignedLong or PropertyDataType.Float => 4,
                    PropertyDataType.Double or PropertyDataType.DateTime => 8,
                    PropertyDataType.CharBlock => 10,
                    PropertyDataType.ShortCharBlock => 5,
                    >= PropertyDataType.Generic01 and <= PropertyDataType.Generic20 => type - PropertyDataType.Generic01 + 1,
                    PropertyDataType.Version or PropertyDataType.Bitset16 => 2,
                    PropertyDataType.AlarmInfo => 6,
                    PropertyDataType.Bitset8 or PropertyDataType.Enum8 or PropertyDataType.Scaling => 1,
                    _ => 0
                };
                return new Pdt { SizeInBit = type == PropertyDataType.BinaryInformation ? 1 : bytes * 8 };
            }
        }
    }
}
