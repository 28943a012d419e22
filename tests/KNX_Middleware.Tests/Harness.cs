/*
 * Starts the processes a test needs and talks to the running program over its two loopback ports.
 * StartBus puts a socat pseudo-terminal at /dev/obrevioKNX, and StartProgram blocks until the log
 * shows that both servers are up. Running keeps each process's output and ends it with SIGTERM.
 * Ask sends one protobuf request to 45400, and MonitorClient reads the framed telegrams of 45401.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Google.Protobuf;
using Xunit;

namespace KNX_Middleware.Tests
{
    /// <summary>
    /// Runs what a test needs as a user would: the bus stand-in on /dev/obrevioKNX, knxd, and the
    /// built KNX_Middleware, and talks to the program's ports. The tests run inside a network
    /// namespace that holds only loopback (see README).
    /// </summary>
    public static class Harness
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Points at the Debug net10.0 build output, so the program must be built in that
        /// configuration before the tests run.
        /// </summary>
        public static readonly string Program = Path.Combine(Root, "src/KNX_Middleware/bin/Debug/net10.0/KNX_Middleware.dll");

        /// <summary>
        /// Calls libc directly so that Terminate can send SIGTERM (15). On Unix, Process.Kill sends
        /// SIGKILL, which would stop the program before its shutdown logging runs.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Walks up from the test binary's directory until one holds KNX_Middleware.slnx. If no
        /// ancestor holds it, dir becomes null and the next check throws NullReferenceException.
        /// </summary>
        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "KNX_Middleware.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static Running Start(string file, string args) => new Running(file, args);

        /// <summary>
        /// socat creates a raw pseudo-terminal with echo off, links it at /dev/obrevioKNX and
        /// connects it to the bus script. The link appears asynchronously, so callers poll for the
        /// file before starting knxd or the program.
        /// </summary>
        public static Running StartBus() => Start("socat", "PTY,link=/dev/obrevioKNX,raw,echo=0 EXEC:\"python3 " + Root + "/stubs/bus/tpuart_bus.py " + Root + "/stubs/bus/devices.json\"");

        /// <summary>Starts the program and waits until both its ports serve.</summary>
        public static Running StartProgram(string args)
        {
            Running program = Start("dotnet", Program + " " + args);
            Assert.True(program.WaitFor("BusMonitor connected to KNX, starting the main loop", 40000), program.Output);
            Assert.True(program.WaitFor("RequestManager start async accept", 5000), program.Output);
            return program;
        }

        public static void Terminate(Process process) => kill(process.Id, 15);

        /// <summary>Runs a command to its end and gives its standard output.</summary>
        public static string Run(string file, string args)
        {
            using Process process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to its end before standard error, so the result is stdout
            // followed by stderr, not interleaved in time.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Polls every 200 ms. The condition is checked first, so one that is already true returns
        /// at once. The timeout is compared only after a failed check, so the wait can overrun by
        /// one sleep plus one check.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>One request on 127.0.0.1:45400: the answer is all the server writes before it closes.</summary>
        public static T Ask<T>(RequestTelegram request, MessageParser<T> parser) where T : IMessage<T>
        {
            using TcpClient client = new TcpClient("127.0.0.1", 45400);
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 30000;
            // The request goes out as bare protobuf bytes with no length prefix, and the send side
            // stays open. The answer ends only when the server closes the connection; if the
            // server stays silent, the 30 s read timeout throws IOException.
            stream.Write(request.ToByteArray());
            return parser.ParseFrom(ReadToEnd(stream));
        }

        public static byte[] ReadToEnd(Stream stream)
        {
            MemoryStream answer = new MemoryStream();
            stream.CopyTo(answer);
            return answer.ToArray();
        }

        /// <summary>
        /// Both helpers turn text addresses into the uint values the protobuf fields carry:
        /// FullAddress for an individual address, Address for a group address.
        /// </summary>
        public static uint Individual(string address) => new Knx.Falcon.IndividualAddress(address).FullAddress;

        public static uint Group(string address) => Knx.Falcon.GroupAddress.Parse(address).Address;
    }

    /// <summary>A started process whose output (both streams) is kept; disposing ends it with SIGTERM.</summary>
    public sealed class Running : IDisposable
    {
        public readonly Process Process;
        /// <summary>
        /// Appended from two asynchronous reader callbacks and read by Output, so every access
        /// takes the lock.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public Running(string file, string args)
        {
            Process = new Process { StartInfo = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true } };
            Process.OutputDataReceived += (sender, line) => { lock (output) { output.AppendLine(line.Data); } };
            Process.ErrorDataReceived += (sender, line) => { lock (output) { output.AppendLine(line.Data); } };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        /// <summary>
        /// Searches all output gathered since start, so text logged before the call also matches.
        /// </summary>
        public bool WaitFor(string text, int milliseconds) => Harness.Until(() => Output.Contains(text), milliseconds);

        public bool Stop(int milliseconds = 20000)
        {
            if (!Process.HasExited)
            {
                Harness.Terminate(Process);
            }
            return Process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            if (!Stop())
            {
                // Kill(true) ends the whole process tree when SIGTERM did not end the process
                // within Stop's default 20 s.
                Process.Kill(true);
            }
            Process.Dispose();
        }
    }

    /// <summary>A client of the bus monitor on 127.0.0.1:45401, reading its frames.</summary>
    public sealed class MonitorClient : IDisposable
    {
        private readonly TcpClient client = new TcpClient("127.0.0.1", 45401);

        /// <summary>Reads one frame: SOH, big-endian length of the escaped bytes, the escaped BusMonitorTelegram, EOH.</summary>
        public BusMonitorTelegram Next()
        {
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 15000;
            Assert.Equal(0x02, stream.ReadByte());
            // The length counts the bytes as sent, escapes included, so the decoded telegram can
            // be shorter. For example, escaped 1B 02 1B 03 has length 4 and decodes to 02 03.
            int length = (stream.ReadByte() << 8) | stream.ReadByte();
            byte[] escaped = new byte[length];
            stream.ReadExactly(escaped);
            Assert.Equal(0x03, stream.ReadByte());
            List<byte> plain = new List<byte>();
            // 0x1B makes the following byte literal, so SOH and EOH can travel inside the payload.
            // Any other 0x02 or 0x03 fails the test.
            for (int i = 0; i < length; i++)
            {
                if (escaped[i] == 0x1B)
                {
                    i++;
                }
                else
                {
                    Assert.True(escaped[i] != 0x02 && escaped[i] != 0x03, "unescaped SOH or EOH inside a frame");
                }
                plain.Add(escaped[i]);
            }
            return BusMonitorTelegram.Parser.ParseFrom(plain.ToArray());
        }

        /// <summary>The first telegram that matches, read within the time given.</summary>
        public BusMonitorTelegram WaitFor(Func<BusMonitorTelegram, bool> match, int milliseconds = 10000)
        {
            // The clock is checked only between frames, and Next can block for up to its 15 s read
            // timeout, so the call can run past the limit. Frames that do not match are consumed
            // and are lost to later calls.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                BusMonitorTelegram telegram = Next();
                if (match(telegram))
                {
                    return telegram;
                }
            }
            throw new TimeoutException("no such telegram on the bus monitor");
        }

        public void Dispose() => client.Dispose();
    }
}
