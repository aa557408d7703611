namespace Devices.Communication.Selsania
{
    using System;

    /// <summary>
    /// Knowledge base for selsania that is protocol-independent.
    /// </summary>
    public static class SelsaniaKnowledgeBase
    {

        /// <summary>
        /// Determines the EEPROM address and size from tuner identifier.
        /// </summary>
        /// <param name="TunerID">The tuner identifier.</param>
        /// <param name="Address">The address.</param>  
        /// <param name="Size">The size.</param>
        public static void GetEEPROMAddressAndSize(UInt16 TunerID, out UInt16 Address, out UInt16 Size)
        {
            // Any ID whose bits include every bit of 0x0950 or of 0x0840 also gets 4096, e.g.
            // 0x0B50 matches the first mask.
            if ((TunerID & 0x0950) == 0x0950 || (TunerID & 0x0840) == 0x0840 || TunerID == 0x9891 || TunerID == 0x5600
                || TunerID == 0x5840 || TunerID == 0x5680 || TunerID == 0x5861 || TunerID == 0x5862)
            {
                Size = 4096;
            }
            else if (TunerID == 0x1180 || TunerID == 0x1280 || TunerID == 0x1380)
            {
                Size = 4096;
            }
            else if (TunerID == 0x1825)
            {
                // 0x1825 is the only ID with 2064 bytes, which is not a power of two.
                Size = 2064;
            }
            else
            {
                Size = 2048;
            }

            // Every ID gets address 0; only the size depends on the ID.
            Address = 0;
        }
    }
}
