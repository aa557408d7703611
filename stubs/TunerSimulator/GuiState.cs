// Stand-in for the tuning device (see SimulatedTuner.cs): the state behind its GUI operations,
// the simulated vehicle and what the tuner keeps about it and about itself, and the XML
// documents it builds from that state. GuiOperations.cs answers the host from it.
//
// The vehicle and its settings outlive reboots; what an operation leaves under way (a
// conversation, a notice on the screen, sleep, data acquisition) ends with a reboot or unplug.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace TunerSimulator
{
    public partial class SimulatedTuner
    {
        private const string DefaultOptions = "<Options><Option Name=\"IdleRpm\" Value=\"1000\"/><Option Name=\"Speedometer\" Value=\"100\"/></Options>";
        private const string DefaultFileSlots = "<SCXML Version=\"1.00\" OEM=\"HARLEY\" Type=\"FileSlotCurrent\"><Vehicle Number=\"1\"><FileSlot Number=\"0\"><FileSlotData CSUM=\"0\" SWL=\"0\"/></FileSlot></Vehicle></SCXML>";
        /// <summary>The SAE PIDs the vehicle supports (bitmaps of PIDs 01-20, 21-40, 41-60) and its OEM PID group.</summary>
        private static readonly uint[] SaePids = { 0xBE1FA813, 0x8005B015, 0xFED08000 };
        private const ushort OemPidGroup = 0x0001;
        private static readonly ushort[] MapLevels = { 0, 1, 2, 3 };

        private bool vehicleConnected = true;
        private string vin = "1HD1KEM13FB123456";
        private string[] dtcs = { "P0300", "P0171" };
        private string options = DefaultOptions;
        private string fileSlots = DefaultFileSlots;
        private bool autoLog, stockRead, vehicleFileBuilt, vehicleProgrammed;
        private ushort mapLevel;
        /// <summary>Live-tuning memory by address; bytes never written read as 0.</summary>
        private readonly Dictionary<uint, byte> liveMemory = new Dictionary<uint, byte>();
        /// <summary>The last request other than ReadDongleLastFunctionAndResult, and its result (0, or the error code).</summary>
        private ushort lastFunction, lastSubfunction, lastResult;
        private int lastAnswer = -1;
        private bool asleep;

        // Data acquisition: the configured PIDs, and the stream while it runs.
        private List<DaqPid> daqPids = new List<DaqPid>();
        private Timer daqTimer;

        // Under way: what the host's next packet continues, the notice on the screen, and the
        // generation they belong to.
        private Func<GuiRequest, bool> next;
        private Notice notice;
        private Timer guiTimer;
        private int guiGeneration;

        private class DaqPid
        {
            public byte Mode;
            public uint Pid;
            public byte Length;
            public ushort Rate;
            public long Due;
        }

        private class Notice
        {
            public char Category;
            public ushort Type, Text;
            public bool Acknowledged;
        }

        /// <summary>Whether a vehicle is on the tuner's cable.</summary>
        public bool VehicleConnected
        {
            get { lock (sync) return vehicleConnected; }
            set { lock (sync) vehicleConnected = value; }
        }

        /// <summary>The vehicle's stored trouble codes.</summary>
        public string[] Dtcs
        {
            get { lock (sync) return dtcs.ToArray(); }
            set { lock (sync) dtcs = value.ToArray(); }
        }

        /// <summary>Put to sleep by the host; the next packet wakes it.</summary>
        public bool Asleep { get { lock (sync) return asleep; } }

        /// <summary>The subfunction of the host's last answer to a prompt or error, or -1.</summary>
        public int LastAnswer { get { lock (sync) return lastAnswer; } }

        /// <summary>Ends what the last power cycle left under way.</summary>
        private void AfterReboot()
        {
            if (guiGeneration == generation)
                return;
            guiGeneration = generation;
            next = null;
            notice = null;
            asleep = false;
            StopTimer(ref daqTimer);
            StopTimer(ref guiTimer);
        }

        private static void StopTimer(ref Timer timer)
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }

        private string DeviceInfoDocument()
        {
            return new XElement("DeviceInfo",
                new XElement("TunerId", TunerId.ToString("X4")),
                new XElement("SerialNumber", SerialNumber),
                new XElement("FirmwareVersion", FirmwareVersion),
                new XElement("AutoLog", autoLog)).ToString(SaveOptions.DisableFormatting);
        }

        private string StatusDocument()
        {
            return new XElement("DeviceStatus",
                new XElement("VehicleConnected", vehicleConnected),
                new XElement("StockRead", stockRead),
                new XElement("VehicleFileBuilt", vehicleFileBuilt),
                new XElement("VehicleProgrammed", vehicleProgrammed),
                new XElement("MapLevel", mapLevel),
                new XElement("DataAcquisition", daqTimer != null)).ToString(SaveOptions.DisableFormatting);
        }

        private string DtcDocument()
        {
            return new XElement("DTCs", dtcs.Select(code => new XElement("DTC", new XAttribute("Code", code))))
                .ToString(SaveOptions.DisableFormatting);
        }

        private string VehicleDocument()
        {
            return new XElement("VehicleInfo", new XElement("VIN", vin)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The menu wizard's screen: the map levels with the current one selected, or, once one
        /// is chosen, the exit screen. Booleans are written True/False, as the device does.
        /// </summary>
        private string MenuDocument(bool exit)
        {
            var screen = new XElement("MenuWizard",
                new XAttribute("Title", exit ? "Map level " + mapLevel + " set" : "Map level"),
                new XAttribute("Exit", exit.ToString()));
            if (!exit)
                screen.Add(MapLevels.Select(level => new XElement("Item", new XAttribute("Index", level),
                    new XAttribute("Selected", (level == mapLevel).ToString()), "Level " + level)));
            return screen.ToString(SaveOptions.DisableFormatting);
        }
    }
}
