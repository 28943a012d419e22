using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Knx.Falcon;
using log4net;

namespace KNX_Middleware
{
    /// <summary>
    /// Class that coordinates all the activity:
    /// - connection to KNX bus
    /// - listening for requests from clients
    /// - asynchronously send requests to KNX bus
    /// - process asynchronously responses from KNX bus
    /// - answer to clients when all finishes
    /// </summary>
    public class RequestManager : IDisposable
    {
        private FalconBusManager busManager;
        /// <summary>
        /// parameters is assigned in ThreadMain and read later by ConnectionStateCallback.
        /// </summary>
        private FalconConnectionParameters parameters;
        private TcpListener listenSocket;
        private List<Thread> threads;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly int listeningPort = 45400;

        /// <summary>
        /// Ctor, initialize object and listening socket
        /// port is hard-coded to 45400 and Internet address to 127.0.0.1 because this is an
        /// internal middleware that has to listen only to processes on the same machine
        /// </summary>
        public RequestManager()
        {
            try
            {
                // Initialize address and port of the listening socket
                IPAddress localAddress = IPAddress.Parse("127.0.0.1");
                // The listener is created but not started. Listening begins only in ThreadMain
                // once the bus link is open, so connection attempts are refused until then.
                listenSocket = new TcpListener(localAddress, listeningPort);
                threads = new List<Thread>();
            }
            catch (Exception ex)
            {
                log.Fatal("RequestManager failed to open listening socket " + ex.HResult + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Dtor, frees object and listening socket
        /// </summary>
        ~RequestManager()
        {
            Dispose();
        }

        /// <summary>
        /// Disposing method that stops communications and frees objects
        /// </summary>
        public void Dispose()
        {
            // Disconnect from KNX and free bus manager
            try
            {
                // busManager stays null until ThreadMain runs, so disposing before that goes
                // straight to closing the listener.
                if (busManager != null)
                {
                    log.Info("RequestManager disconnecting from KNX");
                    // Callbacks come off before disconnecting, because ConnectionStateCallback
                    // calls ConnectToKNX when it sees the link Closed. If they stayed attached, a
                    // state change raised by this disconnect could start a new connection in the
                    // middle of disposal.
                    DetachKNXCallbacks();
                    busManager.DisconnectFromKNX();
                    busManager.Dispose();
                }
            }
            catch (Exception ex)
            {
                log.Error("RequestManager failed to dispose bus manager " + ex.HResult + ": " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
            }

            // Stop accepting new connections
            try
            {
                // This has its own try, so a failure while releasing the bus still lets the
                // listener close.
                log.Info("RequestManager closing listening socket");
                listenSocket.Stop();
            }
            catch (Exception ex)
            {
                log.Error("RequestManager failed to close listening socket " + ex.HResult + ": " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Attach KNX callback methods to receiving KNX events.
        /// </summary>
        public void AttachKNXCallbacks()
        {
            if (busManager != null)
            {
                // Registered before the connect loop below, so the first change to Open already
                // reaches ConnectionStateCallback and sets connectedEvent.
                busManager.AddBlockForStateChangedEvent(ConnectionStateCallback);
            }
        }

        /// <summary>
        /// Detach KNX callback methods to receiving KNX events.
        /// </summary>
        public void DetachKNXCallbacks()
        {
            if (busManager != null)
            {
                busManager.DeleteBlockForStateChangedEvent(ConnectionStateCallback);
            }
        }

        /// <summary>
        /// Main thread to accept and manage requests from clients.
        /// </summary>
        /// <param name="connectionParams">connection parameters with events</param>
        public void ThreadMain(object connectionParams)
        {
            try
            {
                // Initialize communications to KNX
                parameters = (FalconConnectionParameters)connectionParams;
                busManager = new FalconBusManager(parameters);

                log.Info("RequestManager thread start.");

                // Attach callbacks for receiving KNX events
                AttachKNXCallbacks();

                // Initialize communications to KNX, and wait until communication is done
                log.Info("RequestManager trying to connecting to KNX");
                bool terminate = false;
                // Retries every 500 ms until the link is open or killEvent is signalled. WaitOne
                // returns true only when the event was set, which ends the loop without a
                // connection.
                while (!busManager.KNXConnectionIsOpen() && !terminate)
                {
                    busManager.ConnectToKNX(false);
                    terminate = parameters.killEvent.WaitOne(500);
                }
                log.Info("RequestManager connected to KNX, starting the main loop");
                
                // Only if the connection in not already terminated
                if (!terminate)
                {
                    // Start accepting incoming TCP connections from client programs.
                    // This solution allows requests for restart to permit the connection even if knxd crashed and is restarted.
                    // In this case the connection is broken and then restarted, but TCP listening for connections ramain valid
                    // and the middleware can continue to satisfy requests even if it experiences this kind of problem.
                    log.Info("RequestManager start async accept");
                    listenSocket.Start();
                    // One accept is outstanding at a time. The callback processes the whole
                    // request, and group value requests are answered inside it before it returns.
                    IAsyncResult incomingAccept = listenSocket.BeginAcceptSocket(DoAcceptSocketCallback, listenSocket);
                    terminate = false;
                    while (!terminate)
                    {
                        if (incomingAccept.IsCompleted)
                        {
                            // Restart a new accept
                            log.Info("RequestManager restart async accept");
                            incomingAccept = listenSocket.BeginAcceptSocket(DoAcceptSocketCallback, listenSocket);
                        }

                        // killEvent is polled every 50 ms. The same wait sets how soon a completed
                        // accept is replaced, so a client arriving just after one completes can
                        // wait about 50 ms for the next BeginAcceptSocket.
                        terminate = parameters.killEvent.WaitOne(50);
                    }

                    // Stopping the listener completes the pending accept. EndAcceptSocket then
                    // throws in DoAcceptSocketCallback, where the exception is caught and logged.
                    listenSocket.Stop();
                }
            }
            catch (Exception ex)
            {
                // Any exception here ends the thread; the bus manager is left for Dispose to
                // release.
                log.Error("RequestManager error " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Callback handler for accepting incoming TCP connections asynchronously
        /// </summary>
        public void DoAcceptSocketCallback(IAsyncResult ar)
        {
            log.Info("Start accepting connections");

            try
            {
                // Get the listener that handles the client request.
                TcpListener listener = (TcpListener)ar.AsyncState;

                // End the operation and get the client socket.
                Socket clientSocket = listener.EndAcceptSocket(ar);
        
                // Process the request from the client
                HandleRequestFromClient(clientSocket);
            }
            catch (Exception ex)
            {
                log.Error("RequestManager failed to accept and handle client connection request " + ex.HResult + ": " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Read and process a request from the connected client. This is synchronous for a 
        /// single request. The multi-threading started in the aux methods enable paralleling
        /// and request elaboration. 
        /// </summary>
        /// <param name="client">TCP socket</param>
        private void HandleRequestFromClient(Socket client)
        {
            log.Info("Connection accepted");
            // The stream is not closed here. The handler threads started below answer on it after
            // this method has returned, so it travels inside the Request object.
            NetworkStream clientStream = new NetworkStream(client);

            // receive request
            int chunkSize = 4096;
            int numChunks = 1;
            byte[] requestBuffer = new byte[chunkSize];
            byte[] chunkBuffer = new byte[chunkSize];
            int totalReceived = 0;
            int recvBytes = 0;
            RequestTelegram request;
            try
            {
                log.Info("Start reading");
                // A request ends when no more bytes are waiting right after a read. For example,
                // 10000 bytes already buffered give reads of 4096, 4096 and 1808. The buffer grows
                // to 8192 before the second read and to 12288 before the third. The loop stops
                // once numChunks reaches 10, so one connection gives at most nine reads, 36864
                // bytes.
                do
                {
                    recvBytes = clientStream.Read(chunkBuffer, 0, chunkSize);
                    log.Info("Read " + recvBytes + " bytes");
                    // The copy always fits. Each read returns at most chunkSize bytes, and the
                    // buffer is grown by a whole chunk before every read that follows another.
                    Array.Copy(chunkBuffer, 0, requestBuffer, totalReceived, recvBytes);
                    totalReceived += recvBytes;
                    if (clientStream.DataAvailable)
                    {
                        // resize buffer in case of larger requests
                        log.Info("Resize the request buffer, adding another block");
                        numChunks++;
                        Array.Resize(ref requestBuffer, numChunks * chunkSize);
                    }
                } while (clientStream.DataAvailable && numChunks < 10); // allow only up to 10 chunks to avoid fake requests

                // Only the totalReceived bytes are parsed; the rest of the grown buffer is
                // zero-filled. A connection closed without data gives zero bytes, which protobuf
                // parses as a message with every field at its default.
                request = RequestTelegram.Parser.ParseFrom(requestBuffer, 0, totalReceived);
                log.Info("Request parsed <" + request + ">");
            }
            catch (Exception ex)
            {
                log.Error("Error parsing protobuffer containing request from client. Skip..." + ex.HResult + " " + ex.Message + "\nStack trace: \n" + ex.StackTrace);
                // A null request selects the malformed-request reply below.
                request = null;
            }

            if (request != null)
            {
                // Build the object containing the request
                Request requestObject = new Request()
                {
                    Telegram = request,
                    clientStream = clientStream
                };

                // switch for request type: group value requests are handled here,
                // the others are passed to a different thread that builds the response and sends it back
                switch (request.RequestType)
                {

                    // Group value requests are answered synchronously on the accept callback's
                    // thread. The types from ApciPropertyRead onward each get their own thread,
                    // and this method returns without waiting for it.
                    case AcpiTypes.ApciValueRead:
                        HandleGroupValueReadRequest(clientStream, request);
                        break;

                    case AcpiTypes.ApciValueResponse:
                        HandleGroupValueResponseRequest(clientStream, request);
                        break;

                    case AcpiTypes.ApciValueWrite:
                        HandleGroupValueWriteRequest(clientStream, request);
                        break;

                    case AcpiTypes.ApciPropertyRead:
                        Thread threadPVR = new Thread(HandlePropertyValueReadRequest);
                        // The handler is async void, so this thread runs only until its first
                        // await. The rest of the handler, including the reply on the client
                        // stream, continues wherever the awaited task resumes.
                        threadPVR.Start(requestObject);
                        break;

                    case AcpiTypes.ApciPropertyWrite:
                        Thread threadPVW = new Thread(HandlePropertyValueWriteRequest);
                        threadPVW.Start(requestObject);
                        break;

                    case AcpiTypes.ApciFunctionPropertyCommand:
                        Thread threadFPC = new Thread(HandleFunctionPropertyCommandRequest);
                        threadFPC.Start(requestObject);
                        break;

                    case AcpiTypes.ApciMemoryRead:
                        Thread threadMR = new Thread(HandleMemoryReadRequest);
                        threadMR.Start(requestObject);
                        break;

                    case AcpiTypes.ApciMemoryWrite:
                        Thread threadMW = new Thread(HandleMemoryWriteRequest);
                        threadMW.Start(requestObject);
                        break;

                    case AcpiTypes.ApciPhysAddrRead:
                        Thread threadPAC = new Thread(HandlePhysicalAddressCheckRequest);
                        threadPAC.Start(requestObject);
                        break;

                    case AcpiTypes.ApciPhysAddrSnoRead:
                        Thread threadPAR = new Thread(HandlePhysicalAddressReadRequest);
                        threadPAR.Start(requestObject);
                        break;

                    case AcpiTypes.ApciPhysAddrWrite:
                        Thread threadPAW = new Thread(HandlePhysicalAddressWriteRequest);
                        threadPAW.Start(requestObject);
                        break;

                    case AcpiTypes.ApciMaskVersionRead:
                        Thread threadMVR = new Thread(HandleDeviceDescriptionReadRequest);
                        threadMVR.Start(requestObject);
                        break;

                    case AcpiTypes.ApciRestart:
                        Thread threadR = new Thread(HandleDeviceRestartRequest);
                        threadR.Start(requestObject);
                        break;

                    default:
                        log.Warn("Request type " + request.RequestType + " is unimplemented");
                        // Unknown request types are still answered, so the client gets a reply
                        // instead of waiting on an open stream.
                        ResponseManager.SendSimpleResponseToClient(clientStream, ResultCodes.ResultcodeUnimplementedFunction, request);
                        break;
                }
            }
            else
            {
                // Could not parse: send response with bad request and end this thread
                log.Error("Error parsing the request from client!");
                ResponseManager.SendSimpleResponseToClient(clientStream, ResultCodes.ResultcodeMalformedRequest, request);
            }
        }

        /// <summary>
        /// Handle a request for GroupValueRead
        /// </summary>
        /// <param name="client">client network stream</param>
        /// <param name="request">request data read from protobuffer</param>
        public void HandleGroupValueReadRequest(NetworkStream client, RequestTelegram request)
        {
            // In an unchecked context the cast keeps only the low 16 bits, so a value of 0x12345
            // addresses group 0x2345.
            if (busManager.SendGroupValueRead(new GroupAddress((ushort)request.GroupAddress)))
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeOk, request);
            }
            else
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeUnknownError, request);
            }
        }

        /// <summary>
        /// Handle a request for GroupValueWrite
        /// </summary>
        /// <param name="client">client network stream</param>
        /// <param name="request">request data read from protobuffer</param>
        public void HandleGroupValueWriteRequest(NetworkStream client, RequestTelegram request)
        {
            ResultCodes resultCode;
            try
            {
                // Two different failure codes: a null value gives MalformedRequest, and an
                // exception while building the value gives BadParameter.
                GroupValue valueToBeWritten = FalconBusManager.GetGroupValue(request.DPTMain, request.DPTSub, request.Value);
                if (valueToBeWritten != null)
                {
                    if (busManager.SendGroupValueWrite(new GroupAddress((ushort)request.GroupAddress), valueToBeWritten))
                    {
                        resultCode = ResultCodes.ResultcodeOk;
                    }
                    else
                    {
                        resultCode = ResultCodes.ResultcodeUnknownError;
                    }
                }
                else
                {
                    resultCode = ResultCodes.ResultcodeMalformedRequest;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error parsing value for GroupValueWrite! " + ex.HResult + " " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
                resultCode = ResultCodes.ResultcodeBadParameter;
            }

            ResponseManager.SendSimpleResponseToClient(client, resultCode, request);
        }

        /// <summary>
        /// Handle a request for GroupValueResponse
        /// </summary>
        /// <param name="client">client network stream</param>
        /// <param name="request">request data read from protobuffer</param>
        public void HandleGroupValueResponseRequest(NetworkStream client, RequestTelegram request)
        {
            // Synchronous response. No callbacks needed, no ack in KNX for this telegram
            GroupValue valueToBeSent;
            try
            {
                valueToBeSent = FalconBusManager.GetGroupValue(request.DPTMain, request.DPTSub, request.Value);
            }
            catch (Exception ex)
            {
                log.Error("Error parsing value for GroupValueResponse! " + ex.HResult + " " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeBadParameter, request);
                return;
            }
            if (valueToBeSent != null)
            {
                // Send a response to synchronously tell the requester that the request has been processed
                if (busManager.SendGroupValueResponse(new GroupAddress((ushort)request.GroupAddress), valueToBeSent))
                {
                    ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeOk, request);
                }
                else
                {
                    ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeUnknownError, request);
                }
            }
            else
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeMalformedRequest, request);
            }
        }

        /// <summary>
        /// Handle a request for PropertyValueRead
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandlePropertyValueReadRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // Asynchronous response, wait for async method to send a response to the requester
            byte[] propertyValueRead = await busManager.SendPropertyValueReadAsync(new IndividualAddress((ushort)request.IndividualAddress), (byte)request.ObjectIndex,
                                                                                   (byte)request.PropertyID, request.StartIndex, request.NumberOfElements);
            if (propertyValueRead != null)
            {
                ResponseManager.SendByteResponseToClient(client, ResultCodes.ResultcodeOk, propertyValueRead, request);
            }
            else // return the error telegram
            {
                ResponseManager.SendByteResponseToClient(client, ResultCodes.ResultcodeUnknownError, null, request);
            }
        }

        /// <summary>
        /// Handle a request for PropertyValueWrite
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandlePropertyValueWriteRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // Asynchronous response, wait for async method to send a response to the requester
            bool propertyValueWritten;
            try
            {
                propertyValueWritten = await busManager.SendPropertyValueWriteAsync(new IndividualAddress((ushort)request.IndividualAddress), (byte)request.ObjectIndex,
                                                                               (byte)request.PropertyID, request.StartIndex, request.NumberOfElements,
                                                                               ConvertHexStringToByteArray(request.Value));
            }
            catch (Exception ex)
            {
                log.Error("Error parsing value for PropertyValueWrite! " + ex.HResult + " " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeBadParameter, request);
                return;
            }
            if (propertyValueWritten)
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeOk, request);
            }
            else
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeUnknownError, request);
            }
        }

