// Stand-in for the tuning device (see SimulatedTuner.cs): the toolkit's GUI operations, as the
// simulated tuner answers them from its state (GuiState.cs).
//
// Every F request is acked with F/function/0x55AA, except 5/6, and then, by function:
// - XML reads (10/0 vehicle information, 11/1 status, 11/2 information, 12/7 DTCs, 13/7 options,
//   15/0 menu wizard, 16/7 file slots): the header S/f/0x7000 [BE32 length, BE16 pages, BE16
//   4096]; each 'S' acknowledgement of the host brings the next page S/f/0x7001+i, and the one
//   after the last page brings S/f/0x55DE (function complete), which the host acks. A menu
//   screen other than the exit screen ends with its last page and waits for the selection
//   S/type/index (a map level); the next screen follows 100 ms after that is acked.
// - XML writes (13/9 options, 16/9 file slots; payload BE32 length): the header S/f/0x7000 and
//   each page S/f/0x7001.. are acked; after the last one the document is kept and 0x55DE follows.
// - Progress (2/7 read vehicle, 3/0 build vehicle file, 4/7 program vehicle, 6/0 recover
//   vehicle): S/f/25, 50, 75, 100, 20 ms apart, then 0x55DE.
// - 12/5 clear DTCs, 13/5 reset options, 16/5 reset file slots: 0x55DE. 11/4 sleep and 11/5
//   reboot: 0x55DE, and when the host acks it the tuner sleeps (until the next packet) or reboots.
// - 11/3 last results: S/11/0 [BE16 function, subfunction, result]; the host's ack gets 0x55DE.
// - 8/7 and 8/9 live tuning [BE32 address, BE16 length(, data)]: S/8/7 [address, length, data].
// - 9/level: the map level. 5/14, 5/15: auto-log on, off. 5/10 [n x (mode, BE32 pid, length,
//   BE16 rate in ms)]: the PIDs to acquire; 5/1 streams 'DA' samples of them, 5/2 stops that,
//   acks and sends 0x55DE. 5/6 is answered at once by S/5/0x4443 [BE32 x 3 SAE PID bitmaps,
//   BE16 OEM PID group].
// Without a vehicle, 2, 4, 6 and 12 get the error status S/f/0x0E01 after the ack, and 10 puts
// the error E/0/1 on the screen. No DTCs to read: the prompt P/0/2.
// Notices (Show, and the two above) wait for the host's Ack(category, type): a message is then
// done (reply S/type/0x5A50); a prompt (S/type/0x5A50) or an error (E/type/0x5A50) then waits for
// the answer S/type/answer, which gets S/type/0x55AA.
// A new F request ends the conversation under way.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Common;

namespace TunerSimulator
{
    public partial class SimulatedTuner
    {
        private const ushort FunctionComplete = 0x55DE;
        private const ushort WaitingSubfunction = 0x5A50;
        private const ushort XmlHeaderSubfunction = 0x7000;
        private const ushort NoVehicleError = 0x0E01;
        private const ushort NoVehicleText = 1;
        private const ushort NoDtcsText = 2;
        private const int XmlPageSize = 4096;
        private const int ProgressMilliseconds = 20;
        private const int MenuScreenMilliseconds = 100;
        private const int DaqTickMilliseconds = 10;

        private readonly Stopwatch daqClock = new Stopwatch();

        /// <summary>
        /// Puts a prompt ('P'), error ('E') or message ('M') of the given type and text code on
        /// the tuner's screen, as its own operations do; it waits for the host's answer.
        /// </summary>
        public void Show(char category, ushort type, ushort text)
        {
            lock (sync)
            {
                AfterReboot();
                ShowNotice(category, type, text);
            }
        }

