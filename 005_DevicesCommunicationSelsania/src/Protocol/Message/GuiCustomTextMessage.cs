/*
 * GUI message that carries free text. The factory picks it for message-category packets with
 * function 0x0000 and a payload, and Message decodes PayloadLength bytes from PAYLOAD_BEGIN as
 * UTF-8.
 */
using System.Text;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnCategory(GuiMessageCategory.MessageMessage)]
    [MatchOnFunction(0x0000)]
    [MatchOnHasPayload]
    public class GuiCustomTextMessage : GuiMessage
    {
        public string Message
        {
            get { return Encoding.UTF8.GetString(RawContent, GuiHelper.PAYLOAD_BEGIN, PayloadLength); }
        }

        public GuiCustomTextMessage() : base(new byte[12], 0)
        {
        }

        public GuiCustomTextMessage(byte[] buffer) : base(buffer, 0)
        {
        }
    }
}
