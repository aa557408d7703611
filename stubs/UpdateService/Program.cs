// Stand-in for the update web service, run as its own program (the API and the cipher are
// specified in UpdateServiceHost.cs and UpdateEndpoints.cs):
//     UpdateService.exe --tuner 0x1180=<secret> [--tuner <id>=<secret> ...]
//                       [--release 0x1180=<newest firmware, d.dd> ...] [--port <port, 8085>]
// It prints the base URL for the setting DeviceProgrammer_UpdateServiceUrl, and runs until Ctrl+C.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace UpdateService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var secrets = new Dictionary<ushort, string>();
            var releases = new Dictionary<ushort, string>();
            int port = 8085;
            bool usage = args.Length % 2 != 0;
            for (int i = 0; i + 1 < args.Length && !usage; i += 2)
            {
                var value = args[i + 1];
                int equals = value.IndexOf('=');
                if (args[i] == "--port")
                    port = int.Parse(value);
                else if (args[i] == "--tuner" && equals > 0)
                    secrets[ParseId(value.Substring(0, equals))] = value.Substring(equals + 1);
                else if (args[i] == "--release" && equals > 0)
                    releases[ParseId(value.Substring(0, equals))] = value.Substring(equals + 1);
                else
                    usage = true;
            }
            if (usage)
            {
                Console.Error.WriteLine("usage: UpdateService --tuner <tuner id, e.g. 0x1180>=<secret> [--tuner ...] [--release <tuner id>=<firmware, d.dd> ...] [--port <port>]");
                return 2;
            }

            var service = new UpdateServiceHost(secrets) { Log = Console.Out };
            foreach (var release in releases)
                service.Releases[release.Key] = new FirmwareRelease(release.Key, release.Value);
            service.Start(port);
            Console.WriteLine("DeviceProgrammer_UpdateServiceUrl={0}", service.BaseUrl);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            service.Stop();
            return 0;
        }

        private static ushort ParseId(string id)
        {
            return id.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ushort.Parse(id.Substring(2), NumberStyles.HexNumber)
                : ushort.Parse(id);
        }
    }
}
