using Common;
using Devices.Communication.Interfaces.Toolkit;

namespace Devices.Communication.Selsania.Toolkit.DeviceProgrammer
{
    /// <summary>
    /// Writes an EEPROM image the update service hands over: WriteEncryptedEepromBuildStep, with
    /// the checksum of the image, in serial mode.
    /// </summary>
    public class BurnEepromBuildStep : WriteEncryptedEepromBuildStep
    {
        public BurnEepromBuildStep(int tunerID, byte[] eepromData)
            : base(tunerID, eepromData, CRCStream.CalculateChecksum16(eepromData, 0, eepromData.Length))
        {
            Name = "Writing the EEPROM";
        }

        protected override void ImplementStepBlocking(IProgrammer programmer)
        {
            programmer.Protocol.ModeHint = 2;
            base.ImplementStepBlocking(programmer);
        }
    }
}
