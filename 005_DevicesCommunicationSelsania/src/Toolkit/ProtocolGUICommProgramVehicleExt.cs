/*
 * Starts a vehicle programming job on the device and reports its progress through a callback.
 * ProgramVehicle puts the protocol and callback into a context and runs ProgramVehicleIterator as
 * a command list; if a command fails, the handler stores the exception and calls the callback. The
 * iterator sends the program command and expects an acknowledgement. It then waits for
 * percent-complete messages, calling the callback after each one, until the reported value reaches
 * 100. Finally it waits for a function-complete message, acknowledges it and calls the callback
 * once more, so the callback runs many times for a single job.
 */
using Devices.Common.Xml;
using Devices.Communication;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using System;
using System.Collections.Generic;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommProgramVehicleExt
    {
        /// <summary>
        /// Shared by ProgramVehicle, the iterator and the callback; CompletionPercent holds the
        /// latest reported progress.
        /// </summary>
        public class GUICommProgramVehicleContext : ToolkitResult
        {
            private IProtocol _Proto;
            private Action<GUICommProgramVehicleContext> _Callback;
            private double _CompletionPercent;
            private bool _IsComplete;

            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }

            internal Action<GUICommProgramVehicleContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }

            public double CompletionPercent
            {
                get { return Throws(_CompletionPercent); }
                internal set { _CompletionPercent = value; }
            }

            public bool IsComplete
            {
                get { return Throws(_IsComplete); }
                internal set { _IsComplete = value; }
            }
        }

        public static void ProgramVehicle(this IProtocol proto, Action<GUICommProgramVehicleContext> callback)
        {
            var context = new GUICommProgramVehicleContext
                         {
                             Proto = proto,
                             Callback = callback
                         };

            proto.ModeHint = 1;
            proto.RunCommandList(ProgramVehicleIterator, context, _ => true,
                                 (failedCmd, ex) =>
                                 {
                                     // Wraps the failed command in a CommandBatchException when no
                                     // exception is supplied, so Ex is non-null on this path.
                                     if (ex == null)
                                         ex = new CommandBatchException(failedCmd, null);

                                     context.Ex = ex;
                                     callback(context);
                                 });
        }

        private static IEnumerator<AtomicCommand> ProgramVehicleIterator(
            object context)
        {
            GUICommProgramVehicleContext _context = (GUICommProgramVehicleContext)context;
            // Captured by the command lambdas below, which both read it to pick a timeout and
            // write it from each progress message.
            double completionPercent;

            yield return
                new AtomicCommand
                    {
                        Command = _ => GuiCommand.ProgramVehicle,
                        JunkMessageTolerance = 2,
                        Result = ExpectedType.Is<GuiAckMessage>()
                    };

            completionPercent = 0;
            // Ends only when a report is 100 or more. Example: reports 0, 35, 100 give three waits
            // and three progress callbacks; a repeated or lower value just loops again.
            while (completionPercent < 100)
            {
                // The timeout is read from the current value when the command is built: 150000
                // while progress is still 0, including repeated reports of 0, and 20000
                // afterwards. Up to 8 junk messages are tolerated.
                yield return
                    new AtomicCommand
                        {
                            Command = _ => new NopCommand().Timeout(completionPercent == 0 ? 150000 : 20000),
                            JunkMessageTolerance = 8,
                            Result = ExpectedType.Is<GuiPercentCompleteMessage>(),
                            OnExpectedResult = (result, msg) =>
                                               {
                                                   completionPercent =
                                                       ((GuiPercentCompleteMessage)msg).PercentComplete;
                                                   _context.CompletionPercent = completionPercent;
                                                   // Progress callbacks run before IsComplete is set,
                                                   // so during progress the callback sees IsComplete as
                                                   // false.
                                                   _context.Callback(_context);
                                               }
                        };
            }

           // After 100 percent, a function-complete message is awaited with a timeout of 30000. It
           // is acknowledged with PAS and the ProgramVehicle function code, and the job is then
           // marked complete.
           yield return
                new AtomicCommand
                    {
                       Command = _ => new NopCommand().Timeout(30000), // timeout
                       JunkMessageTolerance = 5,
                       Result = ExpectedType.Is<GuiFunctionCompleteMessage>(),
                       OnExpectedResult = (a, msg) =>
                                          {
                                              _context.Proto.SendQuick(
                                                  GuiCommand.Ack(GuiMessageCategory.PAS, GuiCommand.ProgramVehicle.Function));
                                              _context.IsComplete = true;
                                          }
                    };

            // Final callback of a sequence in which no command failed; IsComplete is true only if
            // the function-complete handler ran.
            _context.Callback(_context);
        }
    }
}
