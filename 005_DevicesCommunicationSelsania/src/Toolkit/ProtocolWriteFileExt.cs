/*
 * Streams a file to device flash in chunks over the serial protocol. WriteFile pads the data and
 * builds a FileWriterContext with the ciphertext to send and a plaintext CRC. It then gives the
 * FileWriter iterator and that context to RunCommandList. FileWriter yields encryption init, a
 * setup command carrying the file ID and size, one write per chunk, and finally the whole-file
 * CRC. It advances BytesWritten and reports percent progress as each chunk is acknowledged. The
 * shared context goes to Callback on completion, and with Ex set on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Common;
using Common.Extensions;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Toolkit
{
    public static class ProtocolWriteFileExt
    {
        /// <summary>
        /// Differs from the EEPROM context by carrying a ChunkSize, which defaults to 4096, and a
        /// Progress reporter.
        /// </summary>
        public class FileWriterContext : ToolkitResult
        {
            public ushort FileID
            {
                get { return Throws<ushort>(_FileID); }
                internal set { _FileID = value; }
            }
            ushort _FileID;

            public uint FileSize
            {
                get { return Throws<uint>(_FileSize); }
                internal set { _FileSize = value; }
            }
            uint _FileSize;

            public byte[] RawData
            {
                get { return Throws<byte[]>(_RawData); }
                internal set { _RawData = value; }
            }
            byte[] _RawData;

            public uint BytesWritten
            {
                get { return Throws<uint>(_BytesWritten); }
                internal set { _BytesWritten = value; }
            }
            uint _BytesWritten;

            public ushort UnencryptedCrc
            {
                get { return Throws<ushort>(_UnencryptedCrc); }
                internal set { _UnencryptedCrc = value; }
            }
            ushort _UnencryptedCrc;

            public ICipher Decrypt
            {
                get { return Throws<ICipher>(_Decrypt); }
                internal set { _Decrypt = value; }
            }
            ICipher _Decrypt;

            public ushort ChunkSize
            {
                get { return Throws<UInt16>(_ChunkSize); }
                internal set { _ChunkSize = value; }
            }
            /// <summary>
            /// Upper bound for each WriteFileChunk; the final chunk may be shorter.
            /// </summary>
            UInt16 _ChunkSize = 4096;

            internal Action<FileWriterContext> Callback
            {
                get { return _Callback; }
                set { _Callback = value; }
            }
            Action<FileWriterContext> _Callback;

            public Action<Int32> Progress
            {
                get { return Throws<Action<Int32>>(_Progress); }
                internal set { _Progress = value; }
            }
            Action<Int32> _Progress;
        }

        public static void WriteFile(this IProtocol Proto, ushort fileID, Byte[] Data, ICipher Encrypter, Boolean IsDataEncrypted, ushort unencryptedCrc, Action<FileWriterContext> Callback, Action<Int32> Progress)
        {
            // A null Progress is replaced with a no-op, so FileWriter can call it without
            // checking.
            if (Progress == null)
                Progress = _ => { };

            // FileSize and every later length use the array returned here, not the caller's
            // original array.
            Data = BinaryHelper.Pad8ByteBoundary(Data);

            var context = new FileWriterContext
            {
                FileID = fileID,
                FileSize = (uint)Data.Length,
                Callback = Callback,
                Progress = Progress ?? (_ => { }),
                Decrypt = Encrypter
            };

            // Host cipher is reset before the local transform; the count passed is Data.Length /
            // 8, e.g. 512 for a 4096-byte file.
            Encrypter.Synchronize();

            var RawData = new Byte[Data.Length];
            if (IsDataEncrypted)
                Encrypter.Decrypt(Data, 0, RawData, 0, Data.Length / 8);

            // When Data is already encrypted the caller's unencryptedCrc is used as given;
            // otherwise the CRC is computed over the padded plaintext.
            if (IsDataEncrypted)
            {
                context.UnencryptedCrc = unencryptedCrc;
            }
            else
            {
                context.UnencryptedCrc = CRCStream.CalculateChecksum16(Data, 0, Data.Length);
            }

            if (IsDataEncrypted == false)
                Encrypter.Encrypt(Data, 0, RawData, 0, Data.Length / 8);

            // RawData holds ciphertext in both branches.
            context.RawData = IsDataEncrypted ? Data : RawData;

            ToolkitLogging.Log.Diag("dev_tkit", string.Format("Device: Clear {0} bytes", context.FileSize));


            // If a command fails without an exception, the failure is wrapped in
            // CommandBatchException, so Ex is always set before Callback.
            Proto.RunCommandList<FileWriterContext>(FileWriter, context, a => true, (failedCmd, ex) =>
            {
                if (ex == null)
                    ex = new CommandBatchException(failedCmd, null);

                context.Ex = ex;
                Callback(context);
            });
        }

        private static IEnumerator<AtomicCommand> FileWriter(object context)
        {
            var fileCtx = (FileWriterContext)context;
            // Progress reports 0 before any command is yielded.
            fileCtx.Progress(0);

            var initReq = new AtomicCommand
            {
                Command = _ => SerialCommand.InitEncryption,
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    fileCtx.Decrypt.Synchronize();
                    ToolkitLogging.Log.Diag("dev_tkit", "Device encryption sync'ed with host");
                }
            };
            yield return initReq;

            // The stopwatch runs until the setup ack, so the logged time in seconds includes the
            // device's flash clear.
            var clearFlashStopwatch = new System.Diagnostics.Stopwatch();
            clearFlashStopwatch.Start();

            var clearFlash = new AtomicCommand
            {
                Command = _ => SerialCommand.WriteFileSetup.AndVal(fileCtx.FileID).AndVal(fileCtx.FileSize, 3).Timeout(120000), // 2 minutes
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) => ToolkitLogging.Log.Diag("dev_tkit", String.Format("Device clear flash time={0}, size={1}", 0.001 * clearFlashStopwatch.ElapsedMilliseconds, fileCtx.FileSize))
            };
            yield return clearFlash;

            // Example: FileSize 10000 with ChunkSize 4096 gives chunks of 4096, 4096 and 1808
            // bytes, and the loop ends when BytesWritten reaches 10000.
            while (fileCtx.BytesWritten < fileCtx.FileSize)
            {
                var remainingSize = fileCtx.FileSize - fileCtx.BytesWritten;
                var chunkSize = remainingSize < fileCtx.ChunkSize ? (ushort)remainingSize : fileCtx.ChunkSize;

                // The per-chunk checksum is a 16-bit sum of the ciphertext bytes being sent, which
                // wraps past 65535 in an unchecked context.
                UInt16 crc = 0;
                for (int i = 0; i < chunkSize; i++)
                    crc += fileCtx.RawData[fileCtx.BytesWritten + i];

                // chunkSize and crc are new locals on each iteration, so each command captures its
                // own values; BytesWritten is read as the offset when Command is invoked, before
                // the ack advances it.
                var writeChunk = new AtomicCommand
                {
                    Command = _ => SerialCommand.WriteFileChunk.AndVal(chunkSize).AndChunk(fileCtx.RawData, fileCtx.BytesWritten, chunkSize).AndVal(crc),
                    Result = ExpectedType.Is<SerialAckMessage>(),
                    OnExpectedResult = (result, msg) => {
                        // A Fail ack records InvalidChecksumException in Ex, but BytesWritten
                        // still advances and the loop continues with the next chunk.
                        if (((SerialAckMessage)(msg)).Fail)
                        {
                            fileCtx.Ex = new InvalidChecksumException();
                        }
                        fileCtx.BytesWritten += chunkSize;
                        // The percent is truncated: 4096 of 10000 bytes gives 40, not 41.
                        fileCtx.Progress((int)(100d * (fileCtx.BytesWritten / (double)fileCtx.FileSize)));
                    }
                };
                yield return writeChunk;
            }

            // Restarted here, so the logged write time runs from after the last chunk to the CRC
            // ack.
            clearFlashStopwatch.Restart();
            var writeFileCRC = new AtomicCommand
            {
                Command = _ => SerialCommand.WriteFileChksum.AndVal(fileCtx.UnencryptedCrc).Timeout(999999), // ~16 minutes
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    // As with the chunks, a Fail ack only sets Ex and does not stop the iterator.
                    if (((SerialAckMessage)(msg)).Fail)
                    {
                        fileCtx.Ex = new InvalidChecksumException();
                    }

                    ToolkitLogging.Log.Diag("dev_tkit", String.Format("Device write time={0}", 0.001 * clearFlashStopwatch.ElapsedMilliseconds));
                }
            };
            yield return writeFileCRC;


            // Callers must check Ex, because a checksum failure in any chunk or in the final CRC
            // still arrives through this same Callback.
            fileCtx.Callback(fileCtx);
        }
    }

}
