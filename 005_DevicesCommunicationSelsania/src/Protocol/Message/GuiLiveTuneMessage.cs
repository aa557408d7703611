/*
 * GUI packet with function 0x0008, subfunction 0x0007 and a payload that gives a big-endian 32-bit
 * address at offset 10, a 16-bit length at offset 14, and then the data bytes.
 */
using System.Linq;
using Common;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnSubfunction(0x0007)]
    [MatchOnFunction(0x0008)]
    [MatchOnHasPayload]
    public class GuiLiveTuneMessage : GuiMessage
    {
        public uint Address
        {
            get { return BinaryHelper.ReadBigEndianUInt(RawContent, 10); }
        }

        public ushort Length
        {
            get { return BinaryHelper.ReadBigEndianShort(RawContent, 14); }
        }

        public byte[] Data
        {
            // Data starts at offset 16 and is the payload minus the 6 bytes of address and length;
            // for example, a PayloadLength of 10 gives 4 data bytes.
            get { return RawContent.Skip(16).Take(PayloadLength - 6).ToArray(); }
        }

        public GuiLiveTuneMessage() : base(new byte[12], 0)
        {
        }

        public GuiLiveTuneMessage(byte[] buffer) : base(buffer, 0)
        {
        }
    }
}