        /// <summary>
        /// Handle a request for FunctionPropertyCommand
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandleFunctionPropertyCommandRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // KNX Standard: Return code 128 has the meaning: Function not understood or not supported. 
            int notSupportedReturnCode = 128;

            // Asynchronous response, wait for async method to send a response to the requester
            Knx.Falcon.FunctionPropertyResult functionPropertyCommandResult;
            try
            {
                functionPropertyCommandResult = await busManager.SendFunctionPropertyCommandAsync(new IndividualAddress((ushort)request.IndividualAddress),
                                                                    (byte)request.ObjectIndex, (byte)request.PropertyID, ConvertHexStringToByteArray(request.Value));
            }
            catch (Exception ex)
            {
                log.Error("Error parsing value for FunctionPropertyCommand! " + ex.HResult + " " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
                ResponseManager.SendFunctionPropertyResponseToClient(client, ResultCodes.ResultcodeBadParameter, null, notSupportedReturnCode, request);
                return;
            }

            // function is understood if return code is different from 128
            if (functionPropertyCommandResult != null && functionPropertyCommandResult.ReturnCode != notSupportedReturnCode)
            {
                // Reached only when a result came back and its return code is not 128. A null
                // result and code 128 both take the else branch, which sends UnknownError with
                // code 128 and no data.
                ResponseManager.SendFunctionPropertyResponseToClient(client, ResultCodes.ResultcodeOk, functionPropertyCommandResult.CommandData, functionPropertyCommandResult.ReturnCode, request);
            }
            else
            {
                ResponseManager.SendFunctionPropertyResponseToClient(client, ResultCodes.ResultcodeUnknownError, null, notSupportedReturnCode, request);
            }
        }

