/*
 * Runs the read-vehicle exchange on an IProtocol as a chain of atomic commands and reports to the
 * caller's callback. ReadVehicle builds a shared context and passes ReadVehicleIterator to
 * RunCommandList. The iterator sends the read command and then yields one wait step per progress
 * message until the reported percentage reaches 100. It then waits for the function-complete
 * message and acknowledges it. Progress, completion and any exception travel in the same context,
 * so the callback can fire once per progress update, once at the end, or from the failure
 * delegate.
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
    public static class ProtocolGUICommReadVehicleExt
    {
        #region Protocol Extension Methods
        /// <summary>
        /// The callback may be called many times. Callers tell the calls apart by Ex, IsComplete
        /// and CompletionPercent.
        /// </summary>
        public static void ReadVehicle(this IProtocol proto, Action<GUICommReadVehicleContext> callback)
        {
            var context = new GUICommReadVehicleContext() { Proto = proto, Callback = callback };

            //Set expected mode before sending any commands
            proto.ModeHint = 1L;

            proto.RunCommandList<GUICommReadVehicleContext>(ReadVehicleIterator,
                context,
                (ProtocolMessage dummy) => true, 
                delegate(AtomicCommand failedCmd, Exception ex)
                {
                    // A failure reported without an exception still reaches the caller as a
                    // CommandBatchException naming the failed command, so Ex is set on every
                    // failure call.
                    if(ex == null){
                         ex = new CommandBatchException(failedCmd, null);
                    }
                    context.Ex = ex;
                    callback(context);
                });
        }

        static IEnumerator<AtomicCommand> ReadVehicleIterator(object context)
        {
            GUICommReadVehicleContext ctx = (GUICommReadVehicleContext)context;
            yield return new AtomicCommand()
            {
                Command = (dummy) => GuiCommand.ReadVehicle,
                JunkMessageTolerance = 10,
                Result = ExpectedType.Is<GuiAckMessage>()
            };
            double completionPercent = 0;
            // The condition reads completionPercent, which the OnExpectedResult delegate below
            // updates through the captured local. For progress reports of 40 and then 100, two
            // wait steps are yielded and the loop ends. A value that never reaches 100 keeps
            // yielding wait steps.
            while(completionPercent < 100)
            {
                yield return new AtomicCommand()
                {
                    Command = (dummy) => new NopCommand().Timeout(20000),
                    JunkMessageTolerance = 10,
                    Result = ExpectedType.Is<GuiMessage>(),
                    DispositionOverride = (dummy, msg) => 
                    {
                        // Any GuiMessage matches the Result type, so the raw bytes are reparsed as
                        // a progress message. Malformed content is returned as JunkMessage rather
                        // than Success.
                        GuiPercentCompleteMessage retMessage = new GuiPercentCompleteMessage(msg.RawContent);
                        if(retMessage.IsWellFormed() == false)
                        {
                            // Not a Selsania message...
                            return CommandResult.JunkMessage;
                        }
                        return CommandResult.Success;
                    },
                    OnExpectedResult = delegate(CommandResult dummy, ProtocolMessage msg)
                    {
                        // The message is parsed again from its raw content because msg arrives
                        // here only as a ProtocolMessage.
                        GuiPercentCompleteMessage ackMessage = new GuiPercentCompleteMessage(msg.RawContent);
                        completionPercent = ackMessage.PercentComplete;
                        ctx.CompletionPercent = completionPercent;
                        ctx.Callback(ctx);
                    }
                };

                var lastMessage = ctx.Proto.MostRecentMessage;
            };
            // This step waits for the function-complete message with a longer timeout and a higher
            // junk tolerance than the progress steps.
            yield return new AtomicCommand()
            {
                Command = (dummy) => new NopCommand().Timeout(30000),
                JunkMessageTolerance = 20,
                Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                OnExpectedResult = delegate(CommandResult dummy, ProtocolMessage msg)
                {
                    // The completion message is answered with an Ack in the Mode category for the
                    // ReadVehicle function before the context is marked complete.
                    ctx.Proto.SendQuick(GuiCommand.Ack(GuiMessageCategory.Mode, GuiCommand.ReadVehicle.Function));
                    ctx.IsComplete = true;
                }
            };
            // Reached only when the iterator is advanced past the last command. It gives the
            // caller a final call after IsComplete has been set.
            ctx.Callback(ctx);
        }        
        #endregion

        #region GUICommReadVehicleContext
        /// <summary>
        /// Holds the state shared by the extension method, the iterator's delegates and the caller.
        /// Setters are internal, so only this assembly fills in the results.
        /// </summary>
        public class GUICommReadVehicleContext : ToolkitResult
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
            private Action<GUICommReadVehicleContext> _Callback;
            internal Action<GUICommReadVehicleContext> Callback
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
        #endregion GUICommReadVehicleContext
    }
}
