using System;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// The device refused a transfer because its checksum did not match.
    /// </summary>
    public class InvalidChecksumException : Exception
    {
        public InvalidChecksumException()
            : base("The device refused the checksum of the data.")
        {
        }
    }
}
