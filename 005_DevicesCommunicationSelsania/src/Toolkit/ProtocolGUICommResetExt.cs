/*
 * Runs a reboot exchange with a device through an IProtocol's command list. Reset bundles the
 * protocol and the caller's callback into a GUICommResetContext, sets ModeHint to 1, and hands
 * ResetIterator to RunCommandList. The caller hears back through that one callback, either from
 * the failure handler with Ex set or from the iterator after its second command.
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
    public static class ProtocolGUICommResetExt
    {
        public static void Reset(this IProtocol proto, Action<GUICommResetContext> Callback)
        {
            GUICommResetContext context = new GUICommResetContext{ Callback = Callback, Proto = proto};
            proto.ModeHint = 1;
            // On failure, a null exception is replaced by a CommandBatchException for the failed
            // command, so Ex is never null when the callback sees a failure.
            proto.RunCommandList(ResetIterator, context, (m) => true,
                (failedCmd, ex) => { ex = ex ?? new CommandBatchException(failedCmd, null); context.Ex = ex; Callback(context);  }
            );
        }

        public class GUICommResetContext : ToolkitResult
        {
            IProtocol _Proto; internal Action<GUICommResetContext> _Callback;
            public IProtocol Proto { get { return Throws(_Proto); } internal set { _Proto = value; } }
            internal Action<GUICommResetContext> Callback {get {return _Callback;} set {_Callback = value;}}
        }

        public static IEnumerator<AtomicCommand> ResetIterator(object context)
        {
            GUICommResetContext ctx = (GUICommResetContext)context;
            yield return new AtomicCommand {
                Command = (_) => GuiCommand.RebootDongle,
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>()
            };
            // After the reboot ack, a no-op waits for the device's own GuiMessage. A Type2 of
            // 21982 is accepted quietly and anything else is classed as junk, subject to
            // JunkMessageTolerance. The matched message is answered with a reboot-dongle ack.
            yield return new AtomicCommand {
                Command = (_) => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiMessage>(),
                OnExpectedResult = (a, msg) => { ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.SC_GuiToPcCategory, (ushort)GuiMessageCategory.SC_GuiToPcRebootDongleAckMessageType)); },
                DispositionOverride = (_, msg) => msg is GuiMessage && ((GuiMessage)msg).Type2 == 21982 ? CommandResult.AcceptQuiet : CommandResult.WrongClassJunk
            };
            // Reached only when the enumerator is advanced past the second command, so this is the
            // success-path callback, and this code never assigns Ex.
            ctx.Callback(ctx);
        }
    }
}
