/*
 * Message-category GUI packet with subfunction 0x0000 whose enumeration value is the Type1 field.
 */
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnCategory(GuiMessageCategory.MessageMessage)]
    [MatchOnSubfunction(0x0000)]
    public class GuiEnumerationMessage : GuiMessage
    {
        public ushort Enumeration
        {
            get { return Type1; }
        }

        public GuiEnumerationMessage() : base(new byte[12], 0)
        {
        }

        public GuiEnumerationMessage(byte[] buffer) : base(buffer, 0)
        {
        }

        public override bool IsWellFormed()
        {
            // The category must be exactly "M" and Type2, the subfunction, must be zero; the
            // payload is not checked.
            return Category == "M" && Type2 == 0x0000;
        }
    }
}
