/*
 * Runs a KNX middleware host. Main loads log4net settings, parses the command line and passes the
 * options to NonStaticMainAsync on a new Program instance. That method unlocks the Falcon
 * manufacturer SDK and builds connection parameters for IP routing, IP tunneling or a locally
 * spawned knxd. It then starts the request manager thread, waits for it to join the bus, starts
 * the bus monitor thread and loops forever watching for knxd restart requests. The threads share
 * three wait handles passed inside the connection parameters. On shutdown the Unloading handler
 * joins the threads, then stops the watchdog and knxd in that order.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using Knx.Falcon;
using Knx.Falcon.ManufacturerSdk;
using log4net;
using log4net.Config;
using log4net.Util;

namespace KNX_Middleware
{
    class Program
    {
         /// <summary>
         /// Static because Main and the parse callbacks use it; it stays null until Main configures
         /// log4net, so nothing may log before that point.
         /// </summary>
         static ILog log = null;

        static void Main(string[] args)
        {
            // The repository is the entry assembly's, so loggers created by GetLogger below write
            // with the settings read from this fixed file.
            XmlConfigurator.Configure (LogManager.GetRepository (Assembly.GetEntryAssembly ()), new FileInfo ("/opt/falcon/log4net.config"));
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
            try {
           
                log.Info ( HeadingInfo.Default);
                // Only one callback runs: RunOptionsAsync on success, which blocks while the
                // driver runs, otherwise HandleParseError.
                Parser.Default.ParseArguments<CommandLineOptions> (args)
                .WithParsed<CommandLineOptions>(opts => RunOptionsAsync(opts))
                .WithNotParsed<CommandLineOptions>(errs => HandleParseError(errs));
            } catch (Exception ex) {
                // Also catches anything that escapes RunOptionsAsync, since it runs inside this
                // parse call.
                log.Fatal("Error parsing command line options: "+ex.HResult+" "+ex.Message+"\n"+ex.StackTrace);
            }


        }

        /// <summary>
        /// Runs synchronously despite the name; the instance it creates owns all thread, event and
        /// process state, so the static side holds only the logger.
        /// </summary>
        private static void RunOptionsAsync(CommandLineOptions opts)
        {
            log.Info("RunOptions called with values : \n" + opts);
            Program p = new Program();

            p.NonStaticMainAsync(opts);
        }

        private static void HandleParseError(IEnumerable<Error> errs)
        {
            // Each error becomes its own line prefixed with " - ", so two errors give the header
            // followed by " - e1\n - e2\n", logged as one Fatal entry.
            string errs_text = "Error parsing command line options: ";
            foreach (Error e in errs)
            {
                errs_text += " - ";
                errs_text += e.ToString();
                errs_text += "\n";
            }
            log.Fatal(errs_text);
        }

        /// <summary>
        /// Answers the SDK unlock challenge: it loads an RSA private key from XML key parameters
        /// and returns the challenge decrypted with PKCS#1 v1.5 padding. Passed to KnxBus.Unlock as
        /// its callback.
        /// </summary>
        private static byte[] Callback(byte[] challenge)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(@"<RSAKeyValue>
                                        <Modulus>YOUR_MODULUS</Modulus>
                                        <Exponent>YOUR_EXPONENT</Exponent>
                                        <P>YOUR_P</P>
                                        <Q>YOUR_Q</Q>
                                        <DP>YOUR_DP</DP><DQ>YOUR_DQ</DQ>
                                        <InverseQ>YOUR_INVERSEQ</InverseQ>
                                        <D>YOUR_D</D>
                                    </RSAKeyValue>");
                return rsa.Decrypt(challenge, RSAEncryptionPadding.Pkcs1);
            }
        }

        /// <summary>
        /// StopThreads joins both; if either is still null the join throws, and the failure is only
        /// logged.
        /// </summary>
        Thread busMonitorThread;
        Thread requestManagerThread;

        /// <summary>
        /// Created once in NonStaticMainAsync; their ThreadMain methods are the thread bodies.
        /// </summary>
        BusMonitor busMonitor;
        RequestManager requestManager;

        EventWaitHandle startedEvent;   //signaled by request manager when it has joined the network and got its own individual address
        /// <summary>
        /// Manual reset: one Set stays set until StopThreads resets it, so both threads see it
        /// whether or not they are waiting at that moment.
        /// </summary>
        EventWaitHandle killEvent;      //signaled by us to make sure all the threads leave
        EventWaitHandle restartKnxd;    //signaled by one thread when it thinks a restart of knxd is required (maybe because of loss of ip network interface and its respective subnet change). monitored by a background task

        Process knxdProcess;            //knxd process we have spawn
        Process knxdWatchdogProcess;    //knxd watchdog process we have spawn
        /// <summary>
        /// Keeps the SIGTERM registration referenced for the lifetime of the process.
        /// </summary>
        PosixSignalRegistration sigtermRegistration;


        /// <summary>
        /// Does not return while running: after setup it polls restartKnxd forever. The only ways
        /// out are the early return when knxd fails to start, an exception, or process exit.
        /// </summary>
        public void NonStaticMainAsync(CommandLineOptions commandLineOptions)
        {

            FalconConnectionParameters connectionParameters = null;
            // Subscribed before anything is started, so the shutdown cleanup is in place as soon
            // as knxd, the watchdog or the threads exist.
            AssemblyLoadContext.Default.Unloading += Default_Unloading;
            // Since .NET 10 the runtime no longer exits gracefully on SIGTERM; exiting here raises Unloading.
            sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => Environment.Exit(0));
            // A failed unlock is logged and startup continues regardless.
            if (!KnxBus.Unlock(manufacturerId,
                keyNumber,
                 Callback))
            {
                log.Fatal("Error unlocking Falcon Manufacturer SDK... Some functionality will not work!");
            }

            // "ip" routes and "ipt" tunnels to the given address and port. "tpuarts" and any other
            // value, null included, tunnel to a knxd that this method spawns on localhost.
            switch (commandLineOptions.Connectiontype)
            {
                case "ip":
                    {
                        // The ushort cast wraps out-of-range ports instead of failing; for
                        // example, 70000 becomes 4464.
                        connectionParameters = new FalconConnectionParameters(
                            FalconConnectionParameters.KNXConnectionType.KNXIPRouting,
                            commandLineOptions.LocalIndividualAddress,
                            commandLineOptions.EnableKNXSecure,
                            commandLineOptions.KeyArchive,
                            commandLineOptions.KeyArchiveSecret,
                            commandLineOptions.IPAddress,
                            (ushort)commandLineOptions.Port,
                            "/dev/obrevioKNX");
                        break;
                    }
                case "ipt":
                    {
                        connectionParameters = new FalconConnectionParameters(
                            FalconConnectionParameters.KNXConnectionType.KNXIPTunneling,
                            commandLineOptions.LocalIndividualAddress,
                            commandLineOptions.EnableKNXSecure,
                            commandLineOptions.KeyArchive,
                            commandLineOptions.KeyArchiveSecret,
                            commandLineOptions.IPAddress,
                            (ushort)commandLineOptions.Port,
                            "/dev/obrevioKNX");
                        break;
                    }
                case "tpuarts":
                default:
                    {
                        // Points at localhost port 3671, so the knxd started below must accept
                        // tunneling there; StartKNXD enables its server and tunneling flags.
                        connectionParameters = new FalconConnectionParameters(
                            FalconConnectionParameters.KNXConnectionType.KNXIPTunneling,
                            commandLineOptions.LocalIndividualAddress,
                            commandLineOptions.EnableKNXSecure,
                            commandLineOptions.KeyArchive,
                            commandLineOptions.KeyArchiveSecret,
                             "127.0.0.1",
                              3671,
                            "/dev/obrevioKNX");
                        log.Info("To connect with "+connectionParameters.connectionType+" at localhost, we need to start the knxd service");
                        StopKNXDWatchdog(); //stop watchdog, avoid it to interfere
                        StopKNXD(); //Make sure if there was a knxd process running, stop it
                        if (!StartKNXD(connectionParameters, commandLineOptions.EnableRouting,commandLineOptions.EnableTunneling,commandLineOptions.DiscoveryName))
                        {
                            log.Fatal("Error starting knxd service");
                            // Returning here skips thread start-up; Main then returns and the
                            // Unloading handler runs when the process ends.
                            return;
                        }
                        StartKNXDWatchdog(); //start watchdog again
                        break;
                    }
            }

            log.Info("Falcon KNX Driver START");

            try
            {
                // All three handles must exist before StartThreads, because the threads receive
                // them only through the connection parameters set next.
                startedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
                killEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Auto reset: each WaitOne below consumes one signal, so several signals between
                // two polls cause a single restart.
                restartKnxd = new EventWaitHandle(false, EventResetMode.AutoReset);
                connectionParameters.connectedEvent = startedEvent;
                connectionParameters.killEvent = killEvent;
                connectionParameters.restartKnxd = restartKnxd;

                requestManager = new RequestManager();
                busMonitor = new BusMonitor();

                StartThreads(connectionParameters);

                while (true)
                {
                    if (restartKnxd.WaitOne(500))
                    { //we need to restart knxd, some thread has detected a network change, restart and rebuild the responsibilities
                        // Only the literal "tpuarts" option stops knxd. For "ip", "ipt" or other
                        // values that took the default branch, the signal is consumed and ignored.
                        if (commandLineOptions.Connectiontype == "tpuarts")
                        { //this needs to be done only when it is kxnd (local physical channel...not needed when pointing to a knx gateway)
                            log.Error("Knxd service restart required");
                            StopKNXD(); //this will kill and put it in restart
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from event creation, thread start-up and the polling loop.
                log.Fatal("Error: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        ushort manufacturerId = (ushort)598;                //This is my manufacturer id, needed to enable other functionality (KNX Secure, KNX Data Security, KNX IP Security...maybe also inteligent functionality)
        uint keyNumber = 1;                                 //To sign my application I need a key and my public KNX manufacturer certificate. Normally this key number is 1

        /// <summary>
        /// Threads are joined before knxd goes away, and the watchdog is stopped before knxd so it
        /// cannot interfere while knxd stops.
        /// </summary>
        private void Default_Unloading(AssemblyLoadContext obj)
        {
            log.Info("Stopping all threads and services");
            StopThreads();
            StopKNXDWatchdog();
            if (!StopKNXD())
            {
                log.Error("Failing to stop knxd service!!!");
            }
            log.Info("Falcon KNX Driver END");
        }

        /// <summary>
        /// Starts the request manager first and waits for its startedEvent or 30 s, whichever comes
        /// first, before starting the bus monitor. If the request manager fails to start, that is
        /// logged and the bus monitor is still started.
        /// </summary>
        private void StartThreads(FalconConnectionParameters connectionParameters)
        {


            log.Info("starting RequestManager");
            // Start passes connectionParameters as the thread's start object, so ThreadMain takes
            // an object parameter.
            requestManagerThread = new(requestManager.ThreadMain);


            try
            {
                // Cleared first so a signal left over from an earlier start, as in RestartThreads,
                // cannot end the wait below at once.
                startedEvent.Reset();


                requestManagerThread.Start(connectionParameters);

                log.Info("Wait until request manager has started, it needs to be the first one to connect to KNXD to assume the right individual address");
                startedEvent.WaitOne(30000);
                log.Info("End waiting...");

            }

            catch (Exception ex)
            {
                log.Fatal("Error starting request monitor thread: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
            }

            log.Info("starting BusMonitor");
            busMonitorThread = new(busMonitor.ThreadMain);


            try
            {
                // Cleared again before the bus monitor starts with the same parameters and event.
                startedEvent.Reset();


                busMonitorThread.Start(connectionParameters);

            }
            catch (Exception ex)
            {
                log.Fatal("Error starting bus monitor thread: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                return;
            }

        }

        /// <summary>
        /// Joins without a timeout, so it blocks until both ThreadMain methods return. If the
        /// request manager join throws, the bus monitor is not joined and killEvent stays set.
        /// </summary>
        private void StopThreads()
        {
            try
            {
                log.Info("sending messages to thread to kill themselves");
                killEvent.Set();    //both busthread and request threads are waiting for this event to get out from their Listen loops; it stays set until both have left
                log.Info("waiting for the threads to join");
                requestManagerThread.Join();
                busMonitorThread.Join();
                log.Info("thread joined");
                // Clears the signal, so a restart does not kill new threads at once.
                killEvent.Reset();
            }
            catch (Exception ex)
            {
                log.Error("Failing to stop threads!! Error:" + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
            }
            log.Info("thread stopped");
        }

        /// <summary>
        /// StopThreads must finish, including its killEvent reset, before StartThreads; otherwise
        /// the new threads would see the kill signal immediately.
        /// </summary>
        private void RestartThreads(FalconConnectionParameters connectionParameters)
        {
            log.Info("stopping threads...");
            StopThreads();
            log.Info("starting threads");
            StartThreads(connectionParameters);
        }

        /// <summary>
        /// Spawns knxd on the TPUART serial device, with a hidden address nine above the visible
        /// one. Returns whether Process.Start reported a new process; exceptions such as a missing
        /// binary are logged and give false. The handle is kept in knxdProcess for StopKNXD.
        /// </summary>
        private bool StartKNXD(FalconConnectionParameters connectionParameters, bool enableRouting = false, bool enableTunneling = false, string discoveryName = "IKON")
        {
            bool success = false;
            bool sudo = false;  //   /usr/bin/sudo /usr/bin/knxd -t 0xffc -f 9 -e 1.0.15 -d -D -R -E 1.0.14:9 -b tpuarts:/dev/obrevioKNX

            IndividualAddress visibleIndividualAddres = new IndividualAddress(connectionParameters.physicalAddress);
            // With the usual area.line.device packing, visible 1.1.10 gives hidden 1.1.19. A
            // device number above 246 carries into the next line, and the ushort cast wraps past
            // 65535.
            IndividualAddress hiddenIndividualAddres = new IndividualAddress((ushort)(visibleIndividualAddres.FullAddress + 9));

            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/knxd"
            };




            // Example with visible 1.1.10, routing on and name My "Home": -d -p /var/run/knxd.pid
            // -e 1.1.19 -E 1.1.10:9 -n "My Home" -DRTS -u /tmp/eib -i -b tpuarts:/dev/obrevioKNX.
            startInfo.Arguments =
                (sudo ? "-t 0xffc -f 9 -d /var/log/knxd.log " : "-d ") +
                "-p /var/run/knxd.pid " +
                "-e " + hiddenIndividualAddres.ToString() + " " + //Hidden physical address
                "-E " + visibleIndividualAddres.ToString() + ":" + (enableTunneling ? "9" : "9") + " " +// Enable tunneling with up to 9 ip tunneling connections
                "-n \"" + (discoveryName ?? "").Replace("\"", "").Replace("\\", "") + "\" " + //This discovery name is visible when we are using knxd server side discovery (KNXnet/IP discovery server)
                "-D" + (enableRouting ? "R" : "") + "TS " + //Enable Discovery (D), Enable Routing (R), Enable Tunneling (T), Enable Server (S)
                "-u /tmp/eib " + //Unix socket, by default to /tmp/eib
                "-i " + //Disable Busmonitor expiry
                "-b tpuarts:/dev/obrevioKNX ";

            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;

            log.Info("Starting "+startInfo.FileName+" with arguments "+startInfo.Arguments);
            try
            {

                knxdProcess = new Process
                {
                    StartInfo = startInfo
                };
                success = knxdProcess.Start();
            }
            catch (Exception ex)
            {
                log.Fatal("Error starting knxd: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                success = false;
            }


            return success;
        }


        /// <summary>
        /// Runs the watchdog script under bash and keeps the handle in knxdWatchdogProcess for
        /// StopKNXDWatchdog. Returns the result of Process.Start, or false with a log entry on an
        /// exception.
        /// </summary>
        private bool StartKNXDWatchdog()
        {
            bool success = false;

 

            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = "/opt/falcon/watchdog_knxd.sh"
            };

          



            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;

            log.Info("Starting " + startInfo.FileName + " with arguments " + startInfo.Arguments);
            try
            {

                knxdWatchdogProcess = new Process
                {
                    StartInfo = startInfo
                };
                success = knxdWatchdogProcess.Start();
            }
            catch (Exception ex)
            {
                log.Fatal("Error starting knxd watchdog: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                success = false;
            }


            return success;
        }

        /// <summary>
        /// Works in two steps: it releases the handle to the spawned knxd, then runs the init
        /// script's stop action and waits up to 15 s. The return value comes only from the second
        /// step, so a missing handle still yields true when the script launches.
        /// </summary>
        private bool StopKNXD()
        {
            bool success = false;
            log.Info("Stopping knxd process");
            try
            {
                if (knxdProcess != null)
                {
                    // Close and Dispose free the Process object's resources; the knxd process
                    // itself is stopped by the init script below.
                    knxdProcess.Close();
                    knxdProcess.Dispose();
                    knxdProcess = null;
                    success = true;

                }
            }
            catch (Exception ex)
            {
                log.Fatal("Error stopping knxd: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                success = false;
            }

            log.Info("Perform a stop on knxd");
            //Ok, to make sure, lets also stop the service

            var startInfo = new ProcessStartInfo
            {

                FileName = "/etc/init.d/knxd",
                Arguments = "stop"
            };
            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;
             
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;

                    success = process.Start();
                    // A stop script still running after 15 s is left running, and the method goes
                    // on.
                    process.WaitForExit(15000);
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Error performing killall on knxd: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Follows the same two-step pattern as StopKNXD, but the second step is pkill -f. That
        /// matches any process whose full command line contains watchdog_knxd.sh, including
        /// instances this process did not start.
        /// </summary>
        private bool StopKNXDWatchdog()
        {
            bool success = false;
            log.Info("Stopping knxd watchdog process");
            try
            {
                if (knxdWatchdogProcess != null)
                {
                    knxdWatchdogProcess.Close();
                    knxdWatchdogProcess.Dispose();
                    knxdWatchdogProcess = null;
                    success = true;

                }
            }
            catch (Exception ex)
            {
                log.Fatal("Error stopping knxd watchdog: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                success = false;
            }

            log.Info("Perform a killall on knxd watchdog..... just in case ;)");
            //Ok, to make sure, lets also do a kill all (check this in case of problems)

            var startInfo = new ProcessStartInfo
            {

                FileName = "/usr/bin/pkill",
                Arguments = "-f \"watchdog_knxd.sh\""
            };
            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;

                    success = process.Start();
                    process.WaitForExit(15000);
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Error performing killall on knxd watchdog: " + ex.HResult + " " + ex.Message + "\n" + ex.StackTrace);
                success = false;
            }
            return success;
        }



    }
}
