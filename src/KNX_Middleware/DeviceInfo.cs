/*
 * Plain holder for a device's type, manufacturer ID and application version.
 */
using System.Net.Sockets;
using Knx.Falcon;
using Knx.Falcon.ApplicationData;
using Knx.Falcon.Sdk;

namespace KNX_Middleware
{
	public class DeviceInfo
	{
		public string deviceType = "";
		public uint manufacturerID;
		public uint applicationVersion;
		public DeviceInfo()
		{

		}
	}
}
