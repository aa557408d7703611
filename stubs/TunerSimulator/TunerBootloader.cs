// Stand-in for the tuning device (see SimulatedTuner.cs): its bootloader, which takes a new
// firmware, and the end of a session that the PC asks for.
//
// BOOTLOADER BURN, as the program's BurnFirmwareBuildStep and this bootloader agree. Every line
// the bootloader sends is 29 ASCII bytes, as BootLoaderPacketParser reads them (mode 3).
// 1. The tuner enters its bootloader on 'F' (TunerProtocol.cs), and powers on in it while it holds
//    no application. When the host opens it, and for every input it does not expect, it shows its
//    banner, e.g. "*****    DONGLE V2.50  ***** " (so WaitForReadinessBuildStep's ping finds it).
// 2. The host sends 'P'. The bootloader erases the application, so that from then on a reboot or
//    an unplug brings the tuner back in its bootloader, and answers "Ready to receive the S file..".
// 3. The host sends the S file, the firmware image as the update service hands it over (the Data
//    of a Firmware DeviceUpdateItem): Motorola S-records, one a line, ending CR LF. The first is the
//    S0 header, whose data is the ASCII text "<tuner id, 4 hex digits> <version d.dd>"; then S1, S2
//    or S3 data records (S5, S6 counts may come too); an S7, S8 or S9 record ends it. Each record is
//    checked as it arrives (hex, byte count, checksum), and the header must name this tuner's id. A
//    record that fails gets the banner: the transfer is dropped, and the host starts again at 2.
// 4. After the end record the bootloader answers "!!! Programming Complete !!! " and, 100 ms later,
//    reboots (off the device list for RebootMilliseconds) into the new application: the banner and
//    the EEPROM's version field (bytes 18..21) show the header's version.
//
// ENDING A SESSION (ResetAndCloseDeviceBuildStep). A GUI tuner reboots on RebootDongle F/11/5
// (GuiOperations.cs); any tuner takes 'Z' (EndCom) in serial mode: it acks, and its session ends.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TunerSimulator
{
    public partial class SimulatedTuner
    {
        private const string ReadyLine = "Ready to receive the S file..";
        private const string CompleteLine = "!!! Programming Complete !!! ";
        private const int EepromVersionOffset = 18;

        private bool applicationErased;
        /// <summary>The generation of the S file transfer under way; a power-on ends it.</summary>
        private int burnOf = -1;
        private readonly StringBuilder record = new StringBuilder();
        private string burnVersion;

        /// <summary>
        /// No application: the tuner powers on in its bootloader. Set when the bootloader erases
        /// it, cleared by a complete burn; set it while unplugged for a tuner whose update broke.
        /// </summary>
        public bool ApplicationErased
        {
            get { lock (sync) return applicationErased; }
            set { lock (sync) applicationErased = value; }
        }

        private bool Burning { get { return burnOf == generation; } }

        /// <summary>Bytes from the host in bootloader mode, under the lock.</summary>
        private void BootloaderReceive(byte[] data, int count)
        {
            bool unexpected = false;
            for (int i = 0; i < count && mode == TunerMode.Bootloader; i++)
            {
                var c = (char)data[i];
                if (!Burning)
                {
                    if (c != 'P')
                    {
                        unexpected = true;
                        continue;
                    }
                    applicationErased = true;
                    burnOf = generation;
                    burnVersion = null;
                    record.Clear();
                    Note("application erased, ready for the S file");
                    Send(Encoding.ASCII.GetBytes(ReadyLine));
                }
                else if (c == '\n')
                {
                    var line = record.ToString().TrimEnd('\r');
                    record.Clear();
                    if (line.Length > 0)
                        TakeRecord(line);
                }
                else
                    record.Append(c);
            }
            if (unexpected)
                SendBanner();
        }

        private void TakeRecord(string line)
        {
            char type;
            byte[] recordData;
            if (!FirmwareImage.TryRead(line, out type, out recordData))
            {
                RefuseBurn("a malformed S-record");
                return;
            }
            if (burnVersion == null)
            {
                var header = type == '0' ? Encoding.ASCII.GetString(recordData) : "";
                if (!Regex.IsMatch(header, @"^[0-9A-F]{4} \d\.\d\d$") || header.Substring(0, 4) != TunerId.ToString("X4"))
                {
                    RefuseBurn("no S0 header of tuner " + TunerId.ToString("X4"));
                    return;
                }
                burnVersion = header.Substring(5);
            }
            else if (type == '0')
                RefuseBurn("a second header");
            else if (type >= '7')
            {
                FirmwareVersion = burnVersion;
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(burnVersion), 0, Eeprom, EepromVersionOffset, burnVersion.Length);
                applicationErased = false;
                burnOf = -1;
                Note("firmware {0} programmed", burnVersion);
                Send(Encoding.ASCII.GetBytes(CompleteLine));
                ScheduleReboot(false, DropDelayMilliseconds);
            }
        }

        private void RefuseBurn(string reason)
        {
            Note("S file refused: {0}", reason);
            burnOf = -1;
            SendBanner();
        }

        /// <summary>'Z': the session ends.</summary>
        private void EndCom(int a)
        {
            cipher = null;
            seedIssued = false;
            EndTransfers();
            Send(Ack);
        }
    }
}
