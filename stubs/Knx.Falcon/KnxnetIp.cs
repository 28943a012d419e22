// Replacement for the Falcon SDK: the KNXnet/IP links (UDP) under KnxBus, tunnelling and routing, both
// carrying cEMI L_Data frames.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Knx.Falcon.Sdk;

namespace Knx.Falcon.KnxnetIp
{
    /// <summary>KNXnet/IP service type identifiers.</summary>
    public static class KnxnetIpServiceType
    {
        public const ushort ConnectRequest = 0x0205, ConnectResponse = 0x0206;
        public const ushort ConnectionStateRequest = 0x0207, ConnectionStateResponse = 0x0208;
        public const ushort DisconnectRequest = 0x0209, DisconnectResponse = 0x020A;
        public const ushort TunnelingRequest = 0x0420, TunnelingAck = 0x0421;
        public const ushort RoutingIndication = 0x0530;
    }

    /// <summary>One opened link. Received and Lost are called on the link's own threads.</summary>
    internal abstract class KnxIpLink : IDisposable
    {
        internal const byte LBusmonInd = 0x2B;

        /// <summary>Every L_Data.ind received.</summary>
        internal Action<LDataFrame> Received;
        /// <summary>Every raw frame received in bus monitor mode (without checksum).</summary>
        internal Action<byte[]> MonitorReceived;
        /// <summary>The link ended by itself: Closed (the server disconnected) or Error.</summary>
        internal Action<BusConnectionState> Lost;
        internal IndividualAddress Address;

        internal abstract void Open(bool busMonitor);
        internal abstract void Send(LDataFrame frame);
        public abstract void Dispose();

        protected static byte[] Packet(ushort service, byte[] body)
        {
            byte[] packet = new byte[6 + body.Length];
            packet[0] = 0x06;
            packet[1] = 0x10;
            packet[2] = (byte)(service >> 8);
            packet[3] = (byte)service;
            packet[4] = (byte)(packet.Length >> 8);
            packet[5] = (byte)packet.Length;
            body.CopyTo(packet, 6);
            return packet;
        }

