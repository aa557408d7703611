// Stand-in for the tuning device, run as its own program (see SimulatedTuner.cs):
//     TunerSimulator.exe --id 0x1180 --serial TS000001 --firmware 2.50 --secret <secret> [--port N]
// It prints the FTDI_SIMULATOR value that points the FTD2XX_NET stand-in at it, and runs until
// Ctrl+C.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TunerSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-').ToLowerInvariant()] = args[i + 1];
            string id, serial, firmware, secret, port;
            if (args.Length % 2 != 0 || !options.TryGetValue("id", out id) || !options.TryGetValue("serial", out serial) ||
                !options.TryGetValue("firmware", out firmware) || !options.TryGetValue("secret", out secret))
            {
                Console.Error.WriteLine("usage: TunerSimulator --id <tuner id, e.g. 0x1180> --serial <serial number> --firmware <d.dd> --secret <secret> [--port <port>]");
                return 2;
            }
            options.TryGetValue("port", out port);

            var tunerId = id.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ushort.Parse(id.Substring(2), NumberStyles.HexNumber)
                : ushort.Parse(id);
            var tuner = new SimulatedTuner(tunerId, serial, firmware, secret) { Log = Console.Out };
            tuner.Start(port == null ? 0 : int.Parse(port));
            Console.WriteLine("FTDI_SIMULATOR={0}", tuner.Endpoint);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            tuner.Stop();
            return 0;
        }
    }
}
