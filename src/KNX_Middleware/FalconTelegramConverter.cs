/*
 * Decodes one KNX telegram received through the Falcon library into read-only properties, then
 * into a BusMonitorTelegram protobuf message. One constructor parses the raw link-layer frame byte
 * by byte: control field, source and destination addresses, network control field, then the
 * transport and application control fields. Those last fields decide the TPCI, the APCI and
 * whether payload bytes follow. The other constructor takes an already decoded group event and
 * only copies its fields. Both fill the same properties that ConvertToBusMonitorTelegram reads;
 * with a null argument every property keeps its default.
 */
using System;
using System.Reflection;
using log4net;
using Knx.Falcon;

namespace KNX_Middleware
{
	public class FalconTelegramConverter : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Knx.Falcon.KnxMessageEventArgs originalTelegram;
		private Knx.Falcon.GroupEventArgs originalGroupValue;
		/// <summary>
		/// Copy of the raw frame; the byte positions in it are given by the offset constants below.
		/// </summary>
		private byte[] rawPayload;
		private static string ApciNotPresent = "ApciNotPresent";

		/// <summary>
		/// Offsets: 0 control field, 1-2 source, 3-4 destination, 5 network control field (DAF, hop
		/// count, length), 6 transport control field, 7 application control field, 8 first payload
		/// byte.
		/// </summary>
		private const UInt16 DPAD_EIB_RAW_CONTROLFIELD_POS_DEFAULT = 0;
		private const UInt16 DPAD_EIB_RAW_SOURCEADDRESSHIGH_POS_DEFAULT = 1;
		private const UInt16 DPAD_EIB_RAW_SOURCEADDRESSLOW_POS_DEFAULT = 2;
		private const UInt16 DPAD_EIB_RAW_DESTINATIONADDRESSHIGH_POS_DEFAULT = 3;
		private const UInt16 DPAD_EIB_RAW_DESTINATIONADDRESSLOW_POS_DEFAULT = 4;
		private const UInt16 DPAD_EIB_RAW_NETWORKCONTROLFIELD_POS_DEFAULT = 5;
		private const UInt16 DPAD_EIB_RAW_TRANSPORTCONTROLFIELD_POS_DEFAULT = 6;
		private const UInt16 DPAD_EIB_RAW_APPLICATIONCONTROLFIELD_POS_DEFAULT = 7;
		private const UInt16 DPAD_EIB_RAW_DATA_POS_DEFAULT = 8;	// APPLICATIONCONTROLFIELD + 1

		// Individual Address
		private const UInt16 DPAD_EIB_FRAMECONTROLFIELD_LPOLLFRAME = 0xF0;
		// Transport Layer Types
		private const UInt16 DPAD_EIB_TRANSPORTCONTROLFIELD_SERVICE_TCONNECT = 0x80;
		/// <summary>
		/// Compared against the whole transport control byte, not a masked part of it.
		/// </summary>
		private const UInt16 DPAD_EIB_TRANSPORTCONTROLFIELD_SERVICE_TDISCONNECT = 0x81;
		// Application Layer Types
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PHYSICALADDRESSWRITE = 0x0C0;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PHYSICALADDRESSREAD = 0x100;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PHYSICALADDRESSRESPONSE = 0x140;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_DEVICEDESCRIPTORREAD = 0x300;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_DEVICEDESCRIPTORRESPONSE = 0x340;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_RESTART = 0x380;
		/// <summary>
		/// These three are the values left after the shift right by 6 in the group branch, not full
		/// APCI codes.
		/// </summary>
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_GROUPVALUEREAD = 0x00;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_GROUPVALUERESPONSE = 0x01;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_GROUPVALUEWRITE = 0x02;
		/// <summary>
		/// Individual-address services and the secure service are compared against the full 10-bit
		/// APCI. Group services are compared against only bits 6..9.
		/// </summary>
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PROPERTYVALUEREAD = 0x3D5;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PROPERTYVALUERESPONSE = 0x3D6;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PROPERTYVALUEWRITE = 0x3D7;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_FUNCTIONPROPERTYCOMMAND = 0x2C7;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_FUNCTIONPROPERTYSTATEREAD = 0x2C8;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_FUNCTIONPROPERTYSTATERESPONSE = 0x2C9;
		private const UInt16 DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_SECURE = 0x3F1;

