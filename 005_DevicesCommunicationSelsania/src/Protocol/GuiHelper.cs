/*
 * Fixes the GUI packet layout and offers parse and write helpers for its header. The layout is:
 * byte 0 header, bytes 1–2 message index, byte 3 category, bytes 4–5 function, bytes 6–7
 * subfunction and bytes 8–9 payload length. The payload starts at byte 10 and a two-byte tail
 * follows it. Each Parse method takes a packet starting at offset with count bytes available and
 * returns null until count covers the field, so it can run on a header still being received.
 * WritePacketHeaderToBuffer is the writing counterpart that GuiCommand calls before appending
 * payload and tail.
 */
using Common;
using Devices.Communication.Protocol;

namespace Devices.Communication.Selsania.Protocol
{
    public static class GuiHelper
    {
        public const int MESSAGE_INDEX_OFFSET = 1; // Also aka "Index_MSB"
        public const int PACKET_CATEGORY_OFFSET = 3; // Also aka "Index_CatCode"
        public const int PACKET_TYPE1_OFFSET = 4; // Also aka "Index_Function"
        public const int PACKET_TYPE2_OFFSET = 6; // Also aka "Index_Subfunct"
        public const int PAYLOAD_LENGTH_OFFSET = 8; // Also aka "Index_Length_MSB"
        public const int PAYLOAD_BEGIN = 10; // Also aka "Index_Data"
        public const int PACKET_HEADER_LENGTH = PAYLOAD_BEGIN;
        public const int PACKET_TAIL_LENGTH = 2;
        /// <summary>
        /// 12 bytes: the size of a packet with an empty payload.
        /// </summary>
        public const int MIN_PACKET_SIZE = PACKET_HEADER_LENGTH + PACKET_TAIL_LENGTH;
        public const int XML_PAGE_SIZE = 4096; // Also aka "GuiProtocol::XMLStringLength"

        /// <summary>
        /// Thresholds across these parsers: the index needs count &gt;= 3, category 4, function 6,
        /// subfunction 8 and payload length 10.
        /// </summary>
        public static ushort? ParseID(byte[] buffer, int offset, int count)
        {
            return (count >= (MESSAGE_INDEX_OFFSET + 2) ? (ushort?)buffer.ReadBigEndianShort(offset + MESSAGE_INDEX_OFFSET) : null);
        }

        public static GuiMessageCategory? ParseCategory(byte[] buffer, int offset, int count)
        {
            return (count >= (PACKET_CATEGORY_OFFSET + 1) ? (GuiMessageCategory?)buffer[offset + PACKET_CATEGORY_OFFSET] : null);
        }

        public static ushort? ParseFunction(byte[] buffer, int offset, int count)
        {
            return (count >= (PACKET_TYPE1_OFFSET + 2) ? (ushort?)buffer.ReadBigEndianShort(offset + PACKET_TYPE1_OFFSET) : null);
        }

        public static ushort? ParseSubfunction(byte[] buffer, int offset, int count)
        {
            return (count >= (PACKET_TYPE2_OFFSET + 2) ? (ushort?)buffer.ReadBigEndianShort(offset + PACKET_TYPE2_OFFSET) : null);
        }

        public static ushort? ParsePayloadLength(byte[] buffer, int offset, int count)
        {
            return (count >= (PAYLOAD_LENGTH_OFFSET + 2) ? (ushort?)buffer.ReadBigEndianShort(offset + PAYLOAD_LENGTH_OFFSET) : null);
        }

        /// <summary>
        /// Always fills bytes 0–9 from index 0 of Dest. It returns 10 so the caller knows where the
        /// payload begins; payload and tail are the caller's to write.
        /// </summary>
        public static int WritePacketHeaderToBuffer(byte[] Dest, ushort MessageIndex, GuiMessageCategory MessageType, ushort Function, ushort SubFunction, ushort PayloadLength)
        {
            Dest[0] = (byte)ProtocolMagicBytes.GuiHeader;
            Dest.WriteBigEndianShort(MESSAGE_INDEX_OFFSET, MessageIndex);
            Dest[PACKET_CATEGORY_OFFSET] = (byte)MessageType;
            Dest.WriteBigEndianShort(PACKET_TYPE1_OFFSET, Function);
            Dest.WriteBigEndianShort(PACKET_TYPE2_OFFSET, SubFunction);
            Dest.WriteBigEndianShort(PAYLOAD_LENGTH_OFFSET, PayloadLength);
            return PAYLOAD_BEGIN;
        }

        /// <summary>
        /// For example, a full 4096-byte XML page gives 4108 bytes.
        /// </summary>
        public static int GetPacketSize(ushort PayloadLength) { return MIN_PACKET_SIZE + PayloadLength; }
    }
}
