namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// Wraps a message whose bytes are still arriving. Its content and read count are those of
    /// the wrapped message, which it hands over through ReceivedMessage once complete.
    /// </summary>
    public class PartiallyReceivedMessage : ProtocolMessage
    {
        public ProtocolMessage ReceivedMessage { get; private set; }

        public PartiallyReceivedMessage(ProtocolMessage inner)
            : base(null, 0)
        {
            ReceivedMessage = inner;
        }

        public override byte[] RawContent
        {
            get { return ReceivedMessage.RawContent; }
            set { ReceivedMessage.RawContent = value; }
        }

        public override int BytesReadFromStream
        {
            get { return ReceivedMessage.BytesReadFromStream; }
            set { ReceivedMessage.BytesReadFromStream = value; }
        }

        public override uint ExpectedLength
        {
            get { return ReceivedMessage.ExpectedLength; }
        }

        public override string ToString()
        {
            return string.Format("Partial({0}/{1}) {2}", BytesReadFromStream, ExpectedLength, ReceivedMessage);
        }
    }
}
