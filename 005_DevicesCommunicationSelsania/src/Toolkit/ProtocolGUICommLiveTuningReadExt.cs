/*
 * Reads a block of live tuning data from the device at a given address. LiveTuningRead fills a
 * GUICommLiveTuningReadContext and starts LiveTuningReadIterator through RunCommandList. The
 * iterator sends the read request, waits for its ack, then waits for a GuiLiveTuneMessage and
 * copies its bytes into Data before invoking the callback. On failure the handler sets Ex and
 * calls the same callback; Data is assigned only when the data message arrives.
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
    public static class ProtocolGUICommLiveTuningReadExt
    {
        /// <summary>
        /// Holds the request's address and length, and after success the bytes returned by the
        /// module.
        /// </summary>
        public class GUICommLiveTuningReadContext : ToolkitResult
        {
            public IProtocol Proto
            {
                get { return Throws(_Proto); }
                internal set { _Proto = value; }
            }
            IProtocol _Proto;

            internal Action<GUICommLiveTuningReadContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            Action<GUICommLiveTuningReadContext> _Callback;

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

            public Byte[] Data
            {
                get { return Throws(_Data); }
                internal set { _Data = value; }
            }
            Byte[] _Data;
        }

        public static void LiveTuningRead(this IProtocol proto, UInt32 address, UInt16 length, Action<GUICommLiveTuningReadContext> Callback)
        {
            var context = new GUICommLiveTuningReadContext() { Callback = Callback, Proto = proto, Address = address, Length = length };
            proto.ModeHint  = 1L;
            // Every message passes the filter; a failure with no exception is wrapped in
            // CommandBatchException, so the callback always sees a non-null Ex on this path.
            proto.RunCommandList(LiveTuningReadIterator, context,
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

        public static IEnumerator<AtomicCommand> LiveTuningReadIterator(Object context)
        {
            var ctx = (GUICommLiveTuningReadContext) context;

            // Send read request
            byte[] payload = new byte[6];
            // The 6-byte request holds the address big-endian in bytes 0-3 and the length in bytes
            // 4-5; e.g. address 0x00012345 and length 2 give 00 01 23 45 00 02.
            BinaryHelper.WriteBigEndianUInt(payload, 0, ctx.Address);
            BinaryHelper.WriteBigEndianShort(payload, 4, ctx.Length);

            // This first step only expects the ack, with up to two unrelated messages allowed
            // before it. The data arrives as a separate message, so a second NopCommand step waits
            // for it and takes Data from that message.
            yield return new AtomicCommand()
            {
                Command = _ => GuiCommand.LiveTuningReadData(payload),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiAckMessage>(),
            };

            // Grab response from module
            yield return new AtomicCommand()
            {
                Command = _ => new NopCommand(),
                JunkMessageTolerance = 2,
                Result = ExpectedType.Is<GuiLiveTuneMessage>(),
                OnExpectedResult = (a, msg) =>{ ctx.Data = ((GuiLiveTuneMessage)msg).Data; },
            };

            // Done! 
            ctx.Callback(ctx);
        }
    }
}
