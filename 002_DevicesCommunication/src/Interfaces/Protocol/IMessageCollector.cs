using System;
using System.IO;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Interfaces.Protocol
{
    /// <summary>
    /// Turns a device's incoming bytes into messages with the parsers, and hands each complete
    /// message to MessageReceived.
    /// </summary>
    public interface IMessageCollector
    {
        long ModeHint { get; set; }
        /// <summary>
        /// Messages parsed per burst of data before the rest is thinned out; 0 is no limit.
        /// </summary>
        int MaxMessagesPerCycle { get; set; }
        event Action<ProtocolMessage> MessageReceived;
        /// <summary>
        /// Starts reading a device's stream whenever its observer reports data; null stops.
        /// </summary>
        void Follow(Stream data, IDeviceObserver observer);
        /// <summary>
        /// Readies the collector for the reply to the command about to be sent.
        /// </summary>
        void Preconfigure(ProtocolMessage resultHost, Type expectedType, int timeout);
        /// <summary>
        /// Delivers a message that did not come from the device, as though it had.
        /// </summary>
        void InjectMessage(ProtocolMessage message);
    }
}
