using System;
using System.Collections.Generic;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// Ends the device's session: a GUI device (the dongle) is rebooted through its GUI
    /// (RebootDongle), and drops off while it reboots; any other tuner is sent EndCom ('Z').
    /// </summary>
    public static class ResetAndCloseDeviceBuildStep
    {
        /// <summary>
        /// whenDone gets SUCCESS, BOOT_MODE_DETECTED when the bootloader answered, or the ack
        /// that did not come. A programmer given is told that the reboot's disconnect is planned.
        /// </summary>
        public static void ExecuteAsync(IProtocol proto, bool isGuiDevice, Action<ResetDeviceResult> whenDone, IProgrammer programmer, ILog log)
        {
            if (log == null)
                log = NullLog.Default;
            Func<bool, ResetDeviceResult> outcome = failed =>
                !failed ? ResetDeviceResult.SUCCESS :
                proto.MostRecentMessage is BootLoaderMessage ? ResetDeviceResult.BOOT_MODE_DETECTED :
                isGuiDevice ? ResetDeviceResult.GUI_ACK_TIMEOUT : ResetDeviceResult.SERIAL_ACK_TIMEOUT;
            log.Diag("Device.Programmer", "ResetAndCloseDevice] {0}", isGuiDevice ? "rebooting the dongle" : "ending the session");
            if (isGuiDevice)
            {
                if (programmer != null)
                    programmer.PlannedDisconnect = true;
                proto.Reset(context => whenDone(outcome(context.Ex != null)));
                return;
            }
            proto.ModeHint = 2;
            proto.RunCommandList(_ => EndCom(() => whenDone(outcome(false))), proto, m => true,
                (failedCommand, ex) => whenDone(outcome(true)));
        }

        private static IEnumerator<AtomicCommand> EndCom(Action whenDone)
        {
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.EndCom,
                Result = ExpectedType.Is<SerialAckMessage>(),
            };
            whenDone();
        }
    }
}
