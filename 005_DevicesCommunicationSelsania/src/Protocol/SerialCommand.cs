/*
 * Builds commands for the serial link as a short text command followed by arguments, appended in
 * call order by the fluent AndVal and AndChunk methods. Each argument is either a 1-, 2- or 3-byte
 * integer written big-endian, or a span copied from a caller's buffer when WriteToBuffer runs.
 * PacketSize sums the text length and every argument width, and WriteToBuffer writes those bytes
 * and returns that count; MessageIndex plays no part. ChunkOffset reads and moves the source
 * offset of the first chunk, so one command can be reused for successive spans of a buffer.
 */
using Devices.Communication.Protocol.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;

namespace Devices.Communication.Selsania.Protocol
{
    public class SerialCommand : ProtocolCommand
    {
        /// <summary>
        /// X can be 1, 2, or 3, and represents the size of the argument in bytes
        /// Y is uint to accommodate 24-bit values
        ///     If X is 3, then Z is ignored (should be set to null)
        ///     If X is 1 or 2, then Y=0, and Z is the value (set Z to null if sending a simple value command)
        /// Z is bytes[] -- when this is set, X=Z.length and Y is the offset from which we read Z
        /// (if Y is 0 and X!=3, then Z is the sole argument at that point; if X are 1 or 2 and Y!=0, Z must be null)
        /// </summary>
        private List<Tuple<int, uint, byte[]>> Arguments;
        /// <summary>
        /// Only ever set, to true, in the constructor, so chunk contents never appear in the log
        /// text.
        /// </summary>
        private bool OmitBuffersInToString;
        public string CommandString { get; set; }

        public override int PacketSize
        {
            get
            {
                // Character count of CommandString plus each argument's width. For example, "MT"
                // with a 3-byte value and a 64-byte chunk gives 2 + 3 + 64 = 69.
                return (CommandString == null ? 0 : CommandString.Length) + (Arguments == null ? 0 : Arguments.Aggregate(0, (total, next) => total + next.Item1));
            }
        }

        /// <summary>
        /// Source offset of the first chunk argument; integer arguments are skipped. Throws
        /// NotSupportedException when there are no arguments or none of them is a chunk.
        /// </summary>
        public UInt32 ChunkOffset
        {
            get
            {
                if (Arguments == null)
                    throw new NotSupportedException("No chunk in this SerialCommand!");
                else
                {
                    var chunkArg = Arguments.FirstOrDefault(a => a.Item3 != null);
                    if (chunkArg == null)
                        throw new NotSupportedException("No chunk in this SerialCommand!");
                    else
                        return chunkArg.Item2;
                }
            }

            set
            {
                if (Arguments == null)
                    throw new NotSupportedException("No chunk in this SerialCommand!");
                for (int i = 0; i < Arguments.Count; ++i)
                {
                    if (Arguments[i].Item3 != null)
                    {
                        // Tuples are immutable, so the entry is replaced by one keeping its width
                        // and buffer; only the first chunk is changed.
                        Arguments[i] = Tuple.Create(Arguments[i].Item1, value, Arguments[i].Item3);
                        return;
                    }
                }
                throw new NotSupportedException("No chunk in this SerialCommand!");
            }
        }

        /// <summary>
        /// Each property returns a new instance, so arguments chained onto one never carry over
        /// into the next use.
        /// </summary>
        public static SerialCommand Empty { get { return new SerialCommand(); } }
        public static SerialCommand InitEncryption { get { return new SerialCommand() { CommandString = "V" }; } }
        public static SerialCommand Ping { get { return new SerialCommand() { CommandString = "S" }; } }
        public static SerialCommand EndCom { get { return new SerialCommand() { CommandString = "Z" }; } }
        public static SerialCommand QueryFuilId { get { return new SerialCommand() { CommandString = "?" }; } }
        public static SerialCommand QueryMarketingId { get { return new SerialCommand() { CommandString = "$" }; } }
        public static SerialCommand ReadFileChksum { get { return new SerialCommand() { CommandString = "MH" }; } }
        public static SerialCommand ConfirmBaudRate { get { return new SerialCommand() { CommandString = "b" }; } }
        public static SerialCommand SetBaudRate { get { return new SerialCommand() { CommandString = "B" }; } }
        public static SerialCommand SeedRequest { get { return new SerialCommand() { CommandString = "QQQ" }; } }
        public static SerialCommand KeySend { get { return new SerialCommand() { CommandString = "K" }; } }
        public static SerialCommand WriteFileChunk { get { return new SerialCommand() { CommandString = "MT" }; } }
        public static SerialCommand WriteFileSetup { get { return new SerialCommand() { CommandString = "MG" }; } }
        public static SerialCommand WriteFileChksum { get { return new SerialCommand() { CommandString = "MJ" }; } }
        public static SerialCommand WriteEeprom { get { return new SerialCommand() { CommandString = "W" }; } }
        public static SerialCommand WriteEepromChksum { get { return new SerialCommand() { CommandString = "D" }; } }
        public static SerialCommand ReadEeprom { get { return new SerialCommand() { CommandString = "R" }; } }
        public static SerialCommand ReadFile { get { return new SerialCommand() { CommandString = "MP" }; } }
        public static SerialCommand EnterBootMode { get { return new SerialCommand() { CommandString = "F" }; } }

