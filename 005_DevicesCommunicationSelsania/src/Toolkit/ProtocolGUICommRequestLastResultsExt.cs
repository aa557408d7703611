/*
 * Asks the device for its last function, subfunction and result, and hands them to the caller in a
 * context. RequestLastResults builds the context and passes RequestLastResultsIterator to
 * RunCommandList. The iterator sends the request and expects an Ack, then waits for the results
 * message and copies its fields. It next sends an Ack command whose reply must carry a specific
 * Type2 code, and answers that reply with one more Ack. There is no progress stage, so the
 * callback is called once after the last step, or by the failure delegate with Ex set.
 */
using System;
using System.Collections.Generic;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommRequestLastResultsExt
    {
        #region Protocol Extension Methods
        public static void RequestLastResults(this IProtocol proto, Action<GUICommRequestLastResultsContext> callback)
        {
            var context = new GUICommRequestLastResultsContext() { Proto = proto, Callback = callback };

            //Set expected mode before sending any commands
            proto.ModeHint = 1L;

            proto.RunCommandList<GUICommRequestLastResultsContext>(RequestLastResultsIterator,
                context,
                (ProtocolMessage dummy) => true, 
                delegate(AtomicCommand failedCmd, Exception ex)
                {
                    // Wrapping the failed command in a CommandBatchException ensures Ex is
                    // non-null on every failure call.
                    if(ex == null){
                         ex = new CommandBatchException(failedCmd, null);
                    }
                    context.Ex = ex;
                    callback(context);
                });
        }

        static IEnumerator<AtomicCommand> RequestLastResultsIterator(object context)
        {
            GUICommRequestLastResultsContext ctx = (GUICommRequestLastResultsContext)context;
            yield return new AtomicCommand()
            {
                Command = (dummy) => GuiCommand.ReadDongleLastFunctionAndResult,
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>()
            };
            // This step's command is a NopCommand. The step exists to receive the
            // GuiLastResultsMessage that follows the Ack.
            yield return new AtomicCommand()
            {
                Command = (dummy) => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiLastResultsMessage>(),
                OnExpectedResult = delegate(CommandResult result, ProtocolMessage msg)
                {
                    // Fields are copied only on Success. On any other result, LastFunction,
                    // LastSubFunction and LastResult keep their default of zero.
                    if(result == CommandResult.Success)
                    {
                        ctx.LastFunction = ((GuiLastResultsMessage)msg).LastFunctionRan;
                        ctx.LastSubFunction = ((GuiLastResultsMessage)msg).LastSubfunction;
                        ctx.LastResult = ((GuiLastResultsMessage)msg).LastResult;
                    }
                }
            };
            // Sends the Ack as this step's command and checks the device's reply. This step sets
            // no JunkMessageTolerance.
            yield return new AtomicCommand()
            {
                Command = (dummy) => GuiCommand.Ack(GuiMessageCategory.Mode, GuiCommand.ReadDongleLastFunctionAndResult.Function),
                Result = ExpectedType.Is<GuiMessage>(),
                DispositionOverride = (dummy, msg) => 
                {
                    // Anything that is not a GuiMessage, or a GuiMessage whose Type2 differs from
                    // the expected code, is returned as WrongMessageException rather than Success.
                    if(msg is GuiMessage == false)
                    {
                        // Not a Selsania message...
                        return CommandResult.WrongMessageException;
                    }if(((GuiMessage)msg).Type2 != 0x55DE)
                    {
                        // Code differs
                        return CommandResult.WrongMessageException;
                    }
                    return CommandResult.Success;
                },
                OnExpectedResult = delegate(CommandResult dummy, ProtocolMessage msg)
                {
                    // The accepted reply is itself answered with a further Ack for the same
                    // function.
                    ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Mode, GuiCommand.ReadDongleLastFunctionAndResult.Function));
                }
            };
            // This is the caller's single success notification, sent once all three steps are
            // done.
            ctx.Callback(ctx);
        }        
        #endregion

        #region GUICommRequestLastResultsContext
        /// <summary>
        /// Carries the three values read from the results message. Setters are internal, so only
        /// the toolkit writes them.
        /// </summary>
        public class GUICommRequestLastResultsContext : ToolkitResult
        {
             #region Property IProtocol Variables
            private IProtocol _Proto;
            public IProtocol Proto
            {
                get { return base.Throws(_Proto); }
                internal set { _Proto = value; }
            }
            #endregion Property IProtocol Variables
             #region Response delegates Variables
            private Action<GUICommRequestLastResultsContext> _Callback;
            internal Action<GUICommRequestLastResultsContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            #endregion Response delegates Variables
            #region Property uint Variables
            private uint _LastFunction;
            public uint LastFunction
            {
                get { return base.Throws(_LastFunction); }
                internal set { _LastFunction = value; }
            }
            #endregion Property Variables
            #region Property uint Variables
            private uint _LastSubFunction;
            public uint LastSubFunction
            {
                get { return base.Throws(_LastSubFunction); }
                internal set { _LastSubFunction = value; }
            }
            #endregion Property Variables
            #region Property uint Variables
            private uint _LastResult;
            public uint LastResult
            {
                get { return base.Throws(_LastResult); }
                internal set { _LastResult = value; }
            }
            #endregion Property Variables
        }
        #endregion GUICommRequestLastResultsContext
    }
}
