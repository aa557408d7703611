/*
 * Reads mode 1 packets from a device stream. These are 12-byte headers that start with the GUI
 * header byte and carry one of five command letters, plus DAQ packets that start with 'D','A'.
 * Parse either continues a PartiallyReceivedMessage or reads a header, extends it by its payload
 * length, and builds the message type that TypeFactory picks for it. Understood peeks at the
 * stream and rewinds, except when AttemptRealign moves the position forward to a likely packet
 * start. DropPackets drains the stream and re-parses only the last complete packet in it.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Protocol.Parser.Factory;

namespace Devices.Communication.Protocol
{
    [IOCBinder(typeof(IMessageParser))]
    public class GuiPacketParser : IMessageParser
    {
        /// <summary>
        /// Used only by DropPackets, to log how many packets it skipped.
        /// </summary>
        private ILog Log;

        /// <summary>
        /// Maps a GUI header to the ProtocolMessage subtype to create. It is built in the
        /// constructor with the same log.
        /// </summary>
        private ProtocolMessageTypeFactory<GuiMessage> TypeFactory;

        public long Mode
        {
            get { return 1; }
        }

        /// <summary>
        /// Matches the fixed 12-byte header that Parse and Understood need before they look at the
        /// stream.
        /// </summary>
        public int MinimumBytesNeededToInfer
        {
            get { return 12; }
        }

        [IOCConstructor]
        public GuiPacketParser(ILog log)
        {
            this.Log = log;
            TypeFactory = new ProtocolMessageTypeFactory<GuiMessage>(log);
        }

        /// <summary>
        /// The stream length is taken as the number of bytes waiting to be parsed. A non-null basis
        /// means an earlier call returned a partial message, so new bytes go into it before any new
        /// header is looked at. Otherwise, fewer than 12 bytes yields null and nothing is read.
        /// </summary>
        public ProtocolMessage Parse(Stream device, PartiallyReceivedMessage basis)
        {
            var bytesAvailable = (int) device.Length;

            if (basis != null)
            {
                return ParsePartial(device, basis, bytesAvailable);
            }
            if (bytesAvailable < 12)
            {
                return null;
            }

            return ParseOneMessage(device, bytesAvailable);
        }

        public ProtocolMessage ParseAs(Stream inputStream, Type expectedType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads one 12-byte header. If the first byte is not the GUI header, the DAQ format is
        /// tried, and the stream is rewound when that fails too. GUI packets are grown by their
        /// payload, and only the five command letters lead to a message. For any other letter, null
        /// is returned after the bytes have already been read.
        /// </summary>
        private ProtocolMessage ParseOneMessage(Stream device, int bytesAvailable)
        {
            var head = new byte[12];
            var bytes = device.Read(head, 0, 12);
            if (bytes < 12)
            {
                // A short read puts the position back, so the same bytes are parsed again once
                // more data arrives.
                device.Seek(-bytes, SeekOrigin.Current);
                return null;
            }

            var isStandard = head[0] == (byte)ProtocolMagicBytes.GuiHeader;
            if (!isStandard)
            {
                var daq = ParseDaq(device, head, bytes);
                if (daq != null)
                {
                    return daq;
                }
                device.Seek(-bytes, SeekOrigin.Current);
                return null;
            }

            //standard payload
            bytes = ParsePayload(device, ref head, bytes);

            //GUI
            if (head[3] == 'F' || head[3] == 'S' || head[3] == 'E' || head[3] == 'P' || head[3] == 'M')
            {
                // At this point head holds the header, the payload and the trailing CRC, and bytes
                // counts how much of that was really read.
                var type = TypeFactory.FindTypeForPacket(head);
                return InstantiateGuiMessage(type, head, bytes);
            }

            return null;
        }

        /// <summary>
        /// Creates the message through its parameterless constructor and wraps it together with the
        /// raw packet. A complete packet returns the bare message. A short one returns the wrapper,
        /// which Parse accepts back as basis so that ParsePartial can fill in the rest.
        /// </summary>
        private ProtocolMessage InstantiateGuiMessage(Type targetType, byte[] packet, int packetLength)
        {
            var item = (Activator.CreateInstance(targetType) as ProtocolMessage);
            var message = new PartiallyReceivedMessage(item) { RawContent = packet, BytesReadFromStream = packetLength };
            if (!message.IsPartial)
            {
                return message.ReceivedMessage;
            }
            return message;
        }

        /// <summary>
        /// Replaces header with a buffer holding 10 header bytes, the payload and a 2-byte CRC, and
        /// returns how many of those bytes are filled. With a payload length of 0, the 12-byte
        /// header is kept as it is. Example: length 5 gives a 17-byte buffer. The stream steps back
        /// 2, so header bytes 10 and 11 are read again as the start of the payload, and a full read
        /// returns 10 + 7 = 17.
        /// </summary>
        private int ParsePayload(Stream device, ref byte[] header, int bytesRead)
        {
            var payloadLength = BinaryHelper.ReadBigEndianShort(header, GuiHelper.PAYLOAD_LENGTH_OFFSET);
            var bytes = bytesRead;
            if (payloadLength > 0)
            {
                device.Seek(-2, SeekOrigin.Current);//jump back to the CRC for the next byte
                var newHeader = new byte[10 + payloadLength + 2];//add additional space for CRC

                Buffer.BlockCopy(header, 0, newHeader, 0, 10);

                bytes = 10 + device.Read(newHeader, 10, payloadLength + 2);

                header = newHeader;
            }
            return bytes;
        }

        /// <summary>
        /// Builds a DaqMessage sized as the length byte plus the DAQ header size. It copies what
        /// the 12-byte header already holds, then reads as much of the rest as the stream offers.
        /// If the packet is shorter than the bytes already read, the surplus is sought back. For
        /// example, a total of 8 after a 12-byte read steps back 4.
        /// </summary>
        private ProtocolMessage ParseDaq(Stream device, byte[] header, int bytes)
        {
            //DAQ
            if (header != null && header.Length >= 2 && header[0] == 0x44 && header[1] == 0x41)
            {
                int payloadLength = header[DaqHelper.DAQ_PAYLOAD_LENGTH_OFFSET] + DaqHelper.DAQ_HEADER_SIZE;
                var message =
                    new PartiallyReceivedMessage(new DaqMessage(new byte[payloadLength]));
                // Keeps the copy inside the message buffer when the packet is smaller than the
                // header that was read.
                var bytesToRead = Math.Min(bytes, payloadLength);
                message.BytesReadFromStream = bytesToRead;
                Buffer.BlockCopy(header, 0, message.RawContent, 0, bytesToRead);

                var bytesQueued = (int)device.Length;
                if (message.IsPartial && bytesQueued > 0)
                {
                    int remaining = message.RawContent.Length - message.BytesReadFromStream;
                    int bytesNeeded = Math.Min(remaining, bytesQueued);
                    int bytesRead = device.Read(message.RawContent, message.BytesReadFromStream, bytesNeeded);
                    message.BytesReadFromStream += bytesRead;
                    return message;
                }

                //we over read!
                if (!message.IsPartial && bytes > payloadLength)
                {
                    var bytesOver = bytes - payloadLength;
                    device.Seek(-bytesOver, SeekOrigin.Current);//how big was the difference?
                }
                return message;
            }
            return null;
        }

        /// <summary>
        /// Peeks at up to 12 bytes and rewinds, so a true answer leaves the position unchanged for
        /// Parse. A GUI header byte is accepted only with one of the five command letters at index
        /// 3. Any other first byte is accepted as a DAQ start, or else handed to AttemptRealign,
        /// which may move the position forward. Fewer than 12 bytes, or a GUI header with an
        /// unknown letter, gives false.
        /// </summary>
        public bool Understood(Stream device)
        {
            
            if (device.Length >= 12)
            {
                byte[] header = new byte[12];
                var read = device.Read(header, 0, 12);
                if (read >= 4 && header[0] == (byte)ProtocolMagicBytes.GuiHeader)
                {
                    var validHeaders = new byte[] {0x46, 0x53, 0x4D, 0x45, 0x50};//F-Flash, S-Read,M-mem,E-erase,P-poke
                    if (validHeaders.Contains(header[3]))
                    {
                        device.Seek(-read, SeekOrigin.Current);
                        return true;
                    }
                    device.Seek(-read, SeekOrigin.Current);
                }
                else
                {
                    if (read >= 2 && header[0] == 'D' && header[1] == 'A')
                    {
                        device.Seek(-(read), SeekOrigin.Current);
                        return true;
                    }

                    device.Seek(-read, SeekOrigin.Current);
                    return AttemptRealign(device);
                }
            }
            return false;
        }

        public ProtocolMessage DropPackets(Stream device)
        {
            //when exiting normal mode, we need to throttle our packet count so we don't overburden the receiver, so we don't read 
            //all the bytes, but rather we go through the entire list of bytes and look for actual "packets".  If there are more than one packet in the stream
            //we skip all but the last (and we dump any partial packets).

            var length = device.Length;
            var bytes = new byte[length];
            var bytesRead = device.Read(bytes, 0, (int)length);
            // Every header whose length parses counts as dropped, whether complete or cut off, so
            // the logged count includes the packet that is kept.
            int offset = 0;
            int last = -1;
            ProtocolMessage finalMessage = null;
            int dropped = 0;
            Func<int> remainingSpace = () => bytesRead - offset;
            while (remainingSpace() > 0)
            {
                int oldOffset = offset;
                if (bytes[offset] == (byte)ProtocolMagicBytes.GuiHeader)
                {
                    var payloadLength = GuiHelper.ParsePayloadLength(bytes, offset, remainingSpace());
                    if (payloadLength != null)
                    {
                        int packetLength = GuiHelper.MIN_PACKET_SIZE + payloadLength.Value;
                        if (remainingSpace() - packetLength >= 0)//have enough bytes
                        {
                            // Only a packet that fits entirely inside the buffer can become the
                            // one that is kept.
                            last = offset;
                        }
                        offset += packetLength;
                        dropped++;
                    }
                }
                else if (remainingSpace() >= 2 && bytes[offset] == 'D' && bytes[offset + 1] == 'A')
                {
                    var payloadLength = DaqHelper.ParsePayloadLength(bytes, offset, remainingSpace());
                    if (payloadLength != null)
                    {
                        int packetLength = DaqHelper.DAQ_HEADER_SIZE + payloadLength.Value;
                        if (remainingSpace() - packetLength >= 0)
                        {
                            last = offset;
                        }
                        offset += packetLength;
                        dropped++;
                    }
                }
                // Bytes that start no packet, or a header whose length cannot be parsed, are
                // skipped one byte at a time so the loop always moves forward.
                if (offset == oldOffset)
                {
                    offset++;
                }
            }
            if (last != -1)
            {
                // The read left the position bytesRead past where it started, so this lands on the
                // last complete packet. For example, 30 bytes with the last packet at 12 seeks
                // back 18. With no complete packet, all bytes stay consumed and null is returned.
                device.Seek(-bytesRead + last, SeekOrigin.Current);
                finalMessage = ParseOneMessage(device, (int)length);
            }

            if (dropped > 0)
            {
                Log.Diag("Device.MessageParsing", "Throttle-dumped {0} packets", dropped);
            }
            else
            {
                Log.Diag("Device.MessageParsing", "No packets throttle-dumped.");
            }
            return finalMessage;
        }

        /// <summary>
        /// Copies into the unfilled tail of basis.RawContent no more bytes than both the space left
        /// and the bytes available. It then returns the same object, whether or not that object is
        /// now full.
        /// </summary>
        private ProtocolMessage ParsePartial(
            Stream device,
            PartiallyReceivedMessage basis,
            int bytesAvailable)
        {
            if (bytesAvailable > 0)
            {
                int remaining = basis.RawContent.Length - basis.BytesReadFromStream;
                var bytesNeeded = Math.Min(remaining, bytesAvailable);
                var bytesRead = device.Read(basis.RawContent, basis.BytesReadFromStream, bytesNeeded);
                basis.BytesReadFromStream += bytesRead;
            }

            return basis;
        }

        /// <summary>
        /// Looks within a 12-byte window for a GUI header with a command letter three bytes later,
        /// or for a 'D','A' pair. The loop stops at read - 3 so that index i + 3 stays inside the
        /// buffer. On a hit, the stream is left at that byte: with 12 read and a match at 3, it
        /// seeks back 9. Otherwise it rewinds fully and returns false.
        /// </summary>
        private bool AttemptRealign(Stream device)
        {
            byte[] header = new byte[12];
            var read = device.Read(header, 0, 12);
            var validHeaders = new byte[] { 0x46, 0x53, 0x4D, 0x45, 0x50 };
            for (int i = 0; i < read-3; i++)
            {
                if ((header[i] == (byte)ProtocolMagicBytes.GuiHeader && validHeaders.Contains(header[i + 3]))||(header[i]=='D' && header[i+1] =='A'))
                {
                    device.Seek(-(read - i), SeekOrigin.Current);
                    return true;
                }
            }
            device.Seek(-read, SeekOrigin.Current);
            return false;
        }
    }
}
