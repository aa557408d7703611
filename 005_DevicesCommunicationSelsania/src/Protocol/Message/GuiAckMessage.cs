/*
 * GUI acknowledgement message that the parser factory picks for subfunction 0x55aa; it adds
 * nothing to GuiMessage.
 */
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnSubfunction(0x55aa)]
    public class GuiAckMessage : GuiMessage
    {
        public GuiAckMessage() : base(new byte[12], 0)
        {
        }

        public GuiAckMessage(byte[] buffer) : base(buffer, 0)
        {
        }
    }
}
