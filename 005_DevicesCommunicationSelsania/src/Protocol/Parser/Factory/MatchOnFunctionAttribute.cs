/*
 * Places the function in bits 16–31 of the match key, the bits AndMask selects. A function of 0 is
 * handled separately: those bits are cleared and BitFields.FUNCTION_FLAG is OR'd in instead.
 */
using Devices.Communication.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Parser.Factory
{
    public class MatchOnFunctionAttribute : MatchOnUlongMaskAndShiftAttribute
    {
        public ushort Function { get; set; }

        public MatchOnFunctionAttribute(ushort function)
        {
            this.Function = function;
            this.BufferOffset = 0;
            this.AndMask = 0xFFFF0000ul;
            this.Shift = 0;
        }

        public override ulong HashAndCombineMyMatch(ulong input)
        {
            return Function != 0 ? (input | ((ulong)Function << 16)) : ((input & ~0xFFFF0000ul) | BitFields.FUNCTION_FLAG);
        }
    }
}
