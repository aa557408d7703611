// Stand-in for FTDI's D2XX .NET wrapper (class FTD2XX_NET.FTDI), holding only the members the
// program calls, in the wrapper's shapes. There is no USB here: the device list is the simulated
// tuner (stubs/TunerSimulator) while it runs, and an opened handle is a byte channel to it.
//
// The environment variable FTDI_SIMULATOR names the simulators, "host:port" each, several
// separated by ';' (e.g. FTDI_SIMULATOR=127.0.0.1:50123). Unset, the device list is empty. It is
// read on every call, so a test may set it after the simulator has started.
//
// Wire to a simulator (TCP, one line each way, then raw bytes):
//   "LIST\n" -> "serial\tdescription\tID (hex)\tLocId\n" while the tuner is present, "\n" while it
//               is stopped or rebooting; the simulator then closes the connection.
//   "OPEN serial\n" -> "OK\n", after which the connection carries the device's bytes both ways
//               until either side closes it (the device does on reboot); "NO\n" when the tuner is
//               absent, has another serial number or is already open.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R,
            FT_DEVICE_UNKNOWN
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            /// <summary>VID in the high 16 bits, PID in the low 16 bits.</summary>
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        private const string SimulatorVariable = "FTDI_SIMULATOR";
        private const int LineTimeoutMilliseconds = 2000;
        /// <summary>Longest wait of a Read that finds nothing queued.</summary>
        private const int ReadWaitMilliseconds = 20;

        private TcpClient channel;
        private bool lost;

        public bool IsOpen { get { return channel != null; } }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)ListSimulators().Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the array from the start with the tuners present now; slots past them stay as
        /// they are.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (devicelist == null)
                return FT_STATUS.FT_OTHER_ERROR;
            var nodes = ListSimulators();
            for (int i = 0; i < nodes.Count && i < devicelist.Length; i++)
                devicelist[i] = nodes[i].Value;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (IsOpen)
                return FT_STATUS.FT_OTHER_ERROR;
            foreach (var sim in ListSimulators())
            {
                if (sim.Value.SerialNumber != serialnumber)
                    continue;
                var client = Connect(sim.Key);
                if (client == null)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                if (Exchange(client, "OPEN " + serialnumber) != "OK")
                {
                    client.Close();
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                }
                client.ReceiveTimeout = 0;
                client.NoDelay = true;
                channel = client;
                lost = false;
                return FT_STATUS.FT_OK;
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            if (channel != null)
                channel.Close();
            channel = null;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Returns what has arrived, up to numBytesToRead, waiting a moment when nothing has.
        /// Once the device has dropped the channel this returns FT_IO_ERROR.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            uint available = 0;
            var status = GetRxBytesAvailable(ref available);
            if (status != FT_STATUS.FT_OK)
                return status;
            try
            {
                var socket = channel.Client;
                if (available == 0 && socket.Poll(ReadWaitMilliseconds * 1000, SelectMode.SelectRead) && socket.Available == 0)
                    return Lost();
                int count = (int)Math.Min(Math.Min(numBytesToRead, (uint)dataBuffer.Length), (uint)socket.Available);
                if (count > 0)
                    numBytesRead = (uint)socket.Receive(dataBuffer, 0, count, SocketFlags.None);
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return Lost();
            }
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (lost)
                return FT_STATUS.FT_IO_ERROR;
            try
            {
                channel.Client.Send(dataBuffer, 0, numBytesToWrite, SocketFlags.None);
                numBytesWritten = (uint)numBytesToWrite;
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return Lost();
            }
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            RxQueue = 0;
            if (channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (lost)
                return FT_STATUS.FT_IO_ERROR;
            try
            {
                var socket = channel.Client;
                RxQueue = (uint)socket.Available;
                // Readable with nothing queued means the device closed its end.
                if (RxQueue == 0 && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                    return Lost();
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return Lost();
            }
        }

        /// <summary>
        /// Sets nothing: the channel to the simulator has no line speed. Fails, as the other calls do,
        /// when the device is not open or is lost.
        /// </summary>
        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            if (channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return lost ? FT_STATUS.FT_IO_ERROR : FT_STATUS.FT_OK;
        }

        private FT_STATUS Lost()
        {
            lost = true;
            return FT_STATUS.FT_IO_ERROR;
        }

        /// <summary>
        /// Asks every simulator named by FTDI_SIMULATOR for its node; absent ones are left out.
        /// </summary>
        private static List<KeyValuePair<string, FT_DEVICE_INFO_NODE>> ListSimulators()
        {
            var found = new List<KeyValuePair<string, FT_DEVICE_INFO_NODE>>();
            var endpoints = Environment.GetEnvironmentVariable(SimulatorVariable);
            if (string.IsNullOrEmpty(endpoints))
                return found;
            foreach (var endpoint in endpoints.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var client = Connect(endpoint.Trim());
                if (client == null)
                    continue;
                using (client)
                {
                    var fields = (Exchange(client, "LIST") ?? "").Split('\t');
                    if (fields.Length < 4)
                        continue;
                    found.Add(new KeyValuePair<string, FT_DEVICE_INFO_NODE>(endpoint.Trim(), new FT_DEVICE_INFO_NODE
                    {
                        SerialNumber = fields[0],
                        Description = fields[1],
                        ID = Convert.ToUInt32(fields[2], 16),
                        LocId = uint.Parse(fields[3]),
                        Type = FT_DEVICE.FT_DEVICE_232R
                    }));
                }
            }
            return found;
        }

        private static TcpClient Connect(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            int port;
            if (colon <= 0 || !int.TryParse(endpoint.Substring(colon + 1), out port))
                return null;
            // A plain connect: on loopback it is answered at once, and it needs no pool thread.
            var client = new TcpClient();
            try
            {
                client.Connect(endpoint.Substring(0, colon), port);
                return client;
            }
            catch (Exception)
            {
            }
            client.Close();
            return null;
        }

        /// <summary>
        /// Sends one line and reads one line back, byte by byte so nothing after it is taken.
        /// </summary>
        private static string Exchange(TcpClient client, string line)
        {
            try
            {
                client.ReceiveTimeout = LineTimeoutMilliseconds;
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes(line + "\n");
                stream.Write(request, 0, request.Length);
                var reply = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                    reply.Append((char)b);
                return b < 0 ? null : reply.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
