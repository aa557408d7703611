using System;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// The device refused the session key.
    /// </summary>
    public class KeyExchangeException : Exception
    {
        public KeyExchangeException()
            : base("The device refused the key exchange.")
        {
        }
    }
}
