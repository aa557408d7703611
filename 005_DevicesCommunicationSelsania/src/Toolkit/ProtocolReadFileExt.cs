/*
 * Downloads a device file in checksummed chunks, reports progress as a percentage and delivers the
 * bytes to a callback. ReadFile builds a FileReaderContext and hands the FileReader iterator to
 * RunCommandList, which runs the yielded commands in order. The steps are: an encryption sync; a
 * request that returns the file size; a loop of length-then-chunk pairs until BytesRead reaches
 * FileSize; and a final request for the whole-file checksum. Each chunk is checked against its
 * trailing checksum and acknowledged before the next length is awaited. RawData is decrypted only
 * after all chunks have arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolReadFileExt
    {
        /// <summary>
        /// Holds the inputs and running state of one transfer. BytesRead is the write offset into
        /// RawData and grows with each verified chunk.
        /// </summary>
        public class FileReaderContext : ToolkitResult
        {
            #region Interior classes

            public ushort FileID
            {
                get { return Throws(this._FileID); }
                internal set { this._FileID = value; }
            }
            private ushort _FileID = default(ushort);

            public uint FileSize
            {
                get { return Throws(this._FileSize); }
                internal set { this._FileSize = value; }
            }
            private uint _FileSize = default(uint);

            public byte[] RawData
            {
                get { return Throws(this._RawData); }
                internal set { this._RawData = value; }
            }
            private byte[] _RawData = default(byte[]);

            public uint BytesRead
            {
                get { return Throws(this._BytesRead); }
                internal set { this._BytesRead = value; }
            }
            private uint _BytesRead = default(uint);

            public ushort Checksum
            {
                get { return Throws(this._Checksum); }
                internal set { this._Checksum = value; }
            }
            private ushort _Checksum = default(ushort);  

            internal Action<FileReaderContext> Callback
            {
                get { return this._Callback; }
                set { this._Callback = value; }
            }
            private Action<FileReaderContext> _Callback = default(Action<FileReaderContext>);

            public Action<int> Progress
            {
                get { return Throws(this._Progress); }
                internal set { this._Progress = value; }
            }
            private Action<int> _Progress = default(Action<int>);

            public IProtocol Proto
            {
                get { return Throws(this._Proto); }
                internal set { this._Proto = value; }
            }
            private IProtocol _Proto = default(IProtocol);
			public ICipher Decrypt
			{
				get { return Throws(this._Decrypt); }
				internal set { this._Decrypt = value; }
			}
			private ICipher _Decrypt = default(ICipher); 

            #endregion // Interior classes
        }

        /// <summary>
        /// Returns at once. Callback receives the context either after the final checksum step or
        /// from the failure handler with Ex set.
        /// </summary>
        public static void ReadFile(this IProtocol Proto, ushort fileID, ICipher Decrypt, Action<FileReaderContext> Callback, Action<int> Progress)
        {
            // A null Progress is replaced by a no-op, so the steps can call it unconditionally.
            if (Progress == null)
            {
                Progress = _ => { };
            }
            var context = new FileReaderContext
            {
                FileID = fileID,
                Callback = Callback,
                Progress = Progress,
                Decrypt = Decrypt,
                Proto = Proto
            };

			Proto.ModeHint = 2;
            Proto.RunCommandList(FileReader, context, _ => true, (failedCmd, ex) =>
                {
                    // A failure without an exception still gives the callback a non-null Ex, by
                    // wrapping the failed command.
                    if (ex == null)
                    {
                        ex = new CommandBatchException(failedCmd, null);
                    }
                    context.Ex = ex;
                    Callback(context);
                });
        }

        /// <summary>
        /// Step iterator driven by RunCommandList. Statements between the yields run when the
        /// runner resumes, which lets later commands use values set by earlier handlers.
        /// </summary>
        private static IEnumerator<AtomicCommand> FileReader(object context)
        {
            var ctx = (FileReaderContext) context;
            // Reports 0 before any traffic, so observers see the start even if the first step
            // fails.
            ctx.Progress(0);

            //
            // Enable serial encryption, if present
            //
            yield return new AtomicCommand
            {
                Command = _ => SerialCommand.InitEncryption,
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                    {
                        // Synchronizes the host cipher when the device acknowledges that
                        // encryption has started, before any file bytes arrive.
                        if (ctx.Decrypt != null)
                            ctx.Decrypt.Synchronize();
                        ToolkitLogging.Log.Diag("dev_tkit", "Device encryption sync'ed with host");
                    }
            };

            //
            // Read file metadata
            //
            yield return new AtomicCommand
                {
                    Command = _ => SerialCommand.ReadFile.AndVal(ctx.FileID),
                    Result = ExpectedType.Is<SerialReadFileBeginMessage>(),
                    OnExpectedResult = (result, msg) =>
                        {
                            // FileSize bounds the chunk loop and sizes RawData. A size of 0 skips
                            // the loop entirely.
                            ctx.FileSize = ((SerialReadFileBeginMessage) msg).FileSize;
                            ctx.RawData = new byte[ctx.FileSize];
                            ToolkitLogging.Log.Diag("dev_tkit", string.Format("Receiving fileID={0}, size={1}", ctx.FileID, ctx.FileSize));
                        }
                };

            //
            // File data loop
            //
            while (ctx.BytesRead < ctx.FileSize)
            {
                // Each loop pass is two receive-only steps. The first is a UShortMessage giving
                // the payload length; the second is a chunk of that length plus 2 checksum bytes,
                // so a length of 512 means a 514-byte chunk.
                SerialChunkMessage nextChunk = null;
                yield return new AtomicCommand
                    {
                        Command = _ => new NopCommand(),
                        Result = ExpectedType.Is<UShortMessage>(),
                        OnExpectedResult = (result, msg) =>
                        {
                            nextChunk = new SerialChunkMessage(((UShortMessage) msg).ID + 2u);
                        }
                    };

                // This command is built only after the runner resumes from the length step, so
                // nextChunk already holds the sized message created there.
                yield return new AtomicCommand
                    {
                        Command = _ => new NopCommand(),
                        Result = PopulateThis.Instance(nextChunk),
                        OnExpectedResult = (result, msg) =>
                            {
                                // The payload excludes the 2 trailing checksum bytes and is
                                // appended to RawData at offset BytesRead.
                                int payloadSize = (int) msg.ExpectedLength - 2;
                                var asChunk = (SerialChunkMessage) msg;
                                Buffer.BlockCopy(asChunk.RawContent, 0, ctx.RawData, (int) ctx.BytesRead, payloadSize);
                                ctx.BytesRead += (uint) payloadSize;

                                // Progress is an integer percentage, truncated: 1536 of 4096 bytes
                                // is 37.5, reported as 37.
                                ctx.Progress((int) (100 * ((double) ctx.BytesRead / ctx.FileSize)));

								// The per-chunk checksum is the 16-bit wrapping sum of the payload
								// bytes. It is compared with the big-endian ushort stored right
								// after the payload, so for the payload 01 02 03 the trailer must
								// read 6.
								ushort chksum = 0;
								for (int i = 0; i < payloadSize; ++i)
                                {
									chksum += asChunk.RawContent[i];
                                }
                                var readChksum = BinaryHelper.ReadBigEndianShort(asChunk.RawContent, payloadSize);
                                if (readChksum != chksum)
                                {
                                    ToolkitLogging.Log.Diag("dev_tkit", string.Format("Failed CRC: Device={0}, Host={1}", readChksum, chksum));
                                    // The chunk is not acknowledged, and the read ends with this error.
                                    throw new ProtocolException(string.Format("Failed CRC: Device={0}, Host={1}", readChksum, chksum));
                                }

                                // Only verified chunks reach this acknowledgement. The next loop
                                // pass, if any, then waits for the following length.
                                ctx.Proto.SendQuick(new SerialCommand("x"));
                            }
                    };
            }

            //
            // Read checksum and end of transfer
            //
            var beginTransfer = new Stopwatch();
            // The Then callback starts the stopwatch, so the elapsed time logged below runs from
            // that point until the checksum reply arrives.
            yield return new AtomicCommand
                {
                    Command = _ => SerialCommand.ReadFileChksum.Timeout(999000).Then(() => beginTransfer.Start()),
                    Result = ExpectedType.Is<UShortMessage>(),
                    OnExpectedResult = (result, msg) =>
                        {
                            var cksumTime = beginTransfer.ElapsedMilliseconds;
                            ToolkitLogging.Log.Diag("dev_tkit", string.Format("Device Checksum time={0}, size={1}", 0.001 * cksumTime, ctx.FileSize));
                            // The average is in milliseconds per 1024 bytes: 2000 ms for a
                            // 4096-byte file gives 500.
                            var kb = ctx.FileSize/1024.0;
                            var averageTime = cksumTime / kb;
                            ToolkitLogging.Log.Diag("dev_tkit", string.Format("Avg={0}ms/kB", averageTime));
                            // Checksum stores the device's value unchanged for the caller.
                            ctx.Checksum = ((UShortMessage) msg).ID;
                            byte[] decrypted;
							if (ctx.Decrypt != null)
							{
								decrypted = new byte[ctx.RawData.Length];
								// Decryption runs once over the whole file, after all chunks are
								// verified. The last argument is the byte length divided by 8, so
								// 4096 bytes gives 512.
								ctx.Decrypt.Decrypt(ctx.RawData, 0, decrypted, 0, ctx.RawData.Length / 8);
								ctx.RawData = decrypted;
								// The host sum is taken over the decrypted bytes and is only
								// written to the log next to the device value.
								ushort chksum = 0;
								for (int i = 0; i < decrypted.Length; ++i)
								{
									chksum += decrypted[i];
								}
								ToolkitLogging.Log.Diag("dev_tkit", string.Format("Checksum: Device={0}, Host={1}", ((UShortMessage)msg).ID, chksum));
							}
                        }
                };

            // Reached only when all steps succeeded. RawData then holds FileSize bytes, decrypted
            // when a cipher was given.
            ctx.Callback(ctx);
        }
    }
}
