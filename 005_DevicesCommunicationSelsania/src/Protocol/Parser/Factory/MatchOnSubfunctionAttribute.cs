/*
 * Places the subfunction in the low 16 bits of the match key; e.g. GuiIdleMessage's 0x5A5A fills
 * exactly those bits. A subfunction of 0 clears them and sets BitFields.SUBFUNCTION_FLAG instead.
 */
using Devices.Communication.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Parser.Factory
{
    public class MatchOnSubfunctionAttribute : MatchOnUlongMaskAndShiftAttribute
    {
        public ushort Subfunction { get; set; }

        public MatchOnSubfunctionAttribute(ushort subfunction)
        {
            this.Subfunction = subfunction;
            this.BufferOffset = 0;
            this.AndMask = 0xFFFFul;
            this.Shift = 0;
        }

        public override ulong HashAndCombineMyMatch(ulong input)
        {
            return Subfunction != 0 ? (input | Subfunction) : ((input & ~0xFFFFul) | BitFields.SUBFUNCTION_FLAG);
        }
    }
}