		//Things we are interested in
		public UInt16 RawSourceAddress { get; }
		public Knx.Falcon.IndividualAddress SourceAddress { get; }
		public string SourceAddressString { get; }
		public UInt16 RawDestinationAddress { get; }
		public bool DestinationAddressIsGroup { get; }
		public Knx.Falcon.IndividualAddress DestinationIndividualAddress { get; }
		public Knx.Falcon.GroupAddress DestinationGroupAddress { get; }
		public string DestinationAddressString { get; }
		public string Apci { get; }
		/// <summary>
		/// RawApci is the enum and Apci is its name as text; wherever one is set, the other is set
		/// from it.
		/// </summary>
		public AcpiTypes RawApci { get; }
		public TcpiTypes Tpci { get; }
		public Knx.Falcon.GroupValue Value { get; }
		public string HexValue { get; }
		public int SizeInBit { get; }
		public bool IsSecure { get; }
		public bool IsRepeated { get; }

		public FalconTelegramConverter(Knx.Falcon.KnxMessageEventArgs t)
		{
			int repeatFlag = 0;
			int priorityFlags = 0;
			UInt16 sourceAddress = 0;
			UInt16 destinationAddress = 0;
			bool destinationAddressFlag = false;
			int routingCount = 0;
			int dataLength = 0;

			UInt16 frameType;
			bool isPacketWithData = false;
			UInt16 tmpApplicationControlField = 0;
			originalTelegram = t;
			if (originalTelegram != null)
			{
				rawPayload = t.RawMessage.ToArray();
				// Fewer than 8 bytes cannot hold the application control field at index 7; only
				// RawApci and Apci are set and every other property keeps its default.
				if (rawPayload.Length < DPAD_EIB_RAW_DATA_POS_DEFAULT)
				{
					log.Warn("Incoming frame too short (" + rawPayload.Length + " bytes), skip");
					this.RawApci = AcpiTypes.ApciInvalid;
					this.Apci = RawApci.ToString();
					return;
				}
				//Deduct the frame type
				frameType = rawPayload[DPAD_EIB_RAW_CONTROLFIELD_POS_DEFAULT];

				// Only a warning is logged; parsing continues as for any other frame.
				if (frameType == DPAD_EIB_FRAMECONTROLFIELD_LPOLLFRAME) //0xF0
				{
					log.Warn("Incoming frame of type L_Poll_Data, skip");
				}

				// Get the repeat flag
				//     payload[0] & 0x20 == 0 means repeated frame
				repeatFlag = (rawPayload[DPAD_EIB_RAW_CONTROLFIELD_POS_DEFAULT] & 0x20);
				// Bit 5 of the control field; IsRepeated is later set when it is 0, e.g. control
				// byte 0x9C gives 0 (repeated) and 0xBC gives 1.
				repeatFlag >>= 5;

				// Get the priority flag
				priorityFlags = (rawPayload[DPAD_EIB_RAW_CONTROLFIELD_POS_DEFAULT] & (4 | 8)); // 12
				// Bits 2-3 give 0..3, e.g. 0xBC & 0x0C = 0x0C, shifted to 3; the value is only
				// logged.
				priorityFlags >>= 2;

				// source address from byte 1 & 2
				sourceAddress = (rawPayload[DPAD_EIB_RAW_SOURCEADDRESSHIGH_POS_DEFAULT]);
				sourceAddress <<= 8;
				// Big-endian: bytes 0x11 0x05 give 0x1105 (4357), shown by IndividualAddress as
				// 1.1.5.
				sourceAddress += rawPayload[DPAD_EIB_RAW_SOURCEADDRESSLOW_POS_DEFAULT];

				// destination addresss from byte 3 & 4
				destinationAddress = rawPayload[DPAD_EIB_RAW_DESTINATIONADDRESSHIGH_POS_DEFAULT];
				destinationAddress <<= 8;
				destinationAddress += rawPayload[DPAD_EIB_RAW_DESTINATIONADDRESSLOW_POS_DEFAULT];

				// get DAF (Destination Address Flag) flag from byte 5 bit 7
				//    0: for individual address (UNICAST)
				//    1: for group address (MULTICAST)
				byte networkControlField = rawPayload[DPAD_EIB_RAW_NETWORKCONTROLFIELD_POS_DEFAULT];
				// Example: network control byte 0xE1 gives DAF 1 (group), hop count 6 and length
				// 1.
				destinationAddressFlag = ((networkControlField & (0x80)) >> 7) == 1;

				// get hops (routing_count) from byte 5 bit 6 and bit 5 and bit 4 ( 0x70 up to 0x10 )
				routingCount = (networkControlField & (0x70));
				routingCount >>= 4;

				// get remaining length (data_length) from byte 5 bits 0b0000
				//    for a single byte telegramm with data bits 0b0001
				dataLength = (networkControlField & 0x0f);

				log.Info("repeat_flag " + repeatFlag + ", priority " + priorityFlags + ", destination_address_flag " +
					destinationAddressFlag + ", routing_count " + routingCount + ", data_length " + dataLength + " sourceaddress " +
					sourceAddress + ", destinationaddress " + destinationAddress);
				log.Info("daf (destination address flag) " + destinationAddressFlag);

				// get APDU type
				tmpApplicationControlField = (UInt16)((rawPayload[DPAD_EIB_RAW_TRANSPORTCONTROLFIELD_POS_DEFAULT] << 8) + rawPayload[DPAD_EIB_RAW_APPLICATIONCONTROLFIELD_POS_DEFAULT]);
				tmpApplicationControlField &= 0x3FF; //3ff
				log.Info("application_control_field (datagram type) " + tmpApplicationControlField);

				//Get only the transport control field, that is, the byte after the control field and source address byte (byte 6)
				// The whole byte is kept: in a control frame the two low bits tell connect from
				// disconnect.
				UInt16 transportControlField = rawPayload[DPAD_EIB_RAW_TRANSPORTCONTROLFIELD_POS_DEFAULT];

				this.RawSourceAddress = sourceAddress;
				this.SourceAddress = new Knx.Falcon.IndividualAddress(sourceAddress);
				this.SourceAddressString = SourceAddress.ToString();
				this.RawDestinationAddress = destinationAddress;
				this.DestinationAddressIsGroup = destinationAddressFlag;

				// These control frames carry no APDU: only the individual destination, the TPCI
				// and an invalid APCI are set, and the value decoding below still runs.
				if ((transportControlField == DPAD_EIB_TRANSPORTCONTROLFIELD_SERVICE_TCONNECT) ||
					(transportControlField == DPAD_EIB_TRANSPORTCONTROLFIELD_SERVICE_TDISCONNECT))
				{
					log.Info("Incoming frame is a T_Connect or a T_Disconnect frame [ transport control field '" + transportControlField + "'], skip");
					this.DestinationIndividualAddress = new Knx.Falcon.IndividualAddress(destinationAddress);

					if (transportControlField == DPAD_EIB_TRANSPORTCONTROLFIELD_SERVICE_TCONNECT)
					{
						this.Tpci = TcpiTypes.TpciOpen;
					}
					else
					{
						this.Tpci = TcpiTypes.TpciClose;
					}
					this.RawApci = AcpiTypes.ApciInvalid;
				}
				else
				{

					// Group destinations are always unnumbered data; the APCI is cut to bits 6..9,
					// e.g. 0x081 & 0x3C0 = 0x080, shifted right by 6 = 2, so GroupValueWrite.
					if (destinationAddressFlag)
					{
						this.Tpci = TcpiTypes.TpciUdt;
						this.DestinationGroupAddress = new Knx.Falcon.GroupAddress(destinationAddress);

						UInt16 multicastValue = (UInt16)(tmpApplicationControlField & (0x3c0));
						multicastValue >>= 6;
						// The secure service is told by its whole 10-bit APCI.
						if (tmpApplicationControlField == DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_SECURE)
						{
							// Without this, 0x3F1 masked and shifted gives 15, which matches no
							// group case.
							multicastValue = tmpApplicationControlField;
						}

						switch (multicastValue)
						{
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_GROUPVALUEREAD:
								this.RawApci = AcpiTypes.ApciValueRead;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_GROUPVALUERESPONSE:
								this.RawApci = AcpiTypes.ApciValueResponse;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_GROUPVALUEWRITE:
								this.RawApci = AcpiTypes.ApciValueWrite;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_SECURE:
								this.RawApci = AcpiTypes.ApciSec;
								isPacketWithData = true;
								break;
							default:
								// Any other shifted value, e.g. 3 to 14, ends as ApciInvalid.
								log.Error("Incoming frame multicast type " + multicastValue + " unsupported, skip");
								this.RawApci = AcpiTypes.ApciInvalid;
								break;
						}
					}
					else
					{
						// Exact match on the full 10-bit APCI: a value differing in any bit, such
						// as 0x0C1 instead of 0x0C0, goes to default. Tpci is not set on this path
						// and keeps its default enum value.
						switch (tmpApplicationControlField)
						{
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PROPERTYVALUEREAD:
								this.RawApci = AcpiTypes.ApciPropertyRead;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PROPERTYVALUERESPONSE:
								this.RawApci = AcpiTypes.ApciPropertyResponse;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PROPERTYVALUEWRITE:
								this.RawApci = AcpiTypes.ApciPropertyWrite;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_FUNCTIONPROPERTYCOMMAND:
								this.RawApci = AcpiTypes.ApciFunctionPropertyCommand;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_FUNCTIONPROPERTYSTATEREAD:
								this.RawApci = AcpiTypes.ApciFunctionPropertyStateRead;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_FUNCTIONPROPERTYSTATERESPONSE:
								this.RawApci = AcpiTypes.ApciFunctionPropertyStateResponse;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PHYSICALADDRESSREAD:
								this.RawApci = AcpiTypes.ApciPhysAddrRead;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PHYSICALADDRESSRESPONSE:
								this.RawApci = AcpiTypes.ApciPhysAddrResponse;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_PHYSICALADDRESSWRITE:
								this.RawApci = AcpiTypes.ApciPhysAddrWrite;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_DEVICEDESCRIPTORREAD:
								this.RawApci = AcpiTypes.ApciMaskVersionRead;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_DEVICEDESCRIPTORRESPONSE:
								this.RawApci = AcpiTypes.ApciMaskVersionResponse;
								isPacketWithData = true;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_RESTART:
								this.RawApci = AcpiTypes.ApciRestart;
								break;
							case DPAD_EIB_APPLICATIONCONTROLFIELD_SERVICE_SECURE:
								this.RawApci = AcpiTypes.ApciSec;
								isPacketWithData = true;
								break;
							default:
								log.Warn("Incoming frame type " + tmpApplicationControlField + " unsupported, skip");
								this.RawApci = AcpiTypes.ApciInvalid;
								break;
						}
					// Set after the switch, so every non-control individual frame gets a
					// destination, even an unsupported one.
					this.DestinationIndividualAddress = new Knx.Falcon.IndividualAddress(destinationAddress);
					}
				}

				this.Apci = RawApci.ToString();
				// Group frames take their text from DestinationGroupAddress, all others from
				// DestinationIndividualAddress.
				this.DestinationAddressString = destinationAddressFlag ? DestinationGroupAddress.ToString() : DestinationIndividualAddress.ToString();

				this.IsRepeated = (repeatFlag == 0);
				this.IsSecure = false;
				this.SizeInBit = 0;

				// With a length of 0 or 1, the 6-bit value in byte 7 is taken whatever the
				// service. The length counts byte 7, so with a larger length, dataLength - 1 bytes
				// from index 8 are copied only for services that carry data, and only if the frame
				// holds them. Otherwise Value and HexValue stay null and SizeInBit stays 0.
				if (dataLength > 1)
				{
					// Payload begins at index 8
					if (isPacketWithData && rawPayload.Length - DPAD_EIB_RAW_DATA_POS_DEFAULT < dataLength - 1)
					{
						// Example: length 3 needs the 2 bytes at indexes 8 and 9, so the frame
						// must be at least 10 bytes long; a shorter one leaves Value null.
						log.Warn("Incoming frame data length " + dataLength + " exceeds frame size " + rawPayload.Length + ", skip payload");
					}
					else if (isPacketWithData)
					{
						// The copy starts after byte 7, whose low 6 bits belong to the APCI field
						// in this case.
						byte[] dataArray = new byte[dataLength - 1];
						Array.Copy(rawPayload, DPAD_EIB_RAW_DATA_POS_DEFAULT, dataArray, 0, dataLength - 1);
						this.Value = new Knx.Falcon.GroupValue(dataArray);

						// Uppercase hex with no separators, e.g. bytes 0x0C 0x1A give "0C1A".
						this.HexValue = BitConverter.ToString(Value.Value).Replace("-", string.Empty);
						this.SizeInBit = Value.SizeInBit;
					}
				}
				else
				{
					// Short frames keep their value in the low 6 bits of byte 7: with bytes 0x00
					// 0x81, 0x81 & 0x3F = 1, stored as a 6-bit value.
					this.Value = new Knx.Falcon.GroupValue((byte)(rawPayload[DPAD_EIB_RAW_APPLICATIONCONTROLFIELD_POS_DEFAULT] & 0x3f), 6);
					this.HexValue = BitConverter.ToString(Value.Value).Replace("-", string.Empty);
					this.SizeInBit = Value.SizeInBit;
				}
			}
		} // Old KnxMessageEventArgs

