/*
 * Status-category GUI packet matched by a subfunction in the range 0x0000 to 0x03E8 (0 to 1000),
 * where the subfunction itself is the progress value.
 */
using Common;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnSubfunctionRange(Start = 0x0000, End = 0x03E8)]
    [MatchOnCategory(GuiMessageCategory.StatusMessage)]
    public class GuiPercentCompleteMessage : GuiMessage
    {
        public double PercentComplete
        {
            // The progress is the subfunction value itself.
            get { return Type2; }
        }

        public GuiPercentCompleteMessage() : base(new byte[12], 0)
        {
        }

        public GuiPercentCompleteMessage(byte[] buffer) : base(buffer, 0)
        {
        }
    }
}
