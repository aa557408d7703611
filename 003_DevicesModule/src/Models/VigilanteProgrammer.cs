/*
 * Runs a device update as a sequence of build steps on top of SimpleProgrammer, using the protocol
 * of a DeviceWrapper, and lets the user pause and resume that sequence. GenerateSteps supplies the
 * first two steps. RunStep holds each step while IsPaused is set, reports step exceptions as
 * failures, and announces the remaining steps after a step that pauses programming. PauseUpdate
 * sets IsPaused and ends the device session, while ResumeUpdate reopens the channel and identifies
 * the device, and the Identify callback clears IsPaused. IsPaused, Resumed, DoReConnect and
 * PlannedDisconnect are shared between these calls and the device's connection callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Devices.Communication.Toolkit.DeviceProgrammer;
using Devices.Common.Interfaces;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Toolkit.DeviceProgrammer;
using Common;
using Common.Interfaces;
using Devices.Common.Models;
using DevicesModule.Interfaces;
using System.Threading;
using Caliburn.Micro;

namespace DevicesModule.Models
{
    internal class VigilanteProgrammer : SimpleProgrammer, INotifyProgrammer
    {
        /// <summary>
        /// Read only by the diagnostic message in SetupReconnectHandler, where it is reported as a
        /// number of seconds.
        /// </summary>
        private const int MaxReopenTime = 3;

        private Common.refselector<Devices.Common.Interfaces.IDevice> DeviceFactory;

        private IDisposable OnConnectedEventDisposable;
        private SerialDisposable SchedulerDisposable;
        private IObservable<Devices.Common.Models.ConnectionState> ConnectionObservable;

        internal Devices.Common.Interfaces.IDevice Device { get; private set; }
        /// <summary>
        /// Volatile because RunStep polls it in a loop while PauseUpdate and the Identify callback
        /// in ReconnectDevice write it.
        /// </summary>
        private volatile bool IsPaused;

        public event StepsAdded BuildStepsAdded;
        public event UpdatePause UpdatePaused;
        /// <summary>
        /// Set by ResumeUpdate when the wrapper has no protocol object; the handler installed by
        /// PauseUpdate reconnects only while it is set.
        /// </summary>
        bool DoReConnect;
        /// <summary>
        /// Makes repeated ResumeUpdate calls for one pause reconnect only once; PauseUpdate clears
        /// it.
        /// </summary>
        bool Resumed;
        /// <summary>
        /// Kept so the handler can be detached again by a later pause, by the handler itself and by
        /// Dispose.
        /// </summary>
        DeviceEventDelegate ReconnectHandler;

        /// <summary>
        /// Posts the URL-encoded address as form data to "Update/NeedsUpdateEmail" under the
        /// configured update service URL; the callback only logs a non-null exception.
        /// </summary>
        public void SetNotificationEmail(string email)
        {
            var svc = Common.DILocator.Instance.One<IIxravoCloudSession>();
            svc.SendOnly($"{Devices.Communication.Toolkit.DeviceProgrammer.Configuration.UpdateServiceUrl(SettingsReader)}Update/NeedsUpdateEmail",
                $"email={System.Net.WebUtility.UrlEncode(email)}",
                IxravoCloudSessionMimes.URLENCODED,
                ex =>
                {
                    if (ex != null)
                        Log.ExceptionReport(ex, $"SetNotificationEmail {email} failed!");
                });
        }

        /// <summary>
        /// Taken by ResumeUpdate so that two concurrent resumes cannot both call ReconnectDevice.
        /// </summary>
        object clickLock = new object();
        /// <summary>
        /// The base programmer gets the wrapper's Proto, or null when the device is not a
        /// DeviceWrapper; in the wrapper case the programmer registers itself as the wrapper's
        /// Programmer.
        /// </summary>
        public VigilanteProgrammer(Devices.Common.Interfaces.IDevice device,
            string sku, string model, ushort tunerId,
            IAsyncStub asyncServices,
            IApplicationSettingsReader settingsReader)
            : base((device as DeviceWrapper)?.Proto,
                  sku, model, tunerId,
                  IxravoCloudSessionsRequired.BasicUpdateMetadata,
                  asyncServices, settingsReader)
        {
            Device = device;
            Serial = device.SerialNumber;
            if (Device is DeviceWrapper)
                (Device as DeviceWrapper).Programmer = this;
            else
                Log.Warn("VigilanteProgrammer failed to cast to DeviceWrapper!");

            SchedulerDisposable = new SerialDisposable();
            SetupReconnectHandler();
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, then the connection subscription, PauseUpdate's
            // reconnect handler and the scheduler slot.
            base.Dispose(disposing);
            if (disposing)
            {
                OnConnectedEventDisposable.Dispose();
                Device.OnConnected -= ReconnectHandler;
                SchedulerDisposable.Dispose();
            }
        }

        /// <summary>
        /// First plan: wait up to 5000 ms for the device to report readiness, then query the update
        /// service with the device's tuner ID.
        /// </summary>
        protected override List<BuildStep> GenerateSteps()
        {
            return new List<BuildStep> {
                new Devices.Communication.Selsania.Toolkit.DeviceProgrammer.WaitForReadinessBuildStep {
                    Name = "Waiting for Device Ready",
                    MaxWaitMilliseconds = 5000
                },
                new QueryUpdateServiceBuildStep (Device, Device.TunerID)
            };
        }

        /// <summary>
        /// Turns the device's OnConnected event into an observable. The subscription only writes a
        /// diagnostic when a connect arrives during a planned disconnect while the protocol channel
        /// is still closed, and its disposable is released in Dispose.
        /// </summary>
        void SetupReconnectHandler()
        {
            ConnectionObservable = Observable
                .FromEvent<DeviceEventDelegate, Devices.Common.Models.ConnectionState>(
                    x => Device.OnConnected += x,
                    x => Device.OnConnected -= x);

            OnConnectedEventDisposable = ConnectionObservable
                .Subscribe(connState =>
                {
                    if (connState == Devices.Common.Models.ConnectionState.Connected &&
                        Device.IsConnected &&
                        PlannedDisconnect &&
                        Device is DeviceWrapper &&
                        !(Device as DeviceWrapper).Proto.IsChannelOpen)
                    {
                        Log.Diag(DevModuleLoggingDiagnosticCategories.VigilanteProgrammer, "Beginning attempt to open device, up to {0} seconds", MaxReopenTime);
                    }
                });
        }
        
        protected void RaiseBuildStepsAdded(IEnumerable<BuildStep> steps)
        {
            // Copied to a local so that removing the last handler between the null check and the
            // call cannot lead to a null invocation.
            var handler = BuildStepsAdded;
            if (handler != null)
                handler(steps);
        }

        public override void InjectSteps(IEnumerable<BuildStep> steps)
        {
            // Listeners hear of the injected steps before the base class takes them.
            RaiseBuildStepsAdded(steps);
            base.InjectSteps(steps);
        }

        protected override void RunStep(BuildStep step)
        {
            // Yields the thread in a loop until ResumeUpdate's Identify callback clears IsPaused
            // or the programmer is told to stop.
            while (IsPaused && !StopSignaled)
            {
                Thread.Yield();
            }
            // A throwing step is reported through RaiseFailure and logged instead of propagating,
            // and CheckForPausedStep still runs afterwards.
            try
            {
                base.RunStep(step);
            }
            catch (Exception ex)
            {
                var reason = $"Step '{step.Name}' failed";
                RaiseFailure(reason, ex);
                Log.ExceptionReport(ex, reason);
            }

            CheckForPausedStep(step);
        }

        /// <summary>
        /// After a step with PauseProgramming, announces every step after the current one. With 5
        /// steps and CurrentStepIndex 1, GetRange(2, 3) passes steps 2 to 4; on the last step
        /// nothing is raised.
        /// </summary>
        protected void CheckForPausedStep(BuildStep step)
        {
            if (step.PauseProgramming)
            {
                if (CurrentStepIndex + 1 < Steps.Count)
                {
                    RaiseBuildStepsAdded(Steps.GetRange(CurrentStepIndex + 1, Steps.Count - (CurrentStepIndex + 1)));
                }
            }
        }

        public void PauseUpdate()
        {
            // Set before EndSession so RunStep holds the next step while the session is closing.
            IsPaused = true;
            // Each pause takes a resume of its own.
            Resumed = false;
            // GUI devices drop off the bus when the session ends. PlannedDisconnect keeps
            // ModuleInit's disconnect handler from cancelling the update, and the next connect
            // clears it again. The handler of an earlier pause goes first.
            if (BootLoaderPacketParser.IsGuiDevice(FuilID))
            {
                PlannedDisconnect = true;
                DoReConnect = false;
                Device.OnConnected -= ReconnectHandler;
                Device.OnConnected += ReconnectHandler = (state) => {
                    PlannedDisconnect = false;
                    // Reconnects here only if ResumeUpdate was called while no channel object was
                    // available and the programmer has not stopped; then the handler goes.
                    if (DoReConnect && !StopSignaled)
                    {
                        Device.OnConnected -= ReconnectHandler;
                        Execute.OnUIThread(() => {
                            ReconnectDevice();
                        });
                    }
                };
            }

            Device.EndSession(result =>
            {
                // A packet timeout counts as a successful end of session. UpdatePaused gets
                // !IsPaused, which is false while the pause holds; a stopped programmer raises none.
                if (result == DeviceResult.Success || result == DeviceResult.Fail_PacketToProcessTimeout)
                {
                    if (UpdatePaused != null && !StopSignaled)
                        UpdatePaused(!IsPaused);
                    return;
                }

                // Any other result is reported with its value in the message, and UpdatePaused is
                // not raised.
                RaiseFailure($"EndSession failed with state {result}", null);
            });

        }

        /// <summary>
        /// With a protocol object, it reconnects at most once per pause, checking Resumed again
        /// inside the lock. Without one, it only sets DoReConnect, so the handler from PauseUpdate
        /// reconnects on the next connect.
        /// </summary>
        public void ResumeUpdate()
        {
            if (Device is DeviceWrapper)
            {
                if ((Device as DeviceWrapper).Proto != null && !Resumed)
                {
                    lock (clickLock)
                    {
                        if (!Resumed)
                        {
                            ReconnectDevice();
                        }
                        Resumed = true;
                    }
                }
                else
                {
                    DoReConnect = true;
                }
            }
            else
                Log.Warn("VigilanteProgrammer.ResumeUpdate failed to cast to DeviceWrapper!");
        }

        /// <summary>
        /// Called from ResumeUpdate directly or, through the UI thread, from the reconnect handler
        /// installed by PauseUpdate; opens the channel before asking the device to identify itself.
        /// </summary>
        void ReconnectDevice()
        {
            var wrapper = Device as DeviceWrapper;
            if (wrapper == null)
                Log.Warn("VigilanteProgrammer failed to cast to DeviceWrapper!");

            wrapper.Proto.OpenChannel();
            // The pause ends only after the device has identified itself again. UpdatePaused then
            // gets true, unless the programmer has stopped meanwhile.
            Device.Identify(_ => {
                IsPaused = false;
                if (UpdatePaused != null && !StopSignaled)
                    UpdatePaused(!IsPaused);
            });
        }
    }
}
