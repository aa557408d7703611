using Common;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class SerialReadFileBeginMessage : ProtocolMessage
    {
        public override uint ExpectedLength
        {
            // The header is 3 bytes that hold a 24-bit big-endian file size.
            get{ return 3; }
        }

        /// <summary>
        /// Data to read from the ECM. If Rawcontent isnt big enough or not populated return a zero
        /// </summary>
        public uint FileSize
        {
            // Bytes 00 01 00, for example, give a file size of 256.
            get { return RawContent.Length >= 3 ? BinaryHelper.ReadBigEndian3B(RawContent, 0) : 0; }
        }

        /// <summary>
        /// Starts empty, so FileSize is 0 until the buffer is filled in.
        /// </summary>
        public SerialReadFileBeginMessage() : base(new byte[0])
        {
        }

        public SerialReadFileBeginMessage(byte[] buffer) : base(buffer)
        {
        }
    }
}
