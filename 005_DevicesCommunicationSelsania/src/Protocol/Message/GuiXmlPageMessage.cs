/*
 * GUI packet that carries one page of XML text. It is matched by a payload and a subfunction from
 * 0x7001 to 0x70ff.
 */
using System.Text;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnHasPayload]
    [MatchOnSubfunctionRange(Start = 0x7001, End = 0x70ff)]
    public class GuiXmlPageMessage : GuiMessage
    {
        public string Xml
        {
            // The text length is the whole buffer length minus MIN_PACKET_SIZE, not a
            // payload-length field, so the buffer must hold exactly one packet.
            get { return Encoding.UTF8.GetString(RawContent, GuiHelper.PAYLOAD_BEGIN, RawContent.Length - GuiHelper.MIN_PACKET_SIZE); }
        }

        public GuiXmlPageMessage() : base(new byte[12], 0)
        {
        }

        public GuiXmlPageMessage(byte[] buffer) : base(buffer, 0)
        {
        }

        public override bool IsWellFormed()
        {
            // More than 12 bytes must have been read, which is more than the empty 12-byte buffer
            // the parameterless constructor makes.
            return BytesReadFromStream > 12 && Type2 >= 0x7001 && Type2 <= 0x70ff;
        }
    }
}
