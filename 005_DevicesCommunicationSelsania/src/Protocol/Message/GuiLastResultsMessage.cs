/*
 * GUI packet with subfunction 0x0000 and a payload that reports the last function run, its
 * subfunction and its result. Each is a big-endian 16-bit value at offset 10, 12 or 14.
 */
using Common;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnSubfunction(0x0000)]
    [MatchOnHasPayload]
    public class GuiLastResultsMessage : GuiMessage
    {
        public uint LastFunctionRan
        {
            // Only two bytes are read, so the value fits in 16 bits even though the property is a
            // uint.
            get { return BinaryHelper.ReadBigEndianShort(RawContent, 10); }
        }

        public ushort LastSubfunction
        {
            get { return BinaryHelper.ReadBigEndianShort(RawContent, 12); }
        }

        public ushort LastResult
        {
            get { return BinaryHelper.ReadBigEndianShort(RawContent, 14); }
        }

        public GuiLastResultsMessage() : base(new byte[12], 0)
        {
        }

        public GuiLastResultsMessage(byte[] buffer) : base(buffer, 0)
        {
        }

        public override bool IsWellFormed()
        {
            // Exactly 18 bytes must have been read, which covers the three fields at offsets 10 to
            // 15, and the subfunction must be zero.
            return BytesReadFromStream == 18 &&
                   Type2 == 0x0000;
        }
    }
}
