using System;

namespace Devices.Communication.Protocol.Message
{
    /// <summary>
    /// A failure reported in the message flow, with the exception behind it when there is one.
    /// </summary>
    public class FailStateMessage : ProtocolMessage
    {
        public FailStateTypes FailState { get; private set; }
        public Exception Exception { get; private set; }

        public FailStateMessage(FailStateTypes failState, Exception exception = null)
        {
            FailState = failState;
            Exception = exception;
        }

        protected override string VirtualToString()
        {
            return string.Format("{0}({1}{2})", base.VirtualToString(), FailState, Exception == null ? "" : ": " + Exception.Message);
        }
    }
}
