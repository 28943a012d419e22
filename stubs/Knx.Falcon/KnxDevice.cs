// Replacement for the Falcon SDK: device management over a KnxBus link. KnxDevice speaks a transport-layer
// connection (T_Connect, T_Data_Connected with 4-bit sequence numbers, T_ACK both ways, T_Disconnect, 3 s
// timeouts) and the application services on it; KnxNetwork the broadcasts (individual address read/write)
// and the presence check.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Knx.Falcon.ManufacturerSdk;
using Knx.Falcon.Sdk;

namespace Knx.Falcon
{
    public sealed class KnxDevice : IAsyncDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        private const int Attempts = 2; // first send and one repetition when no T_ACK comes
        private const int MemoryBlock = 12; // data octets that fit a standard frame

        private const int DeviceDescriptorRead = 0x300, DeviceDescriptorResponse = 0x340;
        private const int MemoryRead = 0x200, MemoryResponse = 0x240, MemoryWrite = 0x280;
        private const int Restart = 0x380;
        private const int FunctionPropertyCommand = 0x2C7, FunctionPropertyStateResponse = 0x2C9;
        private const int PropertyValueRead = 0x3D5, PropertyValueResponse = 0x3D6, PropertyValueWrite = 0x3D7;
        private const int PropertyDescriptionRead = 0x3D8, PropertyDescriptionResponse = 0x3D9;

        private readonly KnxBus bus;
        private readonly ushort address;
        private readonly Channel<LDataFrame> frames = Channel.CreateUnbounded<LDataFrame>();
        private bool connected;
        private int sendSequence, receiveSequence;
        // State of the service in progress.
        private bool acknowledged;
        private Func<int, byte[], bool> isAnswer;
        private byte[] answer;

        internal KnxDevice(KnxBus bus, IndividualAddress address)
        {
            this.bus = bus;
            this.address = address.FullAddress;
            bus.FrameReceived += OnFrame;
            try
            {
                Connect();
            }
            catch (Exception)
            {
                bus.FrameReceived -= OnFrame;
                throw;
            }
        }

        private IndividualAddress Address => new IndividualAddress(address);

        private void OnFrame(LDataFrame frame)
        {
            if (!frame.IsGroup && frame.Source == address && frame.Destination == bus.OwnAddress.FullAddress && frame.Tpdu.Length > 0)
                frames.Writer.TryWrite(frame);
        }

        private void Connect()
        {
            SendTpdu(new byte[] { 0x80 }); // T_Connect
            sendSequence = receiveSequence = 0;
            connected = true;
        }

        private void SendTpdu(byte[] tpdu) => bus.SendFrame(new LDataFrame { Destination = address, Tpdu = tpdu });

        /// <summary>
        /// Sends one APDU as T_Data_Connected, waits for its T_ACK and, when isResponse is given, for the
        /// device's answer that it accepts (service, data after the APCI).
        /// </summary>
        private async Task<byte[]> RequestAsync(int service, byte[] data, Func<int, byte[], bool> isResponse)
        {
            if (!connected) Connect();
            int sequence = sendSequence;
            byte[] tpdu = new byte[2 + data.Length];
            tpdu[0] = (byte)(0x40 | (sequence << 2) | (service >> 8));
            tpdu[1] = (byte)service;
            data.CopyTo(tpdu, 2);
            acknowledged = false;
            answer = null;
            isAnswer = isResponse;
            for (int attempt = 0; attempt < Attempts && !acknowledged && connected; attempt++)
            {
                SendTpdu(tpdu);
                await ReceiveUntilAsync(() => acknowledged);
            }
            if (!connected) throw new InvalidOperationException("Device " + Address + " closed the connection");
            if (!acknowledged)
            {
                Disconnect();
                throw new TimeoutException("Device " + Address + " does not answer");
            }
            sendSequence = (sendSequence + 1) & 0x0F;
            if (isResponse == null) return null;
            if (!await ReceiveUntilAsync(() => answer != null))
            {
                if (!connected) throw new InvalidOperationException("Device " + Address + " closed the connection");
                throw new TimeoutException("Device " + Address + " sent no response");
            }
            return answer;
        }

