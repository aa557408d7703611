/*
 * Status-category GUI packet with subfunction 0x5a50. The class has no access modifier, so it is
 * internal to its assembly.
 */
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnSubfunction(0x5a50)]
    [MatchOnCategory(GuiMessageCategory.StatusMessage)]
    class GuiWaitingForPromptResponseMessage : GuiMessage
    {
        public GuiWaitingForPromptResponseMessage() : base(new byte[12], 0)
        {
        }
        public GuiWaitingForPromptResponseMessage(byte[] buffer) : base(buffer, 0)
        {
        }

        public override bool IsWellFormed()
        {
            // Only the subfunction is checked; the category and the length are not.
            return Type2 == 0x5a50;
        }
    }
}
