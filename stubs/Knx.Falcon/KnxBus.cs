// Replacement for the Falcon SDK: KnxBus, one link to the KNX bus (KNXnet/IP tunnelling or routing), with
// group communication, the raw telegrams, the manufacturer SDK unlock (always refused) and the way in to
// device management (OpenConnection, GetNetworkAsync).
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Knx.Falcon.Configuration;
using Knx.Falcon.DataSecurity;
using Knx.Falcon.Discovery;
using Knx.Falcon.KnxnetIp;
using Knx.Falcon.Sdk;

namespace Knx.Falcon.ManufacturerSdk
{
    public class KnxBus : IDisposable
    {
        private readonly IpTunnelingConnectorParameters tunneling;
        private readonly IpRoutingConnectorParameters routing;
        private readonly object gate = new object();
        private KnxIpLink link;
        private bool disposed;

        public KnxBus(IpTunnelingConnectorParameters parameters) { tunneling = parameters; }

        public KnxBus(IpRoutingConnectorParameters parameters) { routing = parameters; }

        /// <summary>USB is not done by the replacement (no job uses it).</summary>
        public KnxBus(UsbConnectorParameters parameters) { throw new NotSupportedException("USB interfaces are not supported by the Knx.Falcon replacement"); }

        /// <summary>
        /// The manufacturer SDK's licence check. The replacement always refuses: it makes no key and never
        /// calls the callback.
        /// </summary>
        public static bool Unlock(ushort manufacturerId, uint keyNumber, Func<byte[], byte[]> callback) => false;

        /// <summary>IP discovery is not done by the replacement (no job uses it): always empty.</summary>
        public static async IAsyncEnumerable<IpDeviceDiscoveryResult> DiscoverIpDevicesAsync()
        {
            await Task.CompletedTask;
            yield break;
        }

        /// <summary>USB is not done by the replacement (no job uses it): always empty.</summary>
        public static IEnumerable<UsbDeviceDiscoveryResult> GetAttachedUsbDevices() => Array.Empty<UsbDeviceDiscoveryResult>();

        public BusConnectionState ConnectionState { get; private set; } = BusConnectionState.Closed;
        /// <summary>Raised on every change of ConnectionState.</summary>
        public event EventHandler<EventArgs> ConnectionStateChanged;
        /// <summary>Tunnelling: the address the server assigned; routing: the configured one.</summary>
        public InterfaceConfiguration InterfaceConfiguration { get; private set; }
        /// <summary>Every group telegram received (read, response, write).</summary>
        public event EventHandler<GroupEventArgs> GroupMessageReceived;
        /// <summary>Every telegram received, as its TP1 frame.</summary>
        public event EventHandler<KnxMessageEventArgs> KnxMessageReceived;
        /// <summary>Loaded keys only: the replacement does no KNX Data Secure (see Security.cs).</summary>
        public GroupCommunicationSecurity GroupCommunicationSecurity { get; set; }
        public DeviceCommunicationSecurity DeviceCommunicationSecurity { get; set; }

        /// <summary>Device management: every L_Data.ind received.</summary>
        internal event Action<LDataFrame> FrameReceived;

        internal IndividualAddress OwnAddress => InterfaceConfiguration?.IndividualAddress ?? new IndividualAddress(0);

        public void Connect() => Connect(ConnectorMode.Normal);

        /// <summary>Opens the link; throws when it cannot be opened (the state stays as it was).</summary>
        public void Connect(ConnectorMode mode)
        {
            KnxIpLink opened;
            Exception failure = null;
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (link != null) return;
                opened = tunneling != null
                    ? new TunnelingLink(new IPEndPoint(IPAddress.Parse(tunneling.HostAddress), tunneling.IpPort))
                    : new RoutingLink(routing.MulticastAddress, routing.IndividualAddress);
                opened.Received = OnFrame;
                opened.MonitorReceived = raw => KnxMessageReceived?.Invoke(this, new KnxMessageEventArgs { RawMessage = raw });
                opened.Lost = state => OnLost(opened, state);
                try
                {
                    opened.Open(mode == ConnectorMode.BusMonitor);
                    link = opened;
                    InterfaceConfiguration = new InterfaceConfiguration { IndividualAddress = opened.Address };
                }
                catch (Exception e)
                {
                    opened.Dispose();
                    failure = e;
                }
            }
            if (failure != null)
            {
                throw new InvalidOperationException("Cannot open the link to the KNX bus: " + failure.Message, failure);
            }
            SetState(BusConnectionState.Connected);
        }

