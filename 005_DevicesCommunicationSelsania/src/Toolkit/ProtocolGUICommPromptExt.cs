/*
 * Extension methods on IProtocol that carry out a GUI prompt exchange. One acknowledges a prompt
 * and waits for the device to report that it is waiting for a response. The other sends the user's
 * answer. Each public method builds a GUICommPromptContext, sets ModeHint to 1 and passes a sender
 * iterator to RunCommandList. The iterator yields one AtomicCommand, then invokes the context's
 * callback. The failure handler invokes that same callback with Ex set, so callers tell the
 * outcomes apart through Ex.
 */
using System;
using System.Collections.Generic;
using Devices.Common.Models;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommPromptExt
    {

        public class GUICommPromptContext : ToolkitResult
        {
            public GuiUserResponse PromptResponse { get { return Throws(_PromptResponse); } set { _PromptResponse = value; } }
            public int PromptResponseIndex { get { return Throws(_PromptResponseIndex); } set { _PromptResponseIndex = value; } }
            public GuiPromptType PromptType { get { return Throws(_PromptType); } set { _PromptType = value; } }
            public Action<GUICommPromptContext> Callback { get { return _Callback; } set { _Callback = value; } }
            public IProtocol Proto { get { return Throws(_Proto); } set { _Proto = value; } }

            /// <summary>
            /// The -1 default is the value SendPromptResponseSender checks to choose between
            /// sending the PromptResponse enum value and sending this index.
            /// </summary>
            public GuiUserResponse _PromptResponse = GuiUserResponse.Invalid;
            public int _PromptResponseIndex = -1;
            private GuiPromptType _PromptType;
            private Action<GUICommPromptContext> _Callback;
            private IProtocol _Proto;
        }



        /// <summary>
        /// Sends Ack(GUI, Prompt) command and waits for GuiWaitingForPromptResponse.
        /// </summary>
        public static void AckPromptMessage(this IProtocol proto, Action<GUICommPromptContext> Callback,
            GuiPromptType promptType)
        {
            var context = new GUICommPromptContext { PromptType = promptType, Callback = Callback, Proto = proto };
            proto.ModeHint = 1;
            proto.RunCommandList(AckPromptMessageSender, context, _ => true, (failedCmd, ex) =>
            {
                // The runner may report a failed command without an exception, so a
                // CommandBatchException built from that command is used instead. This keeps
                // context.Ex non-null whenever the callback is reached from this handler.
                if (ex == null)
                    ex = new CommandBatchException(failedCmd);
                context.Ex = ex;
                Callback(context);
            });
        }

        private static IEnumerator<AtomicCommand> AckPromptMessageSender(object context)
        {
            var Context = (GUICommPromptContext) context;
            // The prompt type is passed as the ack's ushort parameter, and the reply check below
            // compares against this same value.
            var GuiAckPromptCommand = GuiCommand.Ack(GuiMessageCategory.Prompt, (ushort) Context.PromptType);
            yield return new AtomicCommand
            {
                Command = _ => (GuiAckPromptCommand.Timeout(9999999)),
                Result = ExpectedType.Is<GuiWaitingForPromptResponseMessage>(),
                JunkMessageTolerance = 5,
                DispositionOverride = (result, msg) =>
                {
                    // Only a successful result is re-examined. A GuiMessage reply stays Success
                    // only when its Type1 equals the acknowledged prompt type; otherwise it
                    // becomes WrongResponse. Failures and non-GuiMessage replies pass through
                    // unchanged.
                    if (result == CommandResult.Success)
                    {
                        if (msg is GuiMessage)
                        {
                            //CommandResult overrides
                            if (((GuiMessage) msg).Type1 == (int) Context.PromptType)
                                result = CommandResult.Success;
                            else
                                result = CommandResult.WrongResponse;
                        }
                    }
                    return result;
                }
            };

            // This line runs only when the runner resumes the iterator after the ack command, so
            // reaching the callback here means the exchange was handled without going through the
            // failure handler.
            Context.Callback(Context);
        }




        /// <summary>
        /// Sends Prompt Response Message (PR) to the GUI
        /// </summary>
        public static void SendPromptResponse(this IProtocol proto, Action<GUICommPromptContext> Callback, 
            GuiPromptType promptType, GuiUserResponse promptResponse, int promptResponseIndex = -1)
        {
            var context = new GUICommPromptContext { PromptResponse = promptResponse, 
                PromptResponseIndex = promptResponseIndex, PromptType = promptType, Callback = Callback, Proto = proto };
            proto.ModeHint = 1;
            proto.RunCommandList(SendPromptResponseSender, context, _ => true, (failedCmd, ex) =>
            {
                if (ex == null)
                    ex = new CommandBatchException(failedCmd);
                context.Ex = ex;
                Callback(context);
            });
        }

        private static IEnumerator<AtomicCommand> SendPromptResponseSender(object context)
        {
            var Context = (GUICommPromptContext)context;
            // Example: with PromptResponseIndex -1, the cast PromptResponse value is sent. With
            // PromptResponseIndex 2, the value 2 is sent and PromptResponse is ignored.
            var prompt = Context.PromptResponseIndex == -1 ? (ushort)Context.PromptResponse : (ushort)Context.PromptResponseIndex;
            var GuiPromptCommand = GuiCommand.PromptResponse((ushort)Context.PromptType, prompt);
            yield return new AtomicCommand
            {
                Command = _ => GuiPromptCommand,
                Result = ExpectedType.Is<GuiMessage>()
            };
            // This is reached after the runner accepts any GuiMessage as the reply. No field of
            // that message is checked, unlike the ack path.
            Context.Callback(Context);
        }
    }
}