        /// <summary>Adds the GUI operations to the table of GUI requests.</summary>
        private Dictionary<int, Action<GuiRequest>> WithGuiOperations(Dictionary<int, Action<GuiRequest>> table)
        {
            var requests = new Dictionary<ushort, Action<GuiRequest>>
            {
                { 2, r => Progress(r, true, () => stockRead = true) },
                { 3, r => Progress(r, false, () => vehicleFileBuilt = true) },
                { 4, r => Progress(r, true, () => vehicleProgrammed = true) },
                { 5, DataAcquisition },
                { 6, r => Progress(r, true, () => vehicleProgrammed = false) },
                { 8, LiveTuning },
                { 9, r => { mapLevel = r.Subfunction; AckRequest(r); } },
                { 10, VehicleInformation },
                { 11, Dongle },
                { 12, DiagnosticTroubleCodes },
                { 13, r => Document(r, () => options, text => options = text, DefaultOptions) },
                { 15, r => { AckRequest(r); SendXml(r.Function, MenuDocument(false), () => next = MenuSelection); } },
                { 16, r => Document(r, () => fileSlots, text => fileSlots = text, DefaultFileSlots) },
            };
            foreach (var request in requests)
            {
                var answer = request.Value;
                table[GuiKey('F', request.Key)] = r => { BeginRequest(r); answer(r); };
            }
            // The host's acknowledgements and answers, whatever their function.
            foreach (var category in "SPEM")
                for (ushort function = 0; function <= 0x20; function++)
                {
                    Action<GuiRequest> earlier;
                    table.TryGetValue(GuiKey(category, function), out earlier);
                    table[GuiKey(category, function)] = r => { if (!AnswerHost(r) && earlier != null) earlier(r); };
                }
            return table;
        }

        private void BeginRequest(GuiRequest r)
        {
            AfterReboot();
            Wake();
            next = null;
            StopTimer(ref guiTimer);
            if (r.Function != 11 || r.Subfunction != 3)
            {
                lastFunction = r.Function;
                lastSubfunction = r.Subfunction;
                lastResult = 0;
            }
        }

        /// <summary>An acknowledgement or answer of the host; false when nothing waits for it.</summary>
        private bool AnswerHost(GuiRequest r)
        {
            AfterReboot();
            Wake();
            var shown = notice;
            if (shown != null && r.Function == shown.Type)
            {
                if (!shown.Acknowledged && r.Category == shown.Category && r.Subfunction == AckSubfunction)
                {
                    shown.Acknowledged = true;
                    if (shown.Category == 'M')
                        notice = null;
                    SendGui(shown.Category == 'E' ? 'E' : 'S', shown.Type, WaitingSubfunction);
                    return true;
                }
                if (shown.Acknowledged && r.Category == 'S' && r.Subfunction != AckSubfunction)
                {
                    notice = null;
                    lastAnswer = r.Subfunction;
                    SendGui('S', shown.Type, AckSubfunction);
                    return true;
                }
            }
            var continuation = next;
            if (continuation == null)
                return false;
            next = null;
            if (continuation(r))
                return true;
            next = continuation;
            return false;
        }

        private void Wake()
        {
            if (!asleep)
                return;
            asleep = false;
            Note("woken by the host");
        }

        private void AckRequest(GuiRequest r)
        {
            SendGui('F', r.Function, AckSubfunction);
        }

        private void ShowNotice(char category, ushort type, ushort text)
        {
            notice = new Notice { Category = category, Type = type, Text = text };
            SendGui(category, type, text);
        }

        /// <summary>The error status of a request that needs the vehicle, when none is there.</summary>
        private bool RefusedWithoutVehicle(GuiRequest r)
        {
            if (vehicleConnected)
                return false;
            lastResult = NoVehicleError;
            SendGui('S', r.Function, NoVehicleError);
            return true;
        }

        /// <summary>Continues with then on the host's next 'S' acknowledgement.</summary>
        private static Func<GuiRequest, bool> OnAck(Action then)
        {
            return r =>
            {
                if (r.Category != 'S' || r.Subfunction != AckSubfunction)
                    return false;
                then();
                return true;
            };
        }

        private Action Completed(ushort function)
        {
            return () => SendGui('S', function, FunctionComplete);
        }

        /// <summary>Runs action after the delay, unless a reboot or a new request comes first.</summary>
        private void Later(int milliseconds, Action action)
        {
            var of = generation;
            StopTimer(ref guiTimer);
            guiTimer = new Timer(_ => { lock (sync) if (of == generation) action(); }, null, milliseconds, Timeout.Infinite);
        }

