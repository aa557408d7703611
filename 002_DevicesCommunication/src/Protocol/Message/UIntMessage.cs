/*
 * A fixed four-byte reply: the constructor allocates the four bytes the reply is read into, and
 * UShort0 and UShort1 decode bytes 0–1 and 2–3 as big-endian values.
 */
using Common;

namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// A four-byte reply read as two big-endian ushorts.
    /// </summary>
    public class UIntMessage : ProtocolMessage
    {
        public override uint ExpectedLength
        {
            get { return 4; }
        }

        public ushort UShort0
        {
            get { return RawContent.ReadBigEndianShort(0); }
        }

        public ushort UShort1
        {
            get { return RawContent.ReadBigEndianShort(2); }
        }

        public UIntMessage()
            : base(new byte[4])
        {
        }
    }
}
