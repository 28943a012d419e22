/*
 * Builds protobuf reply messages for a client request, writes each one to the client's
 * NetworkStream and then ends the connection. Every public method follows the same path: it
 * creates the message and its nested SimpleResponse, copies RequestId only when a request is
 * given, sets the result code, serializes with ToByteArray and writes the bytes in a single call.
 * Bytes go out raw, with no length prefix. Failures are logged and swallowed, and the finally
 * block always closes the socket, so each connection carries exactly one reply.
 */
using System;
using System.Net.Sockets;
using Google.Protobuf;

namespace KNX_Middleware
{
    public class ResponseManager
    {

        /// <summary>
        /// One logger for the class, named after the declaring type found by reflection.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ResponseManager()
        {

        }

        /// <summary>
        /// Called from every sender's finally block, so it logs its own errors instead of throwing.
        /// The Socket is read from the stream first, because closing the stream comes before the
        /// socket shutdown. Both Close calls give pending data up to 500 ms to be sent.
        /// </summary>
        private static void CloseClientSocket(NetworkStream clientStream)
        {
            Socket endClient = clientStream.Socket;
            try
            {
                log.Info("Closing client socket");
                clientStream.Close(500);
                endClient.Shutdown(SocketShutdown.Both);
                endClient.Close(500);
            }
            catch (Exception e)
            {
                log.Error("Error closing client socket! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
        }

        /// <summary>
        /// The bare reply form: it carries only the request id and result code, for example when
        /// there is no payload to return.
        /// </summary>
        public static void SendSimpleResponseToClient(NetworkStream client, ResultCodes resultCode, RequestTelegram request)
        {
            try
            {
                SimpleResponse response = new SimpleResponse();
                // A null request, such as when parsing failed, leaves RequestId at its protobuf
                // default, but the result code is still sent.
                if (request != null)
                {
                    response.RequestId = request.RequestId;
                }
                response.ResultCode = resultCode;
                // This is the only sender that logs the message and its encoded length.
                log.Info("Sending response to client: " + response.ToString());
                byte[] responseInBytes = response.ToByteArray();
                log.Info("Packet response len " + responseInBytes.Length);
                client.Write(responseInBytes);
            }
            catch(Exception e)
            {
                log.Error("Error sending simple response to client! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                CloseClientSocket(client);
            }
        }

        /// <summary>
        /// Wraps a SimpleResponse with a byte payload.
        /// </summary>
        public static void SendByteResponseToClient(NetworkStream client, ResultCodes resultCode, byte[] bytes, RequestTelegram request)
        {
            try
            {
                ByteResponse byteResponse = new ByteResponse();
                byteResponse.SimpleResponse = new SimpleResponse();
                if (request != null)
                {
                    byteResponse.SimpleResponse.RequestId = request.RequestId;
                }
                byteResponse.SimpleResponse.ResultCode = resultCode;
                if (bytes != null)
                {
                    //We cant send null this way
                    byteResponse.Bytes = Google.Protobuf.ByteString.CopyFrom(bytes);
                }
                else
                {
                    // The client therefore gets the same message for a null array as for a
                    // zero-length one.
                    byteResponse.Bytes = ByteString.Empty;
                }

                byte[] responseInBytes = byteResponse.ToByteArray();
                client.Write(responseInBytes);
                
            }
            catch (Exception e)
            {
                log.Error("Error sending byte response to client! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                CloseClientSocket(client);
            }
        }

        /// <summary>
        /// Carries two separate codes: the middleware's ResultCodes in the nested SimpleResponse,
        /// and the device's int return code at the top level. With Success and a returnCode of 0,
        /// for example, both codes travel separately.
        /// </summary>
        public static void SendFunctionPropertyResponseToClient(NetworkStream client, ResultCodes resultCode, byte[] bytes, int returnCode, RequestTelegram request)
        {
            try
            {
                // The nesting must be built bottom-up, because the nested messages are null until
                // they are assigned here.
                FunctionPropertyResponse response = new FunctionPropertyResponse();
                response.ByteResponse = new ByteResponse();
                response.ByteResponse.SimpleResponse = new SimpleResponse();
                if (request != null)
                {
                    response.ByteResponse.SimpleResponse.RequestId = request.RequestId;
                }
                response.ByteResponse.SimpleResponse.ResultCode = resultCode;
                response.ResultCode = returnCode;
                if (bytes != null)
                {
                    //We cant send null this way
                    response.ByteResponse.Bytes = Google.Protobuf.ByteString.CopyFrom(bytes);
                }
                else
                {
                    // Null and empty data are sent the same way here, as in the byte reply.
                    response.ByteResponse.Bytes = ByteString.Empty;
                }
                byte[] responseInBytes = response.ToByteArray();
                client.Write(responseInBytes);

            }
            catch (Exception e)
            {
                log.Error("Error sending function property response to client! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                CloseClientSocket(client);
            }
        }

        /// <summary>
        /// Sends a yes/no result together with the usual id and result code.
        /// </summary>
        public static void SendDeviceFoundResponseToClient(NetworkStream client, ResultCodes resultCode, bool deviceFound, RequestTelegram request)
        {
            try
            {
                DeviceFoundResponse deviceFoundResponse = new DeviceFoundResponse();
                deviceFoundResponse.SimpleResponse = new SimpleResponse();
                if(request != null)
                {
                    deviceFoundResponse.SimpleResponse.RequestId = request.RequestId;
                }
                deviceFoundResponse.SimpleResponse.ResultCode = resultCode;
                deviceFoundResponse.DeviceFound = deviceFound;
                byte[] responseInBytes = deviceFoundResponse.ToByteArray();
                client.Write(responseInBytes);

            }
            catch (Exception e)
            {
                log.Error("Error sending byte response to client! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                CloseClientSocket(client);
            }
        }

        /// <summary>
        /// Sends one ScanResult per address/serial pair, in the order of the input array.
        /// </summary>
        public static void SendScanResponseToClient(NetworkStream client, ResultCodes resultCode, IndividualAddressAndSerialNumber[] individualAddresses, RequestTelegram request)
        {
            try
            {
                ScanResponse individualAddressesResponse = new ScanResponse();
                individualAddressesResponse.SimpleResponse = new SimpleResponse();
                if(request != null)
                {
                    individualAddressesResponse.SimpleResponse.RequestId = request.RequestId;
                }
                individualAddressesResponse.SimpleResponse.ResultCode = resultCode;
                // A null array yields a reply with an empty ScanResults list rather than an error.
                if (individualAddresses != null)
                {
                    for (int i = 0; i < individualAddresses.Length; i++)
                    {
                        ScanResult result = new ScanResult();
                        result.IndividualAddress = individualAddresses[i].individualAddress.FullAddress;
                        // The serial number is copied into an immutable ByteString; a null serial
                        // makes CopyFrom throw, so that case is logged and nothing is written
                        // before the socket closes.
                        result.SerialNumber = Google.Protobuf.ByteString.CopyFrom((byte[])individualAddresses[i].serialNumber);
                        individualAddressesResponse.ScanResults.Add(result);
                    }
                }
                byte[] responseInBytes = individualAddressesResponse.ToByteArray();
                client.Write(responseInBytes);

            }
            catch (Exception e)
            {
                log.Error("Error sending individual address response to client! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                CloseClientSocket(client);
            }
        }

        /// <summary>
        /// Reports the device type, manufacturer id and application version next to the usual id
        /// and result code.
        /// </summary>
        public static void SendDeviceDescriptionResponseToClient(NetworkStream client, ResultCodes resultCode, string deviceType, uint manufacturerID, uint applicationVersion, RequestTelegram request)
        {
            try
            {
                DeviceDescriptionResponse response = new DeviceDescriptionResponse();
                response.SimpleResponse = new SimpleResponse();
                if (request != null)
                {
                    response.SimpleResponse.RequestId = request.RequestId;
                }
                response.SimpleResponse.ResultCode = resultCode;
                // Protobuf string fields reject null, so a null deviceType throws here: the error
                // is logged and the socket is closed with nothing written.
                response.DeviceType = deviceType;
                response.ManufacturerId = manufacturerID;
                response.ApplicationVersion = applicationVersion;

                byte[] responseInBytes = response.ToByteArray();
                client.Write(responseInBytes);

            }
            catch (Exception e)
            {
                log.Error("Error sending device description response to client! " + e.HResult + " " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                CloseClientSocket(client);
            }
        }

    }
}
