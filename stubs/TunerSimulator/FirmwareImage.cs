// Part of the stand-ins for the tuner and the update service (stubs/TunerSimulator, also compiled
// into stubs/UpdateService): the tuners' boot banners, and their firmware images as S files (the
// burn is specified at the top of TunerBootloader.cs).
using System;
using System.Globalization;
using System.Text;

namespace TunerSimulator
{
    internal static class FirmwareImage
    {
        public const string DongleBanner = "*****    DONGLE VX.XX  ***** ";
        private const int ImageSize = 4096;
        private const int RecordSize = 32;

        /// <summary>The boot banner of a tuner id, with VX.XX where its version goes.</summary>
        public static string Banner(ushort id)
        {
            int family = id & 0x6F00;
            if (id == 0x1180 || id == 0x1280 || id == 0x1380 || id == 0x5600 || id == 0x5680 ||
                id == 0x9891 || id == 0x9892 || id == 0x9893)
                return DongleBanner;
            if ((id >= 0x0001 && id <= 0x0004) || (id >= 0x2000 && id <= 0x2FFF) || (id >= 0x9000 && id <= 0x9FFF) || family == 0x6200)
                return (id >= 0x2900 && id <= 0x29FF) || id == 0x2840 ? "*****    GM CRTX VX.XX ***** " : "*****    GM FUIL VX.XX ***** ";
            if (id == 0x0005 || (id >= 0x3000 && id <= 0x3FFF) || family == 0x6300)
                return (id >= 0x3900 && id <= 0x39FF) || id == 0x3840 ? "***** DODGE CRTX VX.XX ***** " : "***** DODGE FUIL VX.XX ***** ";
            if ((id >= 0x1900 && id <= 0x19FF) || id == 0x1840 || id == 0x4950)
                return "*****  FORD CRTX VX.XX ***** ";
            if (id == 0x5840)
                return "*****    HD CRTX VX.XX ***** ";
            return "*****  FORD FUIL VX.XX ***** ";
        }

        /// <summary>
        /// The firmware of a tuner id and version: the S0 header "&lt;id, 4 hex digits&gt;
        /// &lt;version&gt;", 4 KB of code in S1 records of 32 bytes, the S9 end; lines end with CR LF.
        /// </summary>
        public static string SFile(ushort tunerId, string version)
        {
            var file = new StringBuilder();
            file.Append(Record('0', 0, Encoding.ASCII.GetBytes(string.Format("{0:X4} {1}", tunerId, version))));
            int seed = tunerId;
            foreach (var c in version)
                seed = seed * 31 + c;
            for (int address = 0; address < ImageSize; address += RecordSize)
            {
                var code = new byte[RecordSize];
                for (int i = 0; i < RecordSize; i++)
                    code[i] = (byte)((address + i) * 31 + seed);
                file.Append(Record('1', address, code));
            }
            file.Append(Record('9', 0, new byte[0]));
            return file.ToString();
        }

        /// <summary>
        /// Reads one S-record line (without its line end): its type ('0'..'9') and data; false when
        /// it is no well-formed record (hex, byte count, checksum).
        /// </summary>
        public static bool TryRead(string line, out char type, out byte[] data)
        {
            type = line.Length > 1 ? line[1] : '?';
            data = null;
            int addressBytes = AddressBytes(type);
            if (line.Length < 4 || line[0] != 'S' || addressBytes == 0 || line.Length % 2 != 0)
                return false;
            var bytes = new byte[(line.Length - 2) / 2];
            for (int i = 0; i < bytes.Length; i++)
                if (!byte.TryParse(line.Substring(2 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    return false;
            int sum = 0;
            foreach (var b in bytes)
                sum += b;
            if (bytes[0] != bytes.Length - 1 || bytes.Length < 2 + addressBytes || (sum & 0xFF) != 0xFF)
                return false;
            data = new byte[bytes.Length - 2 - addressBytes];
            Buffer.BlockCopy(bytes, 1 + addressBytes, data, 0, data.Length);
            return true;
        }

        private static string Record(char type, int address, byte[] data)
        {
            int addressBytes = AddressBytes(type);
            var bytes = new byte[1 + addressBytes + data.Length];
            bytes[0] = (byte)(addressBytes + data.Length + 1);
            for (int i = 0; i < addressBytes; i++)
                bytes[addressBytes - i] = (byte)(address >> (8 * i));
            Buffer.BlockCopy(data, 0, bytes, 1 + addressBytes, data.Length);
            int sum = 0;
            var line = new StringBuilder("S").Append(type);
            foreach (var b in bytes)
            {
                sum += b;
                line.Append(b.ToString("X2"));
            }
            return line.Append((0xFF - (sum & 0xFF)).ToString("X2")).Append("\r\n").ToString();
        }

        /// <summary>The address width of a record type; 0 for no type.</summary>
        private static int AddressBytes(char type)
        {
            switch (type)
            {
                case '0': case '1': case '5': case '9': return 2;
                case '2': case '6': case '8': return 3;
                case '3': case '7': return 4;
                default: return 0;
            }
        }
    }
}