		/// <summary>
		/// The event is already decoded, so no bytes are parsed; IsRepeated is always false here
		/// and IsSecure comes from the event.
		/// </summary>
		public FalconTelegramConverter(Knx.Falcon.GroupEventArgs t) // New GroupEventArgs constructor
		{
			this.originalGroupValue = t;
			if (originalGroupValue != null)
			{
				this.RawSourceAddress = t.SourceAddress.FullAddress;
				this.SourceAddress = t.SourceAddress;
				this.SourceAddressString = this.SourceAddress.ToString();
				this.RawDestinationAddress = t.DestinationAddress.Address;
				this.DestinationAddressIsGroup = true; // we have here only group messages
				this.DestinationGroupAddress = t.DestinationAddress;
				this.DestinationAddressString = this.DestinationGroupAddress.ToString();
				this.IsRepeated = false;
				this.IsSecure = t.IsSecure;
				this.Tpci = TcpiTypes.TpciUdt;

				if (t.EventType == GroupEventType.ValueRead)
				{
					this.Apci = AcpiTypes.ApciValueRead.ToString();
					this.RawApci = AcpiTypes.ApciValueRead;
				}
				else if (t.EventType == GroupEventType.ValueResponse)
				{
					this.Apci = AcpiTypes.ApciValueResponse.ToString();
					this.RawApci = AcpiTypes.ApciValueResponse;
				}
				else // Not a read nor a response => must be a write
				{
					this.Apci = AcpiTypes.ApciValueWrite.ToString();
					this.RawApci = AcpiTypes.ApciValueWrite;
				}

				this.Value = t.Value;
				// When the event carries no value, SizeInBit is 0 and HexValue is null.
				if (Value != null)
				{
					this.SizeInBit = t.Value.SizeInBit;
					this.HexValue = BitConverter.ToString(Value.Value).Replace("-", string.Empty);
				}
				else
				{
					SizeInBit = 0;
					HexValue = null;
				}
			}
		}

