// Replacement for the Falcon SDK: the small types of the Knx.Falcon namespace that KNX_Middleware uses
// (connection state, events, device management results).
using System;

namespace Knx.Falcon
{
    public enum BusConnectionState { Closed, Connected, ConnectError, Error }

    /// <summary>BusMonitor opens a tunnel on the bus monitor layer (KnxMessageReceived only).</summary>
    public enum ConnectorMode { Normal, BusMonitor }

    public enum GroupEventType { ValueRead, ValueResponse, ValueWrite }

    public class GroupEventArgs : EventArgs
    {
        public GroupEventType EventType { get; init; }
        public IndividualAddress SourceAddress { get; init; }
        public GroupAddress DestinationAddress { get; init; }
        /// <summary>Null for a read.</summary>
        public GroupValue Value { get; init; }
        /// <summary>Always false: the replacement does no KNX Data Secure.</summary>
        public bool IsSecure { get; init; }
    }

    public class KnxMessageEventArgs : EventArgs
    {
        /// <summary>The TP1 frame: control, source, destination, DAF/hop count/length, TPDU (no checksum).</summary>
        public ReadOnlyMemory<byte> RawMessage { get; init; }
    }

    public class InterfaceConfiguration
    {
        public IndividualAddress IndividualAddress { get; init; }
    }

    public class FunctionPropertyResult
    {
        public byte ReturnCode { get; init; }
        public byte[] CommandData { get; init; }
    }

    public class PropertyDescription
    {
        public byte PropertyIndex { get; init; }
        public PropertyDataType PropertyDataType { get; init; }
        /// <summary>Maximum number of elements.</summary>
        public ushort MaxSize { get; init; }
    }

    /// <summary>KNX property data types (PDT codes).</summary>
    public enum PropertyDataType : byte
    {
        ControlType = 0x00, Char = 0x01, UnsignedChar = 0x02, Int = 0x03, UnsignedInt = 0x04, KnxFloat = 0x05,
        Date = 0x06, Time = 0x07, Long = 0x08, UnsignedLong = 0x09, Float = 0x0A, Double = 0x0B,
        CharBlock = 0x0C, PollGroupSettings = 0x0D, ShortCharBlock = 0x0E, DateTime = 0x0F, VariableLength = 0x10,
        Generic01 = 0x11, Generic02, Generic03, Generic04, Generic05, Generic06, Generic07, Generic08, Generic09, Generic10,
        Generic11, Generic12, Generic13, Generic14, Generic15, Generic16, Generic17, Generic18, Generic19, Generic20 = 0x24,
        Utf8 = 0x2F, Version = 0x30, AlarmInfo = 0x31, BinaryInformation = 0x32, Bitset8 = 0x33, Bitset16 = 0x34,
        Enum8 = 0x35, Scaling = 0x36, NeVl = 0x3C, NeFl = 0x3D, Function = 0x3E, Escape = 0x3F
    }

    public enum SerialNumberReadSelector { SerialNumbers }

    public class NetworkDeviceInfo<T>
    {
        public IndividualAddress Address { get; init; }
        public T Data { get; init; }
    }
}
