// Stand-in for the tuning device: a simulated tuner on loopback TCP, which the FTD2XX_NET
// stand-in (stubs/FTD2XX_NET) lists as an FTDI node and opens as a byte channel. This file holds
// its USB side (presence on the device list, one host at a time, reboots); TunerProtocol.cs holds
// what it answers. Tests start it in-process:
//     var tuner = new SimulatedTuner(0x1180, "TS000001", "2.50", "secret");
//     tuner.Start();                                // a free loopback port
//     Environment.SetEnvironmentVariable("FTDI_SIMULATOR", tuner.Endpoint);
//     ... tuner.Stop(); tuner.Start();              // unplug and plug in again, same port
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TunerSimulator
{
    public enum TunerMode { Gui, Serial, Bootloader }

    public partial class SimulatedTuner : IDisposable
    {
        /// <summary>FTDI's VID 0x0403 and the PID 0x6001 of its USB serial chip.</summary>
        public const uint UsbId = 0x04036001;
        private const string Description = "USB Tuner";
        /// <summary>How long the ack of 'F' has to reach the host before the tuner drops off.</summary>
        private const int DropDelayMilliseconds = 100;

        private readonly object sync = new object();
        private readonly string secret;
        private TcpListener listener;
        private Thread acceptThread;
        private TcpClient host;
        private NetworkStream hostStream;
        private bool present;
        private TunerMode mode;
        /// <summary>Counts starts, stops and reboots, so a late timer of an earlier one does nothing.</summary>
        private int generation;
        private Timer pendingTimer;

        /// <param name="firmwareVersion">"d.dd", as the boot banner shows it.</param>
        /// <param name="secret">The per-tuner secret, the same as the update service holds.</param>
        public SimulatedTuner(ushort tunerId, string serialNumber, string firmwareVersion, string secret)
        {
            if (string.IsNullOrWhiteSpace(serialNumber) || serialNumber.IndexOfAny(new[] { '\t', '\n', ' ' }) >= 0)
                throw new ArgumentException("A serial number is one word", "serialNumber");
            if (firmwareVersion == null || !Regex.IsMatch(firmwareVersion, @"^\d\.\d\d$"))
                throw new ArgumentException("The firmware version is d.dd", "firmwareVersion");
            TunerId = tunerId;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            this.secret = secret ?? "";
            Eeprom = InitialEeprom();
            Files = new ConcurrentDictionary<ushort, byte[]>();
            RebootMilliseconds = 2000;
            Log = TextWriter.Null;
            serialCommands = SerialCommands();
            guiRequests = GuiRequests();
        }

        public ushort TunerId { get; private set; }
        public string SerialNumber { get; private set; }
        public string FirmwareVersion { get; private set; }

        /// <summary>The EEPROM in plain text; writes that the tuner accepts land here.</summary>
        public byte[] Eeprom { get; private set; }

        /// <summary>The stored files by file id, in plain text.</summary>
        public ConcurrentDictionary<ushort, byte[]> Files { get; private set; }

        /// <summary>How long a reboot keeps the tuner off the device list.</summary>
        public int RebootMilliseconds { get; set; }

        public TextWriter Log { get; set; }

        /// <summary>The loopback port, chosen at the first Start and kept by later ones.</summary>
        public int Port { get; private set; }

        /// <summary>The value for FTDI_SIMULATOR.</summary>
        public string Endpoint { get { return "127.0.0.1:" + Port; } }

        public TunerMode Mode { get { lock (sync) return mode; } }

        /// <summary>Listed and ready for a host, as after a reboot's blackout.</summary>
        public bool IsPresent { get { lock (sync) return present; } }

        /// <summary>
        /// Raised when the tuner appears on the device list or leaves it, as the system announces
        /// a USB device's arrival and removal. On Windows the tuner also broadcasts that notice
        /// (WM_DEVICECHANGE), which the program's device detector hears.
        /// </summary>
        public event Action PresenceChanged;

        /// <summary>
        /// Called under sync; the notice goes out on a thread of its own once the tuner is settled
        /// (the caller has let go of sync).
        /// </summary>
        private void Present(bool listed)
        {
            present = listed;
            new Thread(() =>
            {
                lock (sync) { }
                var changed = PresenceChanged;
                if (changed != null)
                    changed();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    UIntPtr result;
                    SendMessageTimeout(new IntPtr(0xFFFF), 0x0219 /* WM_DEVICECHANGE */, new UIntPtr(7) /* DBT_DEVNODES_CHANGED */,
                        IntPtr.Zero, 2 /* SMTO_ABORTIFHUNG */, 1000, out result);
                }
            }) { IsBackground = true }.Start();
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam, uint flags, uint timeout, out UIntPtr result);

        /// <summary>
        /// Plugs the tuner in: it powers on and listens on the given port, else on the port of its
        /// last start, else on a free one.
        /// </summary>
        public void Start(int port = 0)
        {
            lock (sync)
            {
                if (listener != null)
                    throw new InvalidOperationException("The tuner is already started");
                var l = new TcpListener(IPAddress.Loopback, port != 0 ? port : Port);
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Start();
                listener = l;
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                generation++;
                PowerOn(PowerOnMode);
                Present(true);
                acceptThread = new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "Tuner " + SerialNumber };
                acceptThread.Start();
                Note("started on {0}, tuner id 0x{1:X4}, {2} mode", Endpoint, TunerId, mode);
            }
        }

        /// <summary>Unplugs the tuner: the host's channel closes and the device list loses it.</summary>
        public void Stop()
        {
            Thread accepting;
            lock (sync)
            {
                if (listener == null)
                    return;
                generation++;
                CancelTimer();
                listener.Stop();
                listener = null;
                Present(false);
                DropHost();
                accepting = acceptThread;
                Note("stopped");
            }
            accepting.Join(2000);
        }

        public void Dispose()
        {
            Stop();
        }

        private TunerMode PowerOnMode { get { return applicationErased ? TunerMode.Bootloader : IsGuiDevice ? TunerMode.Gui : TunerMode.Serial; } }

        /// <summary>
        /// Drops the host and leaves the device list for RebootMilliseconds, then comes back in
        /// its application or in its bootloader, after delayMilliseconds.
        /// </summary>
        private void ScheduleReboot(bool intoBootloader, int delayMilliseconds)
        {
            var rebootOf = generation;
            Schedule(delayMilliseconds, () =>
            {
                if (rebootOf != generation)
                    return;
                generation++;
                Present(false);
                DropHost();
                PowerOn(intoBootloader ? TunerMode.Bootloader : PowerOnMode);
                Note("rebooting into {0} mode", mode);
                var backOf = generation;
                Schedule(RebootMilliseconds, () =>
                {
                    if (backOf != generation)
                        return;
                    Present(true);
                    Note("back on the device list");
                });
            });
        }

        private void Schedule(int delayMilliseconds, Action action)
        {
            CancelTimer();
            pendingTimer = new Timer(_ => { lock (sync) action(); }, null, delayMilliseconds, Timeout.Infinite);
        }

        private void CancelTimer()
        {
            if (pendingTimer != null)
                pendingTimer.Dispose();
            pendingTimer = null;
        }

        private void AcceptLoop(TcpListener from)
        {
            while (true)
            {
                TcpClient client;
                try { client = from.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// One connection of the FTDI stand-in: a LIST query, or an OPEN and then the host's bytes.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                client.ReceiveTimeout = 2000;
                var stream = client.GetStream();
                var request = ReadLine(stream);
                if (request == "LIST")
                {
                    WriteLine(stream, NodeLine());
                    return;
                }
                if (request == null || !request.StartsWith("OPEN "))
                    return;
                lock (sync)
                {
                    if (!present || host != null || request.Substring(5) != SerialNumber)
                    {
                        WriteLine(stream, "NO");
                        return;
                    }
                    WriteLine(stream, "OK");
                    host = client;
                    hostStream = stream;
                    Note("opened by the host");
                    if (mode == TunerMode.Bootloader)
                        SendBanner();
                }
                client.ReceiveTimeout = 0;
                var buffer = new byte[65536];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (sync)
                    {
                        if (host != client)
                            break;
                        Receive(buffer, count);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (sync)
                {
                    if (host == client)
                    {
                        host = null;
                        hostStream = null;
                        Note("closed by the host");
                    }
                }
                client.Close();
            }
        }

        private string NodeLine()
        {
            lock (sync)
                return present ? string.Format("{0}\t{1}\t{2:X8}\t{3}", SerialNumber, Description, UsbId, Port) : "";
        }

        /// <summary>Sends to the host, if one has the tuner open; bytes to nobody are lost.</summary>
        private void Send(byte[] data)
        {
            lock (sync)
            {
                if (hostStream == null)
                    return;
                try { hostStream.Write(data, 0, data.Length); }
                catch (Exception) { }
            }
        }

        private void DropHost()
        {
            if (host == null)
                return;
            try { host.Client.Shutdown(SocketShutdown.Send); }
            catch (Exception) { }
            host.Close();
            host = null;
            hostStream = null;
        }

        private void Note(string format, params object[] args)
        {
            var log = Log;
            if (log == null)
                return;
            lock (log)
                log.WriteLine("[tuner " + SerialNumber + "] " + string.Format(format, args));
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                line.Append((char)b);
            return b < 0 ? null : line.ToString();
        }

        private static void WriteLine(Stream stream, string line)
        {
            var bytes = Encoding.ASCII.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