        private void OnLost(KnxIpLink lost, BusConnectionState state)
        {
            lock (gate)
            {
                if (link != lost) return;
                link = null;
            }
            // AutoReconnect: the link is opened again on its own; only when that fails is the loss reported.
            for (int attempt = 0; attempt < 10 && (tunneling?.AutoReconnect ?? routing.AutoReconnect) && !disposed; attempt++)
            {
                try
                {
                    Connect();
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
            }
            SetState(state);
        }

        private void SetState(BusConnectionState state)
        {
            if (ConnectionState == state) return;
            ConnectionState = state;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnFrame(LDataFrame frame)
        {
            KnxMessageReceived?.Invoke(this, new KnxMessageEventArgs { RawMessage = frame.ToTp1() });
            byte[] tpdu = frame.Tpdu;
            // T_Data_Group to a group address (not the broadcast address 0), A_GroupValue_Read/Response/Write.
            if (frame.IsGroup && frame.Destination != 0 && tpdu.Length >= 2 && (tpdu[0] & 0xFC) == 0)
            {
                int service = ((tpdu[0] & 0x03) << 2) | (tpdu[1] >> 6);
                if (service <= 2)
                {
                    GroupValue value = null;
                    if (service != 0) value = tpdu.Length == 2 ? new GroupValue((byte)(tpdu[1] & 0x3F), 6) : new GroupValue(tpdu[2..]);
                    GroupMessageReceived?.Invoke(this, new GroupEventArgs
                    {
                        EventType = service == 0 ? GroupEventType.ValueRead : service == 1 ? GroupEventType.ValueResponse : GroupEventType.ValueWrite,
                        SourceAddress = new IndividualAddress(frame.Source),
                        DestinationAddress = new GroupAddress(frame.Destination),
                        Value = value,
                        IsSecure = false
                    });
                }
            }
            FrameReceived?.Invoke(frame);
        }

        /// <summary>Sends an L_Data frame (own address as source when 0); returns once the link took it (tunnelling: acked).</summary>
        internal void SendFrame(LDataFrame frame)
        {
            KnxIpLink current = link;
            if (current == null || ConnectionState != BusConnectionState.Connected) throw new InvalidOperationException("The KNX bus is not connected");
            if (frame.Source == 0) frame.Source = OwnAddress.FullAddress;
            current.Send(frame);
        }

        public void RequestGroupValue(GroupAddress address) => SendGroup(address, 0x00, null);

        public void WriteGroupValue(GroupAddress address, GroupValue value) => SendGroup(address, 0x80, value);

        public void RespondGroupValue(GroupAddress address, GroupValue value) => SendGroup(address, 0x40, value);

        private void SendGroup(GroupAddress address, byte service, GroupValue value)
        {
            byte[] tpdu;
            if (value == null) tpdu = new byte[] { 0, service };
            else if (value.IsShort) tpdu = new byte[] { 0, (byte)(service | value.Value[0]) };
            else
            {
                tpdu = new byte[2 + value.Value.Length];
                tpdu[1] = service;
                value.Value.CopyTo(tpdu, 2);
            }
            SendFrame(new LDataFrame { IsGroup = true, Destination = address.Address, Tpdu = tpdu });
        }

        /// <summary>Opens a transport-layer connection to the device (T_Connect).</summary>
        public KnxDevice OpenConnection(IndividualAddress address) => new KnxDevice(this, address);

        public Task<KnxNetwork> GetNetworkAsync() => Task.FromResult(new KnxNetwork(this));

        /// <summary>Closes the link (DISCONNECT). A connected bus goes to Closed.</summary>
        public void Dispose()
        {
            KnxIpLink current;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                current = link;
                link = null;
            }
            if (current == null) return;
            current.Dispose();
            SetState(BusConnectionState.Closed);
        }
    }
}
