// Stand-in for the tuning device (see SimulatedTuner.cs): what the simulated tuner answers on the
// wire, as the program's Selsania protocol and toolkit expect it.
//
// Modes. A GUI tuner (one whose boot banner is the dongle's) powers on in GUI mode, any other in
// serial mode; the bootloader is a third mode.
// - GUI packets (B5, index, category, function, subfunction, length, payload, BE, CRC8 of all
//   before it) are understood in GUI and serial mode; one whose tail is wrong is dropped. The
//   table guiRequests answers them: Ping S/1/0 gets S/1/0x55AA; SecurityI F/7/1 gets F/7/0x55AA
//   and switches to serial mode; GuiOperations.cs answers the toolkit's other operations; any
//   other F request gets only its ack F/func/0x55AA; other packets are ignored.
// - GUI mode: bytes that are no GUI packet are dropped, and the tuner answers them with its idle
//   status S/1/0x5A5A, which tells the host that it talks to the GUI main loop.
// - Serial mode: the commands of the table serialCommands, ASCII letters and big-endian
//   arguments, answered with 0x78 (ack) or 0x82 (refused) or their data. Unknown bytes are
//   dropped. Before a key exchange passes, 'V', 'R', 'W', 'D', 'MP', 'MG', 'MT', 'MJ' and 'F' are
//   refused. EEPROM and file data travel encrypted with the session cipher, whose chain restarts
//   at the start of each transfer ('V', 'R', 'W', 'MP', 'MG', 'F').
// - Bootloader: shows its banner ("*****    DONGLE V2.50  ***** ", 29 bytes, the banner of its
//   tuner id) when the host opens it, and takes a new firmware (TunerBootloader.cs); unplugged
//   (Stop and Start) before it erased its application, it powers on in that application.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;

namespace TunerSimulator
{
    public partial class SimulatedTuner
    {
        private const byte Ack = 0x78;
        private const byte Refused = 0x82;
        private const byte GuiHeader = 0xB5;
        private const ushort AckSubfunction = 0x55AA;
        private const ushort IdleSubfunction = 0x5A5A;
        /// <summary>The SecureRead id whose block opens the bootloader.</summary>
        private const ushort BootReadId = 64;
        private const int FileChunkSize = 4096;

        private class SerialCommand
        {
            /// <summary>Fixed argument bytes after the command letters.</summary>
            public int Arguments;
            /// <summary>Bytes after the fixed arguments, from the arguments at the offset given.</summary>
            public Func<int, int> Payload;
            /// <summary>Answers the command whose arguments start at the offset given.</summary>
            public Action<int> Answer;
        }

        private class GuiRequest
        {
            public char Category;
            public ushort Function;
            public ushort Subfunction;
            public byte[] Payload;
        }

        private readonly Dictionary<string, SerialCommand> serialCommands;
        private readonly Dictionary<int, Action<GuiRequest>> guiRequests;
        private readonly Random random = new Random();
        private byte[] input = new byte[8192];
        private int inputLength;
        private ushort messageIndex;

        // Key exchange and the session it opens.
        private ushort interim, seed, rInterim;
        private bool seedIssued;
        private SessionCipher cipher;

        // Transfers under way.
        private byte[] pendingEeprom;
        private int pendingEepromAddress;
        private byte[] readEncrypted;
        private int readOffset;
        private ushort readSum;
        private ushort writeFileId;
        private byte[] writePlain;
        private int writeOffset;

        private Dictionary<string, SerialCommand> SerialCommands()
        {
            return new Dictionary<string, SerialCommand>
            {
                { "S", Command(0, a => Send(Ack)) },
                { "?", Command(0, a => Send(SessionCipher.BigEndian(TunerId))) },
                // Baud rate choice 0..4, then 'b' at the new rate; the loopback channel has no rate.
                { "B", Command(1, a => Send(input[a] <= 4 ? Ack : Refused)) },
                { "b", Command(0, a => Send(Ack)) },
                { "QQQ", Command(2, SeedRequest) },
                { "K", Command(4, KeySend) },
                { "V", Command(0, InitEncryption) },
                { "R", Command(4, ReadEeprom) },
                { "W", Command(4, WriteEeprom, a => input.ReadBigEndianShort(a + 2) + 2) },
                { "D", Command(2, CommitEeprom) },
                { "MP", Command(2, ReadFile) },
                // The host's ack of a file chunk (the next one follows) or of the EEPROM sum.
                { "x", Command(0, a => SendFileChunk()) },
                // The host's refusal of the EEPROM sum.
                { "\u0082", Command(0, a => { }) },
                { "MH", Command(0, a => Send(SessionCipher.BigEndian(readSum))) },
                { "MG", Command(5, BeginFileWrite) },
                { "MT", Command(2, WriteFileChunk, a => input.ReadBigEndianShort(a) + 2) },
                { "MJ", Command(2, EndFileWrite) },
                { "F", Command(8, EnterBootloader) },
                { "Z", Command(0, EndCom) },
            };
        }

