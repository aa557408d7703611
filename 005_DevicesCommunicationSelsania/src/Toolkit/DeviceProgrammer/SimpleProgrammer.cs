using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// The update service's sessions a programmer's steps use: BasicUpdateMetadata, its update
    /// requests, which need no sign-in.
    /// </summary>
    public enum IxravoCloudSessionsRequired
    {
        BasicUpdateMetadata,
    }

    /// <summary>
    /// What the update found out about the device.
    /// </summary>
    public class ProgrammerStatus
    {
        public StatusFlags Flags { get; set; }

        /// <summary>The update service does not support the device.</summary>
        public bool NotSupported { get { return (Flags & StatusFlags.NotSupported) != 0; } }
    }

    /// <summary>
    /// Runs a device update: the steps of GenerateSteps, and those the steps inject, one after
    /// another on a worker thread of its own. The first failure, or an Interrupt, stops it and is
    /// reported through OnFailure; OnSuccess follows the last step.
    /// </summary>
    public abstract class SimpleProgrammer : IProgrammer, IDisposable
    {
        private readonly object Sync = new object();
        private Timer DisconnectTimer;
        private int PlannedDisconnects;
        private volatile bool plannedDisconnect;
        private bool Failed;
        private Action<int> Progress, Overall, Total;

        protected SimpleProgrammer(IProtocol protocol, string sku, string model, ushort tunerId,
            IxravoCloudSessionsRequired sessionsRequired, IAsyncStub asyncServices, IApplicationSettingsReader settingsReader)
        {
            Protocol = protocol;
            Sku = sku;
            Model = model;
            FuilID = tunerId;
            SettingsReader = settingsReader;
            Log = DILocator.Instance.One<ILog>();
            Status = new ProgrammerStatus();
            Steps = new List<BuildStep>();
        }

        public IProtocol Protocol { get; private set; }
        public string Model { get; set; }
        public string Sku { get; set; }
        public ushort FuilID { get; set; }
        public string Serial { get; set; }
        public string FirmwareVersion { get; set; }
        public bool IsOneShot { get; set; }
        public bool IsBootloaderRecovery { get; set; }
        public ProgrammerStatus Status { get; private set; }
        public BuildStep CurrentStep { get; private set; }

        public event Action<BuildStep> OnSuccess;
        public event Action<string, Exception> OnFailure;

        protected ILog Log { get; private set; }
        protected IApplicationSettingsReader SettingsReader { get; private set; }

        /// <summary>The steps, those run and those to come; guarded by itself.</summary>
        protected List<BuildStep> Steps { get; private set; }
        protected int CurrentStepIndex { get; private set; }
        protected internal volatile bool StopSignaled;

        public bool PlannedDisconnect
        {
            get { return plannedDisconnect; }
            set
            {
                Interlocked.Increment(ref PlannedDisconnects);
                plannedDisconnect = value;
            }
        }

        /// <summary>
        /// A disconnect within the time given is planned; after it, unless the flag was set again
        /// meanwhile, disconnects are not.
        /// </summary>
        public void AnticipateDisconnectForDuration(int milliseconds)
        {
            PlannedDisconnect = true;
            var planned = PlannedDisconnects;
            lock (Sync)
            {
                if (DisconnectTimer != null)
                    DisconnectTimer.Dispose();
                DisconnectTimer = new Timer(_ =>
                {
                    if (planned == PlannedDisconnects)
                        plannedDisconnect = false;
                }, null, milliseconds, Timeout.Infinite);
            }
        }

        protected abstract List<BuildStep> GenerateSteps();

        public void StartProgramming(Action<int> progress, Action<int> overall, Action<int> total)
        {
            Progress = progress;
            Overall = overall;
            Total = total;
            lock (Steps)
                Steps.AddRange(GenerateSteps());
            new Thread(Run) { IsBackground = true, Name = "Device programmer" }.Start();
        }

        /// <summary>The steps run next, after the one running now.</summary>
        public virtual void InjectSteps(IEnumerable<BuildStep> steps)
        {
            lock (Steps)
                Steps.InsertRange(Math.Min(CurrentStepIndex + 1, Steps.Count), steps);
        }

        /// <summary>
        /// Runs the steps; after each, Progress gets the share of the steps done (in percent),
        /// Overall and Total the bytes written so far and in all.
        /// </summary>
        private void Run()
        {
            BuildStep step = null;
            int written = 0;
            try
            {
                for (CurrentStepIndex = 0; !StopSignaled; CurrentStepIndex++)
                {
                    int count, total = 0;
                    lock (Steps)
                    {
                        count = Steps.Count;
                        if (CurrentStepIndex >= count)
                            break;
                        step = Steps[CurrentStepIndex];
                        Steps.ForEach(each => total += DataSize(each));
                    }
                    Total(total);
                    CurrentStep = step;
                    RunStep(step);
                    Overall(written += DataSize(step));
                    Progress(100 * (CurrentStepIndex + 1) / count);
                }
            }
            catch (Exception ex)
            {
                RaiseFailure("The update stopped: " + ex.Message, ex);
            }
            CurrentStep = null;
            if (!StopSignaled)
            {
                var handler = OnSuccess;
                if (handler != null)
                    handler(step);
            }
        }

        private static int DataSize(BuildStep step)
        {
            var firmware = step as BurnFirmwareBuildStep;
            var file = step as BurnFileBuildStep;
            var eeprom = step as WriteEncryptedEepromBuildStep;
            return firmware != null ? firmware.SFile.Length : file != null ? file.Data.Length : eeprom != null ? eeprom.EepromData.Length : 0;
        }

        /// <summary>Runs the step to its end; throws its failure.</summary>
        protected virtual void RunStep(BuildStep step)
        {
            if (StopSignaled)
                return;
            Log.Diag("vglnt_prg", "Step '{0}' begins", step.Name);
            step.Execute(this);
        }

        /// <summary>Stops the update; the first failure only is reported.</summary>
        protected void RaiseFailure(string message, Exception ex)
        {
            lock (Sync)
            {
                StopSignaled = true;
                if (Failed)
                    return;
                Failed = true;
            }
            Log.Warn("Device update failed: {0}", message);
            var handler = OnFailure;
            if (handler != null)
                handler(message, ex);
        }

        /// <summary>Stops the update and what the device is doing for it.</summary>
        public void Interrupt(string reason)
        {
            RaiseFailure(reason, null);
            Protocol.Cancel();
        }

        protected virtual void Dispose(bool disposing)
        {
            StopSignaled = true;
            if (disposing)
                lock (Sync)
                    if (DisconnectTimer != null)
                        DisconnectTimer.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
