/*
 * Bridges the field bus to local TCP clients. ThreadMain creates the bus manager, attaches
 * callbacks and retries the bus connection every 500 ms until it opens or the kill event fires. It
 * then opens a loopback listener, re-armed after every accept, and blocks until killed. Each
 * group-value event starts its own thread, which converts the telegram to a protobuf message,
 * frames it as SOH, two length bytes, escaped payload and EOH, and sends it to every client under
 * clientListLock, dropping any client whose send fails. ConnectionStateCallback reacts to bus
 * state changes, and Dispose tears down the clients, then the listener, then the bus.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Knx.Falcon;
using log4net;
using KNX_Middleware;
using System.Collections.Generic;

namespace KNX_Middleware
{
    public class BusMonitor : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private static readonly int listeningPort = 45401;
        /// <summary>
        /// Passed to every ConnectToKNX call, both the first connection and the reconnect after a
        /// close.
        /// </summary>
        private static readonly bool connectInBusMonitorMode = false;

        private FalconConnectionParameters parameters;
        private FalconBusManager busManager;

        private TcpListener listenSocket;
        private List<Socket> clientList;
        /// <summary>
        /// Guards clientList between the accept callback, which adds sockets, and the per-telegram
        /// sender threads, which send to sockets and remove them, and Dispose, which closes them.
        /// </summary>
        private readonly Object clientListLock = new Object();

        public BusMonitor()
        {
            try
            {
                // Binding to loopback stops the listener from being reached from other hosts;
                // DoAcceptCallback still checks each peer address.
                IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                listenSocket = new TcpListener(ipAddress, listeningPort);
            }
            catch (Exception ex)
            {
                log.Fatal("BusMonitor failed to open listening socket " + ex.HResult + ": " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
            }

            clientList = new List<Socket>();
        }

        ~BusMonitor()
        {
            Dispose();
        }

        /// <summary>
        /// Each teardown step is wrapped in its own try, so a failure closing clients still lets
        /// the listener and the bus connection be closed.
        /// </summary>
        public void Dispose()
        {
            // First, close all client sockets
            try
            {
                log.Info("BusMonitor closing clients sockets");
                lock (clientListLock)
                {
                    foreach (Socket socket in clientList)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        socket.Dispose();
                    }
                    clientList.Clear();
                }
            }
            catch(Exception e)
            {
                log.Error("BusMonitor failed to clear the clients list " + e.HResult + ": " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }

            // Then, close listening socket
            try
            {
                log.Info("BusMonitor closing listening socket");
                listenSocket.Stop();
            }
            catch(Exception e)
            {
                log.Error("BusMonitor failed to close listening socket " + e.HResult + ": " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            
            // Lastly, close connection with KNX network
            try
            {
                log.Info("BusMonitor disposing bus manager");
                if (busManager != null)
                {
                    log.Info("BusMonitor disconnecting from KNX");
                    // Callbacks are detached before disconnecting; otherwise the state change
                    // caused by the disconnect could reach ConnectionStateCallback, whose closed
                    // branch reconnects to the bus.
                    DetachKNXCallbacks();
                    busManager.DisconnectFromKNX();
                    busManager.Dispose();
                }
            }
            catch(Exception e)
            {
                log.Error("BusMonitor failed to dispose bus monitor object " + e.HResult + ": " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
        }

        public void AttachKNXCallbacks()
        {
            if (busManager != null)
            {
                // GroupValueCallback is registered once: the group value event carries read requests
                // and value telegrams alike, so both kinds are forwarded to clients the same way.
                busManager.AddBlockForStateChangedEvent(ConnectionStateCallback);
                busManager.AddBlockForGroupValueReceivedEvent(GroupValueCallback);
            }
        }

        public void DetachKNXCallbacks()
        {
            if (busManager != null)
            {
                busManager.DeleteBlockForStateChangedEvent(ConnectionStateCallback);
                busManager.DeleteBlockForGroupValueReceivedEvent(GroupValueCallback);
            }
        }

        public void ThreadMain(object connectionParams)
        {
            try
            {
                bool stopProcess = false;
                // The thread argument must be a FalconConnectionParameters; any other type throws
                // here and ends the thread through the catch below.
                parameters = (FalconConnectionParameters)connectionParams;
                busManager = new FalconBusManager(parameters);

                log.Info("BusMonitor thread start.");

                AttachKNXCallbacks();

                // Try to connect continuously to the KNX bus to retrieve data    
                log.Info("BusMonitor trying to connecting to KNX");
                
                stopProcess = false;
                // Connection attempts repeat until the link reports open or the kill event fires.
                // The 500 ms wait means a failing bus is retried about twice a second.
                while (!busManager.KNXConnectionIsOpen() && !stopProcess)
                {
                    busManager.ConnectToKNX(connectInBusMonitorMode);
                    // WaitOne returns true only when the kill event is signalled, so a timeout
                    // keeps the retry loop going.
                    stopProcess = parameters.killEvent.WaitOne(500);
                }

                log.Info("BusMonitor connected to KNX, starting the main loop");

                if (!stopProcess)
                {
                    // Clients are accepted only after the bus is connected, and never if the
                    // thread was killed while connecting.
                    listenSocket.Start();
                    listenSocket.BeginAcceptSocket(DoAcceptCallback, null);

                    stopProcess = false;
                    while (!stopProcess)
                    {
                        // The thread just waits here; the real work happens in the accept callback
                        // and in the telegram threads. A signalled kill event ends the loop at
                        // once, not after the full 5 s.
                        stopProcess = parameters.killEvent.WaitOne(5000);
                    }

                    listenSocket.Stop();
                }

                log.Info("BusMonitor thread stopping.");
            }
            catch(Exception e)
            {
                log.Error("BusMonitor error " + e.HResult  + " " + e.Message + "\n" + e.StackTrace);
            }
        }

        private void DoAcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Once the listener is stopped, this completes with an exception, which the catch
                // below logs.
                Socket socket = listenSocket.EndAcceptSocket(ar);

                IPEndPoint clientPoint = socket.RemoteEndPoint as IPEndPoint;
                // Any peer that is not loopback is closed at once and never added to clientList,
                // so it receives no telegrams.
                if (clientPoint.Address.ToString() != "127.0.0.1")
                {
                    log.Error("Someone from address " + clientPoint.Address.ToString() + " is trying to connect to BusMonitor... Access denied, closing connection");
                    
                    // Close the socket as soon as possibile. The recipient do not have to be able to know the result of close, so we don't have to wait a Timeout
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }
                else
                {                    
                    // This is a critical section, when accessing the list
                    {
                        lock (clientListLock)
                        {
                            clientList.Add(socket);
                        }
                    }

                    log.Info("Added new client " + clientPoint.Address.ToString());
                }
            }
            catch(Exception e)
            {
                log.Error("BusMonitor failed to accept new client connection " + e.HResult + ": " + e.Message + "\nStackTrace: \n" + e.StackTrace);
            }
            finally
            {
                try
                {
                    // Runs on every path, so one failed or rejected accept does not stop the
                    // listener from taking further clients. After Stop this call fails and the
                    // failure is only logged.
                    listenSocket.BeginAcceptSocket(DoAcceptCallback, null);
                }
                catch(Exception e)
                {
                    log.Error("BusMonitor failed to begin to accept new client connections " + e.HResult + ": " + e.Message + "\nStackTrace: \n" + e.StackTrace);
                }
            }
        }

        public void TelegramCallback(object sender, KnxMessageEventArgs telegram)
        {
            // Each telegram is converted and sent on a new thread, so the bus event handler does
            // not block on socket sends.
            Thread telegramThread = new Thread(new ParameterizedThreadStart(SendTelegramToClients));

            FalconTelegramConverter telegramConverter = new FalconTelegramConverter(telegram);

            telegramThread.Start(telegramConverter);
        }

         public void GroupValueCallback(object sender, GroupEventArgs args)
         {
             Thread telegramThread = new Thread(new ParameterizedThreadStart(SendTelegramToClients));

             log.Info("Group value callback called! (sender " + sender?.ToString() + ")");
             FalconTelegramConverter telegramConverter = new FalconTelegramConverter(args);
             log.Info("Group value event converted!");

             log.Info("Start thread to send telegrams to clients!");
             telegramThread.Start(telegramConverter);
             log.Info("Group value callback end!");
         }



        public void SendTelegramToClients(object telegram)
        {
            FalconTelegramConverter telegramToSend = (FalconTelegramConverter)telegram;

            List<Socket> deadSocketList = new List<Socket>();
            
            // A null result skips all sending, and only an error is logged.
            BusMonitorTelegram telegramMsg = telegramToSend.ConvertToBusMonitorTelegram();
            if (telegramMsg != null)
            {
                // This text form goes only into the log; clients receive the framed protobuf bytes
                // built below.
                string telegramString = "RECVDGRAM|" + telegramToSend.Tpci.ToString() + "|" + telegramToSend.Apci + "|" +
                    telegramToSend.IsRepeated.ToString() + "|" + telegramToSend.IsSecure.ToString() + "|" +
                    telegramToSend.SourceAddressString + "|" + telegramToSend.DestinationAddressString + "|" +
                    telegramToSend.SizeInBit.ToString() + "|" + telegramToSend.HexValue + "\n";

                log.Info("Arrived telegram " + telegramString);
                
                byte SOH = 0x02;
                byte EOH = 0x03;
                byte ESC = 0x1B;

                byte[] pb = telegramMsg.ToByteArray();
                log.Info("Telegram original payload " + BitConverter.ToString(pb));

                // Capacity is 2n for a payload where every byte needs escaping, plus one SOH byte,
                // two length bytes and one EOH byte. Writing starts at index 3, after the header.
                byte[] buffer = new byte[(pb.Length * 2) + 1 + 2 + 1]; // Worst case, all bytes are escaped, plus header and footer + the size of the message
                buffer[0] = SOH;

                int i, j;
                // Any payload byte equal to SOH, EOH or ESC is preceded by ESC, so a bare SOH or
                // EOH inside the frame only ever marks its start or end.
                for (i = 0, j = 3; i < pb.Length; ++i, ++j)
                {
                    if (pb[i] == SOH || pb[i] == EOH || pb[i] == ESC)
                    {
                        buffer[j] = ESC;
                        ++j;
                    }
                    buffer[j] = pb[i];
                }

                // The length counts escaped bytes. For a payload 08 02 10, the 02 is escaped, so j
                // ends at 7 and the size is 4. GetBytes(4) reversed on a little-endian host gives
                // 00 00 00 04, bytes 2 and 3 become the big-endian header 00 04, and the sent
                // frame is 02 00 04 08 1B 02 10 03.
                byte[] rawSize = BitConverter.GetBytes(j - 3);

                if (BitConverter.IsLittleEndian)
                    Array.Reverse(rawSize);

                buffer[1] = rawSize[2];
                buffer[2] = rawSize[3];

                // After the loop j points just past the last payload byte, so EOH lands directly
                // behind it and totalSize is the frame length.
                buffer[j] = EOH;
                ++j;

                int totalSize = j;

                log.Info("Sending buffer " + BitConverter.ToString(buffer, 0, totalSize));

                // This is a critical section, when accessing the list
                {
                    lock (clientListLock)
                    {
                        // Sending happens while the lock is held, so sends from concurrent
                        // telegram threads never interleave on a socket, and new accepts wait
                        // until the send finishes.
                        foreach (Socket client in clientList)
                        {
                            try
                            {
                                log.Info("Sending telegram from " + telegramToSend.SourceAddressString + " on " + telegramToSend.DestinationAddressString + " to client " + client.RemoteEndPoint?.ToString());
                                client.Send(buffer, 0, totalSize, SocketFlags.None);
                            }
                            catch (Exception ex)
                            {
                                log.Error("BusMonitor failed to sent client " + client.RemoteEndPoint?.ToString() +
                                          " arrived telegram... Closing his connection. " + ex.HResult + ": " + ex.Message + "\nStackTrace: \n" + ex.StackTrace);
                                deadSocketList.Add(client);
                            }
                        }

                        // Failed clients are removed only after the foreach, because removing from
                        // a List while it is being enumerated throws.
                        foreach (Socket deadClient in deadSocketList)
                        {
                            deadClient.Shutdown(SocketShutdown.Both);
                            deadClient.Close();
                            clientList.Remove(deadClient);
                            deadClient.Dispose();
                        }
                    }
                }
            }
            else
            {
                log.Error("Unable to convert telegram to protobuf");
            }

            deadSocketList.Clear();
        }

        public void ConnectionStateCallback(object sender, EventArgs status)
        {
            log.Info("Connection status with KNX is changed to 'Open'");
            // An open link signals connectedEvent, if one was supplied, so whoever waits on it can
            // go on.
            if (busManager.KNXConnectionIsOpen() == true)
            {
                if (parameters.connectedEvent != null)
                {
                    parameters.connectedEvent.Set();
                }
            }
            else
            {
                if (busManager.KNXConnectionIsBroken() == true)
                {
                    log.Error("Connection status with KNX is changed to 'Broken' - try to restart knxd (if needed)");
                    // A broken link signals restartKnxd and then disconnects, leaving recovery to
                    // whoever handles that event.
                    parameters.restartKnxd.Set();

                    log.Error("Disconnecting from KNX");
                    busManager.DisconnectFromKNX();                    
                }
                else if (busManager.KNXConnectionIsClosed() == true)
                {
                    log.Error("Connection status with KNX is changed to 'Closed'");

                    log.Error("Restoring KNX event callbacks");
                    // Callbacks are detached and then re-attached before reconnecting, so each
                    // handler ends up registered once on the bus manager before the new connection
                    // attempt.
                    DetachKNXCallbacks();
                    AttachKNXCallbacks();

                    log.Error("Reconnecting to KNX");                    
                    busManager.ConnectToKNX(connectInBusMonitorMode);
                }
            }
        }
    }
}
