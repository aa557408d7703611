namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// Stands for the reply that did not come: a command step that timed out leaves it as the
    /// protocol's most recent message.
    /// </summary>
    public class TimeoutMessage : ProtocolMessage
    {
    }
}
