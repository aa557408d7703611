/*
 * Reads a tuner's EEPROM over the serial protocol as a sequence of asynchronous commands and hands
 * the result to a callback. ReadEeprom fills a ReadEepromContext and passes the private iterator
 * to RunCommandList, which runs the yielded AtomicCommands in order. The steps are: an encryption
 * sync; a block read whose address and size come from SelsaniaKnowledgeBase; a device checksum
 * compared with a byte sum computed on the host; and a closing ping. The context is the only state
 * shared between the steps. The callback receives it either at the end of the iterator or from the
 * failure handler, with Ex set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolReadEepromExt
    {
        /// <summary>
        /// Carries the inputs and results of one EEPROM read. The setters are internal, so only
        /// this extension fills it. The same instance is passed to every step and then to the
        /// callback.
        /// </summary>
        public class ReadEepromContext : ToolkitResult
        {
            #region Interior classes

            public ushort TunerID
            {
                get { return Throws(this._TunerID); }
                internal set { this._TunerID = value; }
            }
            private ushort _TunerID = default(ushort);

            public byte[] RawData
            {
                get { return Throws(this._RawData); }
                internal set { this._RawData = value; }
            }
            private byte[] _RawData = default(byte[]);

            internal Action<ProtocolReadEepromExt.ReadEepromContext> Callback
            {
                get { return this._Callback; }
                set { this._Callback = value; }
            }
            private Action<ProtocolReadEepromExt.ReadEepromContext> _Callback = default(Action<ProtocolReadEepromExt.ReadEepromContext>);

            public ICipher Decrypt
            {
                get { return Throws(this._Decrypt); }
                internal set { this._Decrypt = value; }
            }
            private ICipher _Decrypt = default(ICipher);

            public IProtocol Proto
            {
                get { return Throws(this._Proto); }
                internal set { this._Proto = value; }
            }
            private IProtocol _Proto = default(IProtocol);

            #endregion // Interior classes
        }

        /// <summary>
        /// Starts the read and returns at once. Results arrive only through Callback: either after
        /// the last step, with RawData filled, or from the failure handler, with Ex set.
        /// </summary>
        public static void ReadEeprom(this IProtocol Proto, ushort TunerID, ICipher Decrypt, Action<ProtocolReadEepromExt.ReadEepromContext> Callback)
        {
            var context = new ReadEepromContext
            {
                TunerID = TunerID,
                Callback = Callback,
                Decrypt = Decrypt,
                Proto = Proto
            };

			Proto.ModeHint = 2;
            Proto.RunCommandList(ReadEeprom, context, _ => true, (failedCmd, ex) =>
                {
                    // A failure reported without an exception is wrapped in a
                    // CommandBatchException that names the failed command, so the callback always
                    // sees a non-null Ex on this path.
                    if (ex == null)
                    {
                        ex = new CommandBatchException(failedCmd, null);
                    }
                    context.Ex = ex;
                    Callback(context);
                });
        }

        /// <summary>
        /// Step iterator run by RunCommandList. Each yield hands over one command, and the code
        /// after it runs only when the runner resumes, so values set by earlier handlers are
        /// visible when later steps are built.
        /// </summary>
        private static IEnumerator<AtomicCommand> ReadEeprom(object context)
        {
            var ctx = (ReadEepromContext) context;

            //
            // Enable serial encryption, if present
            //
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.InitEncryption,
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                    {
                        // Synchronizes the host cipher once the device acknowledges that
                        // encryption has started, so the cipher is synchronized before any EEPROM
                        // bytes arrive.
                        if (ctx.Decrypt != null)
                            ctx.Decrypt.Synchronize();
                        ToolkitLogging.Log.Diag("dev_tkit", "Device encryption sync'ed with host");
                    }
            };

            //
            // Read block of EEPROM as provided by the device knowledge-base PRG
            //
            ushort addr;
            ushort sz;
            // Address and size depend only on TunerID. The size sz sets both the requested length
            // and the expected chunk size.
            SelsaniaKnowledgeBase.GetEEPROMAddressAndSize(ctx.TunerID, out addr, out sz);

            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.ReadEeprom.AndVal(addr).AndVal(sz),
                Result = PopulateThis.Instance(new SerialChunkMessage(sz)),
                OnExpectedResult = (result, msg) =>
                    {
                        // The buffer is sized from sz, while the copy uses the length of the
                        // reply's own content.
                        ctx.RawData = new byte[sz];
                        Buffer.BlockCopy(msg.RawContent, 0, ctx.RawData, 0, msg.RawContent.Length);
                        ToolkitLogging.Log.Diag("dev_tkit", string.Format("Read {0} EEPROM bytes", sz));
                    }
            };

            //
            // Before the first CRC check
            //

            bool firstCrcLoop = true;
            string ackString = "x";
            // cmd is chosen once, here, while firstCrcLoop is true. The CRC step therefore sends a
            // NopCommand and only waits, with timeout 3000, for the device's checksum reply.
            ProtocolCommand cmd = firstCrcLoop ? (ProtocolCommand) new NopCommand() : new SerialCommand(ackString);
            cmd = cmd.Timeout(3000);

            //
            // Check CRC: read CRC, check with host
            //
            yield return new AtomicCommand
            {
                Command = _ => cmd,
                Result = ExpectedType.Is<UShortMessage>(),
                RecoverOnFailure = (result, msg) => true,
                OnExpectedResult = (result, msg) =>
                    {
                        if (firstCrcLoop)
                        {
                            // The host checksum is the byte sum truncated to 16 bits: the bytes
                            // 0xFF, 0xFF, 0x03 give 513. It is taken over the bytes as received,
                            // before any decryption.
                            ushort hostCrc = 0;
                            var len = ctx.RawData.Length;
                            for (int i = 0; i < len; ++i)
                            {
                                hostCrc += ctx.RawData[i];
                            }
                            ToolkitLogging.Log.Diag("dev_tkit", string.Format("EEPROM CRC:Device={0}, Host={1}", ((UShortMessage) msg).ID, hostCrc));
                            // Replies ACK on a match and the byte 130 otherwise. The reply is sent
                            // before the mismatch exception is thrown, so the device gets an
                            // answer either way.
                            byte ackByte = hostCrc == ((UShortMessage) msg).ID ? (byte)ProtocolMagicBytes.ACK : (byte) 130;
                            ctx.Proto.SendQuick(SerialCommand.Empty.AndVal(ackByte));
                            ackString = Encoding.UTF8.GetString(new [] { ackByte });
                            if (ackByte != (byte)ProtocolMagicBytes.ACK)
                                throw new ProtocolException(string.Format("EEPROM CRC failed: Device={0}, Host={1}", ((UShortMessage) msg).ID, hostCrc));

                            byte[] decrypted;
                            if (ctx.Decrypt != null)
                            {
                                decrypted = new byte[ctx.RawData.Length];
                                // Decryption runs only after the checksum has passed. The last
                                // argument is the byte length divided by 8, so 256 bytes gives 32.
                                ctx.Decrypt.Decrypt(ctx.RawData, 0, decrypted, 0, ctx.RawData.Length / 8);
                                ctx.RawData = decrypted;
                            }
                        }
                    }
            };

            firstCrcLoop = false;

            //
            // Restart serial mode once EEPROM data has been read
            //
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.Ping,
                Result = ExpectedType.Is<SerialAckMessage>(),
                JunkMessageTolerance = 3,
            };

            // Reached only when every step completed. RawData then holds the EEPROM contents,
            // decrypted when a cipher was given.
            ctx.Callback(ctx);
        }
    }
}
