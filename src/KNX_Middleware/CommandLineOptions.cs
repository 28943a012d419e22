/*
 * Declares the switches the middleware is started with, which the CommandLineParser library fills
 * into one options object. Each property's Option attribute gives its short and long flag, whether
 * it is required and its default. The knx-secure and connection groups bundle related switches for
 * the parser's group check, where at least one option of a group must be given. The static
 * Examples list feeds generated help text, and ToString renders the parsed values for logging with
 * the archive secret masked.
 */
using System;
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using Google.Protobuf;
using Google.Protobuf.Collections;

namespace KNX_Middleware
{
	public class CommandLineOptions
	{
		/// <summary>
		/// These are the values the help text lists for Connectiontype. The property is a plain
		/// string, so the parser accepts any text and comparisons should use these constants.
		/// </summary>
		public const string ConnectionTypeTPUART = "tpuarts";
		public const string ConnectionTypeIPTunneling = "ipt";
		public const string ConnectionTypeIPRouting = "ip";

		[Option('c', "connection-type",
			Required = true,
			HelpText = "KNX Connection type [tpuarts, ipt, ip]")]
		public string Connectiontype { get; set; }

		/// <summary>
		/// Kept as the raw dotted text, e.g. "1.1.1" as in the examples.
		/// </summary>
		[Option('l', "local-individual-address",
			Required = true,
			HelpText = "Local Individual Address: individual address you want to use as source of outgoing datagrams")]
		public string LocalIndividualAddress { get; set; }

		/// <summary>
		/// Shares the knx-secure group with the archive path and secret, so the parser checks the
		/// three as one set.
		/// </summary>
		[Option('e', "enable-knx-secure",
			Required = true,
			HelpText = "Enable flag for KNX secure communication",
			Group = "knx-secure",
			Default = false)]
		public bool EnableKNXSecure { get; set; }

		[Option('k', "key-archive",
			Required = false,
			HelpText = "KNX Secure key archive file path",
			Group = "knx-secure",
			Default = "")]
		public string KeyArchive { get; set; }

		[Option('s', "key-archive-secret",
			Required = false,
			HelpText = "KNX Secure key archive secret/password",
			Group = "knx-secure",
			Default = "")]
		public string KeyArchiveSecret { get; set; }

		[Option('d', "tpuart",
			Required = false,
			HelpText = "TPUART connection device",
			Group = "connection",
			Default = "/dev/obrevioKNX")]
		public string Tpuart { get; set; }

		[Option('a', "ip-address",
			Required = false,
			HelpText = "KNX IP router/interface or multicast IP address",
			Group = "connection",
			Default = "224.0.23.12")]
		public string IPAddress { get; set; }

		/// <summary>
		/// The (uint) cast makes the Default match the property type. 3671 is the standard
		/// KNXnet/IP port.
		/// </summary>
		[Option('p', "port",
			Required = false,
			HelpText = "KNX IP router/interface or multicast port",
			Group = "connection",
			Default = (uint)3671)]
		public uint Port { get; set; }

		/// <summary>
		/// The help text limits this to the tpuarts connection. This class does not check it
		/// against Connectiontype.
		/// </summary>
		[Option('r', "enable-routing",
			Required = false,
			HelpText = "Enable flag for knxd routing service for external users (available only with knxd/tpuart connection)",
			Default = false)]
		public bool EnableRouting { get; set; }

		[Option('t', "enable-tunneling",
			Required = false,
			HelpText = "Enable flag for knxd tunneling service for external users (available only with knxd/tpuart connection)",
			Default = false)]
		public bool EnableTunneling { get; set; }

		/// <summary>
		/// Caps the number of external tunneling users at 3 by default. The cast again matches the
		/// uint property.
		/// </summary>
		[Option('n', "external-tunneling-clients",
			Required = false,
			HelpText = "knxd tunneling service max external users count (available only with knxd/tpuart connection)",
			Default = (uint)3)]
		public uint ExternalTunnelingClients { get; set; }

		[Option('D', "discovery-name",
			Required = true,
			HelpText = "knxd service discovery name",
			Default = "iKON")]
		public string DiscoveryName { get; set; }

		/// <summary>
		/// Usage makes the parser print these in help output, turning each instance back into a
		/// command line under the KNX_Middleware alias.
		/// </summary>
		[Usage(ApplicationAlias = "KNX_Middleware")]
		public static IEnumerable<Example> Examples
		{
			get
			{
				// A new list is built on every read of Examples.
				return new List<Example>
				{
					new Example("Use TPUART connection for KNX BUS without KNX Secure", new CommandLineOptions
					{
						Connectiontype=ConnectionTypeTPUART,
						LocalIndividualAddress="1.1.1",
						EnableKNXSecure=false,
						Tpuart="/dev/obrevioKNX",
						DiscoveryName = "Test"
					}),
					new Example("Use TPUART connection for KNX BUS with KNX Secure", new CommandLineOptions
					{
						Connectiontype=ConnectionTypeTPUART,
						LocalIndividualAddress="1.1.1",
						EnableKNXSecure=true,
						KeyArchive="/etc/dpadd/archive.zip",
						KeyArchiveSecret="secret",
						Tpuart="/dev/obrevioKNX",
						DiscoveryName = "Test"
					}),
					new Example("Connect to an external KNX IPRouter with Tunneling", new CommandLineOptions
					{
						Connectiontype=ConnectionTypeIPTunneling,
						LocalIndividualAddress="1.1.1",
						EnableKNXSecure=false,
						IPAddress="192.168.10.15",
						Port=3671,
						DiscoveryName = "Test"
					}),
					new Example("Connect to an external KNX IPRouter with Routing", new CommandLineOptions
					{
						Connectiontype=ConnectionTypeIPRouting,
						LocalIndividualAddress="1.1.1",
						EnableKNXSecure=false,
						DiscoveryName = "Test"
					})
				};
			}
		}
		/// <summary>
		/// Builds one "label: value" line per setting, each ending in \n. The secret is replaced by
		/// a fixed placeholder so it does not reach logs, and IPAddress and Port are joined as
		/// address:port.
		/// </summary>
		public override string ToString()
		{
			return 
				"" +
				"Connection Type: " + Connectiontype + "\n" +
				"Local Individual Address: " + LocalIndividualAddress + "\n" +
				"Enable KNX Secure: " + EnableKNXSecure.ToString() + "\n" +
				"KNX Secure Key Archive: " + KeyArchive + "\n" +
				"KNX Secure Key Archive secret: " + "<NOT PRINTED>" + "\n" +
				"TPUART: " + Tpuart + "\n" +
				"Network connection: " + IPAddress + ":" + Port.ToString()+ "\n" +
				"Enable KNX IP routing for externals: " + EnableRouting.ToString()+ "\n" +
				"Enable KNX IP tunneling for externals: " + EnableTunneling.ToString()+ "\n" +
				"Max external clients for KNX IP Tunneling: " + ExternalTunnelingClients.ToString()+ "\n";
		}
	}
}
