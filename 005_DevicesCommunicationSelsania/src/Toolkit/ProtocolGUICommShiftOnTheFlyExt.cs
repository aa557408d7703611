/*
 * Asks the device to shift on the fly to a given level and reports the result through a callback.
 * ShiftOnTheFly puts the protocol, level and callback into a context and passes
 * ShiftOnTheFlyIterator to RunCommandList. The iterator yields one ShiftOnTheFlyMaps request,
 * which must be answered with a GuiAckMessage. On success the iterator calls the callback itself;
 * on failure the error handler records the exception and calls it instead.
 */
using System;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommShiftOnTheFlyExt
    {
        public class GUICommShiftOnTheFlyContext : ToolkitResult
        {
            private IProtocol _Proto;
            public IProtocol Proto
            {
                get
                {
                    return Throws(_Proto);
                }
                internal set
                {
                    _Proto= value;
                }
            }

            internal Action<GUICommShiftOnTheFlyContext> Callback { get; set; }

            private ushort _Level;
            public ushort Level
            {
                get
                {
                    return Throws(_Level);
                }
                internal set
                {
                    _Level = value;
                }
            }

        }

        public static void ShiftOnTheFly( this IProtocol proto, ushort level, Action<GUICommShiftOnTheFlyContext> Callback)
        {
            var context = new GUICommShiftOnTheFlyContext
            {
                Callback = Callback,
                Proto = proto,
                Level = level
            };
            proto.ModeHint = 1L;
            // The filter accepts every message. When the handler gets no exception, it wraps the
            // failed command in a CommandBatchException so that a failure always sets Ex.
            proto.RunCommandList( ShiftOnTheFlyIterator, context, msg => true, (failedCmd, ex) =>
             {
                 if (ex == null)
                     ex = new CommandBatchException(failedCmd);
                 context.Ex = ex;
                 Callback(context);
             }
            );
        }

        public static System.Collections.Generic.IEnumerator<AtomicCommand> ShiftOnTheFlyIterator( object context )
        {
            GUICommShiftOnTheFlyContext ctx = (GUICommShiftOnTheFlyContext)context;
            // The Command lambda reads ctx.Level when the request is built, not when the context
            // is created.
            yield return new AtomicCommand
            {
                Command=_=>GuiCommand.ShiftOnTheFlyMaps( ctx.Level ),
                JunkMessageTolerance=2,
                Result=ExpectedType.Is<GuiAckMessage>()
            };

            // This line runs only when the runner moves past the acknowledged command, so it is
            // the success path.
            ctx.Callback( ctx );
        }
    }
}
