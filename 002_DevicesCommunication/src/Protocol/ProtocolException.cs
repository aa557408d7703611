/*
 * An exception that carries only a message, with no inner exception or extra data.
 */
using System;

namespace Devices.Communication.Protocol
{
    public class ProtocolException : Exception
    {
        public ProtocolException(string message)
            : base(message)
        {
        }
    }
}
