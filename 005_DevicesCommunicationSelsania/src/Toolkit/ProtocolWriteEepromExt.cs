/*
 * Writes a data image to a tuner's EEPROM over the serial protocol. WriteEeprom checks 8-byte
 * alignment and builds an EepromWriterContext holding the ciphertext to send and a CRC of the
 * plaintext. It then hands the EepromWriter iterator and that context to RunCommandList.
 * EepromWriter yields three commands in order: encryption init, the EEPROM write, then the
 * plaintext CRC. The host cipher is synchronized before local encryption and again when the device
 * acknowledges the init. The caller's Callback gets the context at the end of the sequence, or
 * with Ex set on misalignment or command failure.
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
    public static class ProtocolWriteEepromExt
    {
        /// <summary>
        /// Result object shared by WriteEeprom and the EepromWriter iterator; its setters are
        /// internal, so callers can only read it, and each public getter goes through Throws.
        /// </summary>
        public class EepromWriterContext : ToolkitResult
        {
            public ushort TunerID 
            { 
                get { return Throws<ushort>(_TunerID); } 
                internal set { _TunerID = value; } 
            }
            ushort _TunerID;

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

            /// <summary>
            /// Holds the completion handler so the iterator can invoke it after its last command;
            /// unlike the public properties it is not wrapped in Throws.
            /// </summary>
            internal Action<EepromWriterContext> Callback 
            {
                get { return _Callback; }
                set { _Callback = value; } 
            }
            Action<EepromWriterContext> _Callback;
        }

        /// <summary>
        /// Returns without waiting for the device, and completion is reported only through
        /// Callback; a supplied unencryptedCrc replaces the CRC computed here.
        /// </summary>
        public static void WriteEeprom(this IProtocol Proto, ushort TunerID, Byte[] Data, ICipher Encrypter, Boolean IsDataEncrypted, Action<EepromWriterContext> Callback, UInt16? unencryptedCrc = null)
        {
            var context = new EepromWriterContext
            {
                TunerID = TunerID,
                FileSize = (uint)Data.Length,
                RawData = Data,
                Decrypt = Encrypter,
                Callback = Callback
            };

            // A 20-byte input fails here (20 % 8 = 4) and Callback receives an ArgumentException
            // before any command is sent; a 64-byte input passes.
            if (Data.Length % 8 != 0)
            {
                context.Ex = new ArgumentException("Files must align to an 8-byte boundary!", "Data");
                Callback(context);
                return;
            }

            // Resets host cipher state before the local decrypt or encrypt below, whose last
            // argument is Data.Length / 8, e.g. 8 for a 64-byte file.
            Encrypter.Synchronize();

            var RawData = new Byte[Data.Length];
            if (IsDataEncrypted)
                Encrypter.Decrypt(Data, 0, RawData, 0, Data.Length / 8);

            // The CRC covers plaintext in both cases: the decrypted copy when the input was
            // encrypted, otherwise Data itself.
            context.UnencryptedCrc = unencryptedCrc != null ?
                unencryptedCrc.Value :
                    CRCStream.CalculateChecksum16(IsDataEncrypted ? RawData : Data, 0, Data.Length);

            if (IsDataEncrypted == false)
                Encrypter.Encrypt(Data, 0, RawData, 0, Data.Length / 8);

            // In both branches RawData ends up holding ciphertext, and that is what the write
            // command sends.
            context.RawData = IsDataEncrypted ? Data : RawData;

            // The predicate always returns true, and the failure handler makes sure Ex is non-null
            // before Callback runs.
            Proto.RunCommandList<EepromWriterContext>(EepromWriter, context, a => true, (failedCmd, ex) =>
            {
                if(ex == null)
                    ex = new CommandBatchException(failedCmd, null);

                context.Ex = ex;
                Callback(context);
            });
        }
        /// <summary>
        /// The iterator body runs lazily: code after each yield executes only when the runner asks
        /// for the next command.
        /// </summary>
        private static IEnumerator<AtomicCommand> EepromWriter(object context)
        {
            var eepCtx = (EepromWriterContext)context;

            var initReq = new AtomicCommand
            {
                Command = _ => SerialCommand.InitEncryption,
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    // Re-syncs the host cipher once the device acknowledges InitEncryption, so
                    // both sides start from the same state.
                    eepCtx.Decrypt.Synchronize();
                    ToolkitLogging.Log.Diag("dev_tkit", "Device encryption sync'ed with host");
                }
            };
            yield return initReq;

            ushort address;
            ushort size;
            // address and size are looked up from the tuner ID, not from the file length, and size
            // decides how many bytes of RawData are sent.
            SelsaniaKnowledgeBase.GetEEPROMAddressAndSize(eepCtx.TunerID, out address, out size);

            // The inline checksum covers the first size bytes of the encrypted RawData, while the
            // next command sends the plaintext CRC.
            var writeReq = new AtomicCommand
            {
                Command = _ => SerialCommand.WriteEeprom.AndVal(address).AndVal(size).AndChunk(eepCtx.RawData, 0, size).AndVal(CRCStream.CalculateChecksum16(eepCtx.RawData, 0, size)),
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) => ToolkitLogging.Log.Diag("dev_tkit", "EEPROM written.  Sending CRC"),
            };
            yield return writeReq;

            var crcReq = new AtomicCommand
            {
                Command = _ => SerialCommand.WriteEepromChksum.AndVal(eepCtx.UnencryptedCrc),
                Result = ExpectedType.Is<SerialAckMessage>(),
                OnExpectedResult = (result, msg) =>
                {
                    // BytesWritten goes straight from zero to FileSize, and only when the CRC
                    // command is acknowledged.
                    eepCtx.BytesWritten = eepCtx.FileSize;
                    ToolkitLogging.Log.Diag("dev_tkit", String.Format("CRC CommandResult=" + result.ToString().Replace("_", " ")));
                }
            };
            yield return crcReq;

            // Success is reported through the same Callback that the failure handler uses, so
            // callers tell the two apart by Ex.
            eepCtx.Callback(eepCtx);
        }
    }
}
