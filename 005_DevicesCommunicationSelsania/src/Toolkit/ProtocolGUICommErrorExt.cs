/*
 * Extension methods that answer an error prompt on an IProtocol: AckErrorMessage acknowledges the
 * prompt and SendErrorResponse sends the user's chosen response. Each builds a
 * GUICommErrorContext, sets the protocol's ModeHint and hands an iterator of AtomicCommands to
 * RunCommandList. The same Callback ends both paths. The iterator calls it after its last command,
 * and the failure handler calls it with context.Ex filled in, so the callback tells the two
 * outcomes apart by Ex.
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
    public static class ProtocolGUICommErrorExt
    {
        /// <summary>
        /// Carries a request's inputs and outcome between the public method, the iterator and the
        /// callback; public getters pass values through Throws, while setters are internal so only
        /// this assembly fills them.
        /// </summary>
        public class GUICommErrorContext : ToolkitResult
        {
            public GuiUserResponse ErrorResponse
            {
                get { return Throws(_ErrorResponse); }
                internal set { _ErrorResponse = value; }
            }
            /// <summary>
            /// Starts at a fixed cast value, so a context made by AckErrorMessage, which never sets
            /// ErrorResponse, still reports that value rather than the enum's default.
            /// </summary>
            public GuiUserResponse _ErrorResponse = (GuiUserResponse)0xFFFF;

            public GuiPromptType PromptType
            {
                get { return Throws(_PromptType); }
                internal set { _PromptType = value; }
            }
            GuiPromptType _PromptType;

            /// <summary>
            /// Unlike the other members, this getter does not go through Throws; the iterator reads
            /// it to report success.
            /// </summary>
            internal Action<GUICommErrorContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            Action<GUICommErrorContext> _Callback;

            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
            IProtocol _Proto;
        }

        public static void AckErrorMessage(this IProtocol proto, Action<GUICommErrorContext> Callback, GuiPromptType promptType)
        {
            var context = new GUICommErrorContext() 
            { 
                PromptType = promptType, 
                Callback = Callback, 
                Proto = proto 
            };
            proto.ModeHint = 1L;
            // The predicate accepts every message; on failure the handler stores the exception,
            // wrapping the failed command when none was given, and calls the same Callback the
            // iterator uses on success.
            proto.RunCommandList(AckErrorMessageSender, context,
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
        /// A single step: sends the 'E' acknowledgement for the prompt type and waits for a
        /// GuiMessage with no junk tolerance set, then reports completion.
        /// </summary>
        static IEnumerator<AtomicCommand> AckErrorMessageSender(Object context)
        {
            var ctx = (GUICommErrorContext) context;

            // Send the Ack
            var ackCmd = GuiCommand.Ack('E', (ushort)ctx.PromptType);

            yield return new AtomicCommand()
            {
                Command = _ => ackCmd,
                Result = ExpectedType.Is<GuiMessage>(),
            };

            // Done! 
            ctx.Callback(ctx);
        }

        /// <summary>
        /// Same flow as AckErrorMessage, but the context also carries the response the user picked,
        /// which is sent together with the prompt type.
        /// </summary>
        public static void SendErrorResponse(this IProtocol proto, Action<GUICommErrorContext> Callback, GuiPromptType promptType, GuiUserResponse errorResponse)
        {
            var context = new GUICommErrorContext() 
            { 
                ErrorResponse = errorResponse, 
                PromptType = promptType, 
                Callback = Callback, 
                Proto = proto 
            };
            proto.ModeHint = 1L;
            proto.RunCommandList(SendErrorResponseSender, context,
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
        /// Sends the user's answer to the prompt and waits for an ack, or another message of the
        /// prompt's type; up to five unrelated messages may arrive before it.
        /// </summary>
        static IEnumerator<AtomicCommand> SendErrorResponseSender(Object context)
        {
            var ctx = (GUICommErrorContext) context;

            // Send the response
            var responseCmd = GuiCommand.ErrorResponse((ushort)ctx.PromptType, (ushort)ctx.ErrorResponse);

            // Up to five other messages may be skipped before the answer; the override below lets
            // a GuiMessage count as the answer only when it names this prompt.
            yield return new AtomicCommand()
            {
                Command = _ => responseCmd,
                Result = ExpectedType.Is<GuiAckMessage>(),
                JunkMessageTolerance = 5,
                DispositionOverride = (result, msg) =>
                    {
                        // Only messages the runner marked Processed are reconsidered; e.g. with
                        // PromptType cast to 3, a GuiMessage whose Type1 is 3 becomes the Result,
                        // while one with Type1 4 is counted as junk.
                        if (result == CommandResult.Processed && msg is GuiMessage)
                        {
                            if (((GuiMessage)msg).Type1 == (int)ctx.PromptType)
                                result = CommandResult.Result;
                            else
                                result = CommandResult.JunkMessage;
                        }

                        return result;
                    }
            };

            // Done! 
            ctx.Callback(ctx);
        }
    }
}
