/*
 * Clears the device's file slots through an IProtocol command list, in the same shape as the
 * reboot reset. ResetFileSlots builds a context holding the protocol and callback, sets ModeHint
 * to 1, and runs ResetFileSlotsIterator. The iterator sends the reset command and then a no-op
 * whose expected reply is acknowledged back to the device. Both the failure handler and the
 * iterator report through the stored callback.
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
    public static class ProtocolGUICommResetFileSlotsExt
    {
        public static void ResetFileSlots(this IProtocol proto, Action<GUICommResetFileSlotsContext> Callback)
        {
            GUICommResetFileSlotsContext context = new GUICommResetFileSlotsContext{ Callback = Callback, Proto = proto};
            proto.ModeHint = 1;
            proto.RunCommandList(ResetFileSlotsIterator, context, (m) => true,
                (failedCmd, ex) => { ex = ex ?? new CommandBatchException(failedCmd, null); context.Ex = ex; Callback(context);  }
            );
        }

        public class GUICommResetFileSlotsContext : ToolkitResult
        {
            IProtocol _Proto; internal Action<GUICommResetFileSlotsContext> _Callback;
            public IProtocol Proto { get { return Throws(_Proto); } internal set { _Proto = value; } }
            /// <summary>
            /// Unlike the other reset contexts, this callback getter is public, so callers can read
            /// the callback back from the context.
            /// </summary>
            public Action<GUICommResetFileSlotsContext> Callback { get { return _Callback; } internal set { _Callback = value; } }
        }

        public static IEnumerator<AtomicCommand> ResetFileSlotsIterator(object context)
        {
            GUICommResetFileSlotsContext ctx = (GUICommResetFileSlotsContext)context;
            yield return new AtomicCommand {
                Command = (_) => GuiCommand.ResetFileSlots,
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>()
            };
            // This second step expects a GuiAckMessage rather than a plain GuiMessage. A Type2 of
            // 21982 is accepted quietly and other messages count as junk. The accepted message is
            // answered with a file-reset ack.
            yield return new AtomicCommand {
                Command = (_) => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>(),
                OnExpectedResult = (a, msg) => { ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.SC_GuiToPcCategory, (ushort)GuiMessageCategory.SC_GuiToPcFileResetAckMessageType)); },
                DispositionOverride = (_, msg) => msg is GuiMessage && ((GuiMessage)msg).Type2 == 21982 ? CommandResult.AcceptQuiet : CommandResult.WrongClassJunk
            };
            // Runs only after both commands complete; failures go to the handler in ResetFileSlots
            // instead.
            ctx.Callback(ctx);
        }
    }
}
