/*
 * Asks the device which SAE PIDs are available and which OEM PID group it uses.
 * QuerySAEPidsAndOEMGroup builds a context holding the protocol and the callback, then runs
 * QueryPidsAndGroupsSequence. The callback gets that same context, either filled with the decoded
 * reply or with Ex set on failure. The sequence sends DAQRequestAvailablePIDs and accepts only a
 * GUI message with the expected type pair and a payload exactly the size of AvailablePidsField. It
 * copies the reply bytes into the context, sends an ack of type 5 in GA_Category, and then calls
 * the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit.DataAcquisition
{
    public static class QuerySAEPIDsAndOEMGroupExt
    {
        /// <summary>
        /// With Pack = 1 and sequential layout, the struct is 14 bytes (three uints and a ushort).
        /// That size is the payload length checked below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AvailablePidsField
        {
            public uint SAEPids1;
            public uint SAEPids2;
            public uint SAEPids3;
            public ushort OemPidGroupId;
        }

		/// <summary>
		/// Public getters return through Throws from the ToolkitResult base, while Callback is read
		/// directly. Setters are internal, so only this assembly fills the result.
		/// </summary>
		public class QuerySAEPidsAndOEMGroupContext : ToolkitResult
        {
            byte[] _pidsRaw;
            public byte[] PidsRaw
            {
                get
                {
                    return Throws(_pidsRaw);
                }

                internal set
                {
                    _pidsRaw = value;
                }
            }

            AvailablePidsField _Pids;
            public AvailablePidsField Pids
            {
                get
                {
                    return Throws(_Pids);
                }
                internal set
                {
                    _Pids = value;
                }
            }

            IAsyncStub _AsyncServices;
            public IAsyncStub AsyncServices
            {
                get
                {
                    return Throws(_AsyncServices);
                }

                internal set
                {
                    _AsyncServices = value;
                }
            }

            private Action<QuerySAEPidsAndOEMGroupContext> _Callback;
            internal Action<QuerySAEPidsAndOEMGroupContext> Callback
            {
                get
                {
                    return _Callback;
                }

                set
                {
                    _Callback = value;
                }
            }

            private IProtocol _Proto;
            public IProtocol Proto
            {
                get
                {
                    return Throws(_Proto);
                }

                internal set
                {
                    _Proto = value;
                }
            }
        }

        public static void QuerySAEPidsAndOEMGroup(this IProtocol proto, Action<QuerySAEPidsAndOEMGroupContext> callback)
        {
            var context = new QuerySAEPidsAndOEMGroupContext() { Proto = proto, Callback = callback };
            proto.RunCommandList(QueryPidsAndGroupsSequence, context, null,
                    (failedCmd, ex) =>
                    {
                        // Ex is always set before the callback on failure, wrapping the failed
                        // command when the framework gives no exception.
                        if (ex == null) ex = new CommandBatchException(failedCmd, null);
                        context.Ex = ex;
                        callback(context);
                    });
        }

        static IEnumerator<AtomicCommand> QueryPidsAndGroupsSequence(object context)
        {
            var ctx = (QuerySAEPidsAndOEMGroupContext)context;
            var req = new AtomicCommand()
                {
                    Command = _ => GuiCommand.DAQRequestAvailablePIDs.Timeout(100000),
                    JunkMessageTolerance = 6,
                    Result = ExpectedType.Is<GuiMessage>(),
                    DispositionOverride = (result, msg) =>
                    {
                        // Only results the framework already accepted are checked further; any
                        // other result passes through unchanged.
                        if (result == CommandResult.Accepted)
                        {
                            var queryMsg = (GuiMessage)msg;
                            // Any other accepted GUI message is treated as a Nack rather than as
                            // the reply.
                            if (queryMsg.Type1 == 0x05 && queryMsg.Type2 == 0x4443)
                            {
                                // The payload must be exactly 14 bytes; the right type pair with
                                // another length is reported as MalformedResponse.
                                if (queryMsg.PayloadLength == Marshal.SizeOf (typeof (AvailablePidsField)))
                                {
                                    return CommandResult.Accepted;
                                }
                                    
                                    return CommandResult.MalformedResponse;
                      
                            }
                            else
                            {
                                return CommandResult.Nack;
                            }
                        }
                        else
                        {
                            // Default behavior
                            return result;
                        }
                    },
                    OnExpectedResult = (result, msg) =>
                    {
                        // PidsRaw keeps the 12 bytes from offset 0x0A, which are the three SAE
                        // masks without the group id.
                        ctx.PidsRaw = new ArraySegment<byte>(msg.RawContent, 0x0A, 12).ToArray();

                        uint SAEPids1, SAEPids2, SAEPids3, OEMGroupId;
                        // The fields are big-endian at offsets 10, 14, 18 and 22, so the group
                        // id's two bytes end at offset 24, 14 bytes past 0x0A.
                        SAEPids1 = msg.RawContent.ReadBigEndianUInt(0x0A);
                        SAEPids2 = msg.RawContent.ReadBigEndianUInt(0x0E);
                        SAEPids3 = msg.RawContent.ReadBigEndianUInt(0x12);
                        // Read into a uint and narrowed with the ushort cast below, which keeps
                        // the low 16 bits.
                        OEMGroupId = msg.RawContent.ReadBigEndianShort(0x16);
                        ctx.Pids = new AvailablePidsField()
                        {
                            SAEPids1 = SAEPids1,
                            SAEPids2 = SAEPids2,
                            SAEPids3 = SAEPids3,
                            OemPidGroupId = (ushort)OEMGroupId
                        };
                    }
                };

            const GuiMessageCategory category = GuiMessageCategory.GA_Category;
            // Type 5 is the same value as the Type1 the reply check requires, so the ack names the
            // reply being confirmed.
            const ushort type = 5;

            // The ack and the callback run only after the command list resumes the iterator past
            // this step.
            yield return req;

            // Acknowledge
            ctx.Proto.SendQuick(GuiCommand.Ack(category,
                                                              type));

            // On success the callback gets the context with PidsRaw and Pids filled and Ex left
            // unset.
            ctx.Callback(ctx);
        }
    }
}
