using System;

namespace Devices.Communication.Protocol.Parser.Factory
{
    /// <summary>
    /// Matches a field of the packet: the 8 bytes at BufferOffset, read big-endian, shifted right
    /// by Shift and masked with AndMask. HashAndCombineMyMatch ORs the attribute's own value into
    /// a key under that mask; a value of zero is put as a flag bit outside the mask instead, and
    /// matches a zero field.
    /// </summary>
    public abstract class MatchOnUlongMaskAndShiftAttribute : Attribute
    {
        public int BufferOffset { get; set; }
        public ulong AndMask { get; set; }
        public int Shift { get; set; }

        public abstract ulong HashAndCombineMyMatch(ulong input);

        public bool IsMatch(byte[] packet)
        {
            if (packet == null || packet.Length < BufferOffset + 8)
            {
                return false;
            }
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | packet[BufferOffset + i];
            }
            ulong field = (value >> Shift) & AndMask;
            ulong own = HashAndCombineMyMatch(0);
            return field == 0 ? (own & AndMask) == 0 : field == own;
        }
    }
}
