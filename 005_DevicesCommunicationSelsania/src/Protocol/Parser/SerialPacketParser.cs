/*
 * Handles mode 2 traffic made of single status bytes: an ACK becomes a SerialAckMessage, and the
 * fail-state byte becomes a FailStateMessage. Parse reads everything available, decides by the
 * first byte, and seeks back the bytes it does not use. A GUI header byte is rewound completely
 * and yields null, so another parser can take it. Any other byte turns the whole buffer into an
 * UnknownMessage. A non-null basis is filled by PartialParse instead.
 */
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using System;
using System.IO;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Parser
{
    [IOCBinder(typeof(IMessageParser))]
    class SerialPacketParser : IMessageParser
    {
        /// <summary>
        /// Used only to log unknown data in Parse.
        /// </summary>
        private ILog Log;

        public long Mode
        {
            get { return 2; }
        }

        /// <summary>
        /// Understood does not use this value; it accepts a stream only when the stream holds
        /// exactly one byte.
        /// </summary>
        public int MinimumBytesNeededToInfer
        {
            get { return -1; }
        }

        [IOCConstructor]
        public SerialPacketParser(ILog logger)
        {
            Log = logger;
        }

        public ProtocolMessage Parse(Stream stream, PartiallyReceivedMessage basis)
        {
            ProtocolMessage message = null;
            if (basis != null)
            {
                return PartialParse(stream, basis);
            }
            if (stream.Length >= 1)
            {
                var buffer = new byte[stream.Length];
                var bytesRead = stream.Read(buffer, 0, buffer.Length);
                if (bytesRead >= 1)
                {
                    var bite = buffer[0];
                    switch (bite)
                    {
                        case (byte)ProtocolMagicBytes.ACK:
                            message = new SerialAckMessage(new byte[] { (byte)ProtocolMagicBytes.ACK });
                            // Only the ACK byte is consumed. For example, 13 bytes read seeks back
                            // 12, leaving the rest for the next Parse.
                            stream.Seek(-(bytesRead - 1), SeekOrigin.Current);
                            break;
                        case (byte)ProtocolMagicBytes.GuiHeader:
                            message = null;
                            // Nothing is consumed, so the same bytes stay available for the GUI
                            // parser.
                            stream.Seek(-(bytesRead), SeekOrigin.Current);
                            break;
                        case (byte)ProtocolMagicBytes.SerialFailStateHeader:
                            message = new FailStateMessage(FailStateTypes.SERIAL_FAIL_STATE);
                            stream.Seek(-(bytesRead - 1), SeekOrigin.Current);
                            break;
                        // Unrecognized data is consumed in full, and all bytes read become one
                        // message.
                        default:
                            Log.Diag("Device.ReadThread", "UnknownMessage({0} bytes)", buffer.Length);
                            message = new UnknownMessage(buffer);
                            break;
                    }
                }
            }

            return message;
        }

        public ProtocolMessage ParseAs(Stream inputStream, Type expectedType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only a stream of exactly one byte can be understood. That byte is peeked, and the
        /// position is restored whatever it holds.
        /// </summary>
        public bool Understood(Stream device)
        {
            if (device.Length == 1)
            {
                byte[] bytes = new byte[1];
                var read = device.Read(bytes, 0, 1);
                bool understood = false;
                if (bytes[0] == (byte) ProtocolMagicBytes.ACK/* 0x78*/ || bytes[0] == (byte)ProtocolMagicBytes.SerialFailStateHeader /*0x86*/)
                {
                    understood = true;
                }
                device.Seek(-1, SeekOrigin.Current);//rollback so next Parse will have all the bytes available
                return understood;
            }
            return false;
        }

        public ProtocolMessage DropPackets(Stream device)
        {
            return null;
        }

        /// <summary>
        /// Adds to the unfilled tail of basis.RawContent no more than both the space left and the
        /// bytes in the stream, and returns the same object.
        /// </summary>
        private ProtocolMessage PartialParse(Stream stream, PartiallyReceivedMessage basis)
        {
            var bytesAvailable = (int)stream.Length;
            var remaining = basis.RawContent.Length - basis.BytesReadFromStream;
            var needed = Math.Min(remaining, bytesAvailable);
            var read = stream.Read(basis.RawContent, basis.BytesReadFromStream, needed);
            basis.BytesReadFromStream += read;
            return basis;
        }
    }
}
