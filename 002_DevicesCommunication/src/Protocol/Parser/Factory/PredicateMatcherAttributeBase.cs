using System;

namespace Devices.Communication.Protocol.Parser.Factory
{
    /// <summary>
    /// Matches a packet by a test of the subclass's own.
    /// </summary>
    public abstract class PredicateMatcherAttributeBase : Attribute
    {
        public abstract bool IsMatch(byte[] packetData);
    }
}
