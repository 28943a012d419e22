/*
 * Holds the settings for opening a KNX bus connection through the Falcon library and turns them
 * into the connector parameter object for the chosen medium. The constructor sets the medium,
 * address, port and device, and forces the multicast address for routing. It loads the keychain
 * password only when secure mode is requested and both files exist. Callers then use the Create
 * method matching connectionType; the two Load methods read keys from keychainPath with the stored
 * password, so they are meaningful only when hasKeychain is true.
 */
using System;
using System.Net;
using System.Reflection;
using System.Security;
using System.IO;
using System.Threading;
using log4net;
using Knx.Falcon;
using Knx.Falcon.Configuration;
using Knx.Falcon.KnxnetIp;
using Knx.Falcon.DataSecurity;


namespace KNX_Middleware
{

	public class FalconConnectionParameters : IDisposable
	{
		public enum KNXConnectionType
		{
			USB = 0,
			KNXIPTunneling = 1,
			KNXIPRouting = 2
		}

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public KNXConnectionType connectionType;        // USB, KNX IP Tunneling or KNX IP Routing
		public bool hasKeychain;                        // true when a KNX Secure keychain and its password file were found
		public string keychainPath;                     // path to the KNX Secure keychain and toolkeys
		public SecureString keyChainPassword;           // protected storage of the password for the KNX Secure keychain

		public string ip;                               // KNX Routing always uses the multicast IP '224.0.23.12'
		public UInt16 port;                             // UDP port, 3671 by default
		public string device;
		public string physicalAddress;
		/// <summary>
		/// Not set by the constructor except connectedEvent, which it sets to null; killEvent and
		/// restartKnxd keep their default null here.
		/// </summary>
		public EventWaitHandle connectedEvent;
		public EventWaitHandle killEvent;
		public EventWaitHandle restartKnxd;

		public FalconConnectionParameters(KNXConnectionType type, string physicalAddress = "0.0.255", bool secureEnabled = false, string keychainPath = "", string keyChainPasswordPath = "", string ip = "127.0.0.1", UInt16 port = 3671, string device = "/dev/obrevioKNX")
		{
			connectionType = type;
			hasKeychain = false;
			// Secure mode needs both paths non-empty; if secureEnabled is false or either path is
			// null or empty, hasKeychain stays false and no key fields are set.
			if (secureEnabled == true && (keychainPath != null) && (keychainPath.Length > 0) && (keyChainPasswordPath != null) && (keyChainPasswordPath.Length > 0))
			{
				// Missing files are not an error: the object is still built, just without keys.
				if (File.Exists(keychainPath) && File.Exists(keyChainPasswordPath))
				{
					hasKeychain = true;
					this.keychainPath = keychainPath;
					// GetPassword returns null when the password file cannot be read, so
					// hasKeychain can be true while keyChainPassword is null.
					keyChainPassword = GetPassword(keyChainPasswordPath);
				}
			}
			this.ip = ip;
			// Routing ignores the ip argument and always uses the multicast group.
			if (type == KNXConnectionType.KNXIPRouting)
			{
				this.ip = "224.0.23.12";
			}
			this.port = port;
			this.device = device;
			this.physicalAddress = physicalAddress;
			this.connectedEvent = null;
		}

		~FalconConnectionParameters()
		{
			Dispose();
		}

		public void Dispose()
		{}

		public IpTunnelingConnectorParameters CreateKNXIPTunnelingConnectionParameters()
		{
			log.Info("Connecting with KNX IP Tunneling");
			log.Info("Selecting IP Address: " + ip);
			return new IpTunnelingConnectorParameters(ip, port);
		}

		public IpRoutingConnectorParameters CreateKNXIPRoutingConnectionParameters()
		{
			log.Info("Connecting with KNX IP Routing");
			log.Info("Selecting IP Address: 224.0.23.12");

			// The port field is not used here; the physicalAddress string is parsed as this
			// connector's individual address.
			return new IpRoutingConnectorParameters(IPAddress.Parse("224.0.23.12"), new IndividualAddress(physicalAddress));
		}

		public UsbConnectorParameters CreateUSBConnectionParameters()
		{
			log.Info("Connecting with USB connector");
			log.Info("Selecting serial/USB device: " + device);

			// The address string goes to FromAddress, then the device path is set on the result.
			UsbConnectorParameters usbParam = UsbConnectorParameters.FromAddress(physicalAddress);
			usbParam.DevicePath = device;
			return usbParam;
		}

		public GroupCommunicationSecurity LoadKNXKeychain()
		{
			log.Info("Loading KNX Secure keys... ");
			GroupCommunicationSecurity keychain = null;
			try
			{
				// On any exception the error is logged and null is returned, so callers must check
				// the result.
				keychain = GroupCommunicationSecurity.Load(keychainPath, keyChainPassword);
				log.Info("Loaded!");
			}
			catch (System.Exception e)
			{
				log.Error("Error loading KNX Secure keychain. " + e.HResult + " " + e.Message + "\nStack trace: \n" + e.StackTrace);
			}
			return keychain;
		}

		public Knx.Falcon.DataSecurity.DeviceCommunicationSecurity LoadKNXToolKey()
		{
			log.Info("Loading KNX Secure ToolKey... ");
			DeviceCommunicationSecurity falconToolKeys = null;
			try
			{
				falconToolKeys = DeviceCommunicationSecurity.LoadToolKeys(keychainPath, keyChainPassword);
				log.Info("Loaded!");
			}
			catch (System.Exception e)
			{
				log.Error("Error loading KNX Secure ToolKeys. " + e.HResult + " " + e.Message + "\nStack trace: \n" + e.StackTrace);
			}
			return falconToolKeys;
		}

		private static SecureString GetPassword(string path)
		{
			SecureString password = new SecureString();
			try
			{
				// Trim drops leading and trailing whitespace such as a final newline; on any read
				// error the partly filled SecureString is dropped and null is returned.
				string input = File.ReadAllText(path).Trim();
				foreach (char c in input)
				{
					password.AppendChar(c);
				}
			}
			catch (System.Exception e)
			{
				log.Error("Error reading KNX secure archive password file. " + e.HResult + " " + e.Message + "\nStack trace: \n" + e.StackTrace);
				password = null;
			}
			return password;
		}

	}

}