        /// <summary>
        /// Maps a baud rate to an index from 0 to 4, e.g. 500000 gives 3. Any rate not listed also
        /// gives 0, the same as 115200.
        /// </summary>
        public static byte GetBaudRateChoice(UInt32 baudrate)
        {
            switch (baudrate)
            {
                case 115200: return 0;
                case 125000: return 1;
                case 250000: return 2;
                case 500000: return 3;
                case 750000: return 4;
                default: return 0;
            }
        }

        public SerialCommand()
            : this(null) { }

        public SerialCommand(string commandString)
            : base()
        {
            this.CommandString = commandString;
            this.OmitBuffersInToString = true;
        }

        /// <summary>
        /// Adds a 2-byte big-endian argument. The list is created on first use and keeps call
        /// order, which is also the written order.
        /// </summary>
        public SerialCommand AndVal(ushort value)
        {
            if (Arguments == null) Arguments = new List<Tuple<int, uint, byte[]>>();
            Arguments.Add(Tuple.Create(2, (uint)value, (byte[])null));
            return this;
        }

        /// <summary>
        /// Only bytes == 3 is accepted; any other width adds nothing and returns the command
        /// unchanged. The value is cut to 24 bits when written, so 0x01ABCDEF goes out as AB CD EF.
        /// </summary>
        public SerialCommand AndVal(uint value, int bytes)
        {
            if (bytes != 3) return this;
            if (Arguments == null) Arguments = new List<Tuple<int, uint, byte[]>>();
            Arguments.Add(Tuple.Create(3, value, (byte[])null));
            return this;
        }

        public SerialCommand AndVal(byte value)
        {
            if (Arguments == null) Arguments = new List<Tuple<int, uint, byte[]>>();
            Arguments.Add(Tuple.Create(1, (uint)value, (byte[])null));
            return this;
        }

        /// <summary>
        /// Stores a reference to buf, not a copy. The count bytes from offset are copied only when
        /// WriteToBuffer runs, so buf must still hold that data then.
        /// </summary>
        public SerialCommand AndChunk(byte[] buf, uint offset, int count)
        {
            if (Arguments == null) Arguments = new List<Tuple<int, uint, byte[]>>();
            Arguments.Add(Tuple.Create(count, offset, buf));
            return this;
        }

        public override int WriteToBuffer(byte[] buffer, ushort MessageIndex)
        {
            // Checks the whole array against PacketSize, since writing always starts at index 0.
            if (buffer.Length < PacketSize) throw new InvalidOperationException("Buffer is too small!");
            int writeOffset = 0;
            if (CommandString != null)
            {
                // Copies CommandString.Length bytes from a fresh UTF-8 encoding of the command.
                Buffer.BlockCopy(Encoding.UTF8.GetBytes(CommandString), 0, buffer, 0, CommandString.Length);
                writeOffset = CommandString.Length;
            }
            if (Arguments != null)
            {
                foreach (var arg in Arguments)
                {
                    if (arg.Item3 != null)
                    {
                        // A chunk copies Item1 bytes starting at its stored offset; an integer
                        // argument is masked to its width before being written.
                        Buffer.BlockCopy(arg.Item3, (int)arg.Item2, buffer, writeOffset, arg.Item1);
                        writeOffset += arg.Item1;
                    }
                    else
                    {
                        switch (arg.Item1)
                        {
                            case 1: buffer[writeOffset++] = (byte)(arg.Item2 & 0x000000FF); break;
                            case 2: buffer.WriteBigEndianShort(writeOffset, (ushort)(arg.Item2 & 0x0000FFFF)); writeOffset += 2; break;
                            case 3: buffer.WriteBigEndian3B(writeOffset, (arg.Item2 & 0x00FFFFFF)); writeOffset += 3; break;
                        }
                    }
                }
            }
            // Equals PacketSize after a full write.
            return writeOffset;
        }


        /// <summary>This is used by the protocol logging code to print out human-readable output of the command</summary>
        protected override string VirtualToString()
        {
            // Lists the command, then each argument as hex or as buf(length), separated by commas.
            // For example, ReadEeprom.AndVal((ushort)0x10).AndVal((byte)4) prints
            // "SerialCommand[R,10,4]". For a chunk, the length shown is that of the whole source
            // array, not the count copied.
            StringBuilder sb = new StringBuilder("SerialCommand[");
            string sep = string.Empty;
            if (CommandString != null && CommandString.Trim().Length > 0) { sb.Append(CommandString); sep = ","; }
            if (Arguments != null)
            {
                foreach (var arg in Arguments)
                {
                    if (arg.Item3 != null)
                    {
                        string dataString = OmitBuffersInToString ? string.Empty : string.Format("=[{0}]", Encoding.UTF8.GetString(arg.Item3));
                        sb.Append(string.Format("{2}buf({0}){1}", arg.Item3.Length, dataString, sep));
                    }
                    else
                    {
                        switch (arg.Item1)
                        {
                            case 1:
                                sb.Append(string.Format("{1}{0:X}", (byte)(arg.Item2 & 0xFF), sep)); break;
                            case 2:
                                sb.Append(string.Format("{1}{0:X}", (ushort)(arg.Item2 & 0xFFFF), sep)); break;
                            case 3:
                                sb.Append(string.Format("{1}{0:X}", arg.Item2 & 0xFFFFFF, sep)); break;
                        }
                    }
                    // The comma is set after the first argument even when there is no command
                    // string, so only the first entry lacks a leading separator.
                    if (sep.Length == 0) sep = ",";
                }
            }
            sb.Append("]");
            return sb.ToString();
        }
    }
}
