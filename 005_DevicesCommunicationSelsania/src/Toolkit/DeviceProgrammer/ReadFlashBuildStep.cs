/*
 * Reads device file FileID through the programmer's protocol, decrypting with the protocol's
 * Crypto, and keeps the raw result in Data for whoever runs this step.
 */
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// Reads a file from the device's flash, decrypted with the session's cipher, into Data.
    /// </summary>
    public class ReadFlashBuildStep : BuildStep
    {
        public ReadFlashBuildStep(ushort fileId)
        {
            FileID = fileId;
            Name = "Reading file " + fileId;
        }

        public ushort FileID { get; private set; }

        public byte[] Data { get; private set; }

        public override int FailureCode
        {
            get { return 504; }
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            var proto = programmer.Protocol;
            proto.ModeHint = 2;
            proto.ReadFile(FileID, proto.Crypto, context =>
            {
                if (context.Ex != null)
                {
                    ReportFailure("Reading file " + FileID + " failed", context.Ex);
                    // On failure Data is never assigned and stays null, so its value is only
                    // meaningful after the step succeeded.
                    return;
                }
                // Data is set before ReportSuccess so it is already in place when success is
                // reported.
                Data = context.RawData;
                ReportSuccess();
            }, null);
        }
    }
}
