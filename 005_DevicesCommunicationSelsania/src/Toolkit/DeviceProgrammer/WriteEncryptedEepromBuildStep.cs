/*
 * Writes an EEPROM image through ProtocolWriteEepromExt.WriteEeprom with the protocol's Crypto,
 * either blocking on a signaller until the write callback runs or reporting from inside that
 * callback. Both paths compare BytesWritten with the buffer length. The blocking step throws a
 * BuildStepException on failure, while the async step calls ReportFailure on a shortfall and
 * passes exceptions to errorCallback.
 */
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Protocol;
using System;
using Common;
using Common.Interfaces;

using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// Writes data to the device EEPROM using the protocol's cipher.
    /// </summary>
    public class WriteEncryptedEepromBuildStep : BuildStep
    {
        public override int FailureCode => Configuration.ResultCodes_EepromError(SettingsReader);

        /// <summary>
        /// Kept as int but cast to ushort when written, so only the low 16 bits are passed on, e.g.
        /// 65537 is sent as 1.
        /// </summary>
        private int TunerID;

        /// <summary>
        /// Gets or sets the 16-bit checksum.
        /// </summary>
        public UInt16 CheckSum { get; set; }

        /// <summary>
        /// Gets or sets the EEPROM data to write.
        /// </summary>
        public byte[] EepromData { get; set; }

        /// <summary>
        /// Writes the EEPROM and blocks until the writer calls back. It returns the exception
        /// caught in the callback, one when fewer bytes were written than given, or null.
        /// </summary>
        public static Exception ExecuteWrite(
            IProtocol protocol,
            ushort tunerID,
            byte[] eeprom,
            IBlockingSignaller waitEvent = null,
            ushort? checkSum = null
            )
        {
            // A caller-supplied signaller is used as is; otherwise a new one comes from DILocator
            // and is disposed in the finally below.
            IBlockingSignaller waiter = waitEvent == null ? DILocator.Instance.New<IBlockingSignaller>() : waitEvent;
            try
            {
                Exception writeException = null;

                ProtocolWriteEepromExt.WriteEeprom(
                    protocol,
                    tunerID,
                    eeprom,
                    protocol.Crypto,
                    false,
                    (context) =>
                    {
                        try
                        {
                            // Reading BytesWritten surfaces an exception from the context or
                            // from the property; the whole buffer must have been written, as in
                            // ImplementStepAsync.
                            var bytesWritten = context.BytesWritten;
                            if (bytesWritten != eeprom.Length)
                                writeException = new BuildStepException("Bytes written did not match bytes read!", null);
                        }
                        catch (Exception any)
                        {
                            writeException = any;
                        }
                        finally
                        {
                            // Signalling in finally lets WaitForSignal return even when reading
                            // BytesWritten throws.
                            if (waiter != null)
                                waiter.Signal();
                        }
                    },
                    checkSum
                );
                // writeException is read only after the callback has signalled, so the value set
                // inside the callback is the one returned.
                waiter.WaitForSignal();

                return writeException;
            }
            finally
            {
                if (waiter != waitEvent)
                    ((IDisposable)waiter).Dispose();
            }
        }

        public WriteEncryptedEepromBuildStep(int tunerID, byte[] eepromData, ushort checkSum)
        {
            TunerID = tunerID;
            EepromData = eepromData;
            CheckSum = checkSum;
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            // Clears the flag that BootModeReset sets to true when it is given a programmer.
            programmer.PlannedDisconnect = false;

            Exception writeException = ExecuteWrite(programmer.Protocol, (ushort)TunerID, EepromData, checkSum: CheckSum);

            if (writeException != null)
            {
                // The exception from the callback, or the byte-count mismatch, becomes the inner
                // exception of the step failure.
                throw new BuildStepException("EEPROM write step failed", writeException);
            }
            ReportSuccess();
        }

        /// <summary>
        /// Runs the same write without blocking; the outcome is reported only from the write
        /// callback, so nothing follows the call here.
        /// </summary>
        protected override void ImplementStepAsync(IProgrammer programmer, Action<Exception> errorCallback)
        {
            programmer.PlannedDisconnect = false;
            // Passes CheckSum, as ExecuteWrite does.
            ProtocolWriteEepromExt.WriteEeprom(
                programmer.Protocol,
                (ushort) TunerID,
                EepromData,
                programmer.Protocol.Crypto,
                false,
                (context) =>
                {
                    try
                    {
                        var bytesWritten = context.BytesWritten;
                        if (bytesWritten == EepromData.Length)
                            ReportSuccess();
                        else
                            ReportFailure("Bytes written did not match bytes read!");
                    }
                    catch (Exception except)
                    {
                        // Exceptions from the context go to errorCallback instead of
                        // ReportFailure, with the original kept as the inner exception.
                        errorCallback(new BuildStepException("WriteEncryptedEeprom async write failed due to: " + except.Message, except));
                    }
                },
                CheckSum
            );
        }
    }
}
