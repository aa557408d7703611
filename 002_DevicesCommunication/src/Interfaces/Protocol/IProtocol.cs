using System;
using System.Collections.Generic;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Interfaces.Protocol
{
    /// <summary>
    /// One connected device as the toolkit talks to it: commands go out, messages come back.
    /// </summary>
    public interface IProtocol : IDisposable
    {
        /// <summary>
        /// Which parser frames the incoming bytes (the parser's Mode), or
        /// MessageStreamReader.MODE_INDETERMINATE to let the bytes decide.
        /// </summary>
        long ModeHint { get; set; }
        ProtocolMessage MostRecentMessage { get; }
        void FlushMostRecentMessage();
        ICipher Crypto { get; set; }
        IDeviceDetails DeviceDetails { get; }
        int MaxMessagesPerCycle { get; set; }

        bool IsChannelOpen { get; }
        bool OpenChannel();
        void CloseChannel();
        bool CanChangeBaudRate { get; }
        bool SetBaud(uint baud);

        /// <summary>
        /// Sends a command without waiting for any reply.
        /// </summary>
        void SendQuick(ProtocolCommand command);

        /// <summary>
        /// Runs the steps that Iterator(Context) yields, one after another, away from the calling
        /// thread. Each step sends its command and waits for its expected reply; a step that fails
        /// without recovering stops the list and calls Abort with the step and the exception, if
        /// any. Only messages that TerminatePredicate accepts (all, when it is null) are weighed.
        /// </summary>
        void RunCommandList<TContext>(Func<object, IEnumerator<AtomicCommand>> Iterator, TContext Context,
            Func<ProtocolMessage, bool> TerminatePredicate, Action<AtomicCommand, Exception> Abort);

        /// <summary>
        /// Stops the running command list and those waiting; each gets its Abort.
        /// </summary>
        void Cancel();

        void ToggleLowLevelLogging(bool incoming, bool outgoing);
    }
}
