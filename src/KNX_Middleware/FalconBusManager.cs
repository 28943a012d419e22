/*
 * Wraps one Falcon KnxBus connection and turns each middleware request (group
 * reads/writes/responses, property and memory access, individual-address handling, restart and
 * secure sequence-number sync) into either a Falcon call or a run of an external knxd command-line
 * tool. The constructor builds the bus object from a FalconConnectionParameters instance but does
 * not open it; ConnectToKNX opens it and rebuilds it if an earlier disconnect released it. Every
 * Send method first checks KNXConnectionIsOpen. The security and toolKeys fields then choose the
 * route: while either is loaded, device-level operations go through CallKNXDTool. Group operations
 * go through the tool only for addresses that have no group key. CallKNXDTool builds the argument
 * line, runs the process, and parses hex text from its standard output back into bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Knx.Falcon;
using Knx.Falcon.Discovery;
using Knx.Falcon.Configuration;
using Knx.Falcon.DataSecurity;
using Knx.Falcon.ManufacturerSdk;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Knx.Falcon.ApplicationData;
using Knx.Falcon.ApplicationData.DatapointTypes;
using log4net;
using Google.Protobuf;
using System.Threading;

namespace KNX_Middleware
{
    /// <summary>
    /// Owns at most one KnxBus at a time in the bus field; disposing, disconnecting or a failed
    /// creation leave it null, and every public operation tests for that.
    /// </summary>
    public class FalconBusManager : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tool names passed to CallKNXDTool; its switch matches on these exact strings to choose
        /// the executable and the argument layout.
        /// </summary>
        private const string KNXToolGroupRead = "groupread";
        private const string KNXToolGroupWrite = "groupwrite";
        private const string KNXToolGroupWriteShort = "groupswrite";
        private const string KNXToolGroupResponse = "groupresponse";
        private const string KNXToolGroupResponseShort = "groupsresponse";
        private const string KNXToolDeviceDescriptionRead = "maskver";
        private const string KNXToolPropertyRead = "mpropread";
        private const string KNXToolPropertyWrite = "mpropwrite";
        private const string KNXToolMemoryRead = "mread";
        private const string KNXToolMemoryWrite = "mwrite";
        private const string KNXToolIndividualAddressWrite = "writeaddress";
        private const string KNXToolDeviceRestart = "mrestart";

        /// <summary>
        /// Passed as the first argument to every external tool call, so all tool traffic goes
        /// through this one knxd endpoint rather than through the Falcon bus.
        /// </summary>
        public const string KNXDLocation = "local:/tmp/eib";
        /// <summary>
        /// Null after Dispose, DisconnectFromKNX, an unknown connection type or an exception during
        /// creation; ConnectToKNX recreates it on demand.
        /// </summary>
        public KnxBus bus;
        /// <summary>
        /// Non-null security or toolKeys makes KNXSecureIsEnabled true, which reroutes most device
        /// operations to the external tools; nothing in this class sets them back to null.
        /// </summary>
        GroupCommunicationSecurity security = null;
        DeviceCommunicationSecurity toolKeys = null;
        private FalconConnectionParameters ConnectionParameters;
        /// <summary>
        /// Written each time the bus is created and only logged otherwise.
        /// </summary>
        private string connectionString;

        /// <summary>
        /// Only builds the bus object; no connection is opened until ConnectToKNX is called.
        /// </summary>
        public FalconBusManager(FalconConnectionParameters connectionParameters)
        {
            ConnectionParameters = connectionParameters;

            CreateBusConnection();
        }

        /// <summary>
        /// Lets a collected instance release its bus even when the owner never called Dispose.
        /// </summary>
        ~FalconBusManager()
        {
            Dispose();
        }

        /// <summary>
        /// Repeated calls are harmless because the bus is nulled after the first disposal.
        /// </summary>
        public void Dispose()
        {
            if (bus != null)
            {
                bus.Dispose();
                bus = null;
            }
        }

        /// <summary>
        /// Loads keys first so they can be attached to the new bus, then builds connector
        /// parameters for the configured medium, creates the KnxBus, and attaches whichever key
        /// sets were loaded. Failures are logged only, so callers detect them by bus staying null.
        /// </summary>
        private void CreateBusConnection()
        {
            // Keys are loaded before the bus exists; if loading throws, the exception escapes this
            // method because the try block starts after it.
            if (ConnectionParameters.hasKeychain)
            {
                security = ConnectionParameters.LoadKNXKeychain();
                toolKeys = ConnectionParameters.LoadKNXToolKey();
            }

            try
            {
                switch (ConnectionParameters.connectionType)
                {
                    case FalconConnectionParameters.KNXConnectionType.USB:
                        UsbConnectorParameters usbParameter = ConnectionParameters.CreateUSBConnectionParameters();

                        log.Info("Connection string: " + usbParameter.ToConnectionString());
                        connectionString = usbParameter.ToConnectionString();
                        bus = new KnxBus(usbParameter);
                        break;
                    case FalconConnectionParameters.KNXConnectionType.KNXIPTunneling:

                        IpTunnelingConnectorParameters parameter = ConnectionParameters.CreateKNXIPTunnelingConnectionParameters();
                        // Lets Falcon re-establish a dropped tunnel by itself, so a short IP
                        // outage does not need a call to ConnectToKNX.
                        parameter.AutoReconnect = true;

                        log.Info("Connection string: " + parameter.ToConnectionString());
                        connectionString = parameter.ToConnectionString();
                        bus = new KnxBus(parameter);
                        break;
                    case FalconConnectionParameters.KNXConnectionType.KNXIPRouting:
                        IpRoutingConnectorParameters parameterKRouting = ConnectionParameters.CreateKNXIPRoutingConnectionParameters();
                        parameterKRouting.AutoReconnect = true;

                        log.Info("Connection string: " + parameterKRouting.ToConnectionString());
                        connectionString = parameterKRouting.ToConnectionString();
                        bus = new KnxBus(parameterKRouting);
                        break;
                    // An unknown type leaves bus null; ConnectToKNX then returns false without
                    // throwing.
                    default:
                        log.Fatal("KNX Connection type <" + ConnectionParameters.connectionType.ToString() + "> unknown");
                        break;
                }

                // Group keys and device tool keys are attached independently, so a keychain that
                // yields only one of them still enables that part.
                if (bus != null)
                {
                    if (security != null) {
                        log.Info("Enabling KNX Secure (Group communication security");
                        bus.GroupCommunicationSecurity = security;
                    }
                    if (toolKeys != null) {
                        log.Info("Enabling KNX Secure (Device communication security");
                        bus.DeviceCommunicationSecurity = toolKeys;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed; bus may still be null, or may hold an object created
                // before the failure.
                log.Fatal("Error creating connection object to KNX bus: " + ex.HResult + " " + ex.Message);
            }
        }

        /// <summary>
        /// Collects every KNXnet/IP device announced on the network into a list, logs each with its
        /// position, and returns the list; it needs no bus and works before any connection exists.
        /// </summary>
        public async Task<List<IpDeviceDiscoveryResult>> DiscoveryNetworkAdaptersAsync()
        {

            List<IpDeviceDiscoveryResult> discoveryResults = new List<IpDeviceDiscoveryResult>();

            await foreach (var result in KnxBus.DiscoverIpDevicesAsync())
            {
                discoveryResults.Add(result);
            }
            
            log.Info("End Network Adapters Discovery");
            log.Info("Discover Results:");
            foreach (IpDeviceDiscoveryResult discoveryResult in discoveryResults)
            {
                // IndexOf searches from the start, so two equal results would both log the first
                // position.
                log.Info(discoveryResults.IndexOf(discoveryResult) + ": " + discoveryResult.FriendlyName + " (" + discoveryResult.LocalIPAddress + ")");
            }

            return discoveryResults;
        }

        /// <summary>
        /// Fills a fixed array from the attached USB interfaces and returns the whole array;
        /// callers must stop at the first null entry because unused slots stay null.
        /// </summary>
        public UsbConnectorParameters[] DiscoveryUSBConnectors()
        {
            // Capacity is fixed at 50 entries regardless of how many devices are attached.
            UsbConnectorParameters[] usbConnectors = new UsbConnectorParameters[50];
            
            int idx = 0;
            foreach (var attachedUsbDevice in KnxBus.GetAttachedUsbDevices())
            {
                usbConnectors[idx] = UsbConnectorParameters.FromDiscovery(attachedUsbDevice);
                idx++;
            }

            log.Info("Discover Results:");
            // Only the filled slots are logged, using idx as the count found.
            for(int i=0; i<idx; i++) {
                UsbConnectorParameters discoveryResult = usbConnectors[i];
                log.Info(i + ": " + discoveryResult.Name + " (" + discoveryResult.DevicePath + ")");
            }

            return usbConnectors;
        }

        /// <summary>
        /// Reloads both key sets from the connection parameters and attaches them to the current
        /// bus; calling it when hasKeychain is false keeps any keys loaded earlier.
        /// </summary>
        public void EnableKNXSecure() {
            if (ConnectionParameters != null) {
                if (ConnectionParameters.hasKeychain) {
                    security = ConnectionParameters.LoadKNXKeychain();
                    toolKeys = ConnectionParameters.LoadKNXToolKey();
                }
            }
            if (bus != null) {
                if (security != null) {
                    bus.GroupCommunicationSecurity = security;
                }
                if (toolKeys != null) {
                    bus.DeviceCommunicationSecurity = toolKeys;
                }
            }
        }
        /// <summary>
        /// True as soon as either key set is loaded; this single test decides the
        /// Falcon-versus-tool route in the Send methods.
        /// </summary>
        public Boolean KNXSecureIsEnabled() {
            return (security != null) || (toolKeys != null);
        }

        /// <summary>
        /// Returns true once Connect returns without throwing; it does not wait for ConnectionState
        /// to read Connected, so callers can poll KNXConnectionIsOpen.
        /// </summary>
        public bool ConnectToKNX(bool busMonitorMode = false)
        {
            Boolean ret = false;

            try
            {
                // Recreates the bus after DisconnectFromKNX or Dispose; the new object carries
                // none of the event handlers added to the old one.
                if (bus == null)
                {
                    CreateBusConnection();
                }

                if (bus != null)
                {
                    // Bus monitor mode opens the connector for passive listening instead of the
                    // normal connector mode.
                    if(busMonitorMode) {
                        bus.Connect(ConnectorMode.BusMonitor);
                    } else {
                        bus.Connect();
                    }
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Error connecting with KNX bus: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Disposing is the only teardown; the next ConnectToKNX builds a fresh bus, so event
        /// handlers must be added again after reconnecting.
        /// </summary>
        public bool DisconnectFromKNX()
        {
            //We do not need anymore to explicitly disconnect with the falcon framework

            if (bus != null)
            {
                bus.Dispose();
                bus = null;
            }

            return true;
        }

        /// <summary>
        /// Only the Connected state counts as open; every Send method depends on this check.
        /// </summary>
        public bool KNXConnectionIsOpen()
        {
            return (bus != null && bus.ConnectionState == BusConnectionState.Connected);
        }

        /// <summary>
        /// A missing bus counts as broken as well as closed, so both this and KNXConnectionIsClosed
        /// return true after a disconnect.
        /// </summary>
        public bool KNXConnectionIsBroken()
        {
            return (bus == null || bus.ConnectionState == BusConnectionState.ConnectError || bus.ConnectionState == BusConnectionState.Error);
        }

        /// <summary>
        /// Any state other than Closed, such as connecting or error, makes this false while the bus
        /// object still exists.
        /// </summary>
        public bool KNXConnectionIsClosed()
        {
            return (bus == null || bus.ConnectionState == BusConnectionState.Closed);
        }

        /// <summary>
        /// Subscribes directly on the current bus object; returns false without storing the handler
        /// when no bus exists, so nothing is replayed later.
        /// </summary>
        public bool AddBlockForGroupValueReceivedEvent(EventHandler<GroupEventArgs> action)
        {
                    
            Boolean ret = false;

            if (bus != null)
            {
                bus.GroupMessageReceived += action;
                ret = true;
            }
      
            return ret;
        }

        public bool DeleteBlockForGroupValueReceivedEvent(EventHandler<GroupEventArgs> action)
        {
            
            Boolean ret = false;

            if (bus != null)
            {
                bus.GroupMessageReceived -= action;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Uses the same GroupMessageReceived event, so a handler added here receives writes and
        /// responses too and must filter reads itself.
        /// </summary>
        public bool AddBlockForGroupValueReadReceivedEvent(EventHandler<GroupEventArgs> action)
        {
            return AddBlockForGroupValueReceivedEvent(action);
        }

        public bool DeleteBlockForGroupValueReadReceivedEvent(EventHandler<GroupEventArgs> action)
        {
            return DeleteBlockForGroupValueReceivedEvent(action);
        }
        
        /// <summary>
        /// Reports connection state changes of the current bus only; a bus created later by
        /// ConnectToKNX has its own event.
        /// </summary>
        public bool AddBlockForStateChangedEvent(EventHandler<System.EventArgs> action)
        {
            
            Boolean ret = false;

            if (bus != null)
            {
                bus.ConnectionStateChanged += action;
                ret = true;
            }

            return ret;
        }

        public bool DeleteBlockForStateChangedEvent(EventHandler<System.EventArgs> action)
        {
            
            Boolean ret = false;

            if (bus != null)
            {
                bus.ConnectionStateChanged -= action;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Raw telegram events from the bus, a separate event from the group-message one above.
        /// </summary>
        public bool AddBlockForTelegramReceivedEvent(EventHandler<KnxMessageEventArgs> action)
        {

            Boolean ret = false;

            if (bus != null)
            {
                bus.KnxMessageReceived += action;
                ret = true;
            }

            return ret;
        }

        public bool DeleteBlockForTelegramReceivedEvent(EventHandler<KnxMessageEventArgs> action)
        {

            Boolean ret = false;

            if (bus != null)
            {
                bus.KnxMessageReceived -= action;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Returns null unless the bus is connected and Falcon has read the interface
        /// configuration.
        /// </summary>
        public IndividualAddress GetIndividualAddress()
        {
            IndividualAddress ret = null;

            if (KNXConnectionIsOpen() && bus.InterfaceConfiguration != null)
            {
                ret = bus.InterfaceConfiguration.IndividualAddress;
            }

            return ret;
        }

        /// <summary>
        /// Sends a group read through Falcon when secure mode is off or the address has a group
        /// key; otherwise it runs the knxtool groupread subcommand. The result only reports that
        /// the request was issued, not that any device answered.
        /// </summary>
        public bool SendGroupValueRead(GroupAddress groupAddress)
        {
            Boolean ret = false;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                try
                {
                    // When security is loaded, an address absent from the group keychain is routed
                    // to the external tool rather than failing in Falcon; for example, with keys
                    // loaded for one address only, a read of any other address goes to knxtool.
                    if ((secure && bus.GroupCommunicationSecurity[groupAddress] != null) || !secure) {
                        bus.RequestGroupValue(groupAddress);
                        ret = true;
                    } else {
                        byte[] resultBytes;
                        // default passes a null individual address, which CallKNXDTool ignores for
                        // group tools.
                        ret = CallKNXDTool(KNXToolGroupRead, KNXDLocation, out resultBytes, groupAddress, default);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error sending GroupValueRead to address " + groupAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                }
            }
            else
            {
                log.Error("Cannot perform GroupValueRead, the connection with KNX Bus is not open");
            }

            return ret;
        }

        /// <summary>
        /// Same routing as SendGroupValueRead; on the tool path the raw GroupValue bytes become the
        /// space-separated hex payload argument.
        /// </summary>
        public bool SendGroupValueWrite(GroupAddress groupAddress, GroupValue value)
        {
            Boolean ret = false;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                try
                {
                    if ((secure && bus.GroupCommunicationSecurity[groupAddress] != null) || !secure) {
                        bus.WriteGroupValue(groupAddress, value);
                        ret = true;
                    } else {
                        String tool = KNXToolGroupWrite;
                        // A short group value selects the short-write tool variant, so the payload
                        // is passed in the form that subcommand expects.
                        if (value.IsShort) {
                            tool = KNXToolGroupWriteShort;
                        }
                        byte[] resultBytes;
                        // The zeros fill the object index, property ID, start index and count
                        // parameters, which the group tools never read.
                        ret = CallKNXDTool(tool, KNXDLocation, out resultBytes, groupAddress, default, 0, 0, 0, 0, null, value.Value);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error sending GroupValueWrite to address " + groupAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                }
            }
            else
            {
                log.Error("Cannot perform GroupValueWrite, the connection with KNX Bus is not open");
            }

            return ret;
        }

        /// <summary>
        /// Same routing as the write method. The long response is run as its own executable with
        /// the location and address arguments, whereas the short response goes through knxtool like
        /// the write tools.
        /// </summary>
        public bool SendGroupValueResponse(GroupAddress groupAddress, GroupValue value)
        {

            Boolean ret = false;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                try
                {
                    if ((secure && bus.GroupCommunicationSecurity[groupAddress] != null) || !secure) {
                        bus.RespondGroupValue(groupAddress, value);
                        ret = true;
                    } else {
                        String tool = KNXToolGroupResponse;
                        if (value.IsShort) {
                            tool = KNXToolGroupResponseShort;
                        }
                        byte[] resultBytes;
                        ret = CallKNXDTool(tool, KNXDLocation, out resultBytes, groupAddress, default, 0, 0, 0, 0, null, value.Value);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error sending GroupValueResponse to address " + groupAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                }
            }
            else
            {
                log.Error("Cannot perform GroupValueResponse, the connection with KNX Bus is not open");
            }

            return ret;
        }

        /// <summary>
        /// With security off, opens a device connection, reads the property description, and reads
        /// the value only if the description looks usable; with security on, runs mpropread and
        /// uses its hex output. Returns null on any failure, and also when the description check
        /// rejects the property.
        /// </summary>
        public async Task<byte[]> SendPropertyValueReadAsync(IndividualAddress individualAddress, byte objectIndex, byte propertyID, uint index, uint numberOfElements)
        {
            byte[] ret = null;
            PropertyDescription propertyDescription = null;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                // Secure mode bypasses Falcon entirely for property access, including the
                // description check.
                if (!secure) {
                    try
                    {
                        KnxDevice device = bus.OpenConnection(individualAddress);
                        if (device != null)
                        {
                            propertyDescription = await device.ReadPropertyDescriptionByIdAsync(objectIndex, propertyID);

                            // A zero MaxSize or zero PropertyIndex is treated as a missing
                            // property; ret stays null and no value read is attempted.
                            if (propertyDescription != null && propertyDescription.MaxSize != 0 && propertyDescription.PropertyIndex != 0)
                            {
                                log.Info("Property description: property max size " + propertyDescription.MaxSize + " - property index " + propertyDescription.PropertyIndex);

                                log.Info("property read start");
                                // The element size passed to Falcon comes from the description's
                                // data type, in whole bytes; for example, a 16-bit type gives 16 /
                                // 8 = 2 bytes per element.
                                ret = await device.ReadPropertyValueAsync(objectIndex, propertyID, (ushort)index, (ushort)numberOfElements, (ushort)(PropertyDataTypes.PdtFactory.Create(propertyDescription.PropertyDataType).SizeInBit / 8));
                                log.Info("property read end");
                            }

                            // Reached only when no exception occurred; the catch below does not
                            // dispose the device connection.
                            await device.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending PropertyValueRead to address " + individualAddress.ToString() + " <OI: " + objectIndex + " - PID: " + propertyID + " - SI: " + index + " - NOE: " + numberOfElements + " - DataType: " + propertyDescription?.PropertyDataType + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = null;
                    }
                } else {
                    try {
                        // ret receives the parsed stdout bytes; a false tool result overwrites it
                        // with null so callers see a single failure value.
                        Boolean operationResult = CallKNXDTool(KNXToolPropertyRead, KNXDLocation, out ret, default, individualAddress, objectIndex, propertyID, index, numberOfElements, null, null);
                        if (!operationResult) {
                            log.Error("Error calling knx tool for PropertyValueRead");
                            ret = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending PropertyValueRead to address " + individualAddress.ToString() + " <OI: " + objectIndex + " - PID: " + propertyID + " - SI: " + index + " - NOE: " + numberOfElements + " - DataType: " + propertyDescription?.PropertyDataType + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = null;
                    }
                }
            }
            else
            {
                log.Error("Cannot perform PropertyValueRead, the connection with KNX Bus is not open");
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Mirrors the property read. It first checks the description and then writes, choosing the
        /// control-property call for control-type properties. Returns true only when the
        /// description passed the check and the write did not throw.
        /// </summary>
        public async Task<Boolean> SendPropertyValueWriteAsync(IndividualAddress individualAddress, byte objectIndex, byte propertyID, uint index, uint numberOfElements, byte[] payload)
        {
            Boolean ret = false;
            byte result = 0;
            PropertyDescription propertyDescription = null;
            byte[] resultBytes = null;
            Boolean secure = KNXSecureIsEnabled();
            
            if (KNXConnectionIsOpen())
            {
                if (!secure) {
                    try
                    {
                        KnxDevice device = bus.OpenConnection(individualAddress);
                        
                        if (device != null)
                        {
                            log.Info("Reading property description from device");
                            propertyDescription = await device.ReadPropertyDescriptionByIdAsync(objectIndex, propertyID);

                            if (propertyDescription != null && propertyDescription.MaxSize != 0 && propertyDescription.PropertyIndex != 0)
                            {
                                log.Info("Property description: property max size " + propertyDescription.MaxSize + " - property index " + propertyDescription.PropertyIndex);

                                log.Info("Property write start");
                                // Control-type properties take only the payload, so index and
                                // numberOfElements are not used on this branch.
                                if (propertyDescription.PropertyDataType == PropertyDataType.ControlType)
                                {
                                    result = await device.WriteControlPropertyValueAsync(objectIndex, propertyID, payload);
                                    log.Info("Property control write ended with status " + result);
                                }
                                else
                                {
                                    await device.WritePropertyValueAsync(objectIndex, propertyID, (ushort)index, (ushort)numberOfElements, payload);
                                }
                                log.Info("Property write end");

                                // The status byte from a control write is logged only; any
                                // returned status still yields true here.
                                ret = true;
                            }

                            await device.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending PropertyValuewrite to address " + individualAddress.ToString() + " <OI: " + objectIndex + " - PID: " + propertyID + " - SI: " + index + " - NOE: " + numberOfElements + " - DataType: " + propertyDescription?.PropertyDataType + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                } else {
                    try {
                        // On the secure path no description is read, so the catch's data type in
                        // the log is always empty.
                        ret = CallKNXDTool(KNXToolPropertyWrite, KNXDLocation, out resultBytes, default, individualAddress, objectIndex, propertyID, index, numberOfElements, null, payload);
                        if (!ret) {
                            log.Error("Error calling knx tool for PropertyValueWrite");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending PropertyValuewrite to address " + individualAddress.ToString() + " <OI: " + objectIndex + " - PID: " + propertyID + " - SI: " + index + " - NOE: " + numberOfElements + " - DataType: " + propertyDescription?.PropertyDataType + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                }
                
            }
            else
            {
                log.Error("Cannot perform PropertyValueWrite, the connection with KNX Bus is not open");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads numberOfElements bytes starting at index, either through a Falcon device
        /// connection or through mread; null on failure.
        /// </summary>
        public async Task<byte[]> SendMemoryReadAsync(IndividualAddress individualAddress, uint index, uint numberOfElements)
        {
            byte[] ret = null;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                if (!secure) {
                    try
                    {
                        KnxDevice device = bus.OpenConnection(individualAddress);

                        if (device != null)
                        {

                            // If OpenConnection returns null, ret stays null and the caller sees
                            // the same result as a failure.
                            ret = await device.ReadMemoryAsync(index, numberOfElements);

                            await device.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending MemoryRead to address " + individualAddress.ToString() + " <SI: " + index + " - NOE: " + numberOfElements + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = null;
                    }
                } else {
                    try {
                        // The two zero arguments fill the unused property parameters; mread reads
                        // only the address, index and count.
                        Boolean operationResult = CallKNXDTool(KNXToolMemoryRead, KNXDLocation, out ret, default, individualAddress, 0, 0, index, numberOfElements, null, null);
                        if (!operationResult) {
                            log.Error("Error calling knx tool for MemoryRead");
                            ret = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending MemoryRead to address " + individualAddress.ToString() + " <SI: " + index + " - NOE: " + numberOfElements + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = null;
                    }
                }
            }
            else
            {
                log.Error("Cannot perform MemoryRead, the connection with KNX Bus is not open");
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Writes one block of bytes starting at index. The secure path also checks the tool's
        /// echoed output against the payload when the tool prints any.
        /// </summary>
        public async Task<Boolean> SendMemoryWriteAsync(IndividualAddress individualAddress, UInt32 index, byte[] payload)
        {
            Boolean ret = false;
            byte[] resultBytes = null;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                if (!secure) {
                    try
                    {
                        KnxDevice device = bus.OpenConnection(individualAddress);

                        if (device != null)
                        {

                            await device.WriteMemoryAsync(index, payload, true);

                            ret = true;

                            await device.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending MemoryWrite to address " + individualAddress.ToString() + " <SI: " + index + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                } else {
                    try {
                        MemoryWrite writeMem = new MemoryWrite();
                        writeMem.StartIndex = index;
                        // BitConverter gives dash-separated hex, and the next line removes the
                        // dashes, producing the form expected by CallKNXDTool's memory-write
                        // check; for example, bytes 0x12, 0x34 become "12-34" and then "1234".
                        writeMem.Value = BitConverter.ToString(payload);
                        writeMem.Value = writeMem.Value.Replace("-", "");
                        MemoryWrite[] writesMem = new MemoryWrite[1];
                        writesMem[0] = writeMem;
                        ret = CallKNXDTool(KNXToolMemoryWrite, KNXDLocation, out resultBytes, default, individualAddress, 0, 0, 0, 0, writesMem, null);
                        if (!ret) {
                            log.Error("Error calling knx tool for MemoryWrite");
                        } else if (resultBytes != null && !ByteArrayCompare(payload, resultBytes)) {
                            log.Error("Response to MemoryWrite payload does not match!");
                            ret = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending MemoryWrite to address " + individualAddress.ToString() + " <SI: " + index + ">: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                }
            }
            else
            {
                log.Error("Cannot perform MemoryWrite, the connection with KNX Bus is not open");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Writes a list of memory blocks, each given as a start index and a hex string. On the
        /// Falcon path the blocks go one by one, with a progress file that records the index of
        /// each completed write. On the secure path one mwrite call carries every block. An empty
        /// list is rejected before either path.
        /// </summary>
        public async Task<Boolean> SendMemoryWritesAsync(IndividualAddress individualAddress, Google.Protobuf.Collections.RepeatedField<MemoryWrite> memoryWrites) {
            Boolean ret = false;
            Boolean secure = KNXSecureIsEnabled();

            // The count check also guards the progress loop, so an empty list returns false
            // instead of true.
            if (KNXConnectionIsOpen() && memoryWrites.Count > 0) {
                if (!secure) {
                    try {
                        KnxDevice device = bus.OpenConnection(individualAddress);

                        if (device != null)
                        {
                            // Any progress file left by an earlier run is removed first, so the
                            // file shows only this run's progress.
                            System.IO.File.Delete("/tmp/memory_writes_progression.txt");
                            using (System.IO.StreamWriter file = new System.IO.StreamWriter("/tmp/memory_writes_progression.txt")) {
                                for(int i=0; i<memoryWrites.Count; i++) {
                                    log.Info("Writing @<" + memoryWrites[i].StartIndex + "> on " + individualAddress);
                                    // Values are hex strings converted by RequestManager; this
                                    // Falcon path does not apply the hex check that CallKNXDTool
                                    // uses for the tool path.
                                    await device.WriteMemoryAsync(memoryWrites[i].StartIndex, RequestManager.ConvertHexStringToByteArray(memoryWrites[i].Value), false);
                                    // Blocks the calling thread for 100 ms between writes instead
                                    // of awaiting, so each sequence of n writes takes at least n
                                    // times 100 ms of thread time.
                                    System.Threading.Thread.Sleep(100);
                                    // Written and flushed after each completed write, so an
                                    // outside reader sees the last finished index; after a failure
                                    // the file stays with that index, because the delete below is
                                    // skipped.
                                    file.WriteLine(i);
                                    file.Flush();
                                }
                            }
                            // Deleting the file marks that all writes finished.
                            System.IO.File.Delete("/tmp/memory_writes_progression.txt");
                            ret = true;

                            await device.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending sequence of MemoryWrites to address " + individualAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                } else {
                    try {
                        // Copied into a plain array because CallKNXDTool takes MemoryWrite[]; each
                        // block becomes one start@hex argument.
                        MemoryWrite[] writesMem = new MemoryWrite[memoryWrites.Count];
                        for(int i=0; i<memoryWrites.Count; i++) {
                            writesMem[i] = memoryWrites[i];
                        }
                        byte[] resultBytes;
                        // Output bytes are not compared here, unlike the single-block write.
                        ret = CallKNXDTool(KNXToolMemoryWrite, KNXDLocation, out resultBytes, default, individualAddress, 0, 0, 0, 0, writesMem, null);
                        if (!ret) {
                            log.Error("Error calling knx tool for MemoryWrites");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending sequence of MemoryWrites to address " + individualAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                }
            } else {
                log.Error("Cannot perform MemoryWrites, the connection with KNX Bus is not open OR the list of memory writes is empty");
                ret = false;
            }

            return ret;
        } 

        /// <summary>
        /// Fills a result holding the address, whether the request could be made (requestResult)
        /// and whether a device answered (deviceFound).
        /// </summary>
        public async Task<CheckPhysicalAddressResult> CheckPhysicalAddressPresentAsync(IndividualAddress individualAddress)
        {
            CheckPhysicalAddressResult res = new CheckPhysicalAddressResult();
            res.individualAddress = individualAddress;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen()) {

                if (!secure) {
                    try
                    {
                        KnxNetwork network = await bus.GetNetworkAsync();

                        if (network != null)
                        {
                            // A ping through the Falcon network object answers presence directly.
                            bool result = network.PingIndividualAddress(individualAddress);

                            res.deviceFound = result;
                            res.requestResult = true;

                            await network.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error testing the presence of address " + individualAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        res.requestResult = false;
                    }
                } else {
                    try {
                        byte[] resultBytes;
                        // In secure mode a successful device descriptor read (maskver) stands in
                        // for the ping: tool success sets deviceFound true and failure sets it
                        // false.
                        res.requestResult = CallKNXDTool(KNXToolDeviceDescriptionRead, KNXDLocation, out resultBytes, default, individualAddress, 0, 0, 0, 0, null, null);
                        if (!res.requestResult) {
                            log.Error("Error calling knx tool for PhysicalAddressCheck");
                            res.deviceFound = false;
                        } else {
                            res.requestResult = true;
                            res.deviceFound = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error testing the presence of address " + individualAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        res.requestResult = false;
                    }
                }
            }
            else
            {
                log.Error("Cannot perform PhysicalAddressCheck, the connection with KNX Bus is not open");
                res.requestResult = false;
            }

            return res;
        }

        /// <summary>
        /// Reads the individual address and serial number of devices in programming mode through
        /// Falcon; it returns null in secure mode, when the connection is closed, and on any
        /// exception.
        /// </summary>
        public async Task<IndividualAddressAndSerialNumber[]> SendPhysicalAddressReadAsync()
        {
            NetworkDeviceInfo<SerialNumber>[] arraySerialNumbers = null;
            IndividualAddressAndSerialNumber[] ret = null;
            int j = 0;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen()) {
                if (!secure) {
                    try
                    {
                        KnxNetwork network = await bus.GetNetworkAsync();

                        if (network != null)
                        {

                            // Waits up to three seconds for answers; the other arguments are
                            // passed to Falcon unchanged.
                            arraySerialNumbers = await network.ReadSerialNumbersAsync(true, 6, SerialNumberReadSelector.SerialNumbers, TimeSpan.FromSeconds(3), null);
                            // Sized to the raw answer count; null answers are skipped and later
                            // ones moved down, so any unused slots stay null at the end of the
                            // array.
                            ret = new IndividualAddressAndSerialNumber[arraySerialNumbers.Length];

                            foreach (NetworkDeviceInfo<SerialNumber> sn in arraySerialNumbers)
                            {
                                if (sn != null)
                                {
                                    ret[j] = new IndividualAddressAndSerialNumber();
                                    ret[j].individualAddress = sn.Address;
                                    ret[j].serialNumber = sn.Data;
                                    j++;
                                }
                            }

                            await network.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error reading individual addresses of the devices in programming mode: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = null;
                    }
                } else {
                    log.Error("PhysicalAddressRead operation are not supported with KNX Secure enabled!");
                    ret = null;
                }
            }
            else
            {
                log.Error("Cannot perform PhysicalAddressRead, the connection with KNX Bus is not open");
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Assigns an address to the device in programming mode and, on the Falcon path, confirms
        /// it by checking that the address now answers. The secure path relies on the writeaddress
        /// tool's result alone.
        /// </summary>
        public async Task<Boolean> SendPhysicalAddressWriteAsync(IndividualAddress individualAddress)
        {
            Boolean ret = false;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                if (!secure) {
                    try
                    {
                        KnxNetwork network = await bus.GetNetworkAsync();

                        if (network != null)
                        {
                            await network.WriteIndividualAddressByProgrammingModeAsync(individualAddress);
                            // Runs while the network object is still open; the check gets its own
                            // network object, and a failed check gives false even though the write
                            // itself succeeded.
                            CheckPhysicalAddressResult res = await CheckPhysicalAddressPresentAsync(individualAddress);
                            ret = (res.deviceFound && res.requestResult);
                            await network.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error writing individual address " + individualAddress + " to the devices in programming mode: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                } else {
                    try {
                        byte[] resultBytes;
                        ret = CallKNXDTool(KNXToolIndividualAddressWrite, KNXDLocation, out resultBytes, default, individualAddress, 0, 0, 0, 0, null, null);
                        if (!ret) {
                            log.Error("Error calling knx tool for PhysicalAddressWrite");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error writing individual address " + individualAddress + " to the devices in programming mode: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        ret = false;
                    }
                }
            }
            else
            {
                log.Error("Cannot perform PhysicalAddressWrite, the connection with KNX Bus is not open");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Gathers device type, manufacturer ID and application version through three or four
        /// property reads. Each read goes through SendPropertyValueReadAsync, so it follows the
        /// secure or Falcon route like any other property read. Fields whose reads return null keep
        /// their defaults, so a non-null result does not mean every field was read.
        /// </summary>
        public async Task<DeviceInfo> SendDeviceDescriptionReadAsync(IndividualAddress individualAddress)
        {
            DeviceInfo deviceInfo = null;
            // Five zero bytes: an answer equal to this is treated like no answer, so the second
            // application object is tried.
            byte[] comp = new byte[]{0,0,0,0,0};

            if (KNXConnectionIsOpen()) {
                try {
                    deviceInfo = new DeviceInfo();
                    // These property reads catch their own errors and return null rather than
                    // throwing.
                    byte[] propertyValue = await SendPropertyValueReadAsync(individualAddress, 0, 15, 1, 1);
                    if (propertyValue != null) {
                        StringBuilder b = new StringBuilder();
                        // Zero bytes are dropped and the rest taken as characters, so padded text
                        // such as 'A','B',0,0 gives "AB".
                        for (int i=0; i<propertyValue.Length; i++) {
                            if (propertyValue[i] != 0) {
                                b.Append((char)propertyValue[i]);
                            }
                        }
                        deviceInfo.deviceType = b.ToString();
                        log.Info("Device at " + individualAddress.ToString() + " has device type=" + deviceInfo.deviceType);
                    }
                    propertyValue = await SendPropertyValueReadAsync(individualAddress, 0, 12, 1, 1);
                    if (propertyValue != null) {
                        // The first two bytes form a big-endian number, for example 0x00, 0x83
                        // gives 131; a shorter answer throws, and the catch below turns the whole
                        // result into null.
                        deviceInfo.manufacturerID = ((uint)propertyValue[0] << 8) | (uint)propertyValue[1];
                        log.Info("Device at " + individualAddress.ToString() + " has manufacturer ID=" + deviceInfo.manufacturerID);
                    }
                    //Application Version [2 version]
                    try {
                        // Read from object 3 first; the log texts call this application 1 and the
                        // fallback object 4 application 2.
                        propertyValue = await SendPropertyValueReadAsync(individualAddress, 3, 13, 1, 1);
                    } catch(Exception) {
                        propertyValue = null;
                    }
                    // Falls back when the first object gave no answer or only the five zero bytes.
                    if (propertyValue == null || propertyValue.SequenceEqual(comp)) {
                        propertyValue = await SendPropertyValueReadAsync(individualAddress, 4, 13, 1, 1);
                        if (propertyValue != null && propertyValue.Length >= 5) {
                            // Only byte index 4 is kept, and only when at least five bytes came
                            // back; a shorter answer leaves the version at its default.
                            deviceInfo.applicationVersion = propertyValue[4];
                            log.Info("Device at " + individualAddress.ToString() + " has application 2 version=" + deviceInfo.applicationVersion);
                        }
                    } else {
                        if (propertyValue.Length >= 5) {
                            deviceInfo.applicationVersion = propertyValue[4];
                            log.Info("Device at " + individualAddress.ToString() + " has application 1 version=" + deviceInfo.applicationVersion);
                        }
                    }
                    
                } catch (Exception ex) {
                    log.Error("Error reading device description read from device " + individualAddress + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                    deviceInfo = null;
                }
            } else {
                log.Error("Cannot perform DeviceDescriptionRead, the connection with KNX Bus is not open");
                deviceInfo = null;
            }
            
            return deviceInfo;
        }

        /// <summary>
        /// Passes a function-property command to Falcon and returns its result; secure mode is
        /// refused with null, and no external tool path exists.
        /// </summary>
        public async Task<FunctionPropertyResult> SendFunctionPropertyCommandAsync(IndividualAddress individualAddress, byte objectIndex, byte propertyID, byte[] payload) {
            FunctionPropertyResult res = null;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen())
            {
                if (!secure) {
                    try
                    {
                        KnxDevice device = bus.OpenConnection(individualAddress);

                        if (device != null)
                        {

                            res = await device.FunctionPropertyCommandAsync(objectIndex, propertyID, payload);

                            await device.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error sending Function Property Command to address " + individualAddress.ToString() + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        res = null;
                    }
                } else {
                    log.Error("FunctionPropertyCommand operation are not supported with KNX Secure enabled!");
                    res = null;
                }

            }
            else
            {
                log.Error("Cannot perform FunctionPropertyCommand, the connection with KNX Bus is not open");
                res = null;
            }

            return res;
        }

        /// <summary>
        /// Restarts the device through Falcon or through mrestart. On the Falcon path success means
        /// no exception was thrown, so a null device connection still gives true.
        /// </summary>
        public async Task<Boolean> SendDeviceRestartAsync(IndividualAddress individualAddress) {
            Boolean result = false;
            Boolean secure = KNXSecureIsEnabled();

            if (KNXConnectionIsOpen()) {
                if (!secure) {
                    try {
                        KnxDevice device = bus.OpenConnection(individualAddress);
                        if (device != null) {
                            await device.RestartAsync();
                            await device.DisposeAsync();
                        }
                        result = true;
                    } catch (Exception ex) {
                        log.Error("Error restarting device with individual address " + individualAddress + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        result = false;
                    }
                } else {
                    try {
                        byte[] resultBytes;
                        result = CallKNXDTool(KNXToolDeviceRestart, KNXDLocation, out resultBytes, default, individualAddress, 0, 0, 0, 0, null, null);
                        if (!result) {
                            log.Error("Error calling knx tool for DeviceRestart");
                        }
                    } catch (Exception ex) {
                        log.Error("Error restarting device with individual address " + individualAddress + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                        result = false;
                    }
                }
            } else {
                log.Error("Cannot perform DeviceRestart, the connection with KNX Bus is not open");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Synchronizes the secure sequence numbers with one device; it returns false without
        /// logging when the address is null, security is off or the bus is closed.
        /// </summary>
        public async Task<Boolean> ForceSecureSequenceNumberAsync(IndividualAddress individualAddress) {
            Boolean ret = false;
            UInt64 nextSequenceNumber = 0;

            if (individualAddress != null && KNXSecureIsEnabled() && KNXConnectionIsOpen()) {
                try {
                    log.Info("Synchronizing sequence number - opening device " + individualAddress);
                    KnxDevice device = bus.OpenConnection(individualAddress);
                        
                    if (device != null) {
                        log.Info("Synchronizing sequence number with device " + individualAddress + ": starting");
                        // The synchronized value is only logged; callers get a bool.
                        nextSequenceNumber = await device.SyncSecuritySequenceNumbersAsync();
                        log.Info("Synchronized sequence number with device " + individualAddress + ": " + nextSequenceNumber);
                        await device.DisposeAsync();
                    }
                    // Also reached when OpenConnection returned null, so true means only that
                    // nothing threw.
                    ret = true;
                } catch (Exception ex) {
                    log.Error("Error syncing sequence number for device " + individualAddress + ": " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Network-wide variant of the sequence-number sync; SerialNumber.None and the two flags
        /// are passed to Falcon unchanged.
        /// </summary>
        public async Task<Boolean> ForceSecureSequenceNumberAsync() {
            Boolean ret = false;

            if (KNXSecureIsEnabled() && KNXConnectionIsOpen()) {
                try {
                    KnxNetwork network = await bus.GetNetworkAsync();
                    if (network != null) {
                        ulong nextSequenceNumber = await network.SyncSecuritySequenceNumbersAsync(SerialNumber.None, true, true);
                        log.Info("Next sequence number this device will be use:" + nextSequenceNumber);

                        await network.DisposeAsync();
                    }
                    ret = true;
                } catch (Exception ex) {
                    log.Error("Error syncing sequence number for all devices on bus: " + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Converts text to a GroupValue. The DPT main number picks a Falcon datapoint class, and
        /// for mains 5, 7 and 8 the sub number picks a constructor argument. Main numbers with no
        /// case are read as raw hex bytes instead.
        /// </summary>
        public static GroupValue GetGroupValue(uint DPTMain, uint DPTSub, String Value)
        {
            log.Info("Trying to convert value <" + Value + "> for DPT " + DPTMain + "." + DPTSub);
            GroupValue ret = null;
            DptBase dptValue = null;

            switch (DPTMain)
            {
                case 1:
                    dptValue = new Dpt1(); break;
                case 2:
                    dptValue = new Dpt2(); break;
                case 3:
                    dptValue = new Dpt3(); break;
                case 4:
                    dptValue = new Dpt4(); break;
                // Sub-types 1, 3 and 4 get scaled converters with their factors; any other DPT 5
                // sub-type uses plain Dpt5.
                case 5:
                    switch (DPTSub)
                    {
                        case 1: dptValue = new Dpt5Scaled(0.4f); break;
                        case 3: dptValue = new Dpt5Scaled(1.4f); break;
                        case 4: dptValue = new Dpt5Scaled(1); break;
                        default: dptValue = new Dpt5(); break;
                    }
                    break;
                case 6:
                    dptValue = new Dpt6(); break;
                // Sub-types 2 to 7 each pass their own factor, for example 7.5 gives
                // Dpt7TimePeriod(1000); other sub-types use plain Dpt7.
                case 7:
                    switch (DPTSub)
                    {
                        case 2: dptValue = new Dpt7TimePeriod(1); break;
                        case 3: dptValue = new Dpt7TimePeriod(10); break;
                        case 4: dptValue = new Dpt7TimePeriod(100); break;
                        case 5: dptValue = new Dpt7TimePeriod(1000); break;
                        case 6: dptValue = new Dpt7TimePeriod(60000); break;
                        case 7: dptValue = new Dpt7TimePeriod(3600000); break;
                        default: dptValue = new Dpt7(); break;
                    }
                    break;
                // Same sub-type factor table as DPT 7, applied to the DPT 8 time-difference
                // converter.
                case 8:
                    switch (DPTSub)
                    {
                        case 2: dptValue = new Dpt8TimeDifference(1); break;
                        case 3: dptValue = new Dpt8TimeDifference(10); break;
                        case 4: dptValue = new Dpt8TimeDifference(100); break;
                        case 5: dptValue = new Dpt8TimeDifference(1000); break;
                        case 6: dptValue = new Dpt8TimeDifference(60000); break;
                        case 7: dptValue = new Dpt8TimeDifference(3600000); break;
                        default: dptValue = new Dpt8(); break;
                    }
                    break;
                case 9:
                    dptValue = new Dpt9(); break;
                case 10:
                    dptValue = new Dpt10(); break;
                case 11:
                    dptValue = new Dpt11(); break;
                case 12:
                    dptValue = new Dpt12(); break;
                case 13:
                    dptValue = new Dpt13(); break;
                case 14:
                    dptValue = new Dpt14(); break;
                case 16:
                    dptValue = new Dpt16(); break;
                case 17:
                    dptValue = new Dpt17(); break;
                case 18:
                    dptValue = new Dpt18(); break;
                case 19:
                    dptValue = new Dpt19(); break;
                case 20:
                    dptValue = new Dpt20(); break;
                case 21:
                    dptValue = new Dpt21(); break;
                case 22:
                    dptValue = new Dpt22(); break;
                case 24:
                    dptValue = new Dpt24(39); break;
                case 26:
                    dptValue = new Dpt26(); break;
                case 28:
                    dptValue = new Dpt28(39); break;
                case 29:
                    dptValue = new Dpt29(); break;
                case 232:
                    dptValue = new Dpt232(); break;
                case 234:
                    dptValue = new Dpt234(); break;
                case 251:
                    dptValue = new Dpt251(); break;
                // Main numbers with no case, such as 15 or 23, skip conversion and treat Value as
                // hex; an odd or non-hex string fails inside RequestManager.
                default:
                    log.Warn("DPT " + DPTMain + "." + DPTSub + " unknown/unsupported. Encoding as generic byte array.");
                    ret = new GroupValue(RequestManager.ConvertHexStringToByteArray(Value));
                    break;
            }

            // dptValue is null only after the default branch, so the hex result set there is kept.
            if (dptValue != null)
            {
                log.Info("Converting value <" + Value + "> for DPT " + DPTMain + "." + DPTSub + " - with dpt " + dptValue);
                ret = dptValue.ToGroupValue(Value);
                log.Info("Converted value to " + ret);
            }

            return ret;
        }

        /// <summary>
        /// Builds the command line for one knxd tool, runs it without a shell, and reports success
        /// when it exits with code 0, prints no "fail" text and writes nothing to stderr. When
        /// stdout is hex, its bytes come back in result, which is null otherwise.
        /// </summary>
        private bool CallKNXDTool (String tool, String location, out byte[] result, GroupAddress groupAddress, IndividualAddress individualAddress, byte objectIndex = 0, byte propertyID = 0, uint index = 0, uint numberOfElements = 0, MemoryWrite[] memoryWrites = null, byte[] payload = null) {
            Boolean ret = false;
            String hexPayload = "";
            result = null;

            //Constructing the payload in hex
            try {
                // Payload bytes become space-separated hex, for example 0x01, 0xAB gives "01 AB";
                // an empty or null payload leaves the string empty.
                if ((payload != null) && (payload.Length > 0)) {
                    hexPayload = BitConverter.ToString(payload);
                    hexPayload = hexPayload.Replace('-', ' ');
                }
            } catch (Exception ex) {
                log.Fatal("Error converting payload to hex string: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                ret = false;
            }
            
            //Constructing the argument list
            String callname = "/usr/local/bin/" + tool;
            // Most tools take the location first; the group tools below instead put the knxtool
            // subcommand name in front of it.
            String args = location;

            // For example, mread with start 16 and count 4 builds "/usr/local/bin/mread" with
            // "local:/tmp/eib", the address, "16 4", and then the empty payload appended below.
            switch (tool) {
                case KNXToolGroupRead:
                case KNXToolGroupWrite:
                case KNXToolGroupWriteShort:
                case KNXToolGroupResponseShort:
                    // Group read, write, short write and short response all run through the single
                    // knxtool binary with the tool name as subcommand.
                    callname = "/usr/bin/knxtool";
                    args = tool + " " + location + " " + groupAddress;
                    break;
                // The long group response runs its own binary, so args keeps the location first,
                // with no subcommand name.
                case KNXToolGroupResponse:
                    args = args + " " + groupAddress;
                    break;
                case KNXToolPropertyRead:
                case KNXToolPropertyWrite:
                    args = args + " " + individualAddress + " " + objectIndex + " " + propertyID + " " + index + " " + numberOfElements;
                    break;
                case KNXToolMemoryRead:
                    args = args + " " + individualAddress + " " + index + " " + numberOfElements;
                    break;
                // Each block is appended as start@hex, for example index 256 with value "0A0B"
                // gives "256@0A0B"; any block that is not pure hex aborts the call before a
                // process starts.
                case KNXToolMemoryWrite:
                        args = args + " " + individualAddress;
                        try {
                            foreach (MemoryWrite memWrite in memoryWrites)
                            {
                                // A null value is tested as an empty string, which passes and
                                // appends an empty value after the @.
                                if (!System.Text.RegularExpressions.Regex.IsMatch(memWrite.Value ?? "", "^[0-9A-Fa-f]*$")) {
                                    log.Error("Memory write value is not a hex string, the call to knxdtool is aborted");
                                    return false;
                                }
                                args = args + " " + memWrite.StartIndex + "@" + memWrite.Value;
                            }
                        } catch (Exception ex) {
                            log.Fatal("Error parsing parameters for memory writes: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                        }
                        break;
                    // These tools take only the individual address; any payload is appended after
                    // it below.
                    case KNXToolDeviceDescriptionRead:
                case KNXToolDeviceRestart:
                case KNXToolIndividualAddressWrite:
                        args = args + " " + individualAddress;
                        break;
                    // Unknown names keep the /usr/local/bin path and the location-only arguments.
                    default:
                        log.Warn("Tool " + tool + " is unknown, the call to knxdtool may fail");
                        break;
            }
            
            
            // Memory writes carry their data in the start@hex arguments, so the payload string is
            // not appended for them.
            if (tool != KNXToolMemoryWrite) {
                args = args + " " + hexPayload;
            }
            log.Info("Completed arguments " + args);

            //Calling the external knx tool
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = callname;
            start.Arguments = args;
            // Without a shell the arguments are split directly, so the space-separated hex bytes
            // arrive as separate arguments.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.RedirectStandardInput = false;
            log.Info("Calling " + start.FileName + " with arguments " + start.Arguments);

            try
                {
                    using (Process process = new Process())
                    {
                        process.StartInfo = start;
                        // Start's result is immediately superseded by the exit-code check, so only
                        // the exit code and output decide the return value.
                        ret = process.Start();
                        
                        // Both pipes are read before waiting, so a tool that writes more than a
                        // pipe holds is not left blocked on it.
                        Task<String> stderrRead = process.StandardError.ReadToEndAsync();
                        String stdout = process.StandardOutput.ReadToEnd();
                        String stderr = stderrRead.Result;

                        process.WaitForExit();
                        // A zero exit code is necessary but not enough; the output checks below
                        // can still turn it false.
                        ret = (process.ExitCode == 0);

                        log.Info("KnxTool output: <" + stdout + ">");
                        log.Info("KnxTool error: <" + stderr + ">");
                        // Any stderr text counts as failure even with exit code 0, and "fail" is
                        // matched case-sensitively anywhere in stdout.
                        if (stdout.Contains("fail") || stderr.Length > 0) {
                            log.Fatal("Error calling knxdtool: stdout -> " + stdout + " | stderr -> " + stderr);
                            ret = false;
                        } else {
                            //Filtering response and build output byte array
                            if (RequestManager.StringIsHex(stdout, true)) {
                                // Spaces are removed so that output such as "01 AB" converts as
                                // "01AB" into two bytes; output that is empty after removal leaves
                                // result null.
                                stdout = stdout.Replace(" ","");
                                if (stdout.Length > 0) {
                                    result = RequestManager.ConvertHexStringToByteArray(stdout);
                                }
                            }
                        }
                    }
                }
            catch (Exception ex)
                {
                    log.Fatal("Error calling knxdtool: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                    ret = false;
                }
                
            return ret;
        }

        /// <summary>
        /// Compares two arrays of equal length element by element; arrays of different length are
        /// unequal, and a null argument throws when its Length is read.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
            {
                return false;
            }

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
