// Replacement for the Falcon SDK: results of the discovery of IP and USB interfaces. The replacement
// discovers nothing (no job uses it): KnxBus.DiscoverIpDevicesAsync and KnxBus.GetAttachedUsbDevices are empty.
using System.Net;

namespace Knx.Falcon.Discovery
{
    public class IpDeviceDiscoveryResult
    {
        public string FriendlyName { get; init; }
        public IPAddress LocalIPAddress { get; init; }
    }

    public class UsbDeviceDiscoveryResult
    {
        public string Name { get; init; }
        public string DevicePath { get; init; }
    }
}