        /// <summary>The header, then a page for each acknowledgement, then afterLastPage on the next one.</summary>
        private void SendXml(ushort function, string xml, Action afterLastPage)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            int pages = (bytes.Length + XmlPageSize - 1) / XmlPageSize, page = 0;
            var header = new byte[8];
            header.WriteBigEndianUInt(0, (uint)bytes.Length);
            header.WriteBigEndianShort(4, (ushort)pages);
            header.WriteBigEndianShort(6, (ushort)XmlPageSize);
            SendGui('S', function, XmlHeaderSubfunction, header);
            Action sendPage = null;
            sendPage = () =>
            {
                if (page == pages)
                {
                    afterLastPage();
                    return;
                }
                SendGui('S', function, (ushort)(XmlHeaderSubfunction + 1 + page), bytes.Skip(page * XmlPageSize).Take(XmlPageSize).ToArray());
                page++;
                next = OnAck(sendPage);
            };
            next = OnAck(sendPage);
        }

        /// <summary>Acks the header and the pages of a document the host writes; keeps it when whole.</summary>
        private void ReceiveXml(ushort function, Action<string> keep)
        {
            var received = new List<byte>();
            int length = 0;
            Func<GuiRequest, bool> page = null;
            page = r =>
            {
                if (r.Category != 'S' || r.Function != function || r.Subfunction == AckSubfunction ||
                    r.Subfunction < XmlHeaderSubfunction || r.Subfunction > XmlHeaderSubfunction + 0xFF)
                    return false;
                if (r.Subfunction == XmlHeaderSubfunction)
                    length = r.Payload.Length >= 4 ? (int)r.Payload.ReadBigEndianUInt(0) : 0;
                else
                    received.AddRange(r.Payload);
                SendGui('S', function, AckSubfunction);
                if (received.Count < length)
                    next = page;
                else
                {
                    keep(Encoding.ASCII.GetString(received.ToArray()));
                    SendGui('S', function, FunctionComplete);
                }
                return true;
            };
            next = page;
        }

        /// <summary>The options or file slots: 5 resets, 7 reads and 9 writes the document.</summary>
        private void Document(GuiRequest r, Func<string> read, Action<string> keep, string initial)
        {
            AckRequest(r);
            if (r.Subfunction == 5)
            {
                keep(initial);
                SendGui('S', r.Function, FunctionComplete);
            }
            else if (r.Subfunction == 7)
                SendXml(r.Function, read(), Completed(r.Function));
            else if (r.Subfunction == 9)
                ReceiveXml(r.Function, keep);
        }

        private void Progress(GuiRequest r, bool onVehicle, Action done)
        {
            AckRequest(r);
            if (onVehicle && RefusedWithoutVehicle(r))
                return;
            var function = r.Function;
            var steps = new ushort[] { 25, 50, 75, 100 }.Select(percent => (Action)(() => SendGui('S', function, percent)))
                .Concat(new Action[] { () => { done(); SendGui('S', function, FunctionComplete); } }).ToArray();
            int step = 0;
            Action work = null;
            work = () =>
            {
                steps[step++]();
                if (step < steps.Length)
                    Later(ProgressMilliseconds, work);
            };
            Later(ProgressMilliseconds, work);
        }

        private void VehicleInformation(GuiRequest r)
        {
            AckRequest(r);
            if (vehicleConnected)
                SendXml(r.Function, VehicleDocument(), Completed(r.Function));
            else
            {
                lastResult = NoVehicleError;
                ShowNotice('E', 0, NoVehicleText);
            }
        }

        private void Dongle(GuiRequest r)
        {
            AckRequest(r);
            var function = r.Function;
            switch (r.Subfunction)
            {
                case 1:
                    SendXml(function, StatusDocument(), Completed(function));
                    break;
                case 2:
                    SendXml(function, DeviceInfoDocument(), Completed(function));
                    break;
                case 3:
                    SendGui('S', function, 0, SessionCipher.BigEndian(lastFunction, lastSubfunction, lastResult));
                    next = OnAck(Completed(function));
                    break;
                case 4:
                    SendGui('S', function, FunctionComplete);
                    next = OnAck(() => { asleep = true; Note("asleep"); });
                    break;
                case 5:
                    SendGui('S', function, FunctionComplete);
                    next = OnAck(() => ScheduleReboot(false, DropDelayMilliseconds));
                    break;
            }
        }

        private void DiagnosticTroubleCodes(GuiRequest r)
        {
            AckRequest(r);
            if (RefusedWithoutVehicle(r))
                return;
            if (r.Subfunction == 5)
            {
                dtcs = new string[0];
                SendGui('S', r.Function, FunctionComplete);
            }
            else if (r.Subfunction == 7 && dtcs.Length == 0)
                ShowNotice('P', 0, NoDtcsText);
            else if (r.Subfunction == 7)
                SendXml(r.Function, DtcDocument(), Completed(r.Function));
        }

