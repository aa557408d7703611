/*
 * Same empty ProtocolMessage subclass shape: it carries nothing beyond what ProtocolMessage itself
 * holds.
 */
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class BootLoaderReadyMessage : ProtocolMessage
    {
        public BootLoaderReadyMessage() : base()
        {
        }
    }
}
