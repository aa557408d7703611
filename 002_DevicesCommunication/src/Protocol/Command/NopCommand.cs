namespace Devices.Communication.Protocol.Command
{
    /// <summary>
    /// Sends nothing: the step only waits for its expected message.
    /// </summary>
    public class NopCommand : ProtocolCommand
    {
        public override int PacketSize
        {
            get { return 0; }
        }

        public override int WriteToBuffer(byte[] buffer, ushort MessageIndex)
        {
            return 0;
        }
    }
}
