/*
 * Resets the device's vehicle option settings by running ResetOptionsIterator through the
 * IProtocol's command list. ResetOptions stores the protocol and callback in a
 * GUICommResetVehicleOptionsContext, which the failure handler and the iterator share, and it sets
 * ModeHint to 1 first. Success and failure reach the caller through the same callback, told apart
 * by whether Ex was set.
 */
using System;
using System.Collections.Generic;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommResetVehicleOptionsExt
    {
        public static void ResetOptions(this IProtocol proto, Action<GUICommResetVehicleOptionsContext> Callback)
        {
            GUICommResetVehicleOptionsContext context = new GUICommResetVehicleOptionsContext{ Callback = Callback, Proto = proto};
            proto.ModeHint = 1;
            // A missing exception from the batch runner is replaced with a CommandBatchException
            // naming the failed command, which keeps Ex non-null on this path.
            proto.RunCommandList(ResetOptionsIterator, context, (m) => true,
                (failedCmd, ex) => { ex = ex ?? new CommandBatchException(failedCmd, null); context.Ex = ex; Callback(context);  }
            );
        }

        public class GUICommResetVehicleOptionsContext : ToolkitResult
        {
            IProtocol _Proto; internal Action<GUICommResetVehicleOptionsContext> _Callback;
            public IProtocol Proto { get { return Throws(_Proto); } internal set { _Proto = value; } }
            internal Action<GUICommResetVehicleOptionsContext> Callback {get {return _Callback;} set {_Callback = value;}}
        }

        public static IEnumerator<AtomicCommand> ResetOptionsIterator(object context)
        {
            GUICommResetVehicleOptionsContext ctx = (GUICommResetVehicleOptionsContext)context;
            yield return new AtomicCommand {
                Command = (_) => GuiCommand.ResetVehicleOptionSettings,
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>()
            };
            // Waits for the device's follow-up GuiMessage after the ack. Only a Type2 of 21982 is
            // accepted quietly, and that message is answered with a vehicle-options-reset ack via
            // SendQuick.
            yield return new AtomicCommand {
                Command = (_) => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiMessage>(),
                OnExpectedResult = (a, msg) => { ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.SC_GuiToPcCategory, (ushort)GuiMessageCategory.SC_GuiToPcVehicleOptionsResetAckMessageType)); },
                DispositionOverride = (_, msg) => msg is GuiMessage && ((GuiMessage)msg).Type2 == 21982 ? CommandResult.AcceptQuiet : CommandResult.WrongClassJunk
            };
            // Reached once the enumerator moves past the second command, which makes it the
            // success callback.
            ctx.Callback(ctx);
        }
    }
}
