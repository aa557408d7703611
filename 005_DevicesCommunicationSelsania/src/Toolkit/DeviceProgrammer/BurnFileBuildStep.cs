/*
 * Writes Data to device file FileID through the programmer's protocol, encrypting with the
 * protocol's own Crypto, and ends the step from the write's completion callback.
 */
using System;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// Writes a file the update service hands over into the device's flash, encrypted with the
    /// session's cipher.
    /// </summary>
    public class BurnFileBuildStep : BuildStep
    {
        public BurnFileBuildStep(ushort fileId, byte[] data)
        {
            FileID = fileId;
            Data = data;
            Name = "Writing file " + fileId;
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
            // ModeHint is set to 2 before the write, the same value ReadFlashBuildStep uses.
            proto.ModeHint = 2;
            proto.WriteFile(FileID, Data, proto.Crypto, false, 0, context =>
            {
                // The step ends only here: a non-null context.Ex reports failure with that
                // exception, otherwise success.
                if (context.Ex != null)
                    ReportFailure("Writing file " + FileID + " failed", context.Ex);
                else
                    ReportSuccess();
            }, null);
        }
    }
}
