/*
 * Waits until a device answers after a reconnect, either by blocking the calling thread or by
 * ticking an async update loop. Both paths first make sure the protocol channel is open, retrying
 * OpenChannel up to ten times. They then wait out a blackout, discard buffered messages and poll:
 * when the device is not frozen, any non-timeout MostRecentMessage counts as ready, and otherwise
 * a quick ping is sent. The step overrides map the resulting Readiness to ReportSuccess or
 * ReportFailure, and the static Execute and ExecuteAsync can also be called without a step.
 */
using System;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    public class WaitForReadinessBuildStep : BuildStep
    {
        /// <summary>
        /// Defaults match the optional parameters of Execute and ExecuteAsync, which give at most
        /// about 60 polling passes of 500 ms in the blocking path.
        /// </summary>
        public WaitForReadinessBuildStep()
        {
            MaxWaitMilliseconds = 30000;
            PollInterval = 500;
            ExpectedBlackoutTime = 2500;
            Name = "Waiting for device readiness ..";
        }

        #region Properties

        /// <summary>
        /// Total wait time. Program will fail when loop timeout exceeded.
        /// </summary>
        public int MaxWaitMilliseconds { get; set; }

        /// <summary>
        /// Sleep time during loop.
        /// </summary>
        public int PollInterval { get; set; }

        /// <summary>
        /// Time during which nothing is expected from the device.
        /// We simply won't read anything during this period.
        /// </summary>
        public int ExpectedBlackoutTime { get; set; }

        /// <summary>
        /// FAILED_COULD_NOT_OPEN_DEVICE is pinned to 0 and the others follow as 1 and 2, so any
        /// other value reaching the switches falls to their default branch.
        /// </summary>
        public enum Readiness
        {
            FAILED_COULD_NOT_OPEN_DEVICE = 0,
            FAILED_DID_NOT_RECEIVE_FEEDBACK,
            SUCCESS
        }

        #endregion

        #region Methods

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            Readiness result = Execute(programmer.Protocol, ExpectedBlackoutTime, MaxWaitMilliseconds, PollInterval, Log);

            switch (result)
            {
                case Readiness.FAILED_COULD_NOT_OPEN_DEVICE: ReportFailure("Device could not be opened for I/O after reconnect!"); break;
                case Readiness.FAILED_DID_NOT_RECEIVE_FEEDBACK: ReportFailure("Device did not respond to pings!"); break;
                case Readiness.SUCCESS: ReportSuccess(); break;
                default: ReportFailure("Unknown fail state from WaitForReadinessBuildStep"); break;
            }
        }

        /// <summary>
        /// Blocks for the whole wait. The stopwatch starts only after the blackout sleep, so
        /// maxWaitMilliseconds does not include it, and with defaults a call can take about 2.5 s
        /// plus 30 s plus one poll sleep, plus open retries.
        /// </summary>
        public static Readiness Execute(
            IProtocol protocol,
            int expectedBlackoutTime = 2500,
            int maxWaitMilliseconds = 30000,
            int pollInterval = 500,
            ILog log = null)
        {
            if (log == null)
                log = NullLog.Default;

            // The open is only attempted when the channel reports closed; a false from AttemptOpen
            // ends the wait before any blackout or polling.
            if (!protocol.IsChannelOpen && !AttemptOpen(protocol, log))
                return Readiness.FAILED_COULD_NOT_OPEN_DEVICE;

            // expected time during which the device will not produce any valid responses
            if (expectedBlackoutTime != 0)
                System.Threading.Thread.Sleep(expectedBlackoutTime);

            // remove all outstanding messages buffered; assumed to be garbage
            protocol.FlushMostRecentMessage();

            // stats only
            int pings = 0, graveyardSleeps = 0;

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Starts as the failure value, so if no message is seen, including when
            // maxWaitMilliseconds is 0 or less and the body never runs, the result is
            // FAILED_DID_NOT_RECEIVE_FEEDBACK.
            var readiness = Readiness.FAILED_DID_NOT_RECEIVE_FEEDBACK;

            // Each pass checks the time first and sleeps at its end, so a ping sent in one pass is
            // read back as MostRecentMessage in the next; the last pass can end up to one
            // pollInterval past the limit.
            while (stopwatch.ElapsedMilliseconds < maxWaitMilliseconds && readiness != Readiness.SUCCESS)
            {
                // While the device is frozen nothing is read or sent; the pass only counts a
                // graveyard sleep.
                if (!CommunicationDriver.IsDeviceFrozen(protocol))
                {
                    var msg = protocol.MostRecentMessage;
                    // Any reply counts, not only a ping response; a TimeoutMessage is treated like
                    // no message and leads to another ping.
                    if (msg != null && !(msg is TimeoutMessage))
                    {
                        // Braces in the message text are doubled so that a later format pass over
                        // the logged string keeps them as literal braces; {1} puts a newline
                        // before the message.
                        log.Diag("Device.Programmer",
                            string.Format("WaitForReadiness] Inbound message follows:{1}{0}",
                                msg.ToString().Replace("{", "{{").Replace("}", "}}"), Environment.NewLine));
                        log.Diag("Device.Programmer",
                                    string.Format("WaitForReadiness] {0}: graveyard=false, hasmostrecent=true",
                                    protocol.DeviceDetails.SerialNumber));
                        // SUCCESS ends the loop at the next condition check, but this pass still
                        // logs and sleeps one pollInterval first.
                        readiness = Readiness.SUCCESS;
                    }
                    else
                    {
                        log.Diag("Device.Programmer",
                                    string.Format("WaitForReadiness] {0}: graveyard=false, hasmostrecent=false, sendping",
                                    protocol.DeviceDetails.SerialNumber));

                        // send a quick ping and see what happens
                        // also, want to tell sends to preferrentially listen for our
                        // command response.  The ping is very eager and typically interrupts
                        // the normal communication handler, which does not usually listen for
                        // a ping response otherwise
                        protocol.ModeHint = MessageStreamReader.MODE_INDETERMINATE;
                        // SendQuick is not waited on here; any answer shows up as
                        // MostRecentMessage on a later pass.
                        protocol.SendQuick(GuiCommand.Ping);
                        pings++;
                    }
                }
                else
                {
                    log.Diag("Device.Programmer",
                        string.Format("WaitForReadiness] {0}: graveyard=true",
                        protocol.DeviceDetails.SerialNumber));
                    graveyardSleeps++;
                }
                log.Diag("Device.Programmer",
                        string.Format("WaitForReadiness] {0}: sleep",
                        protocol.DeviceDetails.SerialNumber));
                System.Threading.Thread.Sleep(pollInterval);
            }

            // ElapsedMilliseconds is scaled to seconds, so 1250 ms is logged as 1.25s.
            log.Diag("Device.Programmer",
                    string.Format("WaitForReadiness] pings:{0}, graveyard_sleeps:{1}, total time:{2}s, readiness:{3}",
                    pings, graveyardSleeps,
                    0.001f * stopwatch.ElapsedMilliseconds,
                    readiness == Readiness.SUCCESS ? "Y" : "N"));

            if (readiness != Readiness.SUCCESS)
                return Readiness.FAILED_DID_NOT_RECEIVE_FEEDBACK;

            return Readiness.SUCCESS;
        }

        /// <summary>
        /// Non-blocking counterpart of Execute: whenDone gets the outcome from AttemptOpenAsync's
        /// callback on an open failure, or from the update loop otherwise. Timings become seconds
        /// because the loop's delta is added to them, e.g. 2500 becomes 2.5f.
        /// </summary>
        public static void ExecuteAsync(
            IProtocol protocol,
            Action<Readiness> whenDone,
            int expectedBlackoutTime = 2500,
            int maxWaitMilliseconds = 30000,
            int pollInterval = 500,
            ILog log = null)
        {
            IAsyncStub asyncServices = DILocator.Instance.One<IAsyncStub>();

            if (log == null)
                log = NullLog.Default;

            float blackoutSecs = expectedBlackoutTime * 0.001f;
            float maxWaitSecs = maxWaitMilliseconds * 0.001f;
            float pollSecs = pollInterval * 0.001f;

            // When opening is needed, WaitOnOpenChannelAsync runs inside the AttemptOpenAsync
            // callback, so polling never starts before the open attempts finish.
            if (!protocol.IsChannelOpen)
            {
                AttemptOpenAsync(protocol, log, asyncServices,
                    (result) =>
                    {
                        if (!result)
                            whenDone(Readiness.FAILED_COULD_NOT_OPEN_DEVICE);
                        else
                            // at this point we have an open channel
                            WaitOnOpenChannelAsync(protocol, asyncServices, whenDone,
                                blackoutSecs, maxWaitSecs, pollSecs, log);
                    }
                );
            }
            else
                // at this point we have an open channel
                WaitOnOpenChannelAsync(protocol, asyncServices, whenDone,
                    blackoutSecs, maxWaitSecs, pollSecs, log);
        }

        /// <summary>
        /// The flush happens immediately and again when the blackout ends, as Execute flushes
        /// after it; messages buffered during the blackout are therefore discarded here too.
        /// </summary>
        private static void WaitOnOpenChannelAsync(IProtocol protocol, IAsyncStub asyncServices,
            Action<Readiness> whenDone, float blackoutSeconds, float maxWaitSeconds,
            float pollIntervalSeconds, ILog log)
        {
            // remove all outstanding messages buffered; assumed to be garbage
            protocol.FlushMostRecentMessage();

            // stats only
            int pingsSent = 0, sleepsWhileGraveyarded = 0;

            float clockTime = 0f;
            float pollTime = 0f;
            float blackoutTime = blackoutSeconds;

            // clockTime starts at the first tick, so unlike Execute the blackout counts toward
            // maxWaitSeconds. Each tick returns false right after whenDone is called and true
            // otherwise.
            asyncServices.UpdateLoop(delta =>
            {
                clockTime += delta;
                pollTime += delta;
                // remove what the device sent during the blackout; assumed to be garbage
                if (blackoutTime > 0f && blackoutTime <= delta)
                    protocol.FlushMostRecentMessage();
                // The flush above fires on the single tick whose delta covers the remaining
                // blackout, e.g. 0.05 s left with a 0.1 s delta; afterwards blackoutTime is 0 or
                // below, so it cannot repeat. A blackout of 0 gets only the initial flush.
                blackoutTime -= delta;

                // pollTime keeps growing during the blackout, so with a 2.5 s blackout and a 0.5 s
                // interval the first poll happens on the very tick the blackout ends.
                if (blackoutTime > 0f || (pollTime < pollIntervalSeconds))
                    return true;

                // Resetting to zero drops any overshoot, so with a 0.5 s interval and 0.3 s ticks
                // a poll happens every second tick, 0.6 s apart.
                pollTime = 0f;

                log.Diag("Device.Programmer",
                string.Format("WaitForReadiness] pings:{0}, graveyard_sleeps:{1}, total time:{2}s",
                    pingsSent, sleepsWhileGraveyarded, clockTime));

                // The deadline is checked before the message is read, so a reply found at a poll
                // at or after maxWaitSeconds is not counted.
                if (clockTime >= maxWaitSeconds)
                {
                    whenDone(Readiness.FAILED_DID_NOT_RECEIVE_FEEDBACK);
                    return false;
                }

                if (!CommunicationDriver.IsDeviceFrozen(protocol))
                {
                    var msg = protocol.MostRecentMessage;
                    if (msg != null && !(msg is TimeoutMessage))
                    {
                        log.Diag("Device.Programmer",
                            string.Format("WaitForReadiness] Inbound message follows:{1}{0}",
                                msg.ToString().Replace("{", "{{").Replace("}", "}}"), Environment.NewLine));
                        log.Diag("Device.Programmer",
                                string.Format("WaitForReadiness] {0}: graveyard=false, hasmostrecent=true",
                                protocol.DeviceDetails.SerialNumber));
                        log.Diag("Device.Programmer",
                                    string.Format("WaitForReadiness] {0}: readiness:Y",
                                    protocol.DeviceDetails.SerialNumber));

                        whenDone(Readiness.SUCCESS);
                        return false;
                    }
                    else
                    {
                        log.Diag("Device.Programmer",
                                string.Format("WaitForReadiness] {0}: graveyard=false, hasmostrecent=false, sendping",
                                protocol.DeviceDetails.SerialNumber));

                        // send a quick ping and see what happens
                        // also, want to tell sends to preferrentially listen for our
                        // command response.  The ping is very eager and typically interrupts
                        // the normal communication handler, which does not usually listen for
                        // a ping response otherwise
                        protocol.ModeHint = 2;
                        protocol.SendQuick(GuiCommand.Ping);
                        pingsSent++;
                    }
                }
                else
                {
                    log.Diag("Device.Programmer",
                        string.Format("WaitForReadiness] {0}: graveyard=true",
                        protocol.DeviceDetails.SerialNumber));
                    sleepsWhileGraveyarded++;
                }
                log.Diag("Device.Programmer",
                        string.Format("WaitForReadiness] {0}: sleep",
                        protocol.DeviceDetails.SerialNumber));

                return true;
            });
        }

        /// <summary>
        /// Makes up to ten OpenChannel calls with a 500 ms sleep after each failure but the last,
        /// so ten failures take nine sleeps, about 4.5 s, and return false. After a success the
        /// loop goes round again, leaving the return to the IsChannelOpen check at its top or, once
        /// attempts run out, to result.
        /// </summary>
        private static bool AttemptOpen(IProtocol protocol, ILog log)
        {
            int attempts = 10;

            log.Diag("Device.Programmer", "AttemptOpen BEGIN");

            var result = false;
            while (attempts > 0)
            {
                log.Diag("Device.Programmer", "AttemptOpen Rescheduler Start");

                if (protocol.IsChannelOpen)
                    return true;

                var connectResult = protocol.OpenChannel();
                {
                    log.Diag("Device.Programmer", "AttemptOpen .OpenChannel returned {0}. {1}", connectResult, attempts);
                }
                // attempts drops before the message is built, so the first failure logs 9 attempts
                // left.
                attempts--;

                var message = connectResult ? "Device opened!" : "Device didn't open, " + attempts + " attempts left.";

                log.Diag("Device.Programmer", message);
                if (connectResult == false)
                {
                    //failed to connect
                    if (attempts <= 0)
                        break;  // none left, give under
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    log.Diag("Device.Programmer", "AttemptOpen SUCCESS");
                    result = true;
                }
            }
            log.Diag("Device.Programmer", "AttemptOpen exiting.");
            return result;
        }

        /// <summary>
        /// Replaces AttemptOpen's sleep with a 500 ms Continuation: each failure schedules a fresh
        /// call with attempts - 1 and returns. Starting from 10, the call holding 1 still tries and
        /// schedules a call with 0 whose loop never runs, so ten failures end in whenDone(false).
        /// </summary>
        private static void AttemptOpenAsync(IProtocol protocol, ILog log, IAsyncStub asyncServices, Action<bool> whenDone,
            int attempts = 10)
        {
            log.Diag("Device.Programmer", "AttemptOpen BEGIN");

            var result = false;
            while (attempts > 0)
            {
                log.Diag("Device.Programmer", "AttemptOpen Rescheduler Start");

                if (protocol.IsChannelOpen)
                {
                    whenDone(true);
                    return;
                }

                var connectResult = protocol.OpenChannel();
                {
                    log.Diag("Device.Programmer", "AttemptOpen .OpenChannel returned {0}. {1}", connectResult, attempts);
                }

                var message = connectResult ? "Device opened!" : "Device didn't open, " + attempts + " attempts left.";

                log.Diag("Device.Programmer", message);
                if (connectResult == false)
                {
                    //failed to connect
                    if (attempts <= 0)
                        break;  // none left, give under
                    asyncServices.Continuation(500, () =>
                        AttemptOpenAsync(protocol, log, asyncServices, whenDone, attempts - 1)
                    );
                    return;
                }
                else
                {
                    log.Diag("Device.Programmer", "AttemptOpen SUCCESS");
                    result = true;
                    // A success uses up a try too, as in AttemptOpen.
                    attempts--;
                }
            }
            log.Diag("Device.Programmer", "AttemptOpen exiting.");
            whenDone(result);
        }

        /// <summary>
        /// Applies the same outcome mapping as ImplementStepBlocking, from the whenDone callback of
        /// ExecuteAsync.
        /// </summary>
        protected override void ImplementStepAsync(IProgrammer programmer, Action<Exception> errorCallback)
        {
            ExecuteAsync(programmer.Protocol, (result) =>
            {
                switch (result)
                {
                    case Readiness.FAILED_COULD_NOT_OPEN_DEVICE: ReportFailure("Device could not be opened for I/O after reconnect!"); break;
                    case Readiness.FAILED_DID_NOT_RECEIVE_FEEDBACK: ReportFailure("Device did not respond to pings!"); break;
                    case Readiness.SUCCESS: ReportSuccess(); break;
                    default: ReportFailure("Unknown fail state from WaitForReadinessBuildStep"); break;
                }
            },
            ExpectedBlackoutTime,
            MaxWaitMilliseconds,
            PollInterval,
                Log);
        }

        #endregion

        #region Properties
        public override int FailureCode => Configuration.ResultCodes_WaitForReadinessError(SettingsReader);
        #endregion
    }
}
