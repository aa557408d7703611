/*
 * One-byte serial acknowledgement. The first byte is compared with AckCharacter, which starts as
 * ProtocolMagicBytes.ACK and can be replaced. Pass and IsWellFormed give the same result, and Fail
 * is their negation.
 */
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class SerialAckMessage : ProtocolMessage
    {
        public override uint ExpectedLength
        {
            get { return 1; }
        }

        /// <summary>
        /// The value is set after the base constructor runs, so callers can change it before
        /// checking Pass or Fail.
        /// </summary>
        public byte AckCharacter { get; set; }

        public SerialAckMessage() : base(new byte[1]){
            AckCharacter = (byte)ProtocolMagicBytes.ACK;
        }

        public SerialAckMessage(byte[] buffer) : base(buffer)
        {
            AckCharacter = (byte)ProtocolMagicBytes.ACK;
        }

        public bool Pass
        {
            // An empty buffer never passes.
            get { return RawContent.Length >=1 && RawContent[0] == AckCharacter; }
        }

        public bool Fail
        {
            get { return RawContent.Length < 1 || !(RawContent[0] == AckCharacter); }
        }

        public override bool IsWellFormed()
        {
            return RawContent.Length >= 1 && RawContent[0] == AckCharacter;
        }
    }
}
