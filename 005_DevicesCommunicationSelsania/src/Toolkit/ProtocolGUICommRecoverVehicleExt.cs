/*
 * Runs the recover-vehicle exchange on an IProtocol as a chain of atomic commands and reports
 * through the caller's callback. RecoverVehicle builds the shared context and hands
 * RecoverVehicleIterator to RunCommandList. The iterator sends the recover command and yields one
 * wait step per progress message until the percentage reaches 100. It then waits for the
 * function-complete message and acknowledges it. Progress, completion and any exception share one
 * context, so the callback can be called per progress update, once at the end, and from the
 * failure delegate.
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
    public static class ProtocolGUICommRecoverVehicleExt
    {
        #region Protocol Extension Methods
        public static void RecoverVehicle(this IProtocol proto, Action<GUICommRecoverVehicleContext> callback)
        {
            var context = new GUICommRecoverVehicleContext() { Proto = proto, Callback = callback };

            //Set expected mode before sending any commands
            proto.ModeHint = 1L;

            proto.RunCommandList<GUICommRecoverVehicleContext>(RecoverVehicleIterator,
                context,
                (ProtocolMessage dummy) => true, 
                delegate(AtomicCommand failedCmd, Exception ex)
                {
                    // A failure reported without an exception is wrapped in a
                    // CommandBatchException for the failed command before the caller sees it.
                    if(ex == null){
                         ex = new CommandBatchException(failedCmd, null);
                    }
                    context.Ex = ex;
                    callback(context);
                });
        }

        static IEnumerator<AtomicCommand> RecoverVehicleIterator(object context)
        {
            GUICommRecoverVehicleContext ctx = (GUICommRecoverVehicleContext)context;
            yield return new AtomicCommand()
            {
                Command = (dummy) => GuiCommand.RecoverVehicle,
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>()
            };
            double completionPercent = 0;
            // The loop exits once a progress message reports 100 or more, because OnExpectedResult
            // writes the captured local that this condition reads.
            while(completionPercent < 100)
            {
                yield return new AtomicCommand()
                {
                    Command = (dummy) => new NopCommand().Timeout(20000),
                    JunkMessageTolerance = 4,
                    Result = ExpectedType.Is<GuiPercentCompleteMessage>(),
                    OnExpectedResult = delegate(CommandResult dummy, ProtocolMessage msg)
                    {
                        // Result names GuiPercentCompleteMessage directly, so msg is cast here
                        // instead of being reparsed from its raw content.
                        completionPercent = ((GuiPercentCompleteMessage)msg).PercentComplete;
                        ctx.CompletionPercent = completionPercent;
                        ctx.Callback(ctx);
                    }
                };

            };
            // Unlike the progress steps, this wait step uses a NopCommand without an explicit
            // timeout.
            yield return new AtomicCommand()
            {
                Command = (dummy) => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                OnExpectedResult = delegate(CommandResult dummy, ProtocolMessage msg)
                {
                    // Acknowledges the completion message for the RecoverVehicle function, then
                    // marks the context complete so that the final callback below reports it.
                    ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Mode, GuiCommand.RecoverVehicle.Function));
                    ctx.IsComplete = true;
                }
            };
            // Runs only after the iterator is advanced past the last command.
            ctx.Callback(ctx);
        }        
        #endregion

        #region GUICommRecoverVehicleContext
        /// <summary>
        /// Setters are internal, so callers only read the values that the toolkit writes during the
        /// exchange.
        /// </summary>
        public class GUICommRecoverVehicleContext : ToolkitResult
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
            private Action<GUICommRecoverVehicleContext> _Callback;
            internal Action<GUICommRecoverVehicleContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            #endregion Response delegates Variables
            #region Property double Variables
            private double _CompletionPercent;
            public double CompletionPercent
            {
                get { return base.Throws(_CompletionPercent); }
                internal set { _CompletionPercent = value; }
            }
            #endregion Property Variables
            #region Property bool Variables
            private bool _IsComplete;
            public bool IsComplete
            {
                get { return base.Throws(_IsComplete); }
                internal set { _IsComplete = value; }
            }
            #endregion Property Variables
        }
        #endregion GUICommRecoverVehicleContext
    }
}
