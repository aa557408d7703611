using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using Devices.Communication.Protocol.Message;

namespace Devices.Communication.Protocol.Parser.Factory
{
    /// <summary>
    /// Finds the class for a packet among T's subclasses (in T's assembly, internal ones too)
    /// that carry MatchOn attributes: the first whose attributes all match, the most specific
    /// first. A packet that none matches is a plain T.
    /// </summary>
    public class ProtocolMessageTypeFactory<T> where T : ProtocolMessage
    {
        private readonly ILog Log;
        private readonly List<Type> Candidates;

        public ProtocolMessageTypeFactory(ILog log)
        {
            Log = log;
            Candidates = typeof(T).Assembly.GetTypes()
                .Where(t => typeof(T).IsAssignableFrom(t) && t != typeof(T) && !t.IsAbstract && Matchers(t).Any()
                    && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderByDescending(t => Matchers(t).Count())
                .ThenByDescending(t => Matchers(t).Sum(m => m is MatchOnUlongMaskAndShiftAttribute ? 3 : m is PredicateMatcherAttributeBase ? 2 : 1))
                .ThenBy(t => t.FullName)
                .ToList();
        }

        public Type FindTypeForPacket(byte[] packet)
        {
            var type = Candidates.FirstOrDefault(t => Matches(t, packet)) ?? typeof(T);
            Log.Diag("Device.MessageParsing", "Packet is a {0}", type.Name);
            return type;
        }

        /// <summary>
        /// True when the packet meets every MatchOn attribute of the class (a class without any
        /// meets them all).
        /// </summary>
        public static bool Matches(Type type, byte[] packet)
        {
            return Matchers(type).All(m =>
            {
                var field = m as MatchOnUlongMaskAndShiftAttribute;
                if (field != null) return field.IsMatch(packet);
                var range = m as MatchOnUshortRangeAttribute;
                if (range != null) return range.IsMatch(packet);
                return packet != null && ((PredicateMatcherAttributeBase)m).IsMatch(packet);
            });
        }

        /// <summary>
        /// The class's MatchOn attributes, the field and range tests (which check the packet's
        /// length) before the predicates.
        /// </summary>
        private static IEnumerable<Attribute> Matchers(Type type)
        {
            return type.GetCustomAttributes(true).OfType<Attribute>()
                .Where(a => a is MatchOnUlongMaskAndShiftAttribute || a is MatchOnUshortRangeAttribute || a is PredicateMatcherAttributeBase)
                .OrderBy(a => a is PredicateMatcherAttributeBase ? 1 : 0);
        }
    }
}
