/*
 * Adds the category byte to the 64-bit match key in bits 32–39, the bits AndMask selects. It
 * therefore sits beside the function and subfunction fields without overlapping them.
 */
using Devices.Communication.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Parser.Factory
{
    public class MatchOnCategoryAttribute : MatchOnUlongMaskAndShiftAttribute
    {
        public byte Category { get; private set; }

        public MatchOnCategoryAttribute(GuiMessageCategory category) : this((byte)category) { }

        public MatchOnCategoryAttribute(byte category)
        {
            this.Category = category;
            this.BufferOffset = 0;
            this.AndMask = 0xFF00000000ul;
            this.Shift = 0;
        }

        public override ulong HashAndCombineMyMatch(ulong input)
        {
            return input | ((ulong)Category << 32);
        }
    }
}
