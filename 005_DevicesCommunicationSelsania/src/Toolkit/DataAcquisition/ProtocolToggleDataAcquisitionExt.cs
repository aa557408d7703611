/*
 * Starts or stops device data acquisition through the protocol's command list.
 * ToggleDataAcquisition packs the protocol, the direction and the success callback into a
 * DaqToggleInfo and runs ToggleDataAcquisitionStator. The stator sends DAQStart or DAQStop with a
 * 20000 timeout. It accepts any well-formed GUI ack even when the framework's own verdict differs.
 * When starting, success is reported once that step is passed. When stopping, a second step sends
 * a no-op and waits for one more GUI message, which it previews and acknowledges.
 */
using System;
using System.Collections.Generic;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit.DataAcquisition
{
    public static class ProtocolToggleDataAcquisitionExt
    {
        public static void ToggleDataAcquisition(this IProtocol proto, bool enableDaq, Action successCallback,
                Action<Exception> errorCallback)
        {
            // Same GUI mode hint as the PID configuration extension.
            proto.ModeHint = 1; // Assume GUI
            var toggleInfo = new DaqToggleInfo() { Proto = proto, EnableDaq = enableDaq, SuccessCallback = successCallback };
            proto.RunCommandList(ToggleDataAcquisitionStator, toggleInfo, null,
                    (cmd, ex) =>
                    {
                        // A null exception becomes a CommandBatchException for the failed command,
                        // so errorCallback never receives null.
                        errorCallback(ex ?? new CommandBatchException(cmd));
                        return;
                    });
        }

        /// <summary>
        /// Enables/Disables the Selsania' DAQ Services
        /// </summary>
        /// <param name="dyn">DaqToggleInfo</param>
        static IEnumerator<AtomicCommand> ToggleDataAcquisitionStator(object dyn)
        {
            var info = (DaqToggleInfo)dyn;
            // The command lambda reads EnableDaq when invoked, choosing start or stop with the
            // same 20000 timeout.
            var DAQToggle = new AtomicCommand()
                                {
                                    Command = _ => info.EnableDaq ?
                                                                    GuiCommand.DAQStart.Timeout(20000) :
                                                                    GuiCommand.DAQStop.Timeout(20000),
                                    Result = ExpectedType.Is<GuiAckMessage>(),
                                    JunkMessageTolerance = 60,
                                    DispositionOverride = (result, msg) =>
                                                       {
                                                           // A GuiAckMessage passing IsWellFormed is Accepted
                                                           // whatever result the framework computed; a
                                                           // malformed ack or any other message keeps that
                                                           // result.
                                                           var ack = msg as GuiAckMessage;
                                                           if (ack != null)
                                                           {
                                                               return ack.IsWellFormed() ? CommandResult.Accepted : result;
                                                           }

                                                           // Default behavior
                                                           return result;
                                                       }
                                };
            yield return DAQToggle;

            // Starting completes with the ack alone; only stopping needs the extra receive step
            // below.
            if (info.EnableDaq == true)
            {
                info.SuccessCallback();
            }
            else
            {
                // Sends a NopCommand and expects any GuiMessage. MessagePreview calls
                // SuccessCallback for the message, and OnExpectedResult acks it with GA_Category
                // and the message's own Type1.
                var DAQReceiveRemainingQueue = new AtomicCommand()
                                                   {
                                                       Command = _ => new NopCommand(),
                                                       Result = ExpectedType.Is<GuiMessage>(),
                                                       MessagePreview = msg => info.SuccessCallback(),
                                                       OnExpectedResult = (result, msg) =>
                                                                          {
                                                                              info.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.GA_Category
                                                                                  , ((GuiMessage)msg).Type1));
                                                                          }
                                                   };
                yield return DAQReceiveRemainingQueue;
            }
        }

        /// <summary>
        /// Carries the call's arguments into the stator, which receives them as object and casts
        /// back.
        /// </summary>
        class DaqToggleInfo
        {
            public IProtocol Proto;
            public bool EnableDaq;
            public Action SuccessCallback;
        }
    }
}