        /// <summary>Reads or writes live-tuning memory and answers with what it holds there.</summary>
        private void LiveTuning(GuiRequest r)
        {
            AckRequest(r);
            if (r.Payload.Length < 6 || (r.Subfunction != 7 && r.Subfunction != 9))
                return;
            uint address = r.Payload.ReadBigEndianUInt(0);
            int count = r.Subfunction == 7 ? r.Payload.ReadBigEndianShort(4) : r.Payload.Length - 6;
            for (int i = 0; r.Subfunction == 9 && i < count; i++)
                liveMemory[address + (uint)i] = r.Payload[6 + i];
            var reply = new byte[6 + count];
            Buffer.BlockCopy(r.Payload, 0, reply, 0, 6);
            for (int i = 0; i < count; i++)
            {
                byte value;
                liveMemory.TryGetValue(address + (uint)i, out value);
                reply[6 + i] = value;
            }
            SendGui('S', 8, 7, reply);
        }

        private void DataAcquisition(GuiRequest r)
        {
            var payload = r.Payload;
            switch (r.Subfunction)
            {
                case 6:
                    var available = new byte[14];
                    for (int i = 0; i < SaePids.Length; i++)
                        available.WriteBigEndianUInt(4 * i, SaePids[i]);
                    available.WriteBigEndianShort(12, OemPidGroup);
                    SendGui('S', r.Function, 0x4443, available);
                    return;
                case 2:
                    StopTimer(ref daqTimer);
                    AckRequest(r);
                    SendGui('S', r.Function, FunctionComplete);
                    return;
                case 10:
                    daqPids = Enumerable.Range(0, payload.Length / 8).Select(i => new DaqPid
                    {
                        Mode = payload[8 * i],
                        Pid = payload.ReadBigEndianUInt(8 * i + 1),
                        Length = payload[8 * i + 5],
                        Rate = payload.ReadBigEndianShort(8 * i + 6)
                    }).ToList();
                    break;
                case 14:
                case 15:
                    autoLog = r.Subfunction == 14;
                    break;
            }
            AckRequest(r);
            if (r.Subfunction == 1)
                StartDaq();
        }

        private void StartDaq()
        {
            var of = generation;
            StopTimer(ref daqTimer);
            daqClock.Restart();
            foreach (var pid in daqPids)
                pid.Due = 0;
            // After a reboot or unplug the first tick ends the stream.
            daqTimer = new Timer(_ => { lock (sync) if (of != generation) AfterReboot(); else if (daqTimer != null) SendSamples(); },
                null, DaqTickMilliseconds, DaqTickMilliseconds);
        }

        /// <summary>
        /// A sample of each PID that is due ('D' 'A', BE32 time in ms, length, mode, BE32 pid,
        /// data); the value follows the clock.
        /// </summary>
        private void SendSamples()
        {
            long now = daqClock.ElapsedMilliseconds;
            foreach (var pid in daqPids.Where(p => now >= p.Due))
            {
                pid.Due = now + Math.Max((int)pid.Rate, DaqTickMilliseconds);
                int length = pid.Length == 0 ? 2 : pid.Length;
                var sample = new byte[12 + length];
                sample[0] = (byte)'D';
                sample[1] = (byte)'A';
                sample.WriteBigEndianUInt(2, (uint)now);
                sample[6] = (byte)length;
                sample[7] = pid.Mode;
                sample.WriteBigEndianUInt(8, pid.Pid);
                for (int i = 0; i < length; i++)
                    sample[12 + i] = (byte)(now / 10 + i);
                Send(sample);
            }
        }

        /// <summary>The host's choice on the menu's screen: a map level, then the exit screen.</summary>
        private bool MenuSelection(GuiRequest r)
        {
            if (r.Category != 'S' || r.Subfunction >= MapLevels.Length)
                return false;
            mapLevel = r.Subfunction;
            SendGui('S', r.Function, AckSubfunction);
            Later(MenuScreenMilliseconds, () => SendXml(15, MenuDocument(true), Completed(15)));
            return true;
        }
    }
}
