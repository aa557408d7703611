using System;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// The reply a command step waits for: a message class, and for PopulateThis the instance
    /// to fill.
    /// </summary>
    public class ExpectedType
    {
        public Type Type { get; protected set; }
        public ProtocolMessage Host { get; protected set; }

        public static ExpectedType Is<T>() where T : ProtocolMessage
        {
            return new ExpectedType { Type = typeof(T) };
        }
    }

    /// <summary>
    /// A reply that is read into the given message, sized ahead of time (serial replies carry
    /// no length).
    /// </summary>
    public class PopulateThis : ExpectedType
    {
        public static PopulateThis Instance(ProtocolMessage host)
        {
            return new PopulateThis { Type = host.GetType(), Host = host };
        }
    }
}
