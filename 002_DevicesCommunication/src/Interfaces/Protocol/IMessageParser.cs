using System.IO;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Interfaces.Protocol
{
    /// <summary>
    /// Frames one kind of device traffic. The stream's Length is the count of unread bytes, Read
    /// consumes them and Seek(-n, SeekOrigin.Current) unreads them. Parse returns null when it
    /// needs more bytes, a PartiallyReceivedMessage while a message is incomplete (handed back as
    /// basis on the next call), or the complete message.
    /// </summary>
    public interface IMessageParser
    {
        /// <summary>
        /// The ModeHint value that selects this parser.
        /// </summary>
        long Mode { get; }
        int MinimumBytesNeededToInfer { get; }
        ProtocolMessage Parse(Stream stream, PartiallyReceivedMessage basis);
        /// <summary>
        /// True when the unread bytes look like this parser's traffic; may skip garbage in front
        /// of a message.
        /// </summary>
        bool Understood(Stream stream);
        /// <summary>
        /// Throttling: skips every queued message but the last complete one, which it returns.
        /// </summary>
        ProtocolMessage DropPackets(Stream stream);
    }
}
