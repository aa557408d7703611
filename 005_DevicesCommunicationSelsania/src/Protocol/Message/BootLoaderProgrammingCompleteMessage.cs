/*
 * A ProtocolMessage subclass that adds no fields or behaviour, only a parameterless constructor.
 */
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class BootLoaderProgrammingCompleteMessage : ProtocolMessage
    {
        public BootLoaderProgrammingCompleteMessage() : base()
        {
        }
    }
}