        /// <summary>Hands on a cEMI frame; a handler's exception does not end the link.</summary>
        protected void Deliver(byte[] data, int offset)
        {
            try
            {
                if (data[offset] == LDataFrame.LDataInd)
                {
                    Received?.Invoke(LDataFrame.FromCemi(data, offset));
                }
                else if (data[offset] == LBusmonInd)
                {
                    int start = offset + 2 + data[offset + 1];
                    MonitorReceived?.Invoke(data.AsSpan(start, data.Length - start - 1).ToArray());
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// KNXnet/IP tunnelling: CONNECT with a tunnel-link-layer (or bus monitor) CRI, a heartbeat every 60 s,
    /// TUNNELLING_REQUEST/ACK with sequence counters both ways, DISCONNECT both ways. Data go to the
    /// server's control endpoint (KNX IP interfaces and knxd use one endpoint for both).
    /// </summary>
    internal sealed class TunnelingLink : KnxIpLink
    {
        private readonly IPEndPoint server;
        private Socket socket;
        private byte channel, sendSequence, receiveSequence;
        private byte[] hpai;
        private volatile bool closed;
        private readonly object sendLock = new object(), stateLock = new object();
        private readonly ManualResetEventSlim ackReceived = new ManualResetEventSlim(), stateReceived = new ManualResetEventSlim();
        private readonly ManualResetEventSlim disconnected = new ManualResetEventSlim(), stopHeartbeat = new ManualResetEventSlim();
        private int ackedSequence = -1, connectionStateStatus = -1;

        internal TunnelingLink(IPEndPoint server) { this.server = server; }

        internal override void Open(bool busMonitor)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(server);
            var local = (IPEndPoint)socket.LocalEndPoint;
            hpai = new byte[8];
            hpai[0] = 8;
            hpai[1] = 1; // IPv4 UDP
            local.Address.GetAddressBytes().CopyTo(hpai, 2);
            hpai[6] = (byte)(local.Port >> 8);
            hpai[7] = (byte)local.Port;
            byte[] cri = { 4, 0x04, (byte)(busMonitor ? 0x80 : 0x02), 0 };
            socket.Send(Packet(KnxnetIpServiceType.ConnectRequest, Concat(hpai, hpai, cri)));

            socket.ReceiveTimeout = 1000;
            byte[] buffer = new byte[512];
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                int length;
                try
                {
                    length = socket.Receive(buffer);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("No CONNECT_RESPONSE from " + server);
                    continue;
                }
                if (length < 8 || Service(buffer) != KnxnetIpServiceType.ConnectResponse) continue;
                if (buffer[7] == 0 && length < 20) continue;
                if (buffer[7] != 0) throw new InvalidOperationException("Tunnelling server " + server + " refused the connection, status 0x" + buffer[7].ToString("X2"));
                channel = buffer[6];
                // CRD after the data endpoint HPAI: length, type, individual address.
                Address = new IndividualAddress((ushort)((buffer[18] << 8) | buffer[19]));
                break;
            }
            new Thread(ReceiveLoop) { IsBackground = true, Name = "KNXnet/IP tunnel receive" }.Start();
            new Thread(Heartbeat) { IsBackground = true, Name = "KNXnet/IP tunnel heartbeat" }.Start();
        }

        internal override void Send(LDataFrame frame)
        {
            lock (sendLock)
            {
                if (closed) throw new InvalidOperationException("The tunnel is not connected");
                byte sequence = sendSequence;
                byte[] packet = Packet(KnxnetIpServiceType.TunnelingRequest, Concat(new byte[] { 4, channel, sequence, 0 }, frame.ToCemi()));
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    ackReceived.Reset();
                    socket.Send(packet);
                    if (ackReceived.Wait(1000) && ackedSequence == sequence)
                    {
                        sendSequence++;
                        return;
                    }
                }
            }
            Fail(BusConnectionState.Error);
            throw new TimeoutException("No TUNNELLING_ACK from " + server);
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[512];
            while (true)
            {
                int length;
                try
                {
                    length = socket.Receive(buffer);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    continue;
                }
                catch (Exception)
                {
                    return; // socket closed
                }
                if (length < 8) continue;
                byte[] data = buffer.AsSpan(0, length).ToArray();
                switch (Service(data))
                {
                    case KnxnetIpServiceType.TunnelingRequest:
                        if (length < 11 || data[7] != channel || closed) break;
                        byte sequence = data[8];
                        if (sequence == receiveSequence)
                        {
                            SendQuietly(Packet(KnxnetIpServiceType.TunnelingAck, new byte[] { 4, channel, sequence, 0 }));
                            receiveSequence++;
                            Deliver(data, 10);
                        }
                        else if (sequence == (byte)(receiveSequence - 1))
                        {
                            SendQuietly(Packet(KnxnetIpServiceType.TunnelingAck, new byte[] { 4, channel, sequence, 0 }));
                        }
                        break;
                    case KnxnetIpServiceType.TunnelingAck:
                        if (length >= 10 && data[7] == channel)
                        {
                            ackedSequence = data[8];
                            ackReceived.Set();
                        }
                        break;
                    case KnxnetIpServiceType.ConnectionStateResponse:
                        if (data[6] == channel)
                        {
                            connectionStateStatus = data[7];
                            stateReceived.Set();
                        }
                        break;
                    case KnxnetIpServiceType.DisconnectRequest:
                        if (data[6] == channel)
                        {
                            SendQuietly(Packet(KnxnetIpServiceType.DisconnectResponse, new byte[] { channel, 0 }));
                            Close(BusConnectionState.Closed, false);
                        }
                        break;
                    case KnxnetIpServiceType.DisconnectResponse:
                        if (data[6] == channel) disconnected.Set();
                        break;
                }
            }
        }

        /// <summary>CONNECTIONSTATE_REQUEST every 60 s; three unanswered (10 s each) or a bad status end the link with Error.</summary>
        private void Heartbeat()
        {
            while (!stopHeartbeat.Wait(TimeSpan.FromSeconds(60)))
            {
                bool alive = false;
                for (int attempt = 0; attempt < 3 && !alive && !closed; attempt++)
                {
                    stateReceived.Reset();
                    connectionStateStatus = -1;
                    SendQuietly(Packet(KnxnetIpServiceType.ConnectionStateRequest, Concat(new byte[] { channel, 0 }, hpai)));
                    alive = stateReceived.Wait(TimeSpan.FromSeconds(10)) && connectionStateStatus == 0;
                }
                if (closed) return;
                if (!alive)
                {
                    Fail(BusConnectionState.Error);
                    return;
                }
            }
        }

        private void Fail(BusConnectionState state)
        {
            SendQuietly(Packet(KnxnetIpServiceType.DisconnectRequest, Concat(new byte[] { channel, 0 }, hpai)));
            Close(state, false);
        }

        /// <summary>Closes once; reports the loss unless the owner closes the link itself.</summary>
        private void Close(BusConnectionState state, bool byOwner)
        {
            lock (stateLock)
            {
                if (closed) return;
                closed = true;
            }
            stopHeartbeat.Set();
            socket.Dispose();
            if (!byOwner) Lost?.Invoke(state);
        }

        public override void Dispose()
        {
            if (closed || socket == null) return;
            disconnected.Reset();
            SendQuietly(Packet(KnxnetIpServiceType.DisconnectRequest, Concat(new byte[] { channel, 0 }, hpai)));
            disconnected.Wait(1000);
            Close(BusConnectionState.Closed, true);
        }

        private void SendQuietly(byte[] packet)
        {
            try
            {
                socket.Send(packet);
            }
            catch (Exception)
            {
            }
        }

        private static ushort Service(byte[] data) => (ushort)((data[2] << 8) | data[3]);

        private static byte[] Concat(params byte[][] parts)
        {
            int length = 0;
            foreach (byte[] part in parts) length += part.Length;
            byte[] result = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                part.CopyTo(result, offset);
                offset += part.Length;
            }
            return result;
        }
    }

