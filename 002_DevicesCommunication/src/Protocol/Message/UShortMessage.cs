using Common;

namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// A two-byte big-endian reply, such as a tuner id or a checksum.
    /// </summary>
    public class UShortMessage : ProtocolMessage
    {
        public override uint ExpectedLength
        {
            get { return 2; }
        }

        public ushort ID
        {
            get { return RawContent.ReadBigEndianShort(0); }
        }

        public UShortMessage()
            : base(new byte[2])
        {
        }
    }
}
