/*
 * Runs a device's command lists against its reply stream. The collector calls OnMessage on its own
 * thread; while a list runs, each message is queued in the inbox and InboxLock is pulsed, and
 * RunStep on the list thread takes messages through Take and WaitUntil. RunCommandList snapshots
 * the cancel count and queues a closure, and one background thread at a time drains that queue.
 * Commands from lists and from SendQuick both go through Send under WriteLock. A list stops when a
 * step fails without recovering or when a Cancel arrives, and either case is reported to the
 * caller's Abort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// The protocol of one device: a collector reads its messages, a writer sends its commands,
    /// and command lists run one at a time on a thread of their own. While a list runs, the
    /// messages it has not yet weighed wait in its inbox; a step that sends a command starts
    /// from an empty inbox, a step that only waits (NopCommand) takes what is already there.
    /// </summary>
    public class DeviceProtocol : IProtocol
    {
        private readonly IMessageCollector Collector;
        private readonly ICommandStreamWriter Writer;
        private readonly ILog Log;

        private IDeviceObserver Observer;
        private IDeviceConfigurator Configurator;
        private IDeviceDetails Details;

        /// <summary>
        /// Serialises writes, so a SendQuick from another thread cannot interleave its bytes with a
        /// list step's command.
        /// </summary>
        private readonly object WriteLock = new object();
        private volatile bool LogIncoming;
        private volatile bool LogOutgoing;

        /// <summary>
        /// Guards the inbox, the cancel count and the list-running flag; pulsed on each message.
        /// </summary>
        private readonly object InboxLock = new object();
        /// <summary>
        /// Filled only while ListRunning is true; messages arriving between lists reach
        /// MostRecentMessage but are not queued.
        /// </summary>
        private readonly Queue<ProtocolMessage> Inbox = new Queue<ProtocolMessage>();
        private bool ListRunning;
        /// <summary>
        /// Only ever increases, and each list stops once it differs from the value taken when the
        /// list was queued: with Cancels at 3 when lists A and B are queued, one Cancel makes it 4
        /// and both stop, while a list queued afterwards snapshots 4 and runs.
        /// </summary>
        private long Cancels;

        private readonly Queue<Action> Lists = new Queue<Action>();
        private bool Draining;

        private volatile ProtocolMessage mostRecentMessage;

        public DeviceProtocol(IMessageCollector collector, ICommandStreamWriter writer, ILog log)
        {
            Collector = collector;
            Writer = writer;
            Log = log;
            Collector.MessageReceived += OnMessage;
        }

        /// <summary>
        /// Joins the protocol to a device; also how a protocol kept after a disconnect is joined
        /// to the device when it comes back.
        /// </summary>
        public void Attach(Stream data, IDeviceObserver observer, IDeviceConfigurator configurator)
        {
            Observer = observer;
            Configurator = configurator;
            Details = observer.Details;
            Writer.Attach(data, Collector, configurator, observer);
            Collector.Follow(data, observer);
        }

        public long ModeHint
        {
            get { return Collector.ModeHint; }
            set { Collector.ModeHint = value; }
        }

        public int MaxMessagesPerCycle
        {
            get { return Collector.MaxMessagesPerCycle; }
            set { Collector.MaxMessagesPerCycle = value; }
        }

        public ProtocolMessage MostRecentMessage
        {
            get { return mostRecentMessage; }
        }

        public void FlushMostRecentMessage()
        {
            mostRecentMessage = null;
        }

        public ICipher Crypto { get; set; }

        public IDeviceDetails DeviceDetails
        {
            get { return Details; }
        }

        public bool IsChannelOpen
        {
            get { return Configurator != null && Configurator.IsOpen; }
        }

        public bool OpenChannel()
        {
            return Configurator.IsOpen || Configurator.Open();
        }

        public void CloseChannel()
        {
            Configurator.Close();
        }

        public bool CanChangeBaudRate
        {
            get { return Configurator.CanChangeBaudRate; }
        }

        public bool SetBaud(uint baud)
        {
            return Configurator.SetBaudRate(baud);
        }

        public void ToggleLowLevelLogging(bool incoming, bool outgoing)
        {
            LogIncoming = incoming;
            LogOutgoing = outgoing;
        }

        /// <summary>
        /// Bypasses the list queue: the command goes out at once, possibly between steps of a
        /// running list, and that list weighs its reply like any other message.
        /// </summary>
        public void SendQuick(ProtocolCommand command)
        {
            Send(command);
        }

        private void Send(ProtocolCommand command)
        {
            lock (WriteLock)
            {
                if (LogOutgoing)
                {
                    Log.Diag("Device.LowLevel", "=> {0}", command);
                }
                Writer.Write(command);
            }
        }

        private void OnMessage(ProtocolMessage message)
        {
            if (LogIncoming)
            {
                Log.Diag("Device.LowLevel", "<= {0}", message);
            }
            mostRecentMessage = message;
            lock (InboxLock)
            {
                if (ListRunning)
                {
                    Inbox.Enqueue(message);
                    // Wakes WaitUntil on the list thread so it rechecks the inbox.
                    Monitor.PulseAll(InboxLock);
                }
            }
        }

        public void Cancel()
        {
            lock (InboxLock)
            {
                Cancels++;
                // Wakes any wait of a running list so it sees the new count and throws.
                Monitor.PulseAll(InboxLock);
            }
        }

        /// <summary>
        /// Stops reading the device; a command list under way goes on (Cancel stops it), as
        /// through a planned disconnect. The protocol keeps its details, so it can be attached
        /// again when the device comes back.
        /// </summary>
        public void Dispose()
        {
            Collector.Follow(null, null);
        }

        public void RunCommandList<TContext>(Func<object, IEnumerator<AtomicCommand>> Iterator, TContext Context,
            Func<ProtocolMessage, bool> TerminatePredicate, Action<AtomicCommand, Exception> Abort)
        {
            long cancels;
            lock (InboxLock)
            {
                // Taken before queuing: a Cancel made before this call does not stop the list,
                // while one made after it does, even while the list is still queued.
                cancels = Cancels;
            }
            lock (Lists)
            {
                Lists.Enqueue(() => RunList(Iterator, Context, TerminatePredicate, Abort, cancels));
                if (Draining)
                {
                    return;
                }
                Draining = true;
            }
            new Thread(DrainLists) { IsBackground = true, Name = "Device.CommandList" }.Start();
        }

        private void DrainLists()
        {
            while (true)
            {
                Action list;
                lock (Lists)
                {
                    if (Lists.Count == 0)
                    {
                        // Cleared under the same lock as the check in RunCommandList, so a list
                        // queued after this point starts a new thread instead of being left
                        // waiting.
                        Draining = false;
                        return;
                    }
                    list = Lists.Dequeue();
                }
                // Run outside the lock so further lists can be queued meanwhile; RunList catches
                // its own failures, including those of Abort, so the loop goes on.
                list();
            }
        }

        private void RunList(Func<object, IEnumerator<AtomicCommand>> iterator, object context,
            Func<ProtocolMessage, bool> terminatePredicate, Action<AtomicCommand, Exception> abort, long cancels)
        {
            AtomicCommand step = null;
            Exception failure = null;
            bool failed = false;
            lock (InboxLock)
            {
                Inbox.Clear();
                ListRunning = true;
            }
            try
            {
                var steps = iterator(context);
                ProtocolMessage previous = null;
                while (true)
                {
                    // Checked before each step; the exception is caught below and reported to
                    // Abort with the last step taken.
                    if (IsCancelled(cancels))
                    {
                        throw new OperationCanceledException("The command list was cancelled.");
                    }
                    if (!steps.MoveNext())
                    {
                        break;
                    }
                    step = steps.Current;
                    if (step != null && !RunStep(step, terminatePredicate, cancels, ref previous, out failure))
                    {
                        failed = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                failed = true;
                failure = ex;
            }
            finally
            {
                lock (InboxLock)
                {
                    ListRunning = false;
                    Inbox.Clear();
                }
            }

            // failure can be null, as for a plain timeout, and step is null when the list failed
            // before its first step.
            if (failed)
            {
                Log.Diag("Device.Protocol", "Command list stopped: {0}", failure == null ? "the device did not answer as expected" : failure.Message);
                try
                {
                    abort(step, failure);
                }
                catch (Exception ex)
                {
                    // Logged and swallowed, so the drain thread moves on to the next list.
                    Log.Warn("DeviceProtocol: a command list's Abort threw ({0})", ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends the step's command and weighs the messages that follow until one settles it.
        /// True when the step succeeded or recovered.
        /// </summary>
        private bool RunStep(AtomicCommand step, Func<ProtocolMessage, bool> terminatePredicate, long cancels,
            ref ProtocolMessage previous, out Exception failure)
        {
            failure = null;
            if (step.Condition != null)
            {
                // A condition step sends nothing and has no timeout: it polls every 10 ms until
                // the condition holds or a Cancel throws.
                while (!step.Condition())
                {
                    Pause(10, cancels);
                }
                return true;
            }
            if (step.DelayMilliseconds > 0)
            {
                step.LogDelay();
                Pause(step.DelayMilliseconds, cancels);
                return true;
            }

            // The command is built from the message that settled the previous step, so a reply can
            // feed the next command; with no Command the step only waits.
            var command = step.Command == null ? new NopCommand() : step.Command(previous);
            // A zero or negative ResponseTimeout falls back to the default.
            var timeout = command.ResponseTimeout > 0 ? command.ResponseTimeout : ProtocolCommand.DefaultTimeout;
            var expected = step.Result;
            var sends = !(command is NopCommand);
            // Clearing before a send keeps earlier messages from being taken as the reply; a
            // NopCommand keeps them, so it can settle on what already arrived.
            if (sends)
            {
                lock (InboxLock)
                {
                    Inbox.Clear();
                }
            }
            // Done before sending so the collector has the expected type, and any host to read the
            // reply into, in place before the reply's bytes arrive.
            Collector.Preconfigure(expected == null ? null : expected.Host, expected == null ? null : expected.Type, timeout);
            if (sends)
            {
                Send(command);
            }
            if (expected == null)
            {
                return true;
            }

            // One clock for the whole step, so skipped and junk messages use up the same budget:
            // with a 1000 ms timeout and junk at 300 ms, the next Take waits at most 700 ms.
            var clock = Stopwatch.StartNew();
            int junk = 0;
            while (true)
            {
                // When time is up, a message already in the inbox is still returned, since
                // WaitUntil checks the inbox before the clock.
                var message = Take(timeout - clock.ElapsedMilliseconds, cancels);
                CommandResult result;
                if (message == null)
                {
                    // A TimeoutMessage is passed on as the reply, so the override, the log and
                    // RecoverOnFailure get a message, and MostRecentMessage shows the timeout.
                    message = new TimeoutMessage();
                    mostRecentMessage = message;
                    result = CommandResult.Timeout;
                }
                else
                {
                    // Messages the predicate rejects are skipped without preview and without
                    // counting as junk, though they still use the step's time.
                    if (terminatePredicate != null && !terminatePredicate(message))
                    {
                        continue;
                    }
                    if (step.MessagePreview != null)
                    {
                        step.MessagePreview(message);
                    }
                    var failState = message as FailStateMessage;
                    if (failState != null && failState.FailState == FailStateTypes.ProtocolFail)
                    {
                        failure = failState.Exception;
                        result = CommandResult.Failed;
                    }
                    else if (expected.Type.IsInstanceOfType(message))
                    {
                        result = message.IsWellFormed() ? CommandResult.Success : CommandResult.MalformedResponse;
                    }
                    else
                    {
                        result = CommandResult.EarlyRetryFail;
                    }
                }

                if (step.DispositionOverride != null)
                {
                    // The override may turn any result into another, including a timeout into
                    // success.
                    result = step.DispositionOverride(result, message);
                }
                // Set before the outcome is known; the message that ends the step, on success or
                // recovered failure, becomes the next step's input.
                previous = message;
                if (result == CommandResult.Success)
                {
                    failure = null;
                    if (step.OnExpectedResult != null)
                    {
                        step.OnExpectedResult(result, message);
                    }
                    return true;
                }
                // With a tolerance of 2, the first two junk results keep the step waiting and the
                // third ends it; a timeout always ends it, whatever result the override gave.
                if (!(message is TimeoutMessage) && IsJunk(result) && ++junk <= step.JunkMessageTolerance)
                {
                    continue;
                }
                Log.Diag("Device.Protocol", "Step {0} failed: {1} on {2}", command, result, message);
                // RecoverOnFailure returning true lets the list go on to its next step; without it
                // the list stops.
                return step.RecoverOnFailure != null && step.RecoverOnFailure(result, message);
            }
        }

        private static bool IsJunk(CommandResult result)
        {
            return result == CommandResult.EarlyRetryFail || result == CommandResult.NonFatalFail || result == CommandResult.JunkMessage
                || result == CommandResult.WrongClassJunk || result == CommandResult.Retry;
        }

        private bool IsCancelled(long cancels)
        {
            lock (InboxLock)
            {
                return cancels != Cancels;
            }
        }

        /// <summary>
        /// The next message of the inbox, or null when none comes within the time left.
        /// </summary>
        private ProtocolMessage Take(long milliseconds, long cancels)
        {
            lock (InboxLock)
            {
                // InboxLock is held around the wait and the dequeue; Monitor.Wait in WaitUntil
                // releases it while waiting, so OnMessage can still enqueue.
                return WaitUntil(milliseconds, cancels, () => Inbox.Count > 0) ? Inbox.Dequeue() : null;
            }
        }

        private void Pause(int milliseconds, long cancels)
        {
            lock (InboxLock)
            {
                // The predicate never holds, so this returns only when the time runs out, or
                // throws on a Cancel.
                WaitUntil(milliseconds, cancels, () => false);
            }
        }

        /// <summary>
        /// Waits, holding InboxLock, until ready() or the time is up (false); a Cancel ends the
        /// wait by throwing.
        /// </summary>
        private bool WaitUntil(long milliseconds, long cancels, Func<bool> ready)
        {
            var clock = Stopwatch.StartNew();
            while (!ready())
            {
                // Checked after the readiness test, so a message already in the inbox is returned
                // even after a Cancel.
                if (cancels != Cancels)
                {
                    throw new OperationCanceledException("The command list was cancelled.");
                }
                // Recomputed after every wake, so pulses from incoming messages do not stretch the
                // total wait.
                var left = milliseconds - clock.ElapsedMilliseconds;
                if (left <= 0)
                {
                    return false;
                }
                Monitor.Wait(InboxLock, (int)left);
            }
            return true;
        }
    }
}