        private async Task<bool> ReceiveUntilAsync(Func<bool> done)
        {
            using var timeout = new CancellationTokenSource(Timeout);
            while (!done() && connected)
            {
                LDataFrame frame;
                try
                {
                    frame = await frames.Reader.ReadAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                Handle(frame.Tpdu);
            }
            return done();
        }

        private void Handle(byte[] tpdu)
        {
            int tpci = tpdu[0];
            int sequence = (tpci >> 2) & 0x0F;
            if ((tpci & 0xC3) == 0xC2) // T_ACK (a T_NAK is left to the repetition)
            {
                if (sequence == sendSequence) acknowledged = true;
            }
            else if (tpci == 0x81) // T_Disconnect
            {
                connected = false;
            }
            else if ((tpci & 0xC0) == 0x40 && tpdu.Length >= 2) // T_Data_Connected
            {
                if (sequence == receiveSequence)
                {
                    SendTpdu(new byte[] { (byte)(0xC2 | (sequence << 2)) });
                    receiveSequence = (receiveSequence + 1) & 0x0F;
                    int service = ((tpci & 0x03) << 8) | tpdu[1];
                    byte[] data = tpdu[2..];
                    if (isAnswer != null && isAnswer(service, data)) answer = data;
                }
                else if (sequence == ((receiveSequence - 1) & 0x0F))
                {
                    SendTpdu(new byte[] { (byte)(0xC2 | (sequence << 2)) }); // a repetition: acknowledged again, not used
                }
            }
        }

        private void Disconnect()
        {
            if (!connected) return;
            connected = false;
            SendTpdu(new byte[] { 0x81 }); // T_Disconnect
        }

        /// <summary>A_DeviceDescriptor_Read, descriptor type 0 (mask version).</summary>
        internal async Task<byte[]> ReadDeviceDescriptorAsync() =>
            await RequestAsync(DeviceDescriptorRead, Array.Empty<byte>(), (service, data) => service == DeviceDescriptorResponse && data.Length >= 2);

        public async Task<PropertyDescription> ReadPropertyDescriptionByIdAsync(byte objectIndex, byte propertyId)
        {
            byte[] data = await RequestAsync(PropertyDescriptionRead, new byte[] { objectIndex, propertyId, 0 },
                (service, d) => service == PropertyDescriptionResponse && d.Length >= 7 && d[0] == objectIndex && d[1] == propertyId);
            return new PropertyDescription
            {
                PropertyIndex = data[2],
                PropertyDataType = (PropertyDataType)(data[3] & 0x3F),
                MaxSize = (ushort)(((data[4] & 0x0F) << 8) | data[5])
            };
        }

        private static byte[] PropertyHeader(byte objectIndex, byte propertyId, ushort startIndex, ushort count, byte[] value)
        {
            byte[] data = new byte[4 + (value?.Length ?? 0)];
            data[0] = objectIndex;
            data[1] = propertyId;
            data[2] = (byte)((count << 4) | ((startIndex >> 8) & 0x0F));
            data[3] = (byte)startIndex;
            value?.CopyTo(data, 4);
            return data;
        }

        /// <summary>A_PropertyValue_Read/Write and its response: the value octets; a response with count 0 (refused) throws.</summary>
        private async Task<byte[]> PropertyValueAsync(int service, byte objectIndex, byte propertyId, ushort startIndex, ushort count, byte[] value)
        {
            byte[] data = await RequestAsync(service, PropertyHeader(objectIndex, propertyId, startIndex, count, value),
                (s, d) => s == PropertyValueResponse && d.Length >= 4 && d[0] == objectIndex && d[1] == propertyId && (((d[2] & 0x0F) << 8) | d[3]) == startIndex);
            if (data[2] >> 4 == 0) throw new InvalidOperationException("Device " + Address + " refused property " + objectIndex + "/" + propertyId);
            return data[4..];
        }

        /// <summary>One A_PropertyValue_Read; elementSize (octets per element) is not needed for it.</summary>
        public Task<byte[]> ReadPropertyValueAsync(byte objectIndex, byte propertyId, ushort startIndex, ushort count, ushort elementSize) =>
            PropertyValueAsync(PropertyValueRead, objectIndex, propertyId, startIndex, count, null);

        public async Task WritePropertyValueAsync(byte objectIndex, byte propertyId, ushort startIndex, ushort count, byte[] value) =>
            await PropertyValueAsync(PropertyValueWrite, objectIndex, propertyId, startIndex, count, value);

        /// <summary>Writes a control property (element 1) and returns the state octet the device answers.</summary>
        public async Task<byte> WriteControlPropertyValueAsync(byte objectIndex, byte propertyId, byte[] value)
        {
            byte[] state = await PropertyValueAsync(PropertyValueWrite, objectIndex, propertyId, 1, 1, value);
            return state.Length > 0 ? state[0] : (byte)0;
        }

        /// <summary>
        /// A_FunctionPropertyCommand and its A_FunctionPropertyStateResponse. An answer without return code
        /// (the property is no function property) gives return code 128, "not supported".
        /// </summary>
        public async Task<FunctionPropertyResult> FunctionPropertyCommandAsync(byte objectIndex, byte propertyId, byte[] data)
        {
            byte[] value = new byte[2 + data.Length];
            value[0] = objectIndex;
            value[1] = propertyId;
            data.CopyTo(value, 2);
            byte[] answer = await RequestAsync(FunctionPropertyCommand, value,
                (s, d) => s == FunctionPropertyStateResponse && d.Length >= 2 && d[0] == objectIndex && d[1] == propertyId);
            return new FunctionPropertyResult
            {
                ReturnCode = answer.Length > 2 ? answer[2] : (byte)128,
                CommandData = answer.Length > 3 ? answer[3..] : Array.Empty<byte>()
            };
        }

        /// <summary>A_Memory_Read in blocks of up to 12 octets (16-bit addresses).</summary>
        public async Task<byte[]> ReadMemoryAsync(uint memoryAddress, uint count)
        {
            byte[] result = new byte[count];
            for (uint done = 0; done < count;)
            {
                int block = (int)Math.Min(MemoryBlock, count - done);
                uint at = CheckAddress(memoryAddress + done, block);
                byte[] data = await RequestAsync(MemoryRead | block, new byte[] { (byte)(at >> 8), (byte)at },
                    (s, d) => (s & 0x3C0) == MemoryResponse && d.Length >= 2 && ((d[0] << 8) | d[1]) == at);
                int got = Math.Min(data.Length - 2, block);
                if (got <= 0) throw new InvalidOperationException("Device " + Address + " refused to read memory at 0x" + at.ToString("X4"));
                Array.Copy(data, 2, result, done, got);
                done += (uint)got;
            }
            return result;
        }

        /// <summary>A_Memory_Write in blocks of up to 12 octets; verify reads the data back and throws on a difference.</summary>
        public async Task WriteMemoryAsync(uint memoryAddress, byte[] data, bool verify)
        {
            for (int done = 0; done < data.Length; done += MemoryBlock)
            {
                int block = Math.Min(MemoryBlock, data.Length - done);
                uint at = CheckAddress(memoryAddress + (uint)done, block);
                byte[] apdu = new byte[2 + block];
                apdu[0] = (byte)(at >> 8);
                apdu[1] = (byte)at;
                Array.Copy(data, done, apdu, 2, block);
                await RequestAsync(MemoryWrite | block, apdu, null);
            }
            if (verify && !((ReadOnlySpan<byte>)await ReadMemoryAsync(memoryAddress, (uint)data.Length)).SequenceEqual(data))
                throw new InvalidOperationException("Memory of device " + Address + " at 0x" + memoryAddress.ToString("X4") + " differs from the data written");
        }

        private static uint CheckAddress(uint at, int block)
        {
            if (at + block > 0x10000) throw new NotSupportedException("Memory beyond 0xFFFF needs the extended memory services, which the replacement does not do");
            return at;
        }

        /// <summary>A_Restart (basic restart); the device ends the connection by restarting.</summary>
        public async Task RestartAsync()
        {
            await RequestAsync(Restart, Array.Empty<byte>(), null);
            connected = false;
        }

        /// <summary>KNX Data Secure is not done by the replacement (no job uses it).</summary>
        public Task<ulong> SyncSecuritySequenceNumbersAsync() => throw new NotSupportedException("KNX Data Secure is not supported by the Knx.Falcon replacement");

        /// <summary>T_Disconnect.</summary>
        public ValueTask DisposeAsync()
        {
            bus.FrameReceived -= OnFrame;
            try
            {
                Disconnect();
            }
            catch (Exception)
            {
            }
            return ValueTask.CompletedTask;
        }
    }