        private Dictionary<int, Action<GuiRequest>> GuiRequests()
        {
            return WithGuiOperations(new Dictionary<int, Action<GuiRequest>>
            {
                { GuiKey('S', 1), r => { if (r.Subfunction == 0) SendGui('S', 1, AckSubfunction); } },
                { GuiKey('F', 7), r => { SendGui('F', 7, AckSubfunction); if (r.Subfunction == 1) mode = TunerMode.Serial; } },
            });
        }

        private static SerialCommand Command(int arguments, Action<int> answer, Func<int, int> payload = null)
        {
            return new SerialCommand { Arguments = arguments, Answer = answer, Payload = payload };
        }

        private static int GuiKey(char category, ushort function)
        {
            return category << 16 | function;
        }

        private bool IsGuiDevice { get { return BootTemplate(TunerId) == FirmwareImage.DongleBanner; } }

        /// <summary>Power-on state: no session, no transfer, nothing received.</summary>
        private void PowerOn(TunerMode into)
        {
            mode = into;
            inputLength = 0;
            messageIndex = 0;
            seedIssued = false;
            cipher = null;
            EndTransfers();
        }

        /// <summary>Bytes from the host, under the lock.</summary>
        private void Receive(byte[] data, int count)
        {
            if (mode == TunerMode.Bootloader)
            {
                BootloaderReceive(data, count);
                return;
            }
            if (inputLength + count > input.Length)
                Array.Resize(ref input, Math.Max(2 * input.Length, inputLength + count));
            Buffer.BlockCopy(data, 0, input, inputLength, count);
            inputLength += count;

            bool stray = false;
            while (inputLength > 0 && mode != TunerMode.Bootloader)
            {
                int used;
                if (input[0] == GuiHeader)
                    used = TakeGuiPacket();
                else if (mode == TunerMode.Gui)
                {
                    used = 1;
                    stray = true;
                }
                else
                    used = TakeSerialCommand();
                if (used == 0)
                    break;
                inputLength -= used;
                Buffer.BlockCopy(input, used, input, 0, inputLength);
            }
            if (stray)
                SendGui('S', 1, IdleSubfunction);
        }

        /// <summary>Answers one whole GUI packet and returns its length, or 0 while it is incomplete.</summary>
        private int TakeGuiPacket()
        {
            if (inputLength < 12)
                return 0;
            int length = 12 + input.ReadBigEndianShort(8);
            if (inputLength < length)
                return 0;
            if (input[length - 2] != 0xBE || input[length - 1] != CRCStream.CRC8(input, 0, length - 1))
            {
                Note("GUI packet with a wrong tail dropped");
                return length;
            }
            var request = new GuiRequest
            {
                Category = (char)input[3],
                Function = input.ReadBigEndianShort(4),
                Subfunction = input.ReadBigEndianShort(6),
                Payload = input.Skip(10).Take(length - 12).ToArray()
            };
            Note("GUI {0}/{1}/0x{2:X4}", request.Category, request.Function, request.Subfunction);
            Action<GuiRequest> answer;
            if (guiRequests.TryGetValue(GuiKey(request.Category, request.Function), out answer))
                answer(request);
            else if (request.Category == 'F')
                SendGui('F', request.Function, AckSubfunction);
            return length;
        }

        /// <summary>Answers one whole serial command and returns its length, or 0 while it is incomplete.</summary>
        private int TakeSerialCommand()
        {
            bool incomplete = false;
            foreach (var entry in serialCommands)
            {
                var name = entry.Key;
                int compared = Math.Min(name.Length, inputLength), i = 0;
                while (i < compared && input[i] == (byte)name[i])
                    i++;
                if (i < compared)
                    continue;
                if (compared < name.Length)
                {
                    incomplete = true;
                    continue;
                }
                var command = entry.Value;
                int length = name.Length + command.Arguments;
                if (inputLength < length)
                    return 0;
                if (command.Payload != null)
                    length += command.Payload(name.Length);
                if (inputLength < length)
                    return 0;
                Note("serial {0}", name == "\u0082" ? "0x82" : name);
                command.Answer(name.Length);
                return length;
            }
            if (incomplete)
                return 0;
            Note("unknown serial byte 0x{0:X2} dropped", input[0]);
            return 1;
        }

        private void SeedRequest(int a)
        {
            interim = input.ReadBigEndianShort(a);
            seed = (ushort)random.Next(1, 0x10000);
            rInterim = (ushort)random.Next(0, 0x10000);
            seedIssued = true;
            cipher = null;
            Send(SessionCipher.BigEndian(seed, rInterim));
        }

