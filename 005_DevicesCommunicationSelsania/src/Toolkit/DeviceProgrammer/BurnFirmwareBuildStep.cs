using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Common;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// Burns a firmware, an S file as the update service hands it over, through the device's
    /// bootloader: the device is reset into its bootloader (unless the update recovers one that
    /// is there already) and comes back; the bootloader is sent 'P', answers "Ready to receive
    /// the S file..", takes the S file's lines and answers "!!! Programming Complete !!! "; the
    /// device then reboots into the new firmware and answers a ping. The burn the simulated tuner
    /// takes is written down at the top of stubs/TunerSimulator/TunerBootloader.cs.
    /// </summary>
    public class BurnFirmwareBuildStep : BuildStep
    {
        private const int LinesPerWrite = 16;
        /// <summary>The longest a device may take to reboot, or to program its firmware.</summary>
        private const int RebootMilliseconds = 30000;

        public BurnFirmwareBuildStep(ushort tunerId, string sFile)
        {
            TunerID = tunerId;
            SFile = sFile;
            Name = "Updating the firmware";
        }

        /// <summary>The tuner (FUIL) id of the model the firmware is for.</summary>
        public ushort TunerID { get; private set; }

        public string SFile { get; private set; }

        public override int FailureCode
        {
            get { return 503; }
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            // A recovery is offered the firmware of each model with this bootloader; the part
            // number has told which one the device is.
            if (programmer.FuilID != TunerID)
            {
                Log.Diag("Device.Programmer", "BurnFirmware] the firmware for {0:X4} is not for this device ({1:X4})", TunerID, programmer.FuilID);
                ReportSuccess();
                return;
            }
            var proto = programmer.Protocol;
            if (!programmer.IsBootloaderRecovery)
            {
                EndIfStopped(programmer);
                var reset = WaitTo.Get<ProtocolBootModeResetExt.BootModeResetContext>((token, closure) =>
                    proto.BootModeReset(null, done => WaitTo.GetCleanup(done, null, token, closure, null), programmer));
                if (reset.Ex != null)
                    throw new BuildStepException("The device did not go into its bootloader", reset.Ex);
                if (!Rebooted(proto))
                    throw new BuildStepException("The device did not come back in its bootloader", null);
                EndIfStopped(programmer);
            }
            if (WaitForReadinessBuildStep.Execute(proto, 0, RebootMilliseconds, 250, Log) != WaitForReadinessBuildStep.Readiness.SUCCESS)
                throw new BuildStepException("The bootloader did not answer", null);
            EndIfStopped(programmer);

            // The bootloader reboots once it is programmed.
            programmer.PlannedDisconnect = true;
            try
            {
                WaitTo.Get<object>((token, closure) =>
                {
                    proto.ModeHint = 3;
                    proto.RunCommandList(_ => Burn(() => WaitTo.GetCleanup<object>(null, null, token, closure, null)), this, m => true,
                        (failedCommand, ex) => WaitTo.GetCleanup<object>(null, ex ?? new CommandBatchException(failedCommand), token, closure, null));
                });
            }
            catch (Exception refused)
            {
                throw new BuildStepException("The bootloader did not take the firmware", refused);
            }
            if (!Rebooted(proto) || WaitForReadinessBuildStep.Execute(proto, 0, RebootMilliseconds, 250, Log) != WaitForReadinessBuildStep.Readiness.SUCCESS)
                throw new BuildStepException("The device did not come back with its new firmware", null);
            ReportSuccess();
        }

        private IEnumerator<AtomicCommand> Burn(Action whenDone)
        {
            yield return new AtomicCommand
            {
                Command = _ => new SerialCommand("P").Timeout(RebootMilliseconds),
                Result = ExpectedType.Is<BootLoaderReadyMessage>(),
            };
            var file = Encoding.ASCII.GetBytes(SFile);
            for (int start = 0, lines = 0, end = 0; end < file.Length; end++)
            {
                if (file[end] == '\n' && ++lines % LinesPerWrite == 0 || end == file.Length - 1)
                {
                    var offset = start;
                    var count = end + 1 - start;
                    yield return new AtomicCommand { Command = _ => new SerialCommand().AndChunk(file, (uint)offset, count) };
                    start = end + 1;
                }
            }
            yield return new AtomicCommand
            {
                Command = _ => new NopCommand().Timeout(RebootMilliseconds),
                Result = ExpectedType.Is<BootLoaderProgrammingCompleteMessage>(),
            };
            whenDone();
        }

        /// <summary>
        /// Ends the step, before it does more to the device, once the update has been stopped
        /// (a cancel, an unplug).
        /// </summary>
        private static void EndIfStopped(IProgrammer programmer)
        {
            if (((SimpleProgrammer)programmer).StopSignaled)
                throw new BuildStepException("The update was stopped", null);
        }

        /// <summary>
        /// Waits until the device has gone away and come back with its channel open.
        /// </summary>
        private static bool Rebooted(IProtocol proto)
        {
            var clock = Stopwatch.StartNew();
            while (!CommunicationDriver.IsDeviceFrozen(proto))
                if (!Pause(clock))
                    return false;
            while (CommunicationDriver.IsDeviceFrozen(proto) || !proto.IsChannelOpen)
                if (!Pause(clock))
                    return false;
            return true;
        }

        private static bool Pause(Stopwatch clock)
        {
            Thread.Sleep(20);
            return clock.ElapsedMilliseconds < RebootMilliseconds;
        }
    }
}