        /// <summary>
        /// Handle a request for MemoryRead
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandleMemoryReadRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // Asynchronous response, wait for async method to send a response to the requester
            byte[] memoryValueRead = await busManager.SendMemoryReadAsync(new IndividualAddress((ushort)request.IndividualAddress), request.StartIndex, request.NumberOfElements);
            if (memoryValueRead != null)
            {
                ResponseManager.SendByteResponseToClient(client, ResultCodes.ResultcodeOk, memoryValueRead, request);
            }
            else
            {
                ResponseManager.SendByteResponseToClient(client, ResultCodes.ResultcodeUnknownError, null, request);
            }
        }

        /// <summary>
        /// Handle a request for MemoryWrite
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandleMemoryWriteRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // Asynchronous response, wait for async method to send a response to the requester
            bool response = false;
            // With an empty MemoryWrites list, a single write is made at StartIndex with the bytes
            // from Value. When the list has entries, they are sent instead and StartIndex and
            // Value are not used.
            if (request.MemoryWrites.Count == 0)
            {
                try
                {
                    response = await busManager.SendMemoryWriteAsync(new IndividualAddress((ushort)request.IndividualAddress), request.StartIndex, ConvertHexStringToByteArray(request.Value));
                }
                catch (Exception ex)
                {
                    log.Error("Error parsing value for MemoryWrite! " + ex.HResult + " " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
                    ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeBadParameter, request);
                    return;
                }
            }
            else
            {
                response = await busManager.SendMemoryWritesAsync(new IndividualAddress((ushort)request.IndividualAddress), request.MemoryWrites);
            }
            if (response)
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeOk, request);
            }
            else
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeUnknownError, request);
            }
        }

        /// <summary>
        /// Handle a request for localDeviceDescriptorRead
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandlePhysicalAddressCheckRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // Asynchronous response, wait for async method to send a response to the requester
            CheckPhysicalAddressResult resultLocalDeviceDescriptorRead = await busManager.CheckPhysicalAddressPresentAsync(new IndividualAddress((ushort)request.IndividualAddress));
            // requestResult tells whether the check itself succeeded, and only then is deviceFound
            // passed on. A failed check is reported as UnknownError with deviceFound false.
            if (resultLocalDeviceDescriptorRead != null && resultLocalDeviceDescriptorRead.requestResult)
            {
                ResponseManager.SendDeviceFoundResponseToClient(client, ResultCodes.ResultcodeOk, resultLocalDeviceDescriptorRead.deviceFound, request);
            }
            else // return the error telegram 
            {
                ResponseManager.SendDeviceFoundResponseToClient(client, ResultCodes.ResultcodeUnknownError, false, request);
            }
        }

        /// <summary>
        /// Handle a request for PhysicalAddress read
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandlePhysicalAddressReadRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // Asynchronous response, wait for async method to send a response to the requester
            IndividualAddressAndSerialNumber[] physicalAddressRead = await busManager.SendPhysicalAddressReadAsync();
            // Only null counts as failure; any returned array, an empty one included, is sent with
            // Ok.
            if (physicalAddressRead != null)
            {
                ResponseManager.SendScanResponseToClient(client, ResultCodes.ResultcodeOk, physicalAddressRead, request);
            }
            else // return the error telegram
            {
                ResponseManager.SendScanResponseToClient(client, ResultCodes.ResultcodeUnknownError, null, request);
            }
        }

        /// <summary>
        /// Handle a request for physicalAddressWrite
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandlePhysicalAddressWriteRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            // The request's IndividualAddress is the address to assign; no target device is given
            // to this call.
            IndividualAddress newDeviceAddress = new IndividualAddress((ushort)request.IndividualAddress);

            // Asynchronous response, wait for async method to send a response to the requester
            if (await busManager.SendPhysicalAddressWriteAsync(newDeviceAddress))
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeOk, request);
            }
            else // return the error telegram
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeUnknownError, request);
            }
        }

        /// <summary>
        /// Handle a request for MaskVersionRead
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandleDeviceDescriptionReadRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            IndividualAddress deviceAddress = new IndividualAddress((ushort)request.IndividualAddress);

            // Asynchronous response, wait for async method to send a response to the requester
            DeviceInfo deviceInfoRead = await busManager.SendDeviceDescriptionReadAsync(deviceAddress);
            if (deviceInfoRead != null)
            {
                ResponseManager.SendDeviceDescriptionResponseToClient(client, ResultCodes.ResultcodeOk, deviceInfoRead.deviceType, deviceInfoRead.manufacturerID, deviceInfoRead.applicationVersion, request);
            }
            else // return the error telegram
            {
                // On failure the description fields are filled with an empty type and zero IDs, so
                // the reply keeps its shape.
                ResponseManager.SendDeviceDescriptionResponseToClient(client, ResultCodes.ResultcodeUnknownError, "", 0, 0, request);
            }
        }

        /// <summary>
        /// Handle a request for RestartDevice
        /// </summary>
        /// <param name="parameters">containing client network stream and request data read from protobuffer</param>
        public async void HandleDeviceRestartRequest(Object parameters)
        {
            Request requestObjectInThread = (Request)parameters;
            RequestTelegram request = requestObjectInThread.Telegram;
            NetworkStream client = requestObjectInThread.clientStream;

            IndividualAddress deviceAddress = new IndividualAddress((ushort)request.IndividualAddress);

            // Asynchronous response, wait for async method to send a response to the requester
            if (await busManager.SendDeviceRestartAsync(deviceAddress))
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeOk, request);
            }
            else // return the error telegram
            {
                ResponseManager.SendSimpleResponseToClient(client, ResultCodes.ResultcodeUnknownError, request);
            }
        }

        // PROCESSING ARRIVED MESSAGES
        /// <summary>
        /// Callback for receiving a GroupValueRead
        /// </summary>
        /// <param name="sender">KNX object</param>
        /// <param name="telegram">KNX data</param>
        public void GroupValueReadCallback(object sender, GroupEventArgs telegram)
        {
            log.Info("Arrived GroupValueRead from source <" + (string)telegram.SourceAddress + "> to address <" + (string)telegram.DestinationAddress + ">");
        }

        /// <summary>
        /// Callback for receiving a GroupValue in any case (by a GroupValueRead or GroupValueResponse or GroupValueWrite)
        /// </summary>
        /// <param name="sender">KNX object</param>
        /// <param name="telegram">KNX data</param>
        public void GroupValueCallback(object sender, GroupEventArgs telegram)
        {
            log.Info("Arrived GroupValue (type " + telegram.EventType + ") from source <" + (string)telegram.SourceAddress + "> to address <" + (string)telegram.DestinationAddress + "> with value <" + telegram.Value + ">");
        }

        /// <summary>
        /// Callback for receiving a connection status change
        /// </summary>
        /// <param name="sender">KNX object</param>
        /// <param name="telegram">KNX data</param>
        public void ConnectionStateCallback(object sender, EventArgs status)
        {
            // The state is re-read from busManager rather than taken from the event args, and at
            // most one branch runs. A Broken link signals restartKnxd and then disconnects. If
            // that disconnect later reports Closed, the Closed branch reconnects.
            if (busManager.KNXConnectionIsOpen())
            {
                log.Info("Connection status with KNX is changed to 'Open'");
                // connectedEvent is optional. restartKnxd and killEvent are used without a check
                // and must be supplied with the parameters.
                if (parameters.connectedEvent != null)
                {
                    parameters.connectedEvent.Set();
                }
            }
            else if (busManager.KNXConnectionIsBroken())
            {
                log.Error("Connection status with KNX is changed to 'Broken' - try to restart knxd (if needed)");
                parameters.restartKnxd.Set();
                log.Error("Disconnecting from KNX");
                busManager.DisconnectFromKNX();
            }
            else if (busManager.KNXConnectionIsClosed())
            {
                log.Error("Connection status with KNX is changed to 'Closed'");
                log.Error("Reconnecting to KNX");
                busManager.ConnectToKNX(false);
            }
        }


        /// <summary>
        /// Convert string in byte array. 
        /// </summary>
        /// <param name="hexString">string to be converted</param>
        /// <returns>byte array resulting from parsing</returns>
        public static byte[] ConvertHexStringToByteArray(string hexString)
        {
            // Two hex digits make one byte: "0A1F" gives { 0x0A, 0x1F }, and an empty string gives
            // an empty array. A non-hex pair makes byte.Parse throw FormatException. HexNumber
            // allows leading and trailing white space, so a pair such as " A" parses as 0x0A.
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "The binary key cannot have an odd number of digits: {0}", hexString));
            }

            byte[] HexAsBytes = new byte[hexString.Length / 2];
            for (int index = 0; index < HexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                HexAsBytes[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return HexAsBytes;
        }

        /// <summary>
        /// Test if a string contains only hex digits
        /// </summary>
        /// <param name="hexString">string to be tested</param>
        /// <param name="allowSpaces">true if a blank space is accepted</param>
        /// <returns>true if tested strings contains only hex digit, false otherwise</returns>
        public static bool StringIsHex(string hexString, bool allowSpaces)
        {
            foreach (char c in hexString)
            {
                // Both letter cases pass, and a space passes only when allowSpaces is true. An
                // empty string returns true because the loop never runs.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && ((c < 'A' || c > 'F')) && (!allowSpaces || c != ' '))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
