namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// Bytes that no message format accounts for.
    /// </summary>
    public class UnknownMessage : ProtocolMessage
    {
        public UnknownMessage(byte[] raw)
            : base(raw)
        {
        }
    }
}
