/*
 * Starts the bus, waits for its device link and then starts the program with the TPUART arguments.
 * The assembly attribute runs all test classes one at a time, since they share /dev/obrevioKNX and
 * the program's fixed ports.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNX_Middleware.Tests
{
    /// <summary>The bus stand-in and the program started on it as README's TPUART command does.</summary>
    public sealed class TpuartService : IDisposable
    {
        public readonly Running Bus = Harness.StartBus();
        public readonly Running Program;

        public TpuartService() : this("") { }

        internal TpuartService(string extraArguments)
        {
            Assert.True(Harness.Until(() => File.Exists("/dev/obrevioKNX"), 5000), Bus.Output);
            Program = Harness.StartProgram("-c tpuarts -l 1.1.1 -D Test " + extraArguments);
        }

        public void Dispose()
        {
            // Ends the program before the bus it reads from.
            Program.Dispose();
            Bus.Dispose();
        }
    }
}