        /// <summary>'K': the key must be the ComKey of the seed just issued; each seed serves once.</summary>
        private void KeySend(int a)
        {
            bool pass = seedIssued && input.ReadBigEndianShort(a) == SessionCipher.ComKey(secret, TunerId, interim, seed);
            seedIssued = false;
            cipher = pass ? new SessionCipher(SessionCipher.SessionMaterial(secret, TunerId, interim, seed, rInterim)) : null;
            Note(pass ? "key accepted, unlocked" : "key refused");
            Send(pass ? Ack : Refused);
        }

        private void InitEncryption(int a)
        {
            if (Locked())
                return;
            BeginTransfer();
            Send(Ack);
        }

        /// <summary>'R' address size: the encrypted bytes, then the 16-bit sum of those bytes.</summary>
        private void ReadEeprom(int a)
        {
            if (Locked())
                return;
            int address = input.ReadBigEndianShort(a), size = input.ReadBigEndianShort(a + 2);
            if (address + size > Eeprom.Length)
            {
                Send(Refused);
                return;
            }
            BeginTransfer();
            var reply = new byte[size + 2];
            Buffer.BlockCopy(Eeprom, address, reply, 0, size);
            cipher.Encrypt(reply, 0, reply, 0, size / SessionCipher.BlockSize);
            reply.WriteBigEndianShort(size, CRCStream.CalculateChecksum16(reply, 0, size));
            Send(reply);
        }

        /// <summary>'W' address size data sum: takes the data when the sum of the encrypted bytes fits.</summary>
        private void WriteEeprom(int a)
        {
            if (Locked())
                return;
            int address = input.ReadBigEndianShort(a), size = input.ReadBigEndianShort(a + 2);
            bool pass = address + size <= Eeprom.Length && size % SessionCipher.BlockSize == 0 &&
                CRCStream.CalculateChecksum16(input, a + 4, size) == input.ReadBigEndianShort(a + 4 + size);
            BeginTransfer();
            if (pass)
            {
                pendingEeprom = new byte[size];
                pendingEepromAddress = address;
                cipher.Decrypt(input, a + 4, pendingEeprom, 0, size / SessionCipher.BlockSize);
            }
            Send(pass ? Ack : Refused);
        }

        /// <summary>'D' sum: stores the written data when this is the 16-bit sum of its plain bytes.</summary>
        private void CommitEeprom(int a)
        {
            if (Locked())
                return;
            bool pass = pendingEeprom != null &&
                CRCStream.CalculateChecksum16(pendingEeprom, 0, pendingEeprom.Length) == input.ReadBigEndianShort(a);
            if (pass)
                Buffer.BlockCopy(pendingEeprom, 0, Eeprom, pendingEepromAddress, pendingEeprom.Length);
            pendingEeprom = null;
            Send(pass ? Ack : Refused);
        }

        /// <summary>
        /// 'MP' file id: the 24-bit size (a missing file is empty, a stored one padded to 8
        /// bytes), then the first chunk; each 'x' brings the next.
        /// </summary>
        private void ReadFile(int a)
        {
            if (Locked())
                return;
            byte[] stored;
            Files.TryGetValue(input.ReadBigEndianShort(a), out stored);
            var plain = BinaryHelper.Pad8ByteBoundary(stored ?? new byte[0]);
            BeginTransfer();
            readEncrypted = new byte[plain.Length];
            cipher.Encrypt(plain, 0, readEncrypted, 0, plain.Length / SessionCipher.BlockSize);
            readSum = CRCStream.CalculateChecksum16(plain, 0, plain.Length);
            readOffset = 0;
            var size = new byte[3];
            size.WriteBigEndian3B(0, (uint)plain.Length);
            Send(size);
            SendFileChunk();
        }

        /// <summary>A chunk: its 16-bit length, the encrypted bytes, their 16-bit sum.</summary>
        private void SendFileChunk()
        {
            if (readEncrypted == null || readOffset >= readEncrypted.Length)
                return;
            int count = Math.Min(FileChunkSize, readEncrypted.Length - readOffset);
            var chunk = new byte[count + 4];
            chunk.WriteBigEndianShort(0, (ushort)count);
            Buffer.BlockCopy(readEncrypted, readOffset, chunk, 2, count);
            chunk.WriteBigEndianShort(count + 2, CRCStream.CalculateChecksum16(readEncrypted, readOffset, count));
            readOffset += count;
            Send(chunk);
        }

