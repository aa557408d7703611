/*
 * Acknowledges a device message prompt on an IProtocol and waits until the device reports that it
 * is waiting for a response to that same prompt. AckDeviceMessage builds a GUICommMessageContext,
 * sets ModeHint and runs AckDeviceMessageSender through RunCommandList. The iterator calls
 * Callback to signal success, and the failure handler calls it with Ex set.
 */
using System;
using System.Collections.Generic;
using Devices.Common.Models;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Interfaces.Protocol;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommMessageExt
    {
        /// <summary>
        /// Holds the prompt type, protocol and callback shared by the method, the iterator and the
        /// failure handler.
        /// </summary>
        public class GUICommMessageContext : ToolkitResult
        {
            public GuiPromptType PromptType
            {
                get { return Throws(_PromptType); }
                internal set { _PromptType = value; }
            }
            GuiPromptType _PromptType;

            internal Action<GUICommMessageContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            Action<GUICommMessageContext> _Callback;

            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
            IProtocol _Proto;
        }

        public static void AckDeviceMessage(this IProtocol proto, Action<GUICommMessageContext> Callback, GuiPromptType promptType)
        {
            var context = new GUICommMessageContext() 
            { 
                PromptType = promptType, 
                Callback = Callback, 
                Proto = proto
            };
            proto.ModeHint = 1L;
            // Every message passes the filter; a failure reported without an exception is wrapped
            // in CommandBatchException before the callback runs.
            proto.RunCommandList(AckDeviceMessageSender, context,
                msg => true,
                (failedCmd, ex) =>
                    {
                        // If the command failed, with no exception, treat as wrong ack
                        if (ex == null)
                            ex = new CommandBatchException(failedCmd);
                        context.Ex = ex;
                        Callback(context);
                    });

        }

        /// <summary>
        /// Sends the 'M' acknowledgement for the prompt type and expects a
        /// GuiWaitingForPromptResponseMessage, allowing up to five unrelated messages first.
        /// </summary>
        static IEnumerator<AtomicCommand> AckDeviceMessageSender(Object context)
        {
            var ctx = (GUICommMessageContext) context;

            // Send the response
            var responseCmd = GuiCommand.Ack('M', (ushort)ctx.PromptType);

            yield return new AtomicCommand()
            {
                Command = _ => responseCmd,
                Result = ExpectedType.Is<GuiWaitingForPromptResponseMessage>(),
                JunkMessageTolerance = 5,
                DispositionOverride = (result, msg) =>
                    {
                        // Unlike the error-response check, a mismatch here is not skipped as junk:
                        // a result-classified GuiMessage for a different prompt type becomes
                        // Unexpected_Result, while other results pass through unchanged.
                        if (result == CommandResult.Result && msg is GuiMessage)
                        {
                            if (((GuiMessage)msg).Type1 == (int)ctx.PromptType)
                                result = CommandResult.Result;
                            else
                                result = CommandResult.Unexpected_Result;
                        }

                        return result;
                    }
            };


            // Done! 
            ctx.Callback(ctx);
        }
    }
}
