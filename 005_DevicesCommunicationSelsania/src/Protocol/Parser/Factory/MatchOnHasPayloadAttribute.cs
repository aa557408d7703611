/*
 * Matches on whether the length field at offset 8 is non-zero. With HasPayload true (the default)
 * only packets carrying data match; set to false, only empty ones do.
 */
using Devices.Communication.Protocol.Parser.Factory;
using Common;

namespace Devices.Communication.Selsania.Protocol.Parser.Factory
{
    public class MatchOnHasPayloadAttribute : PredicateMatcherAttributeBase
    {
        public bool HasPayload { get; set; }

        public MatchOnHasPayloadAttribute()
            : base()
        {
            this.HasPayload = true;
        }

        public override bool IsMatch(byte[] packetData)
        {
            if (packetData.ReadBigEndianShort(GuiHelper.PAYLOAD_LENGTH_OFFSET) > 0)
                return HasPayload;
            else
                return !HasPayload;
        }
    }
}