        /// <summary>'MG' file id, 24-bit size: a whole number of 8-byte blocks.</summary>
        private void BeginFileWrite(int a)
        {
            if (Locked())
                return;
            int size = (int)input.ReadBigEndian3B(a + 2);
            BeginTransfer();
            if (size % SessionCipher.BlockSize == 0)
            {
                writeFileId = input.ReadBigEndianShort(a);
                writePlain = new byte[size];
                writeOffset = 0;
            }
            Send(writePlain != null ? Ack : Refused);
        }

        /// <summary>'MT' length data sum: refused, and not taken, when the sum of the encrypted bytes is wrong.</summary>
        private void WriteFileChunk(int a)
        {
            if (Locked())
                return;
            int count = input.ReadBigEndianShort(a);
            bool pass = writePlain != null && count % SessionCipher.BlockSize == 0 && count <= writePlain.Length - writeOffset &&
                CRCStream.CalculateChecksum16(input, a + 2, count) == input.ReadBigEndianShort(a + 2 + count);
            if (pass)
            {
                cipher.Decrypt(input, a + 2, writePlain, writeOffset, count / SessionCipher.BlockSize);
                writeOffset += count;
            }
            Send(pass ? Ack : Refused);
        }

        /// <summary>'MJ' sum: stores the file when it is complete and this is the 16-bit sum of its plain bytes.</summary>
        private void EndFileWrite(int a)
        {
            if (Locked())
                return;
            bool pass = writePlain != null && writeOffset == writePlain.Length &&
                CRCStream.CalculateChecksum16(writePlain, 0, writePlain.Length) == input.ReadBigEndianShort(a);
            if (pass)
                Files[writeFileId] = writePlain;
            writePlain = null;
            Send(pass ? Ack : Refused);
        }

        /// <summary>
        /// 'F' and 8 encrypted bytes: when they are the session's SecureRead(64) block, the tuner
        /// acks, drops off the device list and comes back in its bootloader.
        /// </summary>
        private void EnterBootloader(int a)
        {
            if (Locked())
                return;
            BeginTransfer();
            var block = new byte[SessionCipher.BlockSize];
            cipher.Decrypt(input, a, block, 0, 1);
            bool pass = block.SequenceEqual(SessionCipher.SecureReadBlock(BootReadId, TunerId, seed, rInterim));
            Send(pass ? Ack : Refused);
            if (pass)
                ScheduleReboot(true, DropDelayMilliseconds);
        }

        private bool Locked()
        {
            if (cipher != null)
                return false;
            Send(Refused);
            return true;
        }

        private void BeginTransfer()
        {
            EndTransfers();
            cipher.Synchronize();
        }

        private void EndTransfers()
        {
            pendingEeprom = null;
            readEncrypted = null;
            writePlain = null;
        }

        private void Send(byte value)
        {
            Send(new[] { value });
        }

        private void SendGui(char category, ushort function, ushort subfunction, byte[] payload = null)
        {
            int length = payload == null ? 0 : payload.Length;
            var packet = new byte[12 + length];
            packet[0] = GuiHeader;
            packet.WriteBigEndianShort(1, messageIndex++);
            packet[3] = (byte)category;
            packet.WriteBigEndianShort(4, function);
            packet.WriteBigEndianShort(6, subfunction);
            packet.WriteBigEndianShort(8, (ushort)length);
            if (length > 0)
                Buffer.BlockCopy(payload, 0, packet, 10, length);
            packet[10 + length] = 0xBE;
            packet[11 + length] = CRCStream.CRC8(packet, 0, 11 + length);
            Send(packet);
        }

        private void SendBanner()
        {
            Send(Encoding.ASCII.GetBytes(BootTemplate(TunerId).Replace("X.XX", FirmwareVersion)));
        }

        /// <summary>The EEPROM at power-on: tuner id, serial number and firmware version, then erased bytes.</summary>
        private byte[] InitialEeprom()
        {
            var id = TunerId;
            int size = (id & 0x0950) == 0x0950 || (id & 0x0840) == 0x0840 ||
                new ushort[] { 0x9891, 0x5600, 0x5840, 0x5680, 0x5861, 0x5862, 0x1180, 0x1280, 0x1380 }.Contains(id) ? 4096 :
                id == 0x1825 ? 2064 : 2048;
            var eeprom = Enumerable.Repeat((byte)0xFF, size).ToArray();
            eeprom.WriteBigEndianShort(0, id);
            var text = Encoding.ASCII.GetBytes((SerialNumber + new string('\0', 16)).Substring(0, 16) + FirmwareVersion);
            Buffer.BlockCopy(text, 0, eeprom, 2, text.Length);
            return eeprom;
        }

        /// <summary>The boot banner of a tuner id, with VX.XX where its version goes.</summary>
        private static string BootTemplate(ushort id)
        {
            return FirmwareImage.Banner(id);
        }
    }
}