    /// <summary>
    /// KNXnet/IP routing: ROUTING_INDICATION on the multicast group, port 3671, joined on the default
    /// multicast interface. Frames are sent from a socket of their own so that the link can drop what it
    /// sent itself (by that socket's port) and still see another link of the same process.
    /// </summary>
    internal sealed class RoutingLink : KnxIpLink
    {
        private const int Port = 3671;
        private readonly IPEndPoint group;
        private Socket receiver, sender;
        private int ownPort;
        private volatile bool closed;

        internal RoutingLink(IPAddress multicastAddress, IndividualAddress address)
        {
            group = new IPEndPoint(multicastAddress, Port);
            Address = address;
        }

        internal override void Open(bool busMonitor)
        {
            receiver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            receiver.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound to the group address, not to any: only the group's datagrams, never a local server's unicast.
            receiver.Bind(group);
            receiver.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group.Address));
            receiver.ReceiveTimeout = 1000;
            sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sender.Bind(new IPEndPoint(IPAddress.Any, 0));
            sender.MulticastLoopback = true;
            ownPort = ((IPEndPoint)sender.LocalEndPoint).Port;
            new Thread(ReceiveLoop) { IsBackground = true, Name = "KNXnet/IP routing receive" }.Start();
        }

        internal override void Send(LDataFrame frame)
        {
            if (closed) throw new InvalidOperationException("The routing link is not open");
            byte code = frame.MessageCode;
            frame.MessageCode = LDataFrame.LDataInd;
            byte[] cemi = frame.ToCemi();
            frame.MessageCode = code;
            byte[] packet = Packet(KnxnetIpServiceType.RoutingIndication, cemi);
            sender.SendTo(packet, group);
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[512];
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (!closed)
            {
                int length;
                try
                {
                    length = receiver.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                if (((IPEndPoint)remote).Port == ownPort) continue; // sent by this link
                if (length < 8 || buffer[0] != 6 || ((buffer[2] << 8) | buffer[3]) != KnxnetIpServiceType.RoutingIndication) continue;
                Deliver(buffer.AsSpan(0, length).ToArray(), 6);
            }
        }

        public override void Dispose()
        {
            if (closed) return;
            closed = true;
            receiver?.Dispose();
            sender?.Dispose();
        }
    }
}
