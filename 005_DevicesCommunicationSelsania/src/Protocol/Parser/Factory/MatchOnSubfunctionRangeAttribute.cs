/*
 * Points the ushort range check at offset 6, so the range is tested against the packet's
 * subfunction field.
 */
using Devices.Communication.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Parser.Factory
{
    public class MatchOnSubfunctionRangeAttribute : MatchOnUshortRangeAttribute
    {
        public MatchOnSubfunctionRangeAttribute()
            : base()
        {
            this.UshortOffset = GuiHelper.PACKET_TYPE2_OFFSET;
        }
    }
}
