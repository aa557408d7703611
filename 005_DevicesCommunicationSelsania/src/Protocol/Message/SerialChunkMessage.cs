/*
 * Serial message that holds a fixed-size block of raw bytes; the constructor size sets both the
 * buffer and ExpectedLength.
 */
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class SerialChunkMessage : ProtocolMessage
    {
        private uint expectedLength;

        public override uint ExpectedLength
        {
            get { return expectedLength; }
        }

        public uint ChunkSize { get { return (uint)RawContent.Length; } }

        /// <summary>
        /// A size of 0 gives an empty buffer and an expected length of 0.
        /// </summary>
        public SerialChunkMessage(uint expectedSize) : base(new byte[expectedSize])
        {
            expectedLength = expectedSize;
        }
    }
}
