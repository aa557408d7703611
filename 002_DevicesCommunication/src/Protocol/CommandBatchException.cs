using System;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// A command list stopped at the step that failed.
    /// </summary>
    public class CommandBatchException : Exception
    {
        public AtomicCommand FailedCommand { get; private set; }

        public CommandBatchException(AtomicCommand failed, Exception inner = null)
            : base("The device did not answer a command as expected.", inner)
        {
            FailedCommand = failed;
        }
    }
}
