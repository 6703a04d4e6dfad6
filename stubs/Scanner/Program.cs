// Runs the scanner stand-in (Scanner.cs, not a real device) on COM<N> until stopped.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScannerStandIn
{
    /// <summary>
    /// Serves COM&lt;N&gt; in the working directory: dotnet run --project stubs/Scanner -- N
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Starts the stand-in and waits for SIGINT or SIGTERM
        /// </summary>
        private static int Main(string[] args)
        {
            int portNumber;
            if (args.Length != 1 || !int.TryParse(args[0], out portNumber) || portNumber <= 0)
            {
                Console.Error.WriteLine("usage: Scanner <COM port number>");
                return 2;
            }
            ManualResetEventSlim stop = new ManualResetEventSlim();
            using (Scanner scanner = new Scanner(portNumber))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); }))
            {
                Console.WriteLine("Scanner stand-in serving COM" + portNumber + ", firmware " + Scanner.FirmwareRevision);
                stop.Wait();
            }
            return 0;
        }
    }
}