    public sealed class KnxNetwork : IAsyncDisposable
    {
        private readonly KnxBus bus;

        internal KnxNetwork(KnxBus bus) { this.bus = bus; }

        /// <summary>Does a device answer at the address: A_DeviceDescriptor_Read on a connection, 3 s timeouts.</summary>
        public bool PingIndividualAddress(IndividualAddress address)
        {
            KnxDevice device = bus.OpenConnection(address);
            try
            {
                device.ReadDeviceDescriptorAsync().GetAwaiter().GetResult();
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            finally
            {
                device.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The devices in programming mode and their serial numbers: A_IndividualAddress_Read broadcast,
        /// answers collected for the timeout, then property 0/11 of each on a connection (SerialNumber.None
        /// when that fails). The flag, the count and the last argument are not used by the replacement.
        /// </summary>
        public async Task<NetworkDeviceInfo<SerialNumber>[]> ReadSerialNumbersAsync(bool programmingMode, int count, SerialNumberReadSelector selector, TimeSpan timeout, object state)
        {
            var found = new List<ushort>();
            Action<LDataFrame> collect = frame =>
            {
                // A_IndividualAddress_Response, broadcast.
                if (frame.IsGroup && frame.Destination == 0 && frame.Tpdu.Length >= 2 && (frame.Tpdu[0] & 0x03) == 0x01 && frame.Tpdu[1] == 0x40)
                    lock (found) if (!found.Contains(frame.Source)) found.Add(frame.Source);
            };
            bus.FrameReceived += collect;
            try
            {
                bus.SendFrame(new LDataFrame { IsGroup = true, Destination = 0, Tpdu = new byte[] { 0x01, 0x00 } });
                await Task.Delay(timeout);
            }
            finally
            {
                bus.FrameReceived -= collect;
            }
            var result = new List<NetworkDeviceInfo<SerialNumber>>();
            foreach (ushort source in found.ToArray())
            {
                SerialNumber serialNumber = SerialNumber.None;
                KnxDevice device = bus.OpenConnection(new IndividualAddress(source));
                try
                {
                    byte[] value = await device.ReadPropertyValueAsync(0, 11, 1, 1, 6);
                    if (value.Length == 6) serialNumber = new SerialNumber(value);
                }
                catch (Exception e) when (e is TimeoutException || e is InvalidOperationException)
                {
                }
                finally
                {
                    await device.DisposeAsync();
                }
                result.Add(new NetworkDeviceInfo<SerialNumber> { Address = new IndividualAddress(source), Data = serialNumber });
            }
            return result.ToArray();
        }

        /// <summary>A_IndividualAddress_Write broadcast: the device in programming mode takes the address.</summary>
        public Task WriteIndividualAddressByProgrammingModeAsync(IndividualAddress address)
        {
            bus.SendFrame(new LDataFrame { IsGroup = true, Destination = 0, Tpdu = new byte[] { 0x00, 0xC0, (byte)(address.FullAddress >> 8), (byte)address.FullAddress } });
            return Task.CompletedTask;
        }

        /// <summary>KNX Data Secure is not done by the replacement (no job uses it).</summary>
        public Task<ulong> SyncSecuritySequenceNumbersAsync(SerialNumber serialNumber, bool a, bool b) => throw new NotSupportedException("KNX Data Secure is not supported by the Knx.Falcon replacement");

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
