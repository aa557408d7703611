/*
 * Sends a packet-ID list to the device to configure data acquisition. ConfigureSelsaniaPIDs checks
 * each field against the SelsaniaDevicePID ranges and drops duplicate mode/PID pairs. It then
 * passes the converted list, the success callback and the protocol in a ConfigurePidsInfo to
 * RunCommandList. RunCommandList drives ConfigureSelsaniaPidsStator. The stator packs every entry
 * into an 8-byte big-endian record and sends one DAQConfigure GUI command expecting a GUI ack.
 * Failures go to errorCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit.DataAcquisition
{
    public static class ProtocolConfigureSelsaniaPIDsExt
    {
        public static void ConfigureSelsaniaPIDs(this IProtocol proto, IEnumerable<IPacketIDInfo> pidList, Action successCallback,
                Action<Exception> errorCallback)
        {
            // Enforce SelsaniaTypes.SelsaniaDevicePID
            if (pidList.Any(a => (a.Mode > byte.MaxValue || a.PID > uint.MaxValue || a.Length > byte.MaxValue || a.Rate > ushort.MaxValue)))
            {
                // field exceeds datatype allocation
                throw new OverflowException("IPacketIDInfo field exceeds max value of SelsaniaDevicePID datatype");
            }
            // Select is lazy, so the stator enumerates this sequence twice (Count and foreach),
            // and the filter and conversion run again each time.
            var selsaniaPids = DistinctPIDList(pidList).Select(a => new SelsaniaDevicePID(a));
            proto.ModeHint = 1; // Assume GUI
            var procedureInfo = new ConfigurePidsInfo()
            {
                PidList = selsaniaPids,
                SuccessCallback = successCallback,
                Proto = proto
            };
            proto.RunCommandList(ConfigureSelsaniaPidsStator, procedureInfo, null,
                    (cmd, ex) =>
                    {
                        // When the framework supplies no exception, the failed command is wrapped
                        // in a CommandBatchException, so errorCallback always gets a non-null
                        // argument.
                        errorCallback(ex ?? new CommandBatchException(cmd));
                        return;
                    });
        }

        static IEnumerable<IPacketIDInfo> DistinctPIDList(IEnumerable<IPacketIDInfo> pidList)
        {
            // Remove duplicates based on mode/pid combination
            return pidList.Distinct(new LambdaEqualityComparer<IPacketIDInfo>((a, b) =>
                                                                                    {
                                                                                        // Entries are equal when Mode and PID match; Length
                                                                                        // and Rate are ignored, so Distinct keeps the first
                                                                                        // entry seen for each pair.
                                                                                        return (a.Mode == b.Mode && a.PID == b.PID);
                                                                                     },
                                                                              pid => {
                                                                                  uint mode = pid.Mode;
                                                                                  // The hash joins decimal strings, so mode 1 with PID
                                                                                  // 12 and mode 11 with PID 2 both hash "112". Such
                                                                                  // collisions only cost an extra equality check,
                                                                                  // because equality compares the fields separately.
                                                                                  return (mode.ToString() + pid.PID.ToString()).GetHashCode();
                                                                              }));
        }

        /// <summary>
        /// Runs as an iterator: code after the yield is reached only when the command list resumes
        /// it after the DAQConfigure step.
        /// </summary>
        static IEnumerator<AtomicCommand> ConfigureSelsaniaPidsStator(object dyn)
        {
            var procedureInfo = (ConfigurePidsInfo)dyn;
            var pidList = procedureInfo.PidList;
            var successCallback = procedureInfo.SuccessCallback;
            var proto = procedureInfo.Proto;

            int numPid = pidList.Count();
            // Record layout: mode (1 byte), PID (4), length (1), rate (2). For example, three
            // distinct PIDs give a 24-byte payload.
            var buf = new byte[8 * numPid];

            int buf_i = 0;
            foreach (var pid in pidList)
            {
                buf[buf_i] = pid.Mode;
                buf_i++;
                // The PID occupies bytes 1 to 4 of the record, most significant byte first.
                buf.WriteBigEndianUInt(buf_i, pid.PID);
                buf_i += sizeof(UInt32);
                buf[buf_i] = pid.Length;
                buf_i++;
                buf.WriteBigEndianShort(buf_i, pid.Rate);
                buf_i += sizeof(UInt16);    
            }

            var cmd = GuiCommand.DAQConfigure;
            cmd.Payload = buf;

            yield return new AtomicCommand()
                                {
                                    Command = _ => cmd,
                                    Result = ExpectedType.Is<GuiAckMessage>(),
                                    JunkMessageTolerance = 2,
                                };

            // Success is reported only after the iterator is resumed past the ack step.
            successCallback();
        }
    }
}
