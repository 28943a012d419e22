// Replacement for the Falcon SDK: the parameters of the links a KnxBus can open.
using System;
using System.Net;
using Knx.Falcon.Discovery;

namespace Knx.Falcon.Configuration
{
    /// <summary>KNXnet/IP tunnelling to a server (UDP).</summary>
    public class IpTunnelingConnectorParameters
    {
        internal string HostAddress { get; }
        internal ushort IpPort { get; }
        /// <summary>When set, KnxBus opens a lost link again itself before it reports the loss.</summary>
        public bool AutoReconnect { get; set; }

        public IpTunnelingConnectorParameters(string ip, ushort port)
        {
            HostAddress = ip;
            IpPort = port;
        }

        public string ToConnectionString() => "Type=IpTunneling;HostAddress=" + HostAddress + ";IpPort=" + IpPort + ";AutoReconnect=" + AutoReconnect;
    }

    /// <summary>KNXnet/IP routing on a multicast group, port 3671.</summary>
    public class IpRoutingConnectorParameters
    {
        internal IPAddress MulticastAddress { get; }
        internal IndividualAddress IndividualAddress { get; }
        /// <summary>When set, KnxBus opens a lost link again itself before it reports the loss.</summary>
        public bool AutoReconnect { get; set; }

        public IpRoutingConnectorParameters(IPAddress multicastAddress, IndividualAddress individualAddress)
        {
            MulticastAddress = multicastAddress;
            IndividualAddress = individualAddress;
        }

        public string ToConnectionString() => "Type=IpRouting;MulticastAddress=" + MulticastAddress + ";IndividualAddress=" + IndividualAddress + ";AutoReconnect=" + AutoReconnect;
    }

    /// <summary>USB is not done by the replacement (no job uses it): a KnxBus made from these parameters throws NotSupportedException.</summary>
    public class UsbConnectorParameters
    {
        public string DevicePath { get; set; }
        public string Name { get; init; }

        public static UsbConnectorParameters FromAddress(string address) => new UsbConnectorParameters { Name = address };

        public static UsbConnectorParameters FromDiscovery(UsbDeviceDiscoveryResult device) => new UsbConnectorParameters { Name = device.Name, DevicePath = device.DevicePath };

        public string ToConnectionString() => "Type=Usb;DevicePath=" + DevicePath;
    }
}
