/*
 * Wraps a received DAQ buffer and exposes its timestamp, payload length, PID mode and PID.
 * DaqHelper parses each field from the raw bytes every time it is read, and a null parse result
 * becomes 0. The string form prints these fields and, when a payload is present, the payload bytes
 * as hex.
 */
using System;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class DaqMessage : ProtocolMessage
    {
        public uint Timestamp
        {
            get
            {
                return DaqHelper.ParseTimestamp(RawContent, 0, BytesReadFromStream) ?? 0;
            }
        }

        public byte PayloadLength
        {
            get
            {
                return DaqHelper.ParsePayloadLength(RawContent, 0, BytesReadFromStream) ?? 0;
            }
        }

        public byte PidMode
        {
            get
            {
                return DaqHelper.ParsePidMode(RawContent, 0, BytesReadFromStream) ?? 0;
            }
        }

        public uint Pid
        {
            get
            {
                return DaqHelper.ParsePid(RawContent, 0, BytesReadFromStream) ?? 0;
            }
        }

        /// <summary>
        /// The whole buffer counts as the bytes read from the stream, and a null buffer counts as
        /// zero bytes.
        /// </summary>
        public DaqMessage(byte[] inbuf) : base(inbuf, inbuf == null ? 0 : inbuf.Length)
        {
            // Raw content is left out of the string because VirtualToString already prints the
            // payload.
            OmitRawContentInToString = true;
        }

        protected override string VirtualToString()
        {
            // Payload bytes are printed as hex with the dashes removed, so the bytes 0A 1B print
            // as "0A1B". The payload part is skipped when PayloadLength is 0.
            string val = PayloadLength == 0 ? string.Empty : ("," + BitConverter.ToString(RawContent, DaqHelper.DAQ_PAYLOAD_BEGIN, RawContent[DaqHelper.DAQ_PAYLOAD_LENGTH_OFFSET]).Replace("-", ""));
            return string.Format("DA@{0},Md{1},Pid{2}{3}", Timestamp, PidMode, Pid, val);
        }
    }
}
