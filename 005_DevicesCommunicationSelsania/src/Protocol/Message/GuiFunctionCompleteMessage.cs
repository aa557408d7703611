/*
 * Message type matched only by subfunction 0x55DE, with no category or function attribute.
 */
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnSubfunction(0x55DE)]
    public class GuiFunctionCompleteMessage : GuiMessage
    {
        public GuiFunctionCompleteMessage() : base() { }
    }
}