		~FalconTelegramConverter()
		{
			Dispose();
		}

		public void Dispose()
		{ }
		/// <summary>
		/// Copies the properties into the protobuf message; any exception while building it is
		/// logged and null is returned instead.
		/// </summary>
		public BusMonitorTelegram ConvertToBusMonitorTelegram()
		{
			try
			{
				BusMonitorTelegram protoBufTelegram = new BusMonitorTelegram();

				protoBufTelegram.Tcpi = this.Tpci;
				// Apci is compared as text: only the name ApciNotPresent maps to ApciInvalid, and
				// any other value passes RawApci through. If Apci is null, as after a null
				// constructor argument, this call throws and the catch returns null.
				if (Apci.CompareTo(ApciNotPresent) != 0)
				{
					protoBufTelegram.Acpi = this.RawApci;
				}
				else
				{
					protoBufTelegram.Acpi = AcpiTypes.ApciInvalid;
				}
				protoBufTelegram.Repeated = this.IsRepeated;
				protoBufTelegram.Secure = this.IsSecure;
				protoBufTelegram.SourceAddress = this.RawSourceAddress;
				protoBufTelegram.DestinationAddress = this.RawDestinationAddress;
				protoBufTelegram.DestinationIsGroup = this.DestinationAddressIsGroup;
				protoBufTelegram.SizeInBit = (UInt32)this.SizeInBit;
				// RawPayload is always set: a missing value or a missing byte array both become an
				// empty ByteString.
				if (this.Value != null)
				{
					if (this.Value.Value != null)
					{
						// CopyFrom copies the bytes, so the message does not share the array held
						// by Value.
						protoBufTelegram.RawPayload = Google.Protobuf.ByteString.CopyFrom(this.Value.Value);
					}
					else
					{
						protoBufTelegram.RawPayload = Google.Protobuf.ByteString.Empty;
					}
				}
				else
				{
					protoBufTelegram.RawPayload = Google.Protobuf.ByteString.Empty;
				}
				return protoBufTelegram;
			}
			catch (System.Exception e)
			{
				log.Error("Error converting KNX telegram to protobuffer class instance: "+
					e.HResult + " " + e.Message);
				log.Error(e.StackTrace);
				return null;
			}
		}

	} // end of class
}
