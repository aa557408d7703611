/*
 * Presents a prompt-category GUI message, exposing its two type fields as prompt and text enums.
 * The default constructor starts from a zeroed 12-byte buffer.
 */
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnCategory(GuiMessageCategory.PromptMessage)]
    public class GuiPromptMessage : GuiMessage
    {
        public GuiPromptMessage() : base(new byte[12],0) { }

        public GuiPromptMessage(byte[] buffer) : base(buffer,0) { }
        
        public ushort PromptEnum { get { return this.Type1; } }
        public ushort TextEnum { get { return this.Type2; } }
    }
}
