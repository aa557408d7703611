/*
 * Message type matched when category, function 0x01 and subfunction 0x5A5A all agree; it adds no
 * fields to GuiMessage.
 */
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnCategory(GuiMessageCategory.StatusMessage)]
    [MatchOnFunction(0x01)]
    [MatchOnSubfunction(0x5A5A)]
    public class GuiIdleMessage : GuiMessage
    {
        public GuiIdleMessage() : base() { }
    }
}
