using System;
using Common;

namespace Devices.Communication.Protocol.Parser.Factory
{
    /// <summary>
    /// Matches when the big-endian ushort at UshortOffset lies between Start and End, both
    /// included.
    /// </summary>
    public abstract class MatchOnUshortRangeAttribute : Attribute
    {
        public int UshortOffset { get; set; }
        public ushort Start { get; set; }
        public ushort End { get; set; }

        public bool IsMatch(byte[] packet)
        {
            if (packet == null || packet.Length < UshortOffset + 2)
            {
                return false;
            }
            var value = packet.ReadBigEndianShort(UshortOffset);
            return Start <= value && value <= End;
        }
    }
}
