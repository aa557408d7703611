using System;
using System.Collections;
using System.Collections.Generic;
using Common.Interfaces;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// One step of a command list: send Command, then wait for a message of the Result type.
    /// Messages of another type are junk, up to JunkMessageTolerance of them. DispositionOverride
    /// may change the result the runner gives; a success calls OnExpectedResult, a failure asks
    /// RecoverOnFailure whether the list goes on.
    /// </summary>
    public class AtomicCommand
    {
        /// <summary>
        /// Builds the command; the argument is the previous step's message.
        /// </summary>
        public Func<ProtocolMessage, ProtocolCommand> Command { get; set; }
        public ExpectedType Result { get; set; }
        public int JunkMessageTolerance { get; set; }
        public Func<CommandResult, ProtocolMessage, CommandResult> DispositionOverride { get; set; }
        public Action<CommandResult, ProtocolMessage> OnExpectedResult { get; set; }
        public Func<CommandResult, ProtocolMessage, bool> RecoverOnFailure { get; set; }
        /// <summary>
        /// Sees each message the step weighs, before it is judged.
        /// </summary>
        public Action<ProtocolMessage> MessagePreview { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// For a Delay step: how long it pauses.
        /// </summary>
        public int DelayMilliseconds { get; private set; }
        /// <summary>
        /// For a WaitFor step: what it waits to become true.
        /// </summary>
        public Func<bool> Condition { get; private set; }
        private ILog DelayLog;

        /// <summary>
        /// A step that sends nothing and pauses; messages that arrive meanwhile still reach
        /// MostRecentMessage.
        /// </summary>
        public static AtomicCommand Delay(int ms, ILog log = null)
        {
            return new AtomicCommand { DelayMilliseconds = ms, DelayLog = log };
        }

        /// <summary>
        /// A step that sends nothing and lasts until cond() is true. It can be yielded as a step
        /// or enumerated as a list of one step.
        /// </summary>
        public static WaitForCommand WaitFor(Func<bool> cond)
        {
            return new WaitForCommand { Condition = cond };
        }

        internal void LogDelay()
        {
            if (DelayLog != null)
            {
                DelayLog.Diag("Device.Protocol", "Delay {0} ms", DelayMilliseconds);
            }
        }

        public class WaitForCommand : AtomicCommand, IEnumerator<AtomicCommand>
        {
            private bool Yielded;

            public AtomicCommand Current { get { return this; } }
            object IEnumerator.Current { get { return this; } }

            public bool MoveNext()
            {
                var first = !Yielded;
                Yielded = true;
                return first;
            }

            public void Reset()
            {
                Yielded = false;
            }

            public void Dispose()
            {
            }
        }
    }
}
