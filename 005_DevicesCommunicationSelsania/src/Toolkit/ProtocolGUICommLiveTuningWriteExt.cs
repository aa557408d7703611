/*
 * Writes live tuning data to a device address: one byte when Length is 1, two otherwise.
 * LiveTuningWrite stores address, length and value in a GUICommLiveTuningWriteContext and runs
 * LiveTuningWriteIterator through RunCommandList. The iterator sends the write request and waits
 * for its ack. It then waits for a GuiLiveTuneMessage without keeping its contents, and finally
 * calls the callback; a failure at any step instead sets Ex and calls the same callback.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Interfaces.Protocol;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolGUICommLiveTuningWriteExt
    {
        public class GUICommLiveTuningWriteContext : ToolkitResult
        {
            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
            IProtocol _Proto;

            internal Action<GUICommLiveTuningWriteContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            Action<GUICommLiveTuningWriteContext> _Callback;

            public UInt32 Address
            {
                get { return Throws(_Address); }
                internal set { _Address = value; }
            }
            UInt32 _Address;

            public UInt16 Length
            {
                get { return Throws(_Length); }
                internal set { _Length = value; }
            }
            UInt16 _Length;

            /// <summary>
            /// Only the low byte of this value is sent when Length is 1.
            /// </summary>
            public UInt16 Data
            {
                get { return Throws(_Data); }
                internal set { _Data = value; }
            }
            UInt16 _Data;
        }

        public static void LiveTuningWrite(this IProtocol proto, UInt32 address, UInt16 length, UInt16 data, Action<GUICommLiveTuningWriteContext> Callback)
        {
            var context = new GUICommLiveTuningWriteContext() { Callback = Callback, Proto = proto, Address = address, Length = length, Data = data};
            proto.ModeHint = 1L;
            // A failure without an exception is wrapped in CommandBatchException, so Ex is never
            // null when the callback runs from here.
            proto.RunCommandList(LiveTuningWriteIterator, context,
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

        public static IEnumerator<AtomicCommand> LiveTuningWriteIterator(Object context)
        {
            var ctx = (GUICommLiveTuningWriteContext) context;

            // Send write request
            byte[] payload;

            // Length chooses the payload size: 1 gives 7 bytes, while any other value, including
            // 0, gives 8 bytes carrying two data bytes.
            if (ctx.Length == 1)
                payload = new byte[7];
            else
                payload = new byte[8];

            BinaryHelper.WriteBigEndianUInt(payload, 0, ctx.Address);
            BinaryHelper.WriteBigEndianShort(payload, 4, ctx.Length);
            // Example: Length 1 with Data 0x01AB stores only 0xAB in byte 6, dropping 0x01; Length
            // 2 with the same Data writes 01 AB into bytes 6-7 after the address and length
            // fields.
            if (ctx.Length == 1)
                payload[6] = (byte) (ctx.Data & 0xff);
            else
                BinaryHelper.WriteBigEndianShort(payload, 6, ctx.Data);

            // Up to two unrelated messages are tolerated before the ack; the following NopCommand
            // step then waits for the module's GuiLiveTuneMessage, which is received but not
            // stored.
            yield return new AtomicCommand()
            {
                Command = _ => GuiCommand.LiveTuningWriteData(payload),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>(),
            };

            // Grab response from module
            yield return new AtomicCommand()
            {
                Command = _ => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiLiveTuneMessage>(),
            };

            // Done! 
            ctx.Callback(ctx);
        }
    }
}
