/*
 * Reads the fields that precede the data of a DAQ response, each at a fixed distance before
 * DAQ_PAYLOAD_BEGIN and relative to the packet start at offset. Every parser returns null until
 * count, the number of bytes available from offset, reaches the end of its field, so these can be
 * called on a partly received packet.
 */
using Common;

namespace Devices.Communication.Selsania.Protocol
{
    public static class DaqHelper
    {
        public const int DAQ_HEADER_SIZE = 12;

        /// <summary>
        /// When a DAQ response begins: [ B5 0F 00 45 00 24 UL UL UL UL LL PM ID ID ID ID D1 ....
        /// DAQ_PAYLOAD_BEGIN points to the D1, where DAQ data actually begins
        /// </summary>
        public const int DAQ_PAYLOAD_BEGIN = GuiHelper.PAYLOAD_BEGIN + 2;
        /// <summary>
        /// With DAQ_PAYLOAD_BEGIN at 12, these resolve to: timestamp at bytes 2–5, length at byte
        /// 6, PID mode at byte 7 and PID at bytes 8–11.
        /// </summary>
        public const int DAQ_TIMESTAMP_OFFSET = DAQ_PAYLOAD_BEGIN - 10;
        public const int DAQ_PAYLOAD_LENGTH_OFFSET = DAQ_PAYLOAD_BEGIN - 6;
        public const int DAQ_PID_MODE_OFFSET = DAQ_PAYLOAD_BEGIN - 5;
        public const int DAQ_PID_OFFSET = DAQ_PAYLOAD_BEGIN - 4;

        /// <summary>
        /// Needs count &gt;= 6, the end of the four-byte timestamp.
        /// </summary>
        public static uint? ParseTimestamp(byte[] buffer, int offset, int count)
        {
            return (count >= (DAQ_TIMESTAMP_OFFSET + 4) ? (uint?)buffer.ReadBigEndianUInt(offset + DAQ_TIMESTAMP_OFFSET) : null);
        }

        public static byte? ParsePayloadLength(byte[] buffer, int offset, int count)
        {
            return (count >= (DAQ_PAYLOAD_LENGTH_OFFSET + 1) ? (byte?)buffer[offset + DAQ_PAYLOAD_LENGTH_OFFSET] : null);
        }

        public static byte? ParsePidMode(byte[] buffer, int offset, int count)
        {
            return (count >= (DAQ_PID_MODE_OFFSET + 1) ? (byte?)buffer[offset + DAQ_PID_MODE_OFFSET] : null);
        }

        public static uint? ParsePid(byte[] buffer, int offset, int count)
        {
            // A count of 12 is exactly the end of the PID field, 8 + 4.
            if (count >= DAQ_PAYLOAD_BEGIN)
                return (uint?)buffer.ReadBigEndianUInt(offset + DAQ_PID_OFFSET);
            else
                return null;
        }
    }
}
